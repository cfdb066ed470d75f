/*
 * Harmony patches that let players steer game creatures in a networked match, plus the plugin
 * entry point that installs them. Plugin.Awake binds the control shortcuts and applies every patch
 * in the assembly. The first scene load creates a persistent runtime object holding a Session, and
 * every load then calls Session.SceneChanged. Most patches read Session.Current and fall back to
 * the game's own method when there is no session or the local client is not hosting or playing a
 * monster. Thread-static counters are raised in a prefix and lowered in a finalizer so that nested
 * calls can tell they run inside a given game method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace RepoPvp;

[HarmonyPatch]
internal static class Patches
{
    /// <summary>
    /// Depth of the current thread inside EnemyHeadGrabber.GetClosestDeathHead. HeadPlayers filters
    /// only while it is above zero, and ThreadStatic keeps other threads' calls unfiltered.
    /// </summary>
    [ThreadStatic] private static int headQueryDepth;

    [HarmonyPatch(typeof(MenuPageLobby), "Start"), HarmonyPostfix]
    private static void LobbyStarted(MenuPageLobby __instance)
    {
        // The check avoids adding a second LobbyTeams if Start runs again on the same page.
        if (!__instance.GetComponent<LobbyTeams>()) __instance.gameObject.AddComponent<LobbyTeams>();
    }

    [HarmonyPatch(typeof(EnemyHeadGrabber), "GetClosestDeathHead"), HarmonyPrefix]
    private static void BeginHeadQuery(out bool __state) { __state = true; headQueryDepth++; }

    [HarmonyPatch(typeof(EnemyHeadGrabber), "GetClosestDeathHead"), HarmonyFinalizer]
    private static void EndHeadQuery(bool __state) { if (__state) headQueryDepth = Math.Max(0, headQueryDepth - 1); }

    [HarmonyPatch(typeof(SemiFunc), "PlayerGetList"), HarmonyPostfix]
    private static void HeadPlayers(ref List<PlayerAvatar> __result)
    {
        // The list is left untouched outside a head query, when it is null, with no session, or
        // when the session's Actor is 0.
        if (headQueryDepth == 0 || __result == null || !Session.Current || Session.Current.Actor == 0) return;
        // A new list is built and assigned to __result instead of editing the returned one.
        // Monster-team bodies are left out, so the head grabber can only pick other players.
        List<PlayerAvatar> filtered = new List<PlayerAvatar>(__result.Count);
        foreach (PlayerAvatar player in __result) if (!TeamBodies.IsMonster(player)) filtered.Add(player);
        __result = filtered;
    }

    [HarmonyPatch(typeof(EnemyThinMan), "Teleport"), HarmonyPrefix]
    private static bool ThinTeleport(EnemyThinMan __instance, bool _spawn, bool _leave, ref bool __result)
    {
        // When SpeciesControls refuses, the original is skipped and the caller sees false.
        if (SpeciesControls.AllowThinTeleport(__instance, _spawn, _leave)) return true;
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(EnemyOogly), "GetRoamSteerTarget"), HarmonyPrefix]
    private static bool OoglySteerTarget(EnemyOogly __instance, Vector3 __0, ref Vector3 __result)
    {
        Session session = Session.Current;
        // The override applies only on the host, for a controller this session owns, in the
        // Slither state. In that case the steer target is the first argument returned unchanged.
        if (!session || !session.IsHost || !session.OwnsController(__instance) || __instance.currentState != EnemyOogly.State.Slither) return true;
        __result = __0;
        return false;
    }

    [HarmonyPatch(typeof(EnemySnatcher), "CeilingDestinationSet"), HarmonyPrefix]
    private static bool SnatcherCeilingDestination(EnemySnatcher __instance)
    {
        Session session = Session.Current;
        // Returns true, which runs the original, unless there is a session, it is the host, the
        // creature is on the ceiling, and the session steers it. Only then is the ceiling
        // destination skipped.
        return !session || !session.IsHost || !SpeciesControls.OnCeiling(__instance) || !session.SteersController(__instance);
    }

    [HarmonyPatch(typeof(EnemyStateInvestigate), "Set"), HarmonyPostfix]
    private static void Heard(EnemyStateInvestigate __instance, Vector3 position, bool _pathFindOnly)
    {
        // Passes each investigate position, and whether it is path-find only, on to the session.
        Session.Current?.Heard(__instance.GetComponent<Enemy>(), position, _pathFindOnly);
    }

    [HarmonyPatch(typeof(SemiFunc), "EnemyForceLeave"), HarmonyPostfix]
    private static void ForceLeave(Enemy enemy, bool __result) { if (__result) Session.Current?.Retreat(enemy, false); }

    [HarmonyPatch(typeof(EnemyGnomeDirector), "UpdateState"), HarmonyPostfix]
    private static void GnomesLeaving(EnemyGnomeDirector.State __0)
    {
        // The Leave state starts a group retreat keyed by the type name. Any other state is
        // reported as a plan change, using the enum's name.
        if (__0 == EnemyGnomeDirector.State.Leave) Session.Current?.BeginGroupRetreat("EnemyGnome");
        else Session.Current?.GroupPlanChanged("EnemyGnome", __0.ToString());
    }

    [HarmonyPatch(typeof(EnemyBangDirector), "UpdateState"), HarmonyPostfix]
    private static void BangersLeaving(EnemyBangDirector.State __0)
    {
        if (__0 == EnemyBangDirector.State.Leave) Session.Current?.BeginGroupRetreat("EnemyBang");
        else Session.Current?.GroupPlanChanged("EnemyBang", __0.ToString());
    }

    [HarmonyPatch(typeof(EnemyGnomeDirector), "SetPosition"), HarmonyPostfix]
    private static void GnomeEscapeDestination(EnemyGnomeDirector __instance, bool __result)
    {
        // currentState is read by name and compared by its string. A destination is reported only
        // when SetPosition succeeded while the group is leaving.
        if (__result && NativeActions.Read<object>(__instance, "currentState", null)?.ToString() == "Leave") Session.Current?.GroupRetreatDestinationSet("EnemyGnome");
    }

    [HarmonyPatch(typeof(EnemyBangDirector), "SetPosition"), HarmonyPostfix]
    private static void BangerEscapeDestination(EnemyBangDirector __instance, bool __result)
    {
        if (__result && NativeActions.Read<object>(__instance, "currentState", null)?.ToString() == "Leave") Session.Current?.GroupRetreatDestinationSet("EnemyBang");
    }

    [HarmonyPatch(typeof(EnemyParent), "SpawnRPC"), HarmonyPostfix]
    private static void Spawned(EnemyParent __instance)
    {
        // The spawn is recorded in SpawnLifecycle before the session is told. The true argument
        // also finds an Enemy on an inactive child.
        SpawnLifecycle.Set(__instance, true);
        Session.Current?.GroupSpawned(__instance.GetComponentInChildren<Enemy>(true));
    }

    [HarmonyPatch(typeof(EnemyParent), "Despawn"), HarmonyPrefix]
    private static void Despawn(EnemyParent __instance)
    {
        // Despawn is handled as a prefix so the session retreats the creature, with true as the
        // flag, before the parent is torn down.
        SpawnLifecycle.Set(__instance, false);
        Session.Current?.Retreat(__instance.GetComponentInChildren<Enemy>(true), true);
    }

    [HarmonyPatch(typeof(EnemyParent), "DespawnRPC"), HarmonyPostfix]
    private static void Despawned(EnemyParent __instance) { SpawnLifecycle.Set(__instance, false); }

    [HarmonyPatch(typeof(InputManager), "GetMouseX"), HarmonyPrefix]
    private static bool MouseX(ref float __result) { return FilterMouse(ref __result); }

    [HarmonyPatch(typeof(InputManager), "GetMouseY"), HarmonyPrefix]
    private static bool MouseY(ref float __result) { return FilterMouse(ref __result); }

    /// <summary>
    /// Mouse deltas are zeroed and the original is skipped only while the local player is a monster
    /// and a match is playing. In every other case the game reads the mouse normally.
    /// </summary>
    private static bool FilterMouse(ref float result)
    {
        if (!Session.Current || !Session.Current.IsLocalMonster) return true;
        if (!Session.Playing) return true;
        result = 0f; return false;
    }

    [HarmonyPatch(typeof(InputManager), "KeyDown"), HarmonyPrefix]
    private static bool KeyDown(InputKey __0, ref bool __result) { return FilterBodyInput(__0, ref __result); }

    [HarmonyPatch(typeof(InputManager), "KeyUp"), HarmonyPrefix]
    private static bool KeyUp(InputKey __0, ref bool __result) { return FilterBodyInput(__0, ref __result); }

    [HarmonyPatch(typeof(InputManager), "KeyHold"), HarmonyPrefix]
    private static bool KeyHold(InputKey __0, ref bool __result) { return FilterBodyInput(__0, ref __result); }

    private static bool FilterBodyInput(InputKey key, ref bool result)
    {
        if (!Session.Current || !Session.Current.IsLocalMonster) return true;
        // With a menu open, every key reaches the game, so menus stay usable.
        if (!Session.Playing || Session.MenuOpen()) return true;
        switch (key)
        {
            // These movement and action keys still reach the game. The switch has no default, so
            // every other key falls through to the block below and reads as false.
            case InputKey.Forward:
            case InputKey.Backward:
            case InputKey.Left:
            case InputKey.Right:
            case InputKey.Sprint:
            case InputKey.Jump:
            case InputKey.Crouch:
            case InputKey.Click:
            case InputKey.RightClick:
            case InputKey.Scroll:
            case InputKey.Slide: return true;
        }
        result = false;
        return false;
    }

    [HarmonyPatch(typeof(PlayerHealth), "Hurt"), HarmonyPrefix]
    private static bool ProtectParkedHealth(PlayerHealth __instance) { return __instance.isMenuAvatar || !TeamBodies.IsMonster(__instance.GetComponent<PlayerAvatar>()); }

    [HarmonyPatch(typeof(PlayerAvatar), "PlayerDeath"), HarmonyPrefix]
    private static bool PreventBodyDeath(PlayerAvatar __instance) { return !TeamBodies.IsMonster(__instance); }

    [HarmonyPatch(typeof(Sound), "Play", new Type[] { typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(float) }), HarmonyPostfix]
    private static void SoundStarted(Sound __instance, AudioSource __result)
    {
        // Only the five-argument Play overload is patched. The flag passed along tells whether the
        // sound's type is SoundEffect.
        if (__result) MonsterAudio.Classify(__result, __instance.Type == AudioManager.AudioType.SoundEffect);
    }
}

[HarmonyPatch]
internal static class PlayerControlPatches
{
    /// <summary>
    /// Raised while AgentMove runs on a player-navigated agent, so that SetDestination and
    /// ResetPath called from inside it still run.
    /// </summary>
    [ThreadStatic] private static int restoringPath;
    /// <summary>
    /// Raised only by ThrowHeld, so that WaitForThrow lets a requested Throw transition through.
    /// </summary>
    [ThreadStatic] private static int requestedThrow;
    /// <summary>
    /// Raised while StateGoToTarget runs on a piloted creature; WaitForThrow checks it.
    /// </summary>
    [ThreadStatic] private static int rugratApproach;

    /// <summary>
    /// A pilot is looked up only on the host while a match is playing. The monster is fetched even
    /// for a null pilot. Returns true only for a non-null monster whose CanAct is set, and the out
    /// values may be non-null when it returns false.
    /// </summary>
    private static bool Pilot(Component component, out Monster monster, out RepoPvp.Pilot pilot)
    {
        Session session = Session.Current;
        pilot = session && session.IsHost && Session.Playing ? session.PilotFor(component) : null;
        monster = session ? session.MonsterFor(pilot) : null;
        return monster != null && monster.CanAct;
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "SetDestination"), HarmonyPrefix]
    private static bool Destination(EnemyNavMeshAgent __instance) { return restoringPath > 0 || !Session.Current || !Session.Current.PlayerNavigation(__instance); }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "ResetPath"), HarmonyPrefix]
    private static bool ResetPath(EnemyNavMeshAgent __instance) { return restoringPath > 0 || !Session.Current || !Session.Current.PlayerNavigation(__instance); }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "Stop"), HarmonyPrefix]
    private static bool Stop(EnemyNavMeshAgent __instance, float __0) { return __0 <= 0f || !Session.Current || !Session.Current.PlayerNavigation(__instance); }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "AgentMove"), HarmonyPrefix]
    private static void RestorePathStart(EnemyNavMeshAgent __instance, out bool __state)
    {
        // __state records whether the counter was raised, so the finalizer lowers it only then,
        // even when AgentMove throws.
        __state = Session.Current && Session.Current.PlayerNavigation(__instance);
        if (__state) restoringPath++;
    }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "AgentMove"), HarmonyFinalizer]
    private static void RestorePathEnd(bool __state) { if (__state) restoringPath--; }

    [HarmonyPatch(typeof(EnemyNavMeshAgent), "CanReach"), HarmonyPrefix]
    private static bool CanReach(EnemyNavMeshAgent __instance, ref bool __result)
    {
        if (!Session.Current || !Session.Current.PlayerNavigation(__instance)) return true;
        NavMeshAgent agent = __instance.GetComponent<NavMeshAgent>();
        // For player-navigated agents, CanReach is false only when an enabled agent has a finished
        // path that is not complete. A missing or disabled agent, a pending path, or no path all
        // count as reachable.
        __result = !agent || !agent.enabled || agent.pathPending || !agent.hasPath || agent.pathStatus == NavMeshPathStatus.PathComplete;
        return false;
    }

    [HarmonyPatch(typeof(EnemyDuck), "StateChaseTowards"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> DuckMovement(IEnumerable<CodeInstruction> instructions)
    {
        int count = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // Each call to MoveTowards(Vector3, Vector3, float) is replaced. Its three arguments
            // stay on the stack, ldarg_0 pushes the duck instance as a fourth, and MoveDuck takes
            // exactly those.
            if (instruction.Calls(AccessTools.Method(typeof(Vector3), nameof(Vector3.MoveTowards), new Type[] { typeof(Vector3), typeof(Vector3), typeof(float) })))
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PlayerControlPatches), nameof(MoveDuck)));
                count++;
            }
            else yield return instruction;
        }
        // Exactly one call must be replaced. Otherwise patching fails, so changed game code cannot
        // be patched silently.
        if (count != 1) throw new InvalidOperationException("Unsupported duck chase movement: " + count);
    }

    /// <summary>
    /// Stands in for MoveTowards. With no steering pilot it moves exactly as the original did.
    /// </summary>
    private static Vector3 MoveDuck(Vector3 current, Vector3 target, float distance, EnemyDuck creature)
    {
        if (Pilot(creature, out Monster monster, out RepoPvp.Pilot pilot) && monster.CanSteer)
        {
            // Input older than ControlRules.InputTimeout gives zero, so stale input stops the
            // duck. MoveX and MoveY are turned by the yaw. For example, at yaw 90 with MoveY 1,
            // the input becomes (1, 0, 0).
            Vector3 input = Time.unscaledTime - pilot.LastInputAt <= ControlRules.InputTimeout ? Quaternion.Euler(0f, pilot.Yaw, 0f) * new Vector3(pilot.MoveX, 0f, pilot.MoveY) : Vector3.zero;
            // The target is placed 10 units along the input, at the original target's height.
            // MoveTowards still caps the step at distance, so speed is unchanged. With zero input
            // the duck only closes the height gap.
            float height = target.y; target = current + input * 10f; target.y = height;
        }
        return Vector3.MoveTowards(current, target, distance);
    }

    [HarmonyPatch(typeof(EnemyDuck), "RotationLogic"), HarmonyPrefix]
    private static bool DuckRotation(EnemyDuck __instance) { return Rotation(__instance); }

    [HarmonyPatch(typeof(EnemyRobe), "RotationLogic"), HarmonyPrefix]
    private static bool RobeRotation(EnemyRobe __instance) { return Rotation(__instance); }

    [HarmonyPatch(typeof(EnemyRunner), "RotationLogic"), HarmonyPrefix]
    private static bool RunnerRotation(EnemyRunner __instance) { return Rotation(__instance); }

    [HarmonyPatch(typeof(EnemyBirthdayBoy), "RotationLogic"), HarmonyPrefix]
    private static bool BirthdayRotation(EnemyBirthdayBoy __instance) { return Rotation(__instance); }

    [HarmonyPatch(typeof(EnemyValuableThrower), "PlayerLookAt"), HarmonyPrefix]
    private static bool RugratRotation(EnemyValuableThrower __instance)
    {
        // By operator precedence, the original runs unless the creature is piloted and either can
        // steer or is in the Throw state.
        if (!Pilot(__instance, out Monster monster, out RepoPvp.Pilot pilot) || !monster.CanSteer && monster.State != "Throw") return true;
        __instance.transform.rotation = Quaternion.Euler(0f, pilot.Yaw, 0f); return false;
    }

    private static bool Rotation(Component creature)
    {
        if (!Pilot(creature, out Monster monster, out RepoPvp.Pilot pilot) || !monster.CanSteer) return true;
        Quaternion rotation = Quaternion.Euler(0f, pilot.Yaw, 0f);
        // The yaw is written to the transform, and also to the creature's own rotation field when
        // the Monster exposes one.
        monster.RotationField?.SetValue(creature, rotation); creature.transform.rotation = rotation; return false;
    }

    private static bool Clown(EnemyBeamer creature, out RepoPvp.Pilot pilot)
    {
        // Clown aiming is taken over only during AttackStart, Attack and AttackEnd.
        return Pilot(creature, out Monster monster, out pilot) && (monster.State == "AttackStart" || monster.State == "Attack" || monster.State == "AttackEnd");
    }

    [HarmonyPatch(typeof(EnemyBeamer), "RotationLogic"), HarmonyPrefix]
    private static void ClownYaw(EnemyBeamer __instance) { if (Clown(__instance, out RepoPvp.Pilot pilot)) NativeActions.Write(__instance, "aimHorizontalTarget", Quaternion.Euler(0f, pilot.Yaw, 0f)); }

    [HarmonyPatch(typeof(EnemyBeamer), "VerticalAimLogic"), HarmonyPrefix]
    private static bool ClownPitch(EnemyBeamer __instance)
    {
        if (!Clown(__instance, out RepoPvp.Pilot pilot)) return true;
        Quaternion aim = Quaternion.Euler(pilot.Pitch, 0f, 0f);
        // The vertical aim is set directly from the pilot's pitch, and the original is skipped.
        NativeActions.Write(__instance, "aimVerticalTarget", aim); __instance.aimVerticalTransform.localRotation = aim; AlignLaser(__instance, pilot); return false;
    }

    [HarmonyPatch(typeof(EnemyBeamer), "RotationLogic"), HarmonyPostfix]
    private static void ClownRay(EnemyBeamer __instance) { if (Clown(__instance, out RepoPvp.Pilot pilot)) AlignLaser(__instance, pilot); }

    private static void AlignLaser(EnemyBeamer creature, RepoPvp.Pilot pilot)
    {
        // Both laser transforms take the pilot's pitch and the body's yaw, with no roll.
        Quaternion ray = Quaternion.Euler(pilot.Pitch, creature.transform.eulerAngles.y, 0f);
        creature.laserRayTransform.rotation = ray; creature.laserStartTransform.rotation = ray;
    }

    internal static bool ThrowHeld(Monster monster)
    {
        // The counter is raised around SetState, and finally restores it even if SetState throws.
        requestedThrow++;
        try { return NativeActions.SetState(monster, "Throw"); }
        finally { requestedThrow--; }
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateGoToTarget"), HarmonyPrefix]
    private static void PickupApproachStart(EnemyValuableThrower __instance, out bool __state)
    {
        __state = Pilot(__instance, out _, out _);
        if (__state) rugratApproach++;
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateGoToTarget"), HarmonyFinalizer]
    private static void PickupApproachEnd(bool __state) { if (__state) rugratApproach--; }

    [HarmonyPatch(typeof(EnemyValuableThrower), "UpdateState"), HarmonyPrefix]
    private static bool WaitForThrow(EnemyValuableThrower __instance, EnemyValuableThrower.State __0)
    {
        // While a piloted creature is approaching, a switch from TargetPlayer to EquipItem is
        // refused.
        if (rugratApproach > 0 && __0 == EnemyValuableThrower.State.EquipItem && __instance.currentState == EnemyValuableThrower.State.TargetPlayer) return false;
        Session session = Session.Current;
        Monster monster = session ? session.MonsterFor(session.PilotFor(__instance)) : null;
        // A Throw transition is blocked only when all of these hold: this is the host, the piloted
        // monster is Available, the creature is in HoldingItem, and ThrowHeld is not on the stack.
        // So a held item is thrown only on request.
        return __0 != EnemyValuableThrower.State.Throw || requestedThrow > 0 || !session || !session.IsHost || monster == null || !monster.Available || __instance.currentState != EnemyValuableThrower.State.HoldingItem;
    }

    [HarmonyPatch(typeof(EnemyValuableThrower), "StateTargetPlayer"), HarmonyPrefix]
    private static bool HeldTarget(EnemyValuableThrower __instance) { return !Pilot(__instance, out _, out _) || NativeActions.Read<PlayerAvatar>(__instance, "playerTarget", null); }

    [HarmonyPatch(typeof(EnemyValuableThrower), "Throw"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ThrowAim(IEnumerable<CodeInstruction> instructions)
    {
        // The instructions are buffered into a list so the loop can look ahead and skip
        // instructions.
        List<CodeInstruction> codes = new List<CodeInstruction>(instructions);
        FieldInfo target = AccessTools.Field(typeof(EnemyValuableThrower), "playerTarget");
        int guard = 0, aim = 0;
        for (int i = 0; i < codes.Count; i++)
        {
            // The instance is already on the stack for ldfld, so a static call that takes
            // EnemyValuableThrower consumes the same value.
            if (codes[i].opcode == OpCodes.Ldfld && Equals(codes[i].operand, target))
            {
                // A load of playerTarget followed by the bool check becomes HasThrowTarget. The
                // check itself is skipped because HasThrowTarget already returns a bool.
                if (i + 1 < codes.Count && codes[i + 1].Calls(AccessTools.Method(typeof(UnityEngine.Object), "op_Implicit")))
                {
                    codes[i].opcode = OpCodes.Call; codes[i].operand = AccessTools.Method(typeof(PlayerControlPatches), nameof(HasThrowTarget)); yield return codes[i]; i++; guard++; continue;
                }
                // A load of playerTarget whose third following instruction reads
                // Transform.position becomes ThrowPoint, which returns a Vector3. Those three
                // instructions are skipped.
                if (i + 3 < codes.Count && codes[i + 3].Calls(AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position))))
                {
                    codes[i].opcode = OpCodes.Call; codes[i].operand = AccessTools.Method(typeof(PlayerControlPatches), nameof(ThrowPoint)); yield return codes[i]; i += 3; aim++; continue;
                }
            }
            yield return codes[i];
        }
        // Exactly one guard and one aim site must be rewritten, or patching fails.
        if (guard != 1 || aim != 1) throw new InvalidOperationException("Unsupported native Rugrat throw: " + guard + "/" + aim);
    }

    /// <summary>
    /// A piloted creature always counts as having a throw target.
    /// </summary>
    private static bool HasThrowTarget(EnemyValuableThrower creature) { return Pilot(creature, out _, out _) || NativeActions.Read<PlayerAvatar>(creature, "playerTarget", null); }

    private static Vector3 ThrowPoint(EnemyValuableThrower creature)
    {
        // A piloted throw aims at NativeActions.AimPoint, built from the pilot's yaw and pitch
        // with 5f passed as given.
        if (Pilot(creature, out Monster monster, out RepoPvp.Pilot pilot)) return NativeActions.AimPoint(monster, pilot.Yaw, pilot.Pitch, 5f);
        // Without a pilot, the throw uses the target player's vision transform position.
        return NativeActions.Read<PlayerAvatar>(creature, "playerTarget", null).PlayerVisionTarget.VisionTransform.position;
    }

}

[BepInEx.BepInPlugin(Id, "R.E.P.O. Monster PvP", "0.6.3")]
public sealed class Plugin : BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// Id is also the Harmony id, so UnpatchSelf in OnDestroy removes only these patches.
    /// </summary>
    public const string Id = "telranix.repo.monsterpvp";
    internal static Plugin Instance;
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> RoleKey;
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> NextKey;
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> PreviousKey;
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> SpecialKey;
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> PrimaryKey;
    internal BepInEx.Configuration.ConfigEntry<BepInEx.Configuration.KeyboardShortcut> SecondaryKey;
    private Harmony harmony;
    private GameObject root;
    internal Session Session;

    private void Awake()
    {
        Instance = this;
        RoleKey = Config.Bind("Controls", "Join monsters", new BepInEx.Configuration.KeyboardShortcut(KeyCode.F8), "Choose the monster team in the lobby. One slot for parties up to four; two for five or six.");
        NextKey = Config.Bind("Controls", "Next monster", new BepInEx.Configuration.KeyboardShortcut(KeyCode.E), "Possess the next available monster.");
        PreviousKey = Config.Bind("Controls", "Previous monster", new BepInEx.Configuration.KeyboardShortcut(KeyCode.Q), "Possess the previous available monster.");
        SpecialKey = Config.Bind("Controls", "Relocate", new BepInEx.Configuration.KeyboardShortcut(KeyCode.R), "Use Shadow Child's teleport or Heart Hugger's burrow when idle. Native safety checks still apply.");
        PrimaryKey = Config.Bind("Controls", "Primary attack", new BepInEx.Configuration.KeyboardShortcut(KeyCode.Mouse0), "Start this creature's native primary attack. Native recovery and retreat rules still apply.");
        SecondaryKey = Config.Bind("Controls", "Secondary action", new BepInEx.Configuration.KeyboardShortcut(KeyCode.Mouse1), "Use this creature's secondary action when available.");
        harmony = new Harmony(Id);
        // PatchAll applies every patch class in the assembly, including the transpilers above.
        // Those throw here if the game code does not match their pattern.
        harmony.PatchAll(typeof(Plugin).Assembly);
        SceneManager.sceneLoaded += SceneLoaded;
        Logger.LogInfo("Monster PvP initialized; waiting for scene runtime.");
    }

    private void SceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The runtime is created once and kept across loads with DontDestroyOnLoad. Initialize
        // runs before the first SceneChanged.
        if (!root)
        {
            root = new GameObject("Monster PvP Runtime");
            DontDestroyOnLoad(root);
            Session = root.AddComponent<Session>();
            Session.Initialize(this);
        }
        Session.SceneChanged();
    }

    internal void Report(string text) { Logger.LogInfo(text); }
    internal void Error(object error) { Logger.LogError(error); }
    /// <summary>
    /// Teardown unsubscribes from scene loads, deactivates and destroys the runtime, and removes
    /// the patches. It clears Instance only when Instance still points to this plugin.
    /// </summary>
    private void OnDestroy() { SceneManager.sceneLoaded -= SceneLoaded; if (root) { root.SetActive(false); Destroy(root); } harmony?.UnpatchSelf(); if (Instance == this) Instance = null; }
}
