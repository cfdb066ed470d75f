/*
 * Replaces the local player's view with a separate camera that follows the possessed monster. Tick
 * runs once per frame; while the local session controls a monster during play, it lazily builds
 * that camera and switches off the other game cameras and screen canvases. It then hides the
 * monster's own renderers, places the camera at the monster's eye clear of colliders, and points
 * room, light, outline and audio handling at it. Every state it changes is stored in a dictionary
 * the first time it is seen, so Restore can put back the original values and tear the camera down.
 * While a menu is open, the saved states come back and the source camera is borrowed as a black
 * backdrop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RepoPvp {
    /// <summary>Owns the monster's isolated camera, source suppression, outlines, and positional audio.</summary>
    internal sealed class MonsterView : System.IDisposable {
        /// <summary>
        /// Null until the first Tick that builds the camera, and null again after Restore.
        /// </summary>
        internal OutlineScene Outlines {
            get {
                return outlines;
            }
        }

        private readonly Session session;
        private readonly MonsterHud hud;
        private readonly MonsterAudio audio = new MonsterAudio();
        /// <summary>
        /// Enabled state of each scene game camera when first seen. The entry is never overwritten,
        /// so later Ticks, which have already disabled the camera, cannot replace the true
        /// original.
        /// </summary>
        private readonly Dictionary<Camera, bool> cameras = new Dictionary<Camera, bool>();
        /// <summary>
        /// Original forceRenderingOff of the current worn head's renderers. It is emptied whenever
        /// the head changes or is released.
        /// </summary>
        private readonly Dictionary<Renderer, bool> wornHeadRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Original forceRenderingOff of renderers hidden as the attached player's body or the
        /// flying mouth. Entries leave as soon as a renderer stops being part of either.
        /// </summary>
        private readonly Dictionary<Renderer, bool> attachmentRenderers = new Dictionary<Renderer, bool>();
        /// <summary>
        /// Scratch set refilled on every UpdateAttachmentGeometry call with the renderers to hide
        /// this frame.
        /// </summary>
        private readonly HashSet<Renderer> attachmentGeometry = new HashSet<Renderer>();
        /// <summary>
        /// Keys to drop from attachmentRenderers. They are collected first because the dictionary
        /// cannot be changed while it is enumerated.
        /// </summary>
        private readonly List<Renderer> releasedGeometry = new List<Renderer>();
        /// <summary>
        /// Child cameras of the source camera that are switched off while it serves as the menu
        /// backdrop.
        /// </summary>
        private readonly Dictionary<Camera, bool> menuCameras = new Dictionary<Camera, bool>();
        /// <summary>
        /// Menu-canvas graphics hidden behind the backdrop, with their original enabled state.
        /// </summary>
        private readonly Dictionary<Graphic, bool> menuGraphics = new Dictionary<Graphic, bool>();
        /// <summary>
        /// Original forceRenderingOff of the possessed monster's renderers.
        /// </summary>
        private readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Animator, AnimatorCullingMode> animators = new Dictionary<Animator, AnimatorCullingMode>();
        private readonly Dictionary<SkinnedMeshRenderer, bool> skins = new Dictionary<SkinnedMeshRenderer, bool>();
        private readonly Dictionary<Canvas, bool> canvases = new Dictionary<Canvas, bool>();
        private GameObject root;
        private PlayerDeathHead wornHead;
        private Camera camera;
        private SphereCollider cameraProbe;
        /// <summary>
        /// Camera.main at the moment the root was built. Fields 34–38 hold its settings so
        /// RestoreMenuBackdrop can undo the backdrop changes.
        /// </summary>
        private Camera sourceCamera;
        private int sourceMask;
        private CameraClearFlags sourceClearFlags;
        private Color sourceBackground;
        private Vector3 sourceLocalPosition;
        private Quaternion sourceLocalRotation;
        /// <summary>
        /// True only while MenuRendering has repurposed sourceCamera.
        /// </summary>
        private bool menuBackdrop;
        private OutlineScene outlines;
        private RoomVolumeCheck roomCheck;
        /// <summary>
        /// The player's own RoomVolumeCheck, saved while roomCheck is swapped into roomOwner.
        /// </summary>
        private RoomVolumeCheck savedRoomCheck;
        private PlayerAvatar roomOwner;
        private LightManager lights;
        private Transform savedLightTarget;
        /// <summary>
        /// The session.MobId this view last prepared; 0 after Restore.
        /// </summary>
        private int viewedId;

        internal MonsterView(Session session) {
            this.session = session;
            hud = new MonsterHud(session);
        }

        /// <summary>
        /// Called each frame. Menu handling runs last so it can override the camera and canvas
        /// enables set earlier in the same call.
        /// </summary>
        internal void Tick() {
            // With no graphics device there is nothing to render, so any previous changes are
            // undone.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) {
                Restore();
                return;
            }

            hud.Tick();
            // Restore with empty dictionaries and no root changes nothing, so calling it every
            // idle frame is harmless.
            if (!session.IsLocalMonster || !Session.Playing) {
                Restore();
                return;
            }

            // Unity's null check also treats a destroyed root as missing, so the camera is rebuilt
            // after a scene unload.
            if (!root) {
                // The object stays inactive while components are added. Unity delays Awake and
                // OnEnable on inactive objects, so the components start only once configured.
                root = new GameObject("Monster PvP Camera");
                root.SetActive(false);
                camera = root.AddComponent<Camera>();
                cameraProbe = root.AddComponent<SphereCollider>();
                cameraProbe.enabled = false;
                cameraProbe.isTrigger = true;
                Camera mainCamera = Camera.main;
                sourceCamera = mainCamera;
                if (mainCamera) {
                    // Copies every camera setting first. The lines below then override the ones
                    // the monster view needs.
                    camera.CopyFrom(mainCamera);
                    sourceMask = mainCamera.cullingMask;
                    sourceClearFlags = mainCamera.clearFlags;
                    sourceBackground = mainCamera.backgroundColor;
                    sourceLocalPosition = mainCamera.transform.localPosition;
                    sourceLocalRotation = mainCamera.transform.localRotation;
                }
                // The tag lets lookups through Camera.main find this camera.
                camera.tag = "MainCamera";
                // CopyFrom would carry over the source's render texture; clearing it makes this
                // camera draw to the screen.
                camera.targetTexture = null;
                // A higher depth draws after cameras with lower depth.
                camera.depth = 100f;
                camera.nearClipPlane = 0.06f;
                camera.fieldOfView = 80f;
                camera.clearFlags = CameraClearFlags.Color;
                camera.backgroundColor = Color.black;
                // A private room probe with an empty room list, zero offset and a 0.2 cube size.
                // It is later swapped into the local player so room checks follow this object.
                roomCheck = root.AddComponent<RoomVolumeCheck>();
                roomCheck.CurrentRooms = new List<RoomVolume>();
                roomCheck.CheckPosition = Vector3.zero;
                roomCheck.currentSize = Vector3.one * 0.2f;
                root.SetActive(true);
                // Outlines are built last, on the finished camera.
                outlines = new OutlineScene(camera);
            }

            // The source player's cameras and screen canvases are switched off while the monster camera plays,
            // and switched back to their saved state while a menu is open. Disabling them is reversible.
            bool menuOpen = Session.MenuOpen();
            // The scan repeats every Tick, so cameras and canvases created later are also caught.
            Camera[] sceneCameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
            for (int sceneCameraIndex = 0; sceneCameraIndex < sceneCameras.Length; sceneCameraIndex++) {
                Camera candidate = sceneCameras[sceneCameraIndex];
                // Skips this view's camera, render-texture cameras other than the source, and
                // non-game cameras such as scene or preview cameras.
                if (candidate == camera || (candidate.targetTexture && candidate != sourceCamera) || candidate.cameraType != CameraType.Game)
                    continue;
                // Example: a camera first seen enabled is stored as true. Later Ticks disable it
                // but keep true, so opening the menu turns it back on.
                if (!cameras.ContainsKey(candidate))
                    cameras[candidate] = candidate.enabled;
                candidate.enabled = menuOpen ? cameras[candidate] : false;
            }
            Canvas[] sceneCanvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            for (int sceneCanvasIndex = 0; sceneCanvasIndex < sceneCanvases.Length; sceneCanvasIndex++) {
                Canvas candidate = sceneCanvases[sceneCanvasIndex];
                // The monster HUD and anything under MenuManager are never touched.
                if (candidate == hud.Canvas || candidate.GetComponentInParent<MenuManager>())
                    continue;
                // World-space canvases stay untouched unless they contain the menu holder.
                bool menuCanvas = MenuHolder.instance && MenuHolder.instance.transform.IsChildOf(candidate.transform);
                if (candidate.renderMode == RenderMode.WorldSpace && !menuCanvas)
                    continue;
                if (!canvases.ContainsKey(candidate))
                    canvases[candidate] = candidate.enabled;
                candidate.enabled = menuOpen ? canvases[candidate] : false;
            }

            Monster target = session.Possessed;
            // On a mob change, the previous monster's renderers, head and attachments get their
            // saved state back, and old echoes are cleared.
            if (viewedId != session.MobId) {
                RestoreHidden();
                ResetEchoes();
                viewedId = session.MobId;
            }
            bool active = target != null && target.Alive;
            if (active) {
                EnemyThinMan thinManEnemy = target.Controller as EnemyThinMan;
                // The thin man's extended tentacles, when present, are exempted from hiding below.
                Transform thinManParts = thinManEnemy && thinManEnemy.anim && thinManEnemy.anim.extendedTentacles
                    ? thinManEnemy.anim.extendedTentacles.transform : null;
                // Inactive children are included, so renderers that switch on later are already
                // recorded.
                Renderer[] renderers = target.Parent.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++) {
                    Renderer renderer = renderers[i];
                    // Effect renderers, SemiTentacle renderers, bomb thrower head parts and the
                    // thin man's tentacles stay visible.
                    if (renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer ||
                        renderer.GetComponent<SemiTentacle>() || renderer.GetComponentInParent<EnemyBombThrowerHead>() ||
                        thinManParts && renderer.transform.IsChildOf(thinManParts)) continue;
                    // Records each renderer's own value once. The loop below then forces off every
                    // recorded renderer that still exists, including those from earlier frames.
                    if (!hidden.ContainsKey(renderer)) hidden[renderer] = renderer.forceRenderingOff;
                }
                foreach (KeyValuePair<Renderer, bool> entry in hidden) {
                    if (entry.Key) entry.Key.forceRenderingOff = true;
                }
                // Hidden renderers could let a renderer-based culling mode pause animation.
                // AlwaysAnimate keeps the rig moving, and the original mode is saved for
                // RestoreHidden.
                Animator[] monsterAnimators = target.Parent.GetComponentsInChildren<Animator>(true);
                for (int i = 0; i < monsterAnimators.Length; i++) {
                    Animator animator = monsterAnimators[i];
                    if (!animators.ContainsKey(animator)) animators[animator] = animator.cullingMode;
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
                // Keeps skinned meshes updating while they are not drawn. The original flag is
                // saved per skin.
                SkinnedMeshRenderer[] monsterSkins = target.Parent.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                for (int i = 0; i < monsterSkins.Length; i++) {
                    SkinnedMeshRenderer skin = monsterSkins[i];
                    if (!skins.ContainsKey(skin)) skins[skin] = skin.updateWhenOffscreen;
                    skin.updateWhenOffscreen = true;
                }

                // Head Grabber wears the source player's death head until its pull is cancelled or the monster
                // exits. Only that dynamic object is hidden from the isolated camera.
                PlayerDeathHead currentHead = target.Controller is EnemyHeadGrabber
                    && NativeActions.Read<bool>(target.Controller, "headTargetActive")
                    ? NativeActions.Read<PlayerDeathHead>(target.Controller, "headTarget") : null;
                // When the head being worn changes, the old head is shown again before the new one
                // is tracked.
                if (currentHead != wornHead) {
                    RestoreWornHead();
                    wornHead = currentHead;
                }
                if (wornHead) {
                    // Hides the worn head's mesh renderers but leaves its particle, line and trail
                    // effects visible.
                    Renderer[] headRenderers = wornHead.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < headRenderers.Length; i++) {
                        Renderer renderer = headRenderers[i];
                        if (renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer)
                            continue;
                        if (!wornHeadRenderers.ContainsKey(renderer))
                            wornHeadRenderers[renderer] = renderer.forceRenderingOff;
                        renderer.forceRenderingOff = true;
                    }
                }

                // Head/neck stays in AI space, while the camera owns the usual body height via this
                // derived eye. Attached players and the flying mouth are in world space, so their
                // authored visual eyelevel is already the correct camera height.
                Transform eye = target.Eye, attachedBody = null, flyingMouth = null;
                PlayerAvatar attachedAvatar = null;
                // The pivot is where the collision sweep starts. It is the physical grab centre
                // when the body has one, otherwise the enemy's centre transform.
                PhysGrabObject monsterGrab = target.Body ? target.Body.GetComponent<PhysGrabObject>() : null;
                Vector3 pivot = monsterGrab ? monsterGrab.centerPoint : target.Enemy.CenterTransform.position;
                // Stationary monsters skip the sweep and only get the overlap push-out in
                // ClearCameraPosition.
                bool sweepClearCamera = !target.Stationary;
                if (target.Controller is EnemySlowMouth) {
                    if (target.State == "Attack") {
                        // While the mouth is only traveling toward the player's head, the authored eye lerps
                        // from the monster eye. Use the physical attack transform as the whole world pivot.
                        EnemySlowMouthAttaching mouth = NativeActions.Read<EnemySlowMouthAttaching>(target.Controller, "enemySlowMouthAttaching");
                        if (mouth) {
                            flyingMouth = eye = mouth.transform;
                            pivot = eye.position;
                        }
                    } else if (target.State == "Attached" || target.State == "Puke" || target.State == "Detach") {
                        // In the attached states, the camera moves to the victim's face eye, and
                        // the victim's visuals are hidden as attachment geometry.
                        PlayerAvatar player = NativeActions.Read<PlayerAvatar>(target.Controller, "playerTarget");
                        if (player && player.playerAvatarVisuals) {
                            Transform faceEye = SemiFunc.PlayerGetFaceEyeTransform(player);
                            if (faceEye) eye = faceEye;
                            attachedBody = player.playerAvatarVisuals.transform;
                            attachedAvatar = player;
                            // Pivot choice: the tumble grab centre while tumbling, otherwise the
                            // centre of the enabled collision capsule, otherwise the eye position
                            // itself.
                            PlayerTumble tumble = NativeActions.Read<PlayerTumble>(player, "tumble");
                            PhysGrabObject grab = tumble ? NativeActions.Read<PhysGrabObject>(tumble, "physGrabObject") : null;
                            PlayerAvatarCollision collision = NativeActions.Read<PlayerAvatarCollision>(player, "playerAvatarCollision");
                            CapsuleCollider collider = collision ? NativeActions.Read<CapsuleCollider>(collision, "Collider") : null;
                            pivot = tumble && NativeActions.Read<bool>(tumble, "isTumbling") && grab
                                ? grab.centerPoint : (collider && collider.enabled ? collider.bounds.center : eye.position);
                        }
                    }
                }
                // Runs on every active Tick, even with both arguments null, so geometry from an
                // earlier attachment is released.
                UpdateAttachmentGeometry(attachedBody, flyingMouth);
                // The eye is the desired position; it is pulled back toward the pivot or pushed
                // out of walls as needed.
                Vector3 cameraPosition = ClearCameraPosition(target, pivot, eye.position,
                    sweepClearCamera, attachedAvatar, flyingMouth);
                // Roll is always zero; pitch and yaw come from the session.
                camera.transform.SetPositionAndRotation(cameraPosition, Quaternion.Euler(session.Pitch, session.Yaw, 0f));
            }
            bool blind = active && target.Blind;
            // A blind monster always renders with Forward. Otherwise the source camera's path is
            // used, or Forward when there is no source camera.
            camera.renderingPath = blind ? RenderingPath.Forward :
                (sourceCamera ? sourceCamera.renderingPath : RenderingPath.Forward);
            // The UI layer is removed from the source mask. With no source camera, the starting
            // mask is -1, meaning every layer.
            int worldCullMask = (sourceCamera ? sourceMask : -1) & ~LayerMask.GetMask("UI");
            // A mask of 0 leaves only the black clear colour from this camera when no live monster
            // is viewed or it is blind.
            camera.cullingMask = !active || blind ? 0 : worldCullMask;
            // When the player instance changes, the old player gets its saved room check back
            // before the new one's is saved.
            if (roomOwner != PlayerAvatar.instance) {
                if (roomOwner && savedRoomCheck) roomOwner.RoomVolumeCheck = savedRoomCheck;
                roomOwner = PlayerAvatar.instance;
                if (roomOwner) savedRoomCheck = roomOwner.RoomVolumeCheck;
            }
            // Reassigned every Tick, so it holds even if something else resets the field.
            if (roomOwner) roomOwner.RoomVolumeCheck = roomCheck;
            // The same swap-and-save pattern as the room check, applied to the light manager's
            // cull target.
            if (lights != LightManager.instance) {
                if (lights) lights.lightCullTarget = savedLightTarget;
                lights = LightManager.instance;
                savedLightTarget = lights ? lights.lightCullTarget : null;
            }
            if (lights && lights.lightCullTarget != camera.transform)
                SemiFunc.LightManagerSetCullTargetTransform(camera.transform);
            // The outline pass gets the same world mask, without UI, that the camera would use.
            outlines.Tick(blind, active ? target.Parent.transform : null, worldCullMask, true);
            // Audio listens from the camera and is muted when there is no live monster or it is
            // deaf.
            audio.Tick(camera.transform, !active || target.Deaf);
            MenuRendering(menuOpen);
        }

        /// <summary>
        /// Open: show the saved cameras and canvases and cover the world with a black backdrop.
        /// Closed: undo the backdrop and enable the monster camera.
        /// </summary>
        private void MenuRendering(bool open) {
            if (!open) {
                RestoreMenuBackdrop();
                camera.enabled = true;
                return;
            }

            camera.enabled = false;
            if (hud.Canvas) hud.Canvas.enabled = false;
            // Writes back the saved enabled states; the next closed-menu Tick disables them again
            // in Tick's scans.
            foreach (KeyValuePair<Camera, bool> entry in cameras)
                if (entry.Key) entry.Key.enabled = entry.Value;
            foreach (KeyValuePair<Canvas, bool> entry in canvases)
                if (entry.Key) entry.Key.enabled = entry.Value;
            if (sourceCamera) {
                // The game menu draws its panels over the normal camera. Borrow the source camera as a
                // black backdrop instead of letting it render the world behind the menu.
                sourceCamera.enabled = true;
                sourceCamera.cullingMask = 0;
                sourceCamera.clearFlags = CameraClearFlags.SolidColor;
                sourceCamera.backgroundColor = Color.black;
                // The backdrop is placed at the monster camera's world pose. RestoreMenuBackdrop
                // puts back the saved local pose.
                sourceCamera.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
                menuBackdrop = true;
                Camera[] children = sourceCamera.GetComponentsInChildren<Camera>(true);
                for (int i = 0; i < children.Length; i++) {
                    Camera child = children[i];
                    // Only children rendering to the same target as the source camera are
                    // disabled, each recorded once.
                    if (child == sourceCamera || child.targetTexture != sourceCamera.targetTexture) continue;
                    if (!menuCameras.ContainsKey(child)) menuCameras[child] = child.enabled;
                    child.enabled = false;
                }
            }
            if (!MenuHolder.instance) return;
            // On canvases that contain the menu holder, each graphic outside the holder is hidden.
            // The menu cursor and selection box stay visible.
            foreach (KeyValuePair<Canvas, bool> entry in canvases) {
                if (!entry.Key || !MenuHolder.instance.transform.IsChildOf(entry.Key.transform)) continue;
                Graphic[] graphics = entry.Key.GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < graphics.Length; i++) {
                    Graphic graphic = graphics[i];
                    if (graphic.transform.IsChildOf(MenuHolder.instance.transform) ||
                        graphic.GetComponentInParent<MenuCursor>() || graphic.GetComponentInParent<MenuSelectionBox>()) continue;
                    if (!menuGraphics.ContainsKey(graphic)) menuGraphics[graphic] = graphic.enabled;
                    graphic.enabled = false;
                }
            }
        }

        /// <summary>
        /// The source camera's enabled flag is left to the scan in Tick; only the settings changed
        /// for the backdrop are restored here.
        /// </summary>
        private void RestoreMenuBackdrop() {
            if (menuBackdrop && sourceCamera) {
                sourceCamera.cullingMask = sourceMask;
                sourceCamera.clearFlags = sourceClearFlags;
                sourceCamera.backgroundColor = sourceBackground;
                sourceCamera.transform.localPosition = sourceLocalPosition;
                sourceCamera.transform.localRotation = sourceLocalRotation;
            }
            menuBackdrop = false;
            // Disabled backdrop children and hidden menu graphics get their recorded states back,
            // and the records are cleared for the next menu.
            foreach (KeyValuePair<Camera, bool> entry in menuCameras)
                if (entry.Key) entry.Key.enabled = entry.Value;
            menuCameras.Clear();
            foreach (KeyValuePair<Graphic, bool> entry in menuGraphics)
                if (entry.Key) entry.Key.enabled = entry.Value;
            menuGraphics.Clear();
        }

        /// <summary>Forward a positioned human reveal to the outline pipeline.</summary>
        internal void Heard(Vector3 position, float remaining = ControlRules.EchoDuration) {
            outlines?.Heard(position, remaining);
        }

        internal void ResetEchoes() {
            outlines?.ResetEchoes();
        }

        /// <summary>
        /// Destroyed renderers are skipped, and clearing the records lets the next head be recorded
        /// fresh.
        /// </summary>
        private void RestoreWornHead() {
            foreach (KeyValuePair<Renderer, bool> entry in wornHeadRenderers)
                if (entry.Key) entry.Key.forceRenderingOff = entry.Value;
            wornHeadRenderers.Clear();
            wornHead = null;
        }

        private void UpdateAttachmentGeometry(Transform attachedBody, Transform flyingMouth) {
            // Hide the attached player's body and the flying mouth while riding; renderers that are no
            // longer part of either get their saved state back.
            attachmentGeometry.Clear();
            // Either argument may be null; CollectAttachmentGeometry ignores missing targets.
            CollectAttachmentGeometry(attachedBody);
            CollectAttachmentGeometry(flyingMouth);
            // Example: if renderers A and B were hidden last frame and only A is collected now, B
            // gets its saved value back and is removed, while A stays hidden. Destroyed keys are
            // removed as well.
            releasedGeometry.Clear();
            foreach (KeyValuePair<Renderer, bool> entry in attachmentRenderers) {
                if (!entry.Key || !attachmentGeometry.Contains(entry.Key)) {
                    if (entry.Key) entry.Key.forceRenderingOff = entry.Value;
                    releasedGeometry.Add(entry.Key);
                }
            }
            for (int i = 0; i < releasedGeometry.Count; i++) attachmentRenderers.Remove(releasedGeometry[i]);
            // New renderers are recorded before being forced off, so their original value is kept.
            foreach (Renderer renderer in attachmentGeometry) {
                if (!attachmentRenderers.ContainsKey(renderer)) attachmentRenderers[renderer] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }
        }

        /// <summary>
        /// Adds each non-effect renderer under target that is not part of an equippable item.
        /// </summary>
        private void CollectAttachmentGeometry(Transform target) {
            if (!target) return;
            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++) {
                Renderer renderer = renderers[i];
                // An equipped item on the attached player is a separate prop and must still show,
                // including any child effect attached to it.
                if (!(renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer) &&
                    !renderer.GetComponentInParent<ItemEquippable>()) attachmentGeometry.Add(renderer);
            }
        }

        /// <summary>
        /// Returns desired moved so a sphere around the near-plane corners sits clear of obstacles.
        /// Example at 80° FOV, near 0.06 and a 16:9 aspect: tan 40° ≈ 0.839, the root term ≈ 1.982,
        /// so the inner radius ≈ 0.119 and the probe radius ≈ 0.134.
        /// </summary>
        private Vector3 ClearCameraPosition(Monster monster, Vector3 pivot, Vector3 desired, bool sweep, PlayerAvatar attachedAvatar, Transform flyingMouth) {
            // The inner-face radius is the distance from the camera to a near-plane corner.
            float fieldScale = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float innerFaceRadius = camera.nearClipPlane * Mathf.Sqrt(1f
                + fieldScale * fieldScale * (1f + camera.aspect * camera.aspect));
            // Slightly overestimate the opening frustum so the probe cannot touch a randomized LevelMesh,
            // menu wall, break line, or similar path even when its collider object is hidden.
            float radius = innerFaceRadius + 0.015f;
            // The probe collider only defines the shape for ComputePenetration; it was disabled at
            // creation.
            cameraProbe.radius = radius;
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
            // The sweep runs from the pivot to the desired eye, and very short motions skip it.
            Vector3 motion = desired - pivot;

            // The first free camera ray can still sweep a near ceiling inward once the smoother climbs.
            // Cast the opening frustum radius itself along the pivot→camera path, then move the surviving
            // probe out of any remaining ordinary colliders.
            if (sweep && motion.sqrMagnitude > 0.0001f) {
                float distance = motion.magnitude;
                Vector3 direction = motion / distance;
                // Each counted hit shortens the path to 0.015 before the impact point, never below
                // zero, and the nearest hit wins.
                RaycastHit[] sweeps = Physics.SphereCastAll(pivot, radius, direction, distance, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < sweeps.Length; i++) {
                    Collider obstacle = sweeps[i].collider;
                    if (CameraObstacle(obstacle, monster, attachedAvatar, flyingMouth))
                        distance = Mathf.Min(distance, Mathf.Max(0f, sweeps[i].distance - 0.015f));
                }
                desired = pivot + direction * distance;
            }

            // Up to eight passes push the probe out along its deepest single penetration plus
            // 0.005. It stops early once nothing overlaps.
            for (int iteration = 0; iteration < 8; iteration++) {
                Vector3 correction = Vector3.zero;
                float deepest = 0f;
                Collider[] overlaps = Physics.OverlapSphere(desired, radius, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < overlaps.Length; i++) {
                    Collider obstacle = overlaps[i];
                    if (!CameraObstacle(obstacle, monster, attachedAvatar, flyingMouth)) continue;
                    if (Physics.ComputePenetration(cameraProbe, desired, Quaternion.identity, obstacle,
                        obstacle.transform.position, obstacle.transform.rotation, out Vector3 direction, out float distance) &&
                        distance > deepest) {
                        deepest = distance;
                        correction = direction * (distance + 0.005f);
                    }
                }
                // With no counted penetration, the position is final.
                if (deepest <= 0f) break;
                desired += correction;
            }
            return desired;
        }

        /// <summary>
        /// Decides whether a collider may block the camera; returns false for the probe itself and
        /// for missing colliders.
        /// </summary>
        private bool CameraObstacle(Collider obstacle, Monster monster, PlayerAvatar attachedAvatar, Transform flyingMouth) {
            if (!obstacle || obstacle == cameraProbe) return false;
            // The selected mob's own colliders can sit inside the near plane, so the camera passes
            // through them; only a bomb thrower's head still counts as an obstruction.
            if (obstacle.GetComponentInParent<EnemyParent>() == monster.Parent &&
                !obstacle.GetComponentInParent<EnemyBombThrowerHead>())
                return false;
            // The worn head is a visual-only source-player token and can follow the camera for seconds.
            // Its rigid colliders are non-owning debris, not a physical camera obstruction.
            if (wornHead && obstacle.GetComponentInParent<PlayerDeathHead>() == wornHead) return false;
            // The flying mouth's own colliders never block the camera.
            if (flyingMouth && obstacle.transform.IsChildOf(flyingMouth)) return false;
            // Without an attached player, every other collider blocks.
            if (!attachedAvatar) return true;
            // An equipped item on the attached player remains an ordinary world obstruction
            // rather than hidden attached visuals.
            if (obstacle.GetComponentInParent<ItemEquippable>()) return true;
            // The attached player's avatar, visuals and tumble body do not block. When that player
            // is local, neither does any PlayerController collider.
            PlayerTumble tumble = NativeActions.Read<PlayerTumble>(attachedAvatar, "tumble");
            return obstacle.GetComponentInParent<PlayerAvatar>() != attachedAvatar &&
                obstacle.GetComponentInParent<PlayerAvatarVisuals>() != attachedAvatar.playerAvatarVisuals &&
                !(tumble && obstacle.GetComponentInParent<PlayerTumble>() == tumble) &&
                !(NativeActions.Read<bool>(attachedAvatar, "isLocal") &&
                    obstacle.GetComponentInParent<PlayerController>());
        }

        /// <summary>
        /// Puts back the worn head, attachment renderers, monster renderers, animator culling and
        /// skin flags, then empties their records.
        /// </summary>
        private void RestoreHidden() {
            RestoreWornHead();
            // Passing nulls collects nothing, so every attachment renderer is restored.
            UpdateAttachmentGeometry(null, null);
            foreach (KeyValuePair<Renderer, bool> entry in hidden)
                if (entry.Key) entry.Key.forceRenderingOff = entry.Value;
            hidden.Clear();
            foreach (KeyValuePair<Animator, AnimatorCullingMode> entry in animators)
                if (entry.Key) entry.Key.cullingMode = entry.Value;
            foreach (KeyValuePair<SkinnedMeshRenderer, bool> entry in skins)
                if (entry.Key) entry.Key.updateWhenOffscreen = entry.Value;
            animators.Clear();
            skins.Clear();
        }

        /// <summary>
        /// Undoes everything in Tick: backdrop, cameras, monster hiding, audio, room check, light
        /// target and canvases. It then destroys the camera object.
        /// </summary>
        internal void Restore() {
            RestoreMenuBackdrop();
            foreach (KeyValuePair<Camera, bool> entry in cameras)
                if (entry.Key) entry.Key.enabled = entry.Value;
            cameras.Clear();
            RestoreHidden();
            audio.Restore();
            if (roomOwner && savedRoomCheck) roomOwner.RoomVolumeCheck = savedRoomCheck;
            roomOwner = null;
            savedRoomCheck = null;
            // The component goes away with root, so only the reference is cleared.
            roomCheck = null;
            if (lights) lights.lightCullTarget = savedLightTarget;
            lights = null;
            savedLightTarget = null;
            foreach (KeyValuePair<Canvas, bool> entry in canvases)
                if (entry.Key) entry.Key.enabled = entry.Value;
            canvases.Clear();
            outlines?.Dispose();
            outlines = null;
            // Unity destroys the object at the end of the frame.
            if (root) Object.Destroy(root);
            root = null;
            camera = null;
            cameraProbe = null;
            sourceCamera = null;
            // With viewedId reset, the next active Tick sees a new mob and starts with empty
            // records.
            viewedId = 0;
        }

        /// <summary>
        /// Restore runs first so all borrowed state is back before the audio and HUD are disposed.
        /// </summary>
        public void Dispose() {
            Restore();
            audio.Dispose();
            hud.Dispose();
        }
    }
}
