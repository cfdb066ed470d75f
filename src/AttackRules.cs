/*
 * Decides whether a piloted monster may switch between its native AI states on its own, so that
 * attack states only begin on request. AllowTransition lets through every requested change and
 * every change for a kind listed in ControlRules.AutomaticStance. For other kinds it blocks the
 * entry states of each attack and allows the later states only from the state that comes before
 * them. RecoveryState returns a replacement state name for two specific transitions and null for
 * all others.
 */
namespace RepoPvp;

internal static class AttackRules
{
    /// <summary>
    /// Example for EnemyBang: an unrequested switch to FuseDelay is refused, and Fuse is accepted
    /// only from FuseDelay, so once a requested FuseDelay starts, the fuse chain can finish on its
    /// own.
    /// </summary>
    internal static bool AllowTransition(string kind, string current, string next, bool requested)
    {
        if (requested || ControlRules.AutomaticStance(kind)) return true;
        switch (kind)
        {
            // EnemyAnimal may enter WreakHavoc only from GoToPlayer, and never enters PlayerNotice
            // unrequested.
            case "EnemyAnimal": return next != "PlayerNotice" && !(next == "WreakHavoc" && current != "GoToPlayer");
            case "EnemyBang": return next != "FuseDelay" && !(next == "Fuse" && current != "FuseDelay");
            case "EnemyBeamer": return next != "AttackStart" && next != "MeleeStart" && !(next == "Melee" && current != "MeleeStart") && !(next == "Attack" && current != "AttackStart");
            case "EnemyBombThrower": return next != "Attack" && next != "Melee";
            case "EnemyBowtie": return next != "PlayerNotice" && !(next == "Yell" && current != "PlayerNotice");
            case "EnemyCeilingEye": return next != "HasTarget";
            case "EnemyFloater": return next != "ChargeAttack";
            // For EnemyGnome, AttackMove is reachable only from Notice, MoveBack or Attack, and
            // Attack only from the movement states listed.
            case "EnemyGnome": return next != "NoticeDelay" && !(next == "AttackMove" && current != "Notice" && current != "MoveBack" && current != "Attack") && !(next == "Attack" && current != "AttackMove" && current != "MoveUnder" && current != "MoveOver" && current != "MoveBack");
            case "EnemyHeadGrabber": return next != "Attack" && !(next == "GotoHead" && current != "GotoHeadOver" && current != "BackToNavmesh") && !(next == "GrabHead" && current != "GotoHead" && current != "GotoHeadOver");
            case "EnemyHeartHugger": return next != "LureStart" && next != "ChompGasp";
            case "EnemyHidden": return next != "PlayerPickup";
            case "EnemyHunter": return next != "Aim";
            case "EnemyOogly": return next != "PlayerSpotted";
            case "EnemyShadow": return next != "Slap" && next != "StuckAttack";
            case "EnemySlowMouth": return next != "Attack" && next != "Puke" && next != "IdlePuke";
            case "EnemySlowWalker": return next != "Attack" && next != "StuckAttack" && next != "LookUnderAttack";
            case "EnemySpinny": return next != "WaitForRoulette";
            case "EnemyThinMan": return next != "Notice";
            // The Tick chain Notice, Tumble, Bite, RideVehicle can only move forward from a state
            // earlier in that chain, and Notice itself needs a request.
            case "EnemyTick": return next != "Notice" && !(next == "Tumble" && current != "Notice") && !(next == "Bite" && current != "Notice" && current != "Tumble") && !(next == "RideVehicle" && current != "Notice" && current != "Tumble" && current != "Bite");
            // For EnemyTricycle, BellRing2 and BellRing3 follow only from the ring before them, so
            // the bells play in order once a requested BellRing starts.
            case "EnemyTricycle": return next != "StateBeforeAttack" && next != "BellRing" && !(next == "BellRing2" && current != "BellRing") && !(next == "BellRing3" && current != "BellRing2");
            case "EnemyTumbler": return next != "Tell";
            case "EnemyUpscream": return next != "Attack";
            case "EnemyValuableThrower": return next != "Throw";
            // Kinds that are not listed keep every native transition.
            default: return true;
        }
    }

    internal static string RecoveryState(string kind, string current, string next)
    {
        // Gnome going from AttackDone to AttackMove would be refused by AllowTransition because
        // AttackDone is not an allowed source, so "Move" is returned instead.
        if (kind == "EnemyGnome" && current == "AttackDone" && next == "AttackMove") return "Move";
        // Tricycle going from BellRing3 to StateBeforeAttack is always refused unrequested, so
        // "Roam" is returned instead.
        if (kind == "EnemyTricycle" && current == "BellRing3" && next == "StateBeforeAttack") return "Roam";
        return null;
    }
}
