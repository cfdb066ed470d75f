/*
 * Stops the enemy on-screen check from treating the local player as a viewer while that player is
 * a monster, by rewriting the coroutine behind EnemyOnScreen.Logic.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RepoPvp
{
    [HarmonyPatch]
    internal static class MonsterGaze
    {
        private static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(
            AccessTools.Method(typeof(EnemyOnScreen), "Logic"));
        internal static bool CanObserve(PlayerAvatar player) => player && !TeamBodies.IsMonster(player);

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Replaces the Unity existence test on PlayerAvatar.instance with CanObserve.
            // CanObserve takes the same argument and also returns false for monster players.
            var code = new List<CodeInstruction>(instructions);
            var instance = AccessTools.Field(typeof(PlayerAvatar), nameof(PlayerAvatar.instance));
            var exists = AccessTools.Method(typeof(UnityEngine.Object),
                "op_Implicit", new[] { typeof(UnityEngine.Object) });
            var observer = AccessTools.Method(typeof(MonsterGaze), nameof(CanObserve));
            int changed = 0;
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].opcode == OpCodes.Ldsfld && Equals(code[i].operand, instance) &&
                    code[i + 1].Calls(exists))
                {
                    code[i + 1].operand = observer;
                    changed++;
                }
            }
            // Exactly one match is required, so a changed coroutine stops patching instead of
            // being rewritten wrongly.
            if (changed != 1)
                throw new InvalidOperationException("Unsupported native EnemyOnScreen local gaze check: " + changed);
            return code;
        }
    }
}
