/*
 * Keeps a per-enemy spawned flag and drives species-specific creature actions through private
 * members of the game's enemy classes, which are looked up by reflection once when the class is
 * first used. SpawnLifecycle attaches a Spawned flag to each EnemyParent. SpeciesControls uses the
 * looked-up handles to detect retreat, read snatcher ceiling attachment, steer Oogly flight and
 * run a special relocation for Thin Man or Heart Hugger. The static requestingThinTeleport flag is
 * true only while Special invokes the Thin Man teleport, so AllowThinTeleport returns true for
 * that one call.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RepoPvp {
    internal static class SpawnLifecycle {
        private sealed class Phase { internal bool Spawned; }
        /// <summary>
        /// A ConditionalWeakTable does not keep its EnemyParent keys alive, so an entry goes away
        /// when its enemy is collected.
        /// </summary>
        private static readonly ConditionalWeakTable<EnemyParent, Phase> Phases = new();
        /// <summary>
        /// False for a destroyed or null parent, and for a parent that was never passed to Set.
        /// </summary>
        internal static bool Ready(EnemyParent parent) => parent && Phases.TryGetValue(parent, out Phase phase) && phase.Spawned;
        /// <summary>
        /// GetOrCreateValue creates the entry on first use, so even Set(parent, false) adds one.
        /// </summary>
        internal static void Set(EnemyParent parent, bool spawned) { if (parent) Phases.GetOrCreateValue(parent).Spawned = spawned; }
    }

    internal static class SpeciesControls {
        /// <summary>
        /// Binding the property getter to a typed delegate once avoids a reflection invoke on every
        /// OnCeiling call.
        /// </summary>
        private static readonly Func<EnemySnatcher, bool> SnatcherAttached = (Func<EnemySnatcher, bool>)Delegate.CreateDelegate(typeof(Func<EnemySnatcher, bool>), AccessTools.PropertyGetter(typeof(EnemySnatcher), "CeilingAttached"));
        private static readonly FieldInfo OoglyDestination = AccessTools.Field(typeof(EnemyOogly), "roamDestination");
        private static readonly FieldInfo OoglyTarget = AccessTools.Field(typeof(EnemyOogly), "currentRoamTarget");
        private static readonly MethodInfo OoglyFlight = AccessTools.Method(typeof(EnemyOogly), "PhysicsRoamMovementBehavior");
        private static readonly FieldInfo HeartDestination = AccessTools.Field(typeof(EnemyHeartHugger), "investigatePosition");
        private static readonly MethodInfo HeartState = AccessTools.Method(typeof(EnemyHeartHugger), "StateSet");
        private static readonly MethodInfo ThinTeleport = AccessTools.Method(typeof(EnemyThinMan), "Teleport");
        private static readonly MethodInfo ThinCooldown = AccessTools.Method(typeof(EnemyThinMan), "SetRoamTimer");
        private static readonly FieldInfo ThinTimer = AccessTools.Field(typeof(EnemyThinMan), "teleportRoamTimer");
        private static readonly FieldInfo ThinTeleporting = AccessTools.Field(typeof(EnemyThinMan), "teleporting");
        private static readonly FieldInfo HeartLeaving = AccessTools.Field(typeof(EnemyHeartHugger), "doLeave");
        private static readonly FieldInfo HeartDespawning = AccessTools.Field(typeof(EnemyHeartHugger), "doDespawn");
        private static readonly FieldInfo OoglyLeaving = AccessTools.Field(typeof(EnemyOogly), "doLeave");
        private static bool requestingThinTeleport;

        internal static bool RetreatRequested(Monster monster) {
            if (monster.Controller is EnemyTick tick && tick.anim && tick.anim.hasBeenFull) return true;
            // A Heart Hugger counts as retreating when its doLeave or doDespawn field is true, and
            // an Oogly when its doLeave is true.
            return (monster.Controller is EnemyHeartHugger heart && ((bool)HeartLeaving.GetValue(monster.Controller) || (bool)HeartDespawning.GetValue(monster.Controller)))
                || (monster.Controller is EnemyOogly oogly && (bool)OoglyLeaving.GetValue(monster.Controller));
        }
        internal static bool OnCeiling(EnemySnatcher creature) { return SnatcherAttached(creature); }
        internal static bool AllowThinTeleport(EnemyThinMan creature, bool spawn, bool leave) {
            Session session = Session.Current;
            // Returns false only when this session is the host, owns the Thin Man, its
            // currentState value is 0, and the teleport is neither a spawn, a leave nor requested
            // by Special. With no session the teleport is allowed.
            return spawn || leave || requestingThinTeleport || !session || !session.IsHost || !session.OwnsController(creature) || (int)creature.currentState != 0;
        }
        internal static void SteerOogly(EnemyOogly creature, Vector3 direction) {
            if (!creature.rb || !creature.physicsController) return;
            // The target is 10 units along the input direction and keeps the current roam target's
            // height if one is set. Example: position (0,2,0), direction (1,0,0), roam target y 5
            // gives (10,5,0).
            Vector3 destination = creature.rb.position + direction * 10f;
            Vector3 roamTarget = (Vector3)OoglyTarget.GetValue(creature);
            if (roamTarget != Vector3.zero) destination.y = roamTarget.y;
            OoglyDestination.SetValue(creature, destination);
            OoglyTarget.SetValue(creature, destination);
            // With almost no input and already at the target height, the body is pushed toward
            // zero velocity under a roam drag override, and the native flight routine is skipped.
            if (direction.sqrMagnitude < 0.001f && Mathf.Abs(destination.y - creature.rb.position.y) < 0.1f) {
                creature.physicsController.PhysMoveTowards(Vector3.zero, 0f, 0.2f);
                creature.physicsController.SetDragOverride("roam", 2.5f, 0.2f, 1f);
                return;
            }
            OoglyFlight.Invoke(creature, null);
        }
        /// <summary>
        /// Returns true only when an action started, and always sets a message for the player.
        /// </summary>
        internal static bool Special(Monster monster, float yaw, out string message) {
            message = "Use the attack buttons for this creature's native actions.";
            if (!monster.CanAct) { message = "This creature is immobilized."; return false; }
            if (monster.Controller is EnemyThinMan && monster.State == "Stand") {
                if ((float)ThinTimer.GetValue(monster.Controller) > 0f || (bool)ThinTeleporting.GetValue(monster.Controller)) { message = "Teleport is recovering."; return false; }
                requestingThinTeleport = true;
                bool ok;
                // The finally block clears the flag even if the invoke throws, so
                // AllowThinTeleport does not stay open.
                try { ok = (bool)ThinTeleport.Invoke(monster.Controller, new object[] { false, false }); } finally { requestingThinTeleport = false; }
                if (!ok) { message = "No safe place to relocate yet."; return false; }
                // Restarts the teleportRoamTimer that the check above reads as the cooldown.
                ThinCooldown.Invoke(monster.Controller, null);
                message = "Relocating.";
                return true;
            }
            if (monster.Controller is EnemyHeartHugger && (monster.State == "Idle" || monster.State == "Roam")) {
                // Sets the investigation point 15 units ahead along the facing yaw on the
                // horizontal plane. With yaw 90 the offset is (15,0,0).
                HeartDestination.SetValue(monster.Controller, monster.Enemy.transform.position + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * 15f);
                HeartState.Invoke(monster.Controller, new object[] { EnemyHeartHugger.State.InvestigateSet });
                message = "Burrowing toward the direction you face.";
                return true;
            }
            // Stationary creatures get this message in place of the default one.
            if (monster.Stationary) message = "Finish the current natural action before relocating.";
            return false;
        }
    }
}
