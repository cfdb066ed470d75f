/*
 * Restricts controlled monsters to the state changes and attack callbacks requested for their
 * controller, and leaves enemies without a pilot to the native AI. A Request scope sets a
 * per-thread requested controller, and Requested and the state-setter prefix compare a monster's
 * controller against it. A disallowed transition is replaced by a recovery state when AttackRules
 * supplies one. Snatcher back-kick sensing is cut short by IL inserted into its method.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RepoPvp;

[HarmonyPatch]
internal static class ManualAttacks {
    internal static readonly System.Type[] Controllers = {
        typeof(EnemyAnimal), typeof(EnemyBang), typeof(EnemyBeamer),
        typeof(EnemyBombThrower), typeof(EnemyBowtie), typeof(EnemyCeilingEye),
        typeof(EnemyFloater), typeof(EnemyGnome), typeof(EnemyHeadGrabber),
        typeof(EnemyHeartHugger), typeof(EnemyHidden), typeof(EnemyHunter),
        typeof(EnemyOogly), typeof(EnemyShadow), typeof(EnemySlowMouth),
        typeof(EnemySlowWalker), typeof(EnemySpinny), typeof(EnemyThinMan),
        typeof(EnemyTick), typeof(EnemyTricycle), typeof(EnemyTumbler),
        typeof(EnemyUpscream), typeof(EnemyValuableThrower)
    };

    /// <summary>
    /// ThreadStatic gives each thread its own slot, so a request set on one thread is not seen on
    /// another.
    /// </summary>
    [System.ThreadStatic] private static Component requestedController;

    /// <summary>
    /// Saves the prior value on construction and puts it back on Dispose, so nested requests unwind
    /// to the outer controller.
    /// </summary>
    internal readonly struct Request : System.IDisposable {
        private readonly Component previous;
        internal Request(Component controller) {
            previous = requestedController;
            requestedController = controller;
        }

        public void Dispose() { requestedController = previous; }
    }

    internal static bool HasRequest(Component component) {
        return requestedController == component;
    }

    /// <summary>
    /// Returns null, leaving the native AI in charge, unless this is the host during play and a
    /// pilot is found whose monster is not an automatic-stance kind. A component with no direct
    /// pilot is matched by its EnemyParent against each pilot's monster, so other components under
    /// the same parent resolve to the same monster.
    /// </summary>
    private static Monster Controlled(Component component) {
        var session = Session.Current;
        if (!session || !session.IsHost || !Session.Playing) { return null; }

        var pilot = session.PilotFor(component);
        if (pilot == null) {
            var parent = component.GetComponentInParent<EnemyParent>();
            if (parent) {
                foreach (var player in session.Teams.Pilots) {
                    if (session.MonsterFor(player)?.Parent == parent) {
                        pilot = player;
                        break;
                    }
                }
            }
        }
        var monster = session.MonsterFor(pilot);
        return monster == null || ControlRules.AutomaticStance(monster.Kind) ? null : monster;
    }

    /// <summary>
    /// True for a component with no controlled monster; for a controlled one, true only while a
    /// Request names that monster's Controller, even if the component passed is a different one.
    /// </summary>
    internal static bool Requested(Component component) {
        var monster = Controlled(component);
        return monster == null || monster.Controller == requestedController;
    }

    private static IEnumerable<MethodBase> TargetMethods() {
        foreach (var type in Controllers) {
            MethodInfo method = null;
            // Names are tried in this order, and the first declared method with a single enum
            // parameter wins, so UpdateState beats StateSet on a type having both.
            foreach (var name in new string[] { "UpdateState", "StateSet", "SetState" }) {
                foreach (var candidate in AccessTools.GetDeclaredMethods(type)) {
                    var parameters = candidate.GetParameters();
                    if (candidate.Name == name && parameters.Length == 1 &&
                        parameters[0].ParameterType.IsEnum) {
                        method = candidate;
                        break;
                    }
                }
                if (method != null) { break; }
            }
            if (method == null) { throw new System.MissingMethodException(type.Name, "native state setter"); }
            yield return method;
        }
    }

    [HarmonyPrefix]
    private static bool Transition(Component __instance, object __0) {
        var monster = Controlled(__instance);
        if (monster == null ||
            AttackRules.AllowTransition(monster.Kind, monster.State, __0.ToString(),
                monster.Controller == requestedController)) {
            return true;
        }

        // When a change is blocked, the original setter is skipped and any recovery state is
        // applied through NativeActions; with none, no state is set here.
        var recovery = AttackRules.RecoveryState(monster.Kind, monster.State, __0.ToString());
        if (recovery != null) { NativeActions.SetState(monster, recovery); }
        return false;
    }
}

[HarmonyPatch]
internal static class ManualAttackCallbacks {
    [HarmonyPatch(typeof(EnemyHeadAnimationSystem), "ChaseBiteTrigger")]
    [HarmonyPrefix]
    private static bool Headman(EnemyHeadAnimationSystem __instance) {
        return ManualAttacks.Requested(__instance);
    }

    [HarmonyPatch(typeof(EnemyHunter), "OnInvestigate")]
    [HarmonyPrefix]
    private static bool Huntsman(EnemyHunter __instance) {
        return ManualAttacks.Requested(__instance);
    }

    [HarmonyPatch(typeof(EnemySnatcher), "BackKickSenseTick")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> KickSense(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator) {
        // After the first store to backKickSenseTimer, inserts IL meaning "if Requested(this) is
        // false, return", so the timer update itself still runs for every Snatcher.
        var timer = AccessTools.Field(typeof(EnemySnatcher), "backKickSenseTimer");
        bool guarded = false;
        foreach (var instruction in instructions) {
            yield return instruction;
            if (!guarded && instruction.opcode == OpCodes.Stfld &&
                Equals(instruction.operand, timer)) {
                guarded = true;
                var run = generator.DefineLabel();
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(ManualAttacks), "Requested"));
                yield return new CodeInstruction(OpCodes.Brtrue, run);
                yield return new CodeInstruction(OpCodes.Ret);
                // This Nop carries the branch label, so execution resumes at the original next
                // instruction; its labels list is reached through reflection.
                var target = new CodeInstruction(OpCodes.Nop);
                ((IList<Label>)AccessTools.Field(typeof(CodeInstruction), "labels")
                    .GetValue(target)).Add(run);
                yield return target;
            }
        }
        // No timer store found means no guard was inserted, so patching is stopped.
        if (!guarded) { throw new System.InvalidOperationException("Unsupported Snatcher kick-sense timers"); }
    }
}
