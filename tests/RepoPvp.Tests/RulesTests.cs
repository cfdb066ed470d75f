/*
 * Unit tests for the pure rule classes, without a scene: ControlRules (cycling, input bounds,
 * sequence order, state names, retreat completion, ping clipping, echo timing), TeamRoster
 * (capacity, toggling, reconciling, importing), AttackRules and ItemRules. Each call is checked
 * against hand-picked boundary values.
 */
using System.Collections.Generic;
using RepoPvp;
using Xunit;

namespace RepoPvp.Tests;

public class ControlRulesTests
{
    [Fact]
    public void CycleWrapsBothWaysAndStartsAtAnEndWhenTheCurrentIsGone()
    {
        var mobs = new List<int> { 3, 5, 9 };
        // 9 is last, so stepping forward wraps to 3, and 3 stepping back wraps to 9. The current
        // id 7 is not in the list, so forward starts at the first id and back at the last. An
        // empty list gives 0, meaning no mob.
        Assert.Equal(3, ControlRules.Cycle(mobs, 9, 1));
        Assert.Equal(9, ControlRules.Cycle(mobs, 3, -1));
        Assert.Equal(3, ControlRules.Cycle(mobs, 7, 1));
        Assert.Equal(9, ControlRules.Cycle(mobs, 7, -1));
        Assert.Equal(0, ControlRules.Cycle(new List<int>(), 3, 1));
    }

    [Fact]
    public void ValidInputBoundsMoveYawAndPitch()
    {
        // Movement may exceed 1 slightly (1.01 passes, 1.02 fails). Yaw must lie in [0, 360),
        // pitch within ±80, and NaN fails.
        Assert.True(ControlRules.ValidInput(1.01f, -1f, 0f, 80f));
        Assert.False(ControlRules.ValidInput(1.02f, 0f, 0f, 0f));
        Assert.False(ControlRules.ValidInput(0f, 0f, 360f, 0f));
        Assert.False(ControlRules.ValidInput(0f, 0f, -0.1f, 0f));
        Assert.False(ControlRules.ValidInput(0f, 0f, 10f, -80.5f));
        Assert.False(ControlRules.ValidInput(float.NaN, 0f, 10f, 0f));
        Assert.False(ControlRules.ValidAction(2, 10f, 0f));
    }

    [Fact]
    public void NewSequenceIsWrapSafeAndRejectsRepeats()
    {
        // The first argument is the incoming number and the second the last one seen. MinValue
        // counts as newer than MaxValue, as after overflow, while equal or older values are
        // refused.
        Assert.True(ControlRules.NewSequence(int.MinValue, int.MaxValue));
        Assert.False(ControlRules.NewSequence(5, 5));
        Assert.False(ControlRules.NewSequence(4, 5));
    }

    [Fact]
    public void RetreatAndAvailabilityFollowTheStateNames()
    {
        // A null state is not a retreat, but it does count as unavailable.
        Assert.True(ControlRules.IsRetreat("LeaveStart"));
        Assert.True(ControlRules.IsRetreat("RiderPanic"));
        Assert.False(ControlRules.IsRetreat(null));
        Assert.False(ControlRules.IsRetreat("Idle"));
        Assert.True(ControlRules.IsUnavailable(null));
        Assert.True(ControlRules.IsUnavailable("SpawnDone"));
        Assert.True(ControlRules.IsUnavailable("AppearAtLevelPoint"));
        Assert.False(ControlRules.IsUnavailable("Roam"));
    }

    [Fact]
    public void GroupRetreatCompletesOnlyOutsideLeave()
    {
        // A null director plan or Leave is never complete. In the Idle/Idle case the time passes
        // at 2.05 and fails at 2.1, and NaN never completes.
        Assert.False(ControlRules.GroupRetreatComplete(null, "Idle", 0f, true));
        Assert.False(ControlRules.GroupRetreatComplete("Leave", "Idle", 0f, true));
        Assert.True(ControlRules.GroupRetreatComplete("Attack", "Roam", 50f, false));
        Assert.True(ControlRules.GroupRetreatComplete("Idle", "Roam", 50f, true));
        Assert.True(ControlRules.GroupRetreatComplete("Idle", "Idle", 2.05f, false));
        Assert.False(ControlRules.GroupRetreatComplete("Idle", "Idle", 2.1f, false));
        Assert.False(ControlRules.GroupRetreatComplete("Idle", "Idle", float.NaN, false));
        Assert.False(ControlRules.GroupRetreatComplete("Idle", "Roam", 1f, false));
        // Only a plan other than Leave, Idle or empty supersedes a pending group retreat.
        Assert.True(ControlRules.GroupRetreatSuperseded("Attack"));
        Assert.False(ControlRules.GroupRetreatSuperseded("Leave"));
        Assert.False(ControlRules.GroupRetreatSuperseded("Idle"));
        Assert.False(ControlRules.GroupRetreatSuperseded(""));
    }

    [Fact]
    public void SteeringNeedsAGenericOrAKindStance()
    {
        Assert.True(ControlRules.CanSteer("Roam"));
        Assert.False(ControlRules.CanSteer("PlayerNotice"));
        // Kind-specific stances steer only for their own kind.
        Assert.True(ControlRules.SteeringStance("EnemyDuck", "ChaseNavmesh"));
        Assert.True(ControlRules.SteeringStance("EnemyValuableThrower", "TargetPlayer"));
        Assert.False(ControlRules.SteeringStance("EnemyAnimal", "Attack"));
    }

    [Fact]
    public void ClipPingSegmentKeepsThePartWithinEightMetres()
    {
        // From (-10,0,0) to (10,0,0) seen from the origin: the points at -8 and +8.
        Assert.True(ControlRules.ClipPingSegment(100f, 400f, -200f, out var start, out var end));
        Assert.Equal(0.1f, start, 4);
        Assert.Equal(0.9f, end, 4);
        // From (-10,9,0) to (10,9,0) passes 9 m away.
        Assert.False(ControlRules.ClipPingSegment(181f, 400f, -200f, out _, out _));
        // A zero-length segment is a point: the distance alone decides.
        Assert.True(ControlRules.ClipPingSegment(63f, 0f, 0f, out start, out end));
        Assert.Equal((0f, 1f), (start, end));
        Assert.False(ControlRules.ClipPingSegment(65f, 0f, 0f, out _, out _));
    }

    [Fact]
    public void EchoRemainingCountsDownFromTwoSeconds()
    {
        // The first argument minus the second, in milliseconds, is subtracted from 2 s, and the
        // result is clamped to 0–2. So 500 ms gives 1.5, a negative gap gives 2, and 4000 ms gives
        // 0.
        Assert.Equal(1.5f, ControlRules.EchoRemaining(1500, 1000), 4);
        Assert.Equal(2f, ControlRules.EchoRemaining(1000, 1200), 4);
        Assert.Equal(0f, ControlRules.EchoRemaining(5000, 1000), 4);
    }
}

public class TeamRosterTests
{
    [Fact]
    public void CapacityIsOneSlotUpToFourPlayersAndTwoFromFive()
    {
        // One player gives no slot, two to four players give one, and five give two.
        Assert.Equal(0, TeamRoster.Capacity(1));
        Assert.Equal(1, TeamRoster.Capacity(2));
        Assert.Equal(1, TeamRoster.Capacity(4));
        Assert.Equal(2, TeamRoster.Capacity(5));
    }

    [Fact]
    public void ToggleJoinsLeavesAndRefusesAFullTeam()
    {
        var roster = new TeamRoster();
        // Actor 0 is invalid, and so is a second argument of 3. The team is full once actor 1
        // holds the single slot. Leaving succeeds even with a second argument of 0, and each
        // accepted change advances Clock.
        Assert.Equal(TeamChoice.Invalid, roster.Toggle(0, 1));
        Assert.Equal(TeamChoice.Invalid, roster.Toggle(1, 3));
        Assert.Equal(TeamChoice.Joined, roster.Toggle(1, 1));
        Assert.Equal(TeamChoice.Full, roster.Toggle(2, 1));
        Assert.Equal(TeamChoice.Left, roster.Toggle(1, 0));
        Assert.Equal(0, roster.Count);
        Assert.Equal(2, roster.Clock);
    }

    [Fact]
    public void ReconcileDropsDepartedPlayersThenTheHighestActorsUnlessLocked()
    {
        var roster = new TeamRoster();
        roster.Toggle(3, 2);
        roster.Toggle(5, 2);
        // Reconcile takes the present actors, the capacity and the lock. It returns the dropped
        // actors: over capacity the highest actor goes. When locked, nothing is trimmed, but
        // departed actors are still dropped.
        Assert.Equal(new[] { 5 }, roster.Reconcile(new[] { 3, 5 }, 1, false));
        roster.Toggle(5, 2);
        Assert.Empty(roster.Reconcile(new[] { 3, 5 }, 1, true));
        Assert.Equal(new[] { 3 }, roster.Reconcile(new[] { 5 }, 1, true));
        Assert.Equal(5, roster.First.Actor);
    }

    [Fact]
    public void ImportValidatesTheWholePayloadBeforeChangingAnything()
    {
        var roster = new TeamRoster();
        roster.Toggle(1, 1);
        // A duplicated mob 7, a payload that is not whole triples, and the three-member payload
        // are all refused. A refusal leaves actor 1 in place.
        Assert.False(roster.Import(new[] { 2, 7, 1, 3, 7, 1 }, 9));
        Assert.False(roster.Import(new[] { 2, 7 }, 9));
        Assert.False(roster.Import(new[] { 1, 0, 1, 2, 0, 1, 3, 0, 1 }, 9));
        Assert.NotNull(roster.Find(1));
        // A successful import replaces the whole roster, takes the given clock, and is returned
        // unchanged by Snapshot.
        Assert.True(roster.Import(new[] { 2, 7, 4, 3, 0, 4 }, 9));
        Assert.Null(roster.Find(1));
        Assert.Equal(7, roster.Find(2).Mob);
        Assert.Equal(9, roster.Clock);
        Assert.Equal(new[] { 2, 7, 4, 3, 0, 4 }, roster.Snapshot());
    }
}

public class AttackRulesTests
{
    [Fact]
    public void UnrequestedOpeningsAreRefusedAndFollowUpsNeedTheirLeadIn()
    {
        // An opening such as PlayerNotice needs the request flag. A follow-up such as WreakHavoc
        // is allowed only from its lead-in state, and unknown kinds are not restricted.
        Assert.False(AttackRules.AllowTransition("EnemyAnimal", "Roam", "PlayerNotice", false));
        Assert.True(AttackRules.AllowTransition("EnemyAnimal", "Roam", "PlayerNotice", true));
        Assert.True(AttackRules.AllowTransition("EnemyAnimal", "GoToPlayer", "WreakHavoc", false));
        Assert.False(AttackRules.AllowTransition("EnemyAnimal", "Roam", "WreakHavoc", false));
        Assert.True(AttackRules.AllowTransition("EnemyTick", "Tumble", "Bite", false));
        Assert.False(AttackRules.AllowTransition("EnemyTick", "Roam", "Bite", false));
        Assert.True(AttackRules.AllowTransition("EnemyDuck", "Idle", "AttackStart", false));
        Assert.True(AttackRules.AllowTransition("EnemyUnknown", "Idle", "Attack", false));
    }

    [Fact]
    public void RecoveryStateSubstitutesOnlyItsTwoPairs()
    {
        // The arguments are the kind, the current state and the target state. Only these two pairs
        // are given a substitute, and anything else returns null.
        Assert.Equal("Move", AttackRules.RecoveryState("EnemyGnome", "AttackDone", "AttackMove"));
        Assert.Equal("Roam", AttackRules.RecoveryState("EnemyTricycle", "BellRing3", "StateBeforeAttack"));
        Assert.Null(AttackRules.RecoveryState("EnemyGnome", "Attack", "AttackMove"));
    }
}

public class ItemRulesTests
{
    [Fact]
    public void WeaponsAreBlockedWithTheirExemptions()
    {
        // The arguments are category, item name and prefab path.
        Assert.True(ItemRules.Blocked("gun", "Handgun", "Item Gun Handgun"));
        Assert.False(ItemRules.Blocked("grenade", "Gun Grenade", "Cart Cannon"));
        Assert.True(ItemRules.Blocked("launcher", "Grenade Launcher", "x"));
        Assert.False(ItemRules.Blocked("launcher", "Magic Staff", "x"));
        Assert.True(ItemRules.Blocked("cart", "Cart_Cannon", "x"));
        Assert.True(ItemRules.Blocked("cart", "Cart-Laser", "x"));
        Assert.True(ItemRules.Blocked("melee", "Sledge Hammer", "x"));
        Assert.False(ItemRules.Blocked("melee", "Inflatable Hammer", "x"));
        Assert.False(ItemRules.Blocked("melee", "Baseball Bat", "x"));
        // "staff" exempts launchers only, "hammer" counts for melee only, and the prefab path alone can match.
        Assert.True(ItemRules.Blocked("gun", "Staff Gun", "x"));
        Assert.False(ItemRules.Blocked("tool", "Hammer", "x"));
        Assert.True(ItemRules.Blocked("cart", "Item", "Items/Item Cart Cannon"));
    }
}
