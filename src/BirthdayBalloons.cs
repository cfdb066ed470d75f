/*
 * Controls balloon placement by a piloted Birthday Boy. Placement is allowed only on request and,
 * after each placement, only once Recovery seconds have passed. Read works out a BalloonState from
 * the native state, the marker's remaining cooldown and whether any free spawn point is away from
 * a door. Place uses Read to either return a message or switch the monster into PlaceBalloon. A
 * Harmony prefix on UpdateState filters transitions for host-owned instances, and its postfix
 * starts the cooldown when a placement ends in Idle.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoPvp;

/// <summary>
/// What the balloon key would do now. Sent as one byte, so the values stay 0 to 4.
/// </summary>
internal enum BalloonState { Ready, Cooldown, Placing, NoSpace, Busy }

// Keeps native balloon recovery and prevents free placement. The marker exists
// only on the host-owned Birthday Boy.
internal sealed class BirthdayBalloons : MonoBehaviour
{
    /// <summary>
    /// Cooldown length in unscaled seconds, counted from the moment placement returns to Idle.
    /// </summary>
    internal const float Recovery = 8f;
    private float readyAt;

    internal static BalloonState Read(Monster monster, out float seconds)
    {
        var boy = (EnemyBirthdayBoy)monster.Controller;
        var marker = boy.GetComponent<BirthdayBalloons>();
        // Without a marker, no placement has finished yet, so the cooldown is zero.
        seconds = marker ? Mathf.Max(0f, marker.readyAt - Time.unscaledTime) : 0f;
        // Placing is checked before the cooldown, so an ongoing placement reports Placing even
        // though no cooldown has started yet.
        if (boy.currentState == EnemyBirthdayBoy.State.PlaceBalloon) return BalloonState.Placing;
        if (seconds > 0f) return BalloonState.Cooldown;
        if (!monster.CanAttack || !Passive(boy.currentState)) return BalloonState.Busy;
        // If the native call does not return a List<int>, the result falls through to NoSpace.
        if (NativeActions.Call(boy, "GetNonCollidingBalloonSpawnPoints") is List<int> points)
        {
            foreach (var index in points)
            {
                // The first free spawn point that is not near a door is enough to report Ready.
                if (!(bool)NativeActions.Call(boy, "NearbyDoor", boy.balloonSpawnPoints[index].position))
                    return BalloonState.Ready;
            }
        }
        return BalloonState.NoSpace;
    }

    internal static bool Place(Monster monster, out string message)
    {
        var state = Read(monster, out var seconds);
        if (state != BalloonState.Ready)
        {
            // Example: 2.3 s of cooldown left gives "Balloons ready in 3s." because the seconds
            // are rounded up.
            message = state == BalloonState.Cooldown
                ? "Balloons ready in " + Mathf.CeilToInt(seconds) + "s."
                : state == BalloonState.NoSpace ? "Move somewhere with space for balloons." :
                "Finish the current action before placing balloons.";
            return false;
        }
        NativeActions.Write(monster.Controller, "SkipStateImpulse", false);
        bool ok = NativeActions.SetState(monster, "PlaceBalloon");
        message = ok ? "Placing balloons." : "Balloon placement is unavailable.";
        return ok;
    }

    private static bool Passive(EnemyBirthdayBoy.State state) =>
        state == EnemyBirthdayBoy.State.Roam ||
        state == EnemyBirthdayBoy.State.RoamFast ||
        state == EnemyBirthdayBoy.State.Sneak ||
        state == EnemyBirthdayBoy.State.Investigate ||
        state == EnemyBirthdayBoy.State.Wander;

    /// <summary>
    /// Disabling the object clears the cooldown.
    /// </summary>
    private void OnDisable() => readyAt = 0f;

    [HarmonyPatch(typeof(EnemyBirthdayBoy), "UpdateState")]
    private static class Placement
    {
        [HarmonyPrefix]
        private static bool Before(EnemyBirthdayBoy __instance, EnemyBirthdayBoy.State __0, out bool __state)
        {
            var session = Session.Current;
            var owned = session && session.IsHost && Session.Playing && session.OwnsController(__instance);
            // __state marks a change from PlaceBalloon to Idle so that the postfix knows a
            // placement is finishing.
            __state = owned && __instance.currentState == EnemyBirthdayBoy.State.PlaceBalloon &&
                __0 == EnemyBirthdayBoy.State.Idle;
            // Instances that are not owned, and instances with a pending manual attack request,
            // run the native update unchanged.
            if (!owned || ManualAttacks.HasRequest(__instance)) return true;
            if (__0 == EnemyBirthdayBoy.State.Attack) return false;
            // Example: Roam to PlaceBalloon returns false and skips the native update.
            // PlaceBalloon to PlaceBalloon, or Attack to PlaceBalloon, is allowed.
            return __0 != EnemyBirthdayBoy.State.PlaceBalloon ||
                __instance.currentState == EnemyBirthdayBoy.State.PlaceBalloon ||
                __instance.currentState == EnemyBirthdayBoy.State.Attack;
        }

        [HarmonyPostfix]
        private static void After(EnemyBirthdayBoy __instance, bool __state)
        {
            // The postfix also checks that the instance actually ended in Idle before starting the
            // cooldown.
            if (!__state || __instance.currentState != EnemyBirthdayBoy.State.Idle) return;
            var marker = __instance.GetComponent<BirthdayBalloons>() ??
                __instance.gameObject.AddComponent<BirthdayBalloons>();
            marker.readyAt = Time.unscaledTime + Recovery;
        }
    }
}
