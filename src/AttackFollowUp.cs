/*
 * Keeps retrying a requested primary attack for a piloted monster until the monster is in the
 * state the attack needs. Schedule records the pilot's actor, epoch and mob on a component on the
 * monster's controller. Each frame, Update checks that the same pilot still drives the same
 * monster on the host. Every 0.1 s it tries the attack, and it removes itself after a success, an
 * exception or 10 s.
 */
using System;
using UnityEngine;

namespace RepoPvp;

internal sealed class AttackFollowUp : MonoBehaviour
{
    private int actor;
    private int epoch;
    private int mob;
    private string readyState;
    private float expires;
    private float nextAttempt;

    internal static void Schedule(Monster monster, string ready)
    {
        var session = Session.Current;
        var pilot = session ? session.PilotFor(monster.Controller) : null;
        if (pilot == null) return;
        // An existing component is reused, so a second Schedule overwrites the pending request
        // instead of adding another.
        var follow = monster.Controller.GetComponent<AttackFollowUp>() ??
            monster.Controller.gameObject.AddComponent<AttackFollowUp>();
        follow.actor = pilot.Actor;
        // Epoch and mob are captured so that Update drops the request if the pilot has since moved
        // to another monster.
        follow.epoch = pilot.Epoch;
        follow.mob = pilot.Mob;
        follow.readyState = ready;
        follow.expires = Time.unscaledTime + 10f;
        follow.nextAttempt = Time.unscaledTime + 0.1f;
    }

    private void Update()
    {
        var session = Session.Current;
        var pilot = session ? session.Teams.Find(actor) : null;
        var monster = session ? session.MonsterFor(pilot) : null;
        if (!session || !session.IsHost || !Session.Playing || pilot == null ||
            pilot.Epoch != epoch || pilot.Mob != mob || monster == null ||
            !monster.CanAttack || Time.unscaledTime >= expires)
        {
            Destroy(this);
            return;
        }
        // A "Chase" request also counts as ready in "ChaseSlow". Attempts run no more often than
        // every 0.1 s.
        if (!(monster.State == readyState || (readyState == "Chase" && monster.State == "ChaseSlow")) ||
            Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 0.1f;
        try
        {
            // The component stays until TryPerform succeeds, and each failed attempt waits for the
            // next 0.1 s slot.
            if (NativeActions.TryPerform(monster, ControlRules.Primary, pilot.Yaw, pilot.Pitch, out _))
                Destroy(this);
        }
        catch (Exception exception)
        {
            session.Owner.Error("Requested attack continuation failed for " + monster.Kind + ": " + exception);
            Destroy(this);
        }
    }

    /// <summary>
    /// Disabling the controller ends the follow-up as well.
    /// </summary>
    private void OnDisable() => Destroy(this);
}
