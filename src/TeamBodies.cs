/*
 * Hides the bodies of players on the monster team, keeps the roster of those pilots, and replaces
 * how a full Tick enemy escapes on the host. TeamBodies parks each monster avatar in a ParkedBody,
 * which records the original component states and reapplies the hidden state on every Tick. It
 * restores those states when the player leaves the team or the round ends. TeamRoster stores
 * pilots sorted by actor number, and Clock grows on each change; Snapshot and Import pass the
 * roster as flat integer triples. TickEscape, added to a Tick on demand, takes over its vision,
 * idle and leave handling and steers it toward level points far from survivors until it can
 * retreat unseen.
 */
using HarmonyLib;
using Photon.Pun;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace RepoPvp {
    internal sealed class TeamBodies {
        private readonly Session session;
        private readonly Dictionary<PlayerAvatar, ParkedBody> parked = new();
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");

        internal TeamBodies(Session session) { this.session = session; }
        internal bool Owns(PlayerAvatar player) => player && parked.ContainsKey(player);
        internal bool HasAvatar => parked.Count > 0;
        /// <summary>
        /// Inside a Photon room this returns the PhotonView owner's actor number, or 0 when there
        /// is no view. Offline, only the local avatar maps to the local actor, and every other
        /// avatar maps to 0.
        /// </summary>
        private static int ActorOf(PlayerAvatar player) {
            if (PhotonNetwork.InRoom) { PhotonView view = player.GetComponent<PhotonView>(); return view ? view.OwnerActorNr : 0; }
            return player == PlayerAvatar.instance ? Session.LocalActor : 0;
        }
        internal static bool OnMonsterTeam(PlayerAvatar player) => Session.Current && player && Session.Current.HasRole(ActorOf(player));
        internal static bool IsMonster(PlayerAvatar player) {
            Session session = Session.Current;
            // Unlike OnMonsterTeam, this also requires a round in progress or a body already owned
            // by the session.
            return session && player && (Session.InRound || session.OwnsBody(player)) && session.HasRole(ActorOf(player));
        }

        internal void Tick() {
            var monsters = new HashSet<PlayerAvatar>();
            // Outside a round no new bodies are parked, and only bodies that are already parked
            // and still hold a role stay parked.
            if (!Session.InRound) foreach (KeyValuePair<PlayerAvatar, ParkedBody> entry in parked) if (entry.Key && session.HasRole(ActorOf(entry.Key))) monsters.Add(entry.Key);
            if (Session.InRound && GameDirector.instance) foreach (PlayerAvatar player in GameDirector.instance.PlayerList) if (IsMonster(player)) monsters.Add(player);
            var done = new List<PlayerAvatar>();
            // Departures are collected first and removed afterwards, because the dictionary cannot
            // change while it is being enumerated.
            foreach (KeyValuePair<PlayerAvatar, ParkedBody> entry in parked) if (!monsters.Contains(entry.Key)) { entry.Value.Restore(); done.Add(entry.Key); }
            foreach (PlayerAvatar player in done) parked.Remove(player);
            foreach (PlayerAvatar player in monsters) {
                if (!parked.TryGetValue(player, out ParkedBody body)) parked.Add(player, body = new ParkedBody(player));
                // Refresh picks up components that appeared since the last tick before Enforce
                // hides them.
                body.Refresh();
                body.Enforce();
            }
        }
        /// <summary>
        /// Reapplies the hidden state without changing who is parked.
        /// </summary>
        internal void Enforce() { foreach (ParkedBody body in parked.Values) body.Enforce(); }
        internal void Restore() { foreach (ParkedBody body in parked.Values) body.Restore(); parked.Clear(); }

        private sealed class ParkedBody {
            private PlayerAvatar avatar;
            private PlayerAvatarVisuals visuals;
            private Transform ownedRoot;
            private bool visualsActive, wasDisabled;
            /// <summary>
            /// Each dictionary maps a component to its original enabled or isKinematic value.
            /// Capture skips keys it already holds, so the first value seen is kept and later
            /// captures of already hidden parts do not overwrite it.
            /// </summary>
            private readonly Dictionary<Renderer, bool> renderers = new();
            private readonly Dictionary<Collider, bool> colliders = new();
            private readonly Dictionary<Rigidbody, bool> rigidbodies = new();

            internal ParkedBody(PlayerAvatar player) {
                avatar = player;
                wasDisabled = Disabled(avatar);
                visuals = avatar.playerAvatarVisuals;
                visualsActive = visuals && visuals.gameObject.activeSelf;
                ownedRoot = PrefabRoot();
                // The local player drops any held object before the body is parked.
                if (avatar == PlayerAvatar.instance && avatar.physGrabber) avatar.physGrabber.ReleaseObject(-1, 0.5f);
                Refresh();
                // For the local player, the controller's own Rigidbody and colliders are recorded
                // too, so Enforce and Restore cover them.
                if (avatar == PlayerAvatar.instance && PlayerController.instance) {
                    Rigidbody body = PlayerController.instance.GetComponent<Rigidbody>();
                    if (body && !rigidbodies.ContainsKey(body)) rigidbodies[body] = body.isKinematic;
                    foreach (Collider collider in PlayerController.instance.GetComponents<Collider>()) if (!colliders.ContainsKey(collider)) colliders[collider] = collider.enabled;
                }
            }

            internal void Refresh() {
                Capture(ownedRoot);
                // Visuals are captured separately only when they sit outside the owned root.
                if (visuals && !visuals.transform.IsChildOf(ownedRoot)) Capture(visuals.transform);
            }

            private void Capture(Transform root) {
                if (!root) return;
                // Anything under an ItemEquippable is skipped, so equipped items keep their own
                // renderer, collider and physics state.
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) if (!renderer.GetComponentInParent<ItemEquippable>() && !renderers.ContainsKey(renderer)) renderers[renderer] = renderer.enabled;
                foreach (Collider collider in root.GetComponentsInChildren<Collider>(true)) if (!collider.GetComponentInParent<ItemEquippable>() && !colliders.ContainsKey(collider)) colliders[collider] = collider.enabled;
                foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true)) if (!body.GetComponentInParent<ItemEquippable>() && !rigidbodies.ContainsKey(body)) rigidbodies[body] = body.isKinematic;
            }

            private Transform PrefabRoot() {
                Transform parent = avatar.transform.parent;
                // The parent is used as the root only if its name starts with "PlayerAvatar" and
                // it holds exactly one PlayerAvatar. Otherwise the root is the avatar's own
                // transform, so a shared container is never captured.
                return parent && parent.name.StartsWith("PlayerAvatar", System.StringComparison.Ordinal) && parent.GetComponentsInChildren<PlayerAvatar>(true).Length == 1 ? parent : avatar.transform;
            }

            internal void Enforce() {
                if (!avatar) return;
                Disabled(avatar) = true;
                foreach (KeyValuePair<Renderer, bool> entry in renderers) if (entry.Key) entry.Key.enabled = false;
                foreach (KeyValuePair<Collider, bool> entry in colliders) if (entry.Key) entry.Key.enabled = false;
                foreach (KeyValuePair<Rigidbody, bool> entry in rigidbodies) if (entry.Key) entry.Key.isKinematic = true;
                // These overrides last 0.3 seconds, so Enforce must keep being called or they
                // lapse.
                avatar.OverrideDisableEnemyInvestigate(0.3f);
                if (avatar == PlayerAvatar.instance && PlayerController.instance) {
                    PlayerController.instance.InputDisable(0.3f);
                    PlayerController.instance.Kinematic(0.3f);
                }
            }

            internal void Restore() {
                if (avatar) Disabled(avatar) = wasDisabled;
                if (visuals) visuals.gameObject.SetActive(visualsActive);
                foreach (KeyValuePair<Renderer, bool> entry in renderers) if (entry.Key) entry.Key.enabled = entry.Value;
                foreach (KeyValuePair<Collider, bool> entry in colliders) if (entry.Key) entry.Key.enabled = entry.Value;
                foreach (KeyValuePair<Rigidbody, bool> entry in rigidbodies) if (entry.Key) entry.Key.isKinematic = entry.Value;
                // Clearing everything and nulling the avatar makes the object inert: a later
                // Enforce returns at once.
                renderers.Clear(); colliders.Clear(); rigidbodies.Clear(); avatar = null; visuals = null; ownedRoot = null;
            }
        }
    }

    internal sealed class Pilot {
        internal readonly int Actor;
        /// <summary>
        /// Mob identifies the piloted creature, with 0 meaning none. Epoch is the roster Clock
        /// value at the pilot's last join or assignment.
        /// </summary>
        internal int Mob, Epoch, LastInputSequence, LastActionSequence;
        internal float LastInputAt = -100f, MoveX, MoveY, Yaw, Pitch, NextActionAt;
        internal Pilot(int actor) { Actor = actor; }
        /// <summary>
        /// Clears all input and action-sequence state so nothing from the previous creature carries
        /// over.
        /// </summary>
        internal void Reset(int mob, int epoch) { Mob = mob; Epoch = epoch; MoveX = MoveY = Yaw = Pitch = NextActionAt = 0f; LastInputAt = -100f; LastInputSequence = LastActionSequence = 0; }
    }

    /// <summary>
    /// The outcome of a team toggle: a bad request, a pilot who left, a full team, or a new pilot.
    /// </summary>
    internal enum TeamChoice { Invalid, Left, Full, Joined }

    internal sealed class TeamRoster {
        private readonly SortedDictionary<int, Pilot> pilots = new();
        internal IEnumerable<Pilot> Pilots => pilots.Values;
        internal int Count => pilots.Count;
        internal int Clock { get; private set; }
        internal Pilot Find(int actor) => pilots.TryGetValue(actor, out Pilot pilot) ? pilot : null;
        /// <summary>
        /// Because the dictionary is sorted, this is the pilot with the lowest actor number, or
        /// null when the roster is empty.
        /// </summary>
        internal Pilot First { get { foreach (Pilot pilot in pilots.Values) return pilot; return null; } }
        /// <summary>
        /// 0 or 1 players allow no pilots, 2 to 4 allow one, and 5 or more allow two.
        /// </summary>
        internal static int Capacity(int players) => players < 2 ? 0 : players <= 4 ? 1 : 2;
        internal TeamChoice Toggle(int actor, int capacity) {
            if (actor <= 0 || capacity < 0 || capacity > 2) return TeamChoice.Invalid;
            // A second toggle by a current pilot always leaves, even when the team is over
            // capacity. Example with capacity 1 and pilot 3: actor 3 gets Left, actor 5 gets Full.
            if (pilots.Remove(actor)) { Clock++; return TeamChoice.Left; }
            if (pilots.Count >= capacity) return TeamChoice.Full;
            Pilot pilot = new Pilot(actor); pilot.Reset(0, ++Clock); pilots.Add(actor, pilot);
            return TeamChoice.Joined;
        }
        /// <summary>
        /// Mob 0 is never claimed, so any number of pilots can be without a creature.
        /// </summary>
        internal bool Claimed(int mob, int exceptActor = 0) { if (mob == 0) return false; foreach (Pilot p in pilots.Values) if (p.Actor != exceptActor && p.Mob == mob) return true; return false; }
        /// <summary>
        /// The pilot must be the same instance the roster holds, and the creature must not belong
        /// to another pilot. A successful assign resets input and stamps a new epoch.
        /// </summary>
        internal bool Assign(Pilot pilot, int mob) { if (pilot == null || Find(pilot.Actor) != pilot || Claimed(mob, pilot.Actor)) return false; pilot.Reset(mob, ++Clock); return true; }
        /// <summary>
        /// Clock only advances when something was actually removed.
        /// </summary>
        internal void Clear() { if (pilots.Count > 0) { pilots.Clear(); Clock++; } }

        internal List<int> Reconcile(ICollection<int> players, int capacity, bool locked) {
            var changed = new List<int>();
            foreach (Pilot pilot in pilots.Values) if (!players.Contains(pilot.Actor)) changed.Add(pilot.Actor);
            foreach (int actor in changed) pilots.Remove(actor);
            // Unless locked, the highest actor numbers are dropped until the count fits, with a
            // negative capacity treated as 0. Example: pilots 2, 7 and 9 with capacity 1 lose 9,
            // then 7.
            if (!locked) while (pilots.Count > System.Math.Max(0, capacity)) { int highest = 0; foreach (int actor in pilots.Keys) highest = actor; pilots.Remove(highest); changed.Add(highest); }
            // Clock advances once per call, however many pilots were removed.
            if (changed.Count > 0) Clock++;
            return changed;
        }
        internal int[] Snapshot() {
            // Each pilot takes three ints in ascending actor order: actor, mob, epoch.
            int[] data = new int[pilots.Count * 3]; int i = 0;
            foreach (Pilot pilot in pilots.Values) { data[i++] = pilot.Actor; data[i++] = pilot.Mob; data[i++] = pilot.Epoch; }
            return data;
        }
        internal bool Import(int[] data, int clock) {
            if (data == null || data.Length % 3 != 0 || data.Length > 6) return false;
            HashSet<int> actors = new(), mobs = new();
            for (int i = 0; i < data.Length; i += 3) {
                // The whole payload is checked before anything changes. It may hold at most two
                // triples, actors must be positive and unique, and nonzero mobs must be unique.
                if (data[i] <= 0 || !actors.Add(data[i]) || (data[i + 1] != 0 && !mobs.Add(data[i + 1]))) return false;
            }
            foreach (int actor in new List<int>(pilots.Keys)) if (!actors.Contains(actor)) pilots.Remove(actor);
            for (int i = 0; i < data.Length; i += 3) {
                Pilot pilot = Find(data[i]);
                if (pilot == null) pilots.Add(data[i], pilot = new Pilot(data[i]));
                // A pilot is reset only if its mob or epoch differs, so the local input state of
                // an unchanged pilot survives the import.
                if (pilot.Mob != data[i + 1] || pilot.Epoch != data[i + 2]) pilot.Reset(data[i + 1], data[i + 2]);
            }
            // Takes the sender's clock as its own, rather than advancing the local one.
            Clock = clock;
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyTick))]
    internal sealed class TickEscape : MonoBehaviour {
        private static readonly MethodInfo Rotate = AccessTools.Method(typeof(EnemyTick), "RotationLogic");
        private static readonly MethodInfo SetState = AccessTools.Method(typeof(EnemyTick), "UpdateState");
        private static readonly AccessTools.FieldRef<EnemyRigidbody, float> NotMoving = AccessTools.FieldRefAccess<EnemyRigidbody, float>("notMovingTimer");
        private float startedAt, nextPlanAt;
        private bool started;
        private Monster monster;
        private Vector3 lastDestination;
        private int destinationId;
        private readonly Dictionary<int, float> blocked = new();

        /// <summary>
        /// The takeover happens only on the host, with a nonzero actor, while playing, and once the
        /// Tick's animation reports it is full.
        /// </summary>
        private static bool Active(EnemyTick tick) { return Session.Current && Session.Current.IsHost && Session.Current.Actor != 0 && Session.Playing && tick.anim && tick.anim.hasBeenFull; }
        /// <summary>
        /// Resetting here means that when the component is enabled again, the escape timer and the
        /// blocked destinations start fresh.
        /// </summary>
        private void OnDisable() { started = false; monster = null; blocked.Clear(); destinationId = 0; nextPlanAt = 0f; }

        [HarmonyPatch("OnVision"), HarmonyPrefix]
        private static bool Vision(EnemyTick __instance) { return !Active(__instance); }
        [HarmonyPatch("RunAwayIdle"), HarmonyPrefix]
        private static bool Idle(EnemyTick __instance) {
            if (!Active(__instance)) return true;
            // The native run-away idle is replaced by a plain switch to the Idle state.
            SetState.Invoke(__instance, new object[] { EnemyTick.State.Idle });
            return false;
        }

        [HarmonyPatch("StateLeave"), HarmonyPrefix]
        private static bool Leave(EnemyTick __instance) {
            if (!Active(__instance)) return true;
            (__instance.GetComponent<TickEscape>() ?? __instance.gameObject.AddComponent<TickEscape>()).Move(__instance);
            return false;
        }

        private void Move(EnemyTick tick) {
            Enemy enemy = tick.enemy;
            if (monster == null) monster = new Monster(enemy);
            if (!started) { started = true; startedAt = Time.time; }
            // While stunned the Tick does not move, but the 2-second clock keeps running.
            if (!enemy || enemy.IsStunned() || enemy.CurrentState == EnemyState.Stunned) return;
            var survivors = new List<PlayerAvatar>();
            // Survivors are players who are not disabled and not on the monster team.
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList()) if (player && !NativeActions.Read(player, "isDisabled", false) && !TeamBodies.IsMonster(player)) survivors.Add(player);
            Vector3 origin = monster.Body.transform.position;
            float distance = Closest(origin, survivors);
            // The Tick retreats after at least 2 seconds if the nearest survivor is 8 or more
            // units away and no one sees it. With no survivors the distance is Infinity, so it
            // retreats as soon as it is unseen.
            if (Time.time - startedAt >= 2f && distance >= 8f && !NativeActions.Read(enemy.GetComponent<EnemyOnScreen>(), "OnScreenAny", false)) {
                Session.Current.Retreat(enemy, false);
                monster.Parent.SpawnedTimerSet(0f);
                Plugin.Instance.Report("Tick completed its escape; native despawn requested.");
                return;
            }
            monster.Navigation.OverrideAgent(4f, 12f, 0.25f);
            Rotate.Invoke(tick, null);
            SemiFunc.EnemyCartJump(enemy);
            NavMeshAgent agent = tick.GetComponent<NavMeshAgent>();
            // Replans at most once every 3 seconds, and only on a usable NavMesh agent that has no
            // path still being computed.
            if (!agent || !agent.enabled || !agent.isOnNavMesh || agent.pathPending || Time.time < nextPlanAt) return;
            nextPlanAt = Time.time + 3f;
            bool blockedNow = NotMoving(monster.Body) > 2f;
            // The current route is kept while it is complete, the Tick is more than 2 units from
            // its destination (squared 4), and it is not stuck.
            if (agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete && (origin - lastDestination).sqrMagnitude > 4f && !blockedNow) return;
            // When the body has not moved for over 2 seconds, the point it was heading to is
            // skipped for 12 seconds.
            if (blockedNow && destinationId != 0) blocked[destinationId] = Time.time + 12f;
            var points = new List<LevelPoint>(Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None));
            // Sorts in descending order of distance to the nearest survivor, so the safest points
            // are tried first.
            points.Sort((a, b) => Closest(b.transform.position, survivors).CompareTo(Closest(a.transform.position, survivors)));
            var path = new NavMeshPath();
            var filter = new NavMeshQueryFilter { agentTypeID = agent.agentTypeID, areaMask = agent.areaMask };
            foreach (LevelPoint point in points) {
                if (blocked.TryGetValue(point.GetInstanceID(), out float until) && Time.time < until) continue;
                // Points within 3 units are skipped, since they would give almost no movement.
                if ((point.transform.position - origin).sqrMagnitude < 9f) continue;
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 2f, filter) || !agent.CalculatePath(hit.position, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                lastDestination = hit.position; destinationId = point.GetInstanceID();
                // Resetting notMovingTimer gives the new route a full 2 seconds before it can
                // count as stuck.
                monster.Navigation.SetDestination(lastDestination); NotMoving(monster.Body) = 0f;
                return;
            }
        }

        private static float Closest(Vector3 point, List<PlayerAvatar> survivors) {
            // Returns Infinity when there are no survivors.
            float nearest = Mathf.Infinity;
            foreach (PlayerAvatar player in survivors) nearest = Mathf.Min(nearest, Vector3.Distance(point, player.transform.position));
            return nearest;
        }
    }
}
