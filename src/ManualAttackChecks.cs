/*
 * Gates selected native attack-decision and vision methods behind ManualAttacks.Requested. Their
 * bodies run only for enemies nobody controls, or for the controller named by the current request.
 * Otherwise they are skipped with a false result.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RepoPvp;

[HarmonyPatch]
internal static class ManualAttackChecks {
    /// <summary>
    /// All Snatcher names must resolve, or MissingMethodException is thrown; the BombThrower and
    /// HeadGrabber lookups are yielded without that check.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        foreach (var name in new[] {
                     "TongueAttackCheck", "TryStartDefensiveAttack",
                     "BackKickApproachTry", "FrontPunchTry",
                     "FrustratedPhysObjectAttackTry", "StuckPhysObjectAttackCheck",
                     "SetStateTongueAttackTellPlayer", "SetStateTongueAttackTellPhysObject"
                 })
            yield return AccessTools.Method(typeof(EnemySnatcher), name) ??
                throw new System.MissingMethodException(nameof(EnemySnatcher), name);
        foreach (var name in new[] { "AttackSetLogic", "MeleeSetLogic" })
            yield return AccessTools.Method(typeof(EnemyBombThrower), name);
        yield return AccessTools.Method(typeof(EnemyHeadGrabber), "AttackSet");
        yield return AccessTools.Method(typeof(EnemyHeadGrabber), "NearbyHeadLogic");
    }

    /// <summary>
    /// Returning true lets the original run and produce its own result; returning false skips it
    /// and leaves false as the result.
    /// </summary>
    [HarmonyPrefix]
    private static bool Check(Component __instance, ref bool __result) {
        if (ManualAttacks.Requested(__instance)) { return true; }
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class ManualAttackPerception {
    private static IEnumerable<MethodBase> TargetMethods() {
        // Copies Controllers, so adding EnemySnatcher leaves the shared array unchanged.
        var types = new List<System.Type>(ManualAttacks.Controllers);
        types.Add(typeof(EnemySnatcher));
        foreach (var type in types) {
            foreach (var name in new[] { "OnVision", "OnVisionTrigger", "OnVisionTriggered" }) {
                var method = AccessTools.GetDeclaredMethods(type)
                    .Find(candidate => candidate.Name == name);
                // EnemyValuableThrower is passed over, and only void handlers whose declared name
                // matches exactly are patched, so one type may yield up to three.
                if (type != typeof(EnemyValuableThrower) && method != null && method.ReturnType == typeof(void)) {
                    yield return method;
                }
            }
        }
    }

    [HarmonyPrefix]
    private static bool Perception(Component __instance) {
        return ManualAttacks.Requested(__instance);
    }
}
