/*
 * Holds shared constants and stateless checks for the PvP controls. These cover echo and
 * ping-pulse timing, pulse-against-segment geometry, classification of native state and kind
 * names, selection cycling, input range validation and wrap-around sequence ordering. AttackRules
 * uses AutomaticStance.
 */
using System;
using System.Collections.Generic;

namespace RepoPvp;

internal static class ControlRules
{
    internal const string Protocol = "repo-pvp/10";
    internal const float InputTimeout = 0.35f;
    internal const float EchoDuration = 2f;
    internal const float PulsePeriod = 2.5f;
    internal const float PulseDuration = 0.45f;
    internal const float PulseRadius = 8f;
    /// <summary>
    /// The two action keys, sent as one byte: the primary attack and the secondary action.
    /// </summary>
    internal const byte Primary = 0;
    internal const byte Secondary = 1;

    /// <summary>
    /// Both times are in milliseconds. Example: now 1500 and sent 1000 leave 2 - 0.5 = 1.5 s. If
    /// now is earlier than sent, the full 2 s is returned.
    /// </summary>
    internal static float EchoRemaining(int now, int sent) =>
        Math.Max(0f, EchoDuration - (Math.Max(0, now - sent) / 1000f));

    /// <summary>
    /// Solves |p + t·d|² = R² for t in [0, 1]. Here distanceSquared is |p|², lengthSquared is |d|²
    /// and dot is p·d, where p is the segment start relative to the pulse center. Example: D = 100,
    /// L = 400 and dot = -200 give center 25600 and spread 160, so start = 0.1 and end = 0.9.
    /// </summary>
    internal static bool ClipPingSegment(
        float distanceSquared,
        float lengthSquared,
        float dot,
        out float start,
        out float end)
    {
        start = 0f;
        end = 1f;
        // A segment of near-zero length counts as a point: it is kept whole if it lies inside the
        // radius.
        if (lengthSquared < 0.0000001f) return distanceSquared <= PulseRadius * PulseRadius;
        var center = (dot * dot) - (lengthSquared * (distanceSquared - (PulseRadius * PulseRadius)));
        // A negative discriminant means the line never comes within PulseRadius of the center.
        if (center < 0f) return false;
        var spread = Math.Sqrt(center);
        start = Math.Max(0f, (-dot - (float)spread) / lengthSquared);
        end = Math.Min(1f, (-dot + (float)spread) / lengthSquared);
        // False when the overlap is empty or falls outside the segment.
        return end > start;
    }

    internal static bool IsRetreat(string state) =>
        state != null &&
        (state.StartsWith("Leave", StringComparison.Ordinal) ||
         state.StartsWith("Despawn", StringComparison.Ordinal) ||
         state.StartsWith("RunAway", StringComparison.Ordinal) ||
         state == "TeleportOut" || state == "RiderPanic" ||
         state == "Dead" || state == "Death");

    /// <summary>
    /// A null state counts as unavailable. Spawn and appear states count too, along with every
    /// retreat state.
    /// </summary>
    internal static bool IsUnavailable(string state) =>
        state == null || IsRetreat(state) || state.StartsWith("Spawn", StringComparison.Ordinal) ||
        state == "PopUpSpawn" || state == "TeleportIn" ||
        state == "FindCeiling" || state == "AppearAtLevelPoint";

    /// <summary>
    /// Complete once the director is known and is no longer in Leave. That means the director moved
    /// past Idle, or the destination changed, or the member is Idle within 2.05 units of its target
    /// at a finite, non-negative distance.
    /// </summary>
    internal static bool GroupRetreatComplete(
        string directorState,
        string memberState,
        float distance,
        bool destinationChanged) =>
        directorState != null && directorState != "Leave" &&
        (directorState != "Idle" || destinationChanged ||
         (memberState == "Idle" && Finite(distance) && distance >= 0f && distance <= 2.05f));

    /// <summary>
    /// A null or empty director state never supersedes a retreat.
    /// </summary>
    internal static bool GroupRetreatSuperseded(string directorState) =>
        !string.IsNullOrEmpty(directorState) && directorState != "Leave" && directorState != "Idle";

    internal static bool AutomaticStance(string kind) =>
        kind == "EnemyDuck" || kind == "EnemyElsa" || kind == "EnemyBirthdayBoy" ||
        kind == "EnemyRunner" || kind == "EnemyRobe";

    internal static bool SteeringStance(string kind, string state) =>
        (kind == "EnemyDuck" && (state == "ChaseTowards" || state == "ChaseNavmesh")) ||
        (kind == "EnemyBirthdayBoy" && state == "Attack") ||
        (kind == "EnemyRunner" && state == "AttackPlayer") ||
        (kind == "EnemyRobe" && (state == "Attack" || state == "TargetPlayer")) ||
        (kind == "EnemyValuableThrower" && state == "TargetPlayer");

    internal static bool CanSteer(string state) =>
        state == "Idle" || state == "Roam" || state == "RoamFast" || state == "RoamAggro" ||
        state == "Investigate" || state == "InvestigateFast" || state == "InvestigateWalk" ||
        state == "Sneak" || state == "IdleSmall" || state == "RoamSmall" ||
        state == "InvestigateSmall" || state == "SeekPlayer" || state == "GoToPlayer" ||
        state == "GotoPlayer" || state == "PlayerGoTo" || state == "GoToPlayerSmall" ||
        state == "GoToPlayerBig" || state == "GoToTarget" || state == "MoveToPlayer" ||
        state == "Move" || state == "Follow" || state == "Seek" || state == "Search" ||
        state == "GoToPlayerAngry" || state == "Chase" || state == "CeilingRoam" ||
        state == "Roaming" || state == "ChaseSlow";

    /// <summary>
    /// Example with [3, 5, 8]: current 5 and direction -1 gives 3, and current 8 and direction +1
    /// wraps to 3. A current value not in the list gives the first or last entry. An empty list
    /// gives 0.
    /// </summary>
    internal static int Cycle(IReadOnlyList<int> available, int current, int direction)
    {
        if (available.Count == 0) return 0;
        var index = -1;
        for (var i = 0; i < available.Count; i++) if (available[i] == current) { index = i; break; }
        if (index < 0) return direction >= 0 ? available[0] : available[available.Count - 1];
        return available[(index + (direction < 0 ? -1 : 1) + available.Count) % available.Count];
    }

    internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Move axes allow a 1.01 tolerance above 1. Yaw must be in [0, 360) and pitch within ±80. NaN
    /// and infinity are rejected.
    /// </summary>
    internal static bool ValidInput(float moveX, float moveY, float yaw, float pitch) =>
        Finite(moveX) && Finite(moveY) && Finite(yaw) && Finite(pitch) &&
        Math.Abs(moveX) <= 1.01f && Math.Abs(moveY) <= 1.01f &&
        yaw >= 0f && yaw < 360f && Math.Abs(pitch) <= 80f;

    /// <summary>
    /// Only the two action bytes, 0 and 1, are valid. The move axes are not part of an action, so
    /// they are passed as zero.
    /// </summary>
    internal static bool ValidAction(byte action, float yaw, float pitch) =>
        action <= Secondary && ValidInput(0f, 0f, yaw, pitch);

    internal static bool NewSequence(int incoming, int previous)
    {
        // Wrap-around comparison: previous int.MaxValue and incoming int.MinValue give a distance
        // of 1, so the incoming value is newer. An equal value gives 0, and an older value gives
        // 0x80000000 or more, so both are rejected.
        var distance = unchecked((uint)(incoming - previous));
        return distance > 0 && distance < 0x80000000U;
    }
}
