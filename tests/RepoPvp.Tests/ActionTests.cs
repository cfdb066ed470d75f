using UnityEngine;
using Xunit;

namespace RepoPvp.Tests;

/// <summary>A pilot starts its creature's native attack or action; the creature's own AI cannot start one alone.</summary>
public class ActionTests : Play
{
    // A hosted room of two with this player on the monster team, in a level with the survivor 5 m ahead of the origin.
    static void Level()
    {
        Host(2, "lobby");
        Photon.Pun.PhotonStandIn.Player(2).CustomProperties["rpvp.version"] = ControlRules.Protocol;
        Key("F8");
        Scene("level");
        HostGame.PlacePlayer(2, new Vector3(0, 0, 5));
    }

    static int Spawn(string kind, float x, float z, string state = null) => EnemyFactory.Spawn(kind, new Vector3(x, 0, z), state);
    Monster M(int id) => Creature(Session, id);
    string State(int id) => M(id).State;
    static PlayerAvatar Survivor => GameDirector.instance.PlayerList.Find(p => p.photonView.OwnerActorNr == 2);
    /// <summary>
    /// Used in a `using` block: native attacks and state changes of that creature go through only
    /// while the request is open, as the last tests show by calling the same method outside and
    /// inside one.
    /// </summary>
    ManualAttacks.Request Request(int id) => new(M(id).Controller);

    // A click, then frames enough for the plug-in's action rate.
    void Click(string button)
    {
        Key(button);
        Engine.Frames(10);
    }

    void PilotOn(int id)
    {
        // Each E press moves the pilot on; ten presses is the cap, so a creature that is never
        // reached fails the assert instead of looping.
        for (int i = 0; i < 10 && Session.MobId != id; i++) Key("E");
        Assert.Equal(id, Session.MobId);
    }

    [Fact]
    public void APilotChargesOnlyAtTheSurvivorItAimsAtAndTheAiCannotNoticeThemAlone()
    {
        Level();
        int animal = Spawn("Animal", 0, 0), loose = Spawn("Animal", 6, -6);
        // Fifteen frames let the plug-in settle on a creature; the first spawned animal is
        // expected to be the one piloted.
        Engine.Frames(15);
        Assert.Equal(animal, Session.MobId);

        Click("leftButton");
        Assert.Equal("Preparing a charge.", Session.Notice);
        Assert.Equal("PlayerNotice", State(animal));
        Click("rightButton");
        Assert.Equal("This creature uses the primary attack button.", Session.Notice);

        // The piloted animal's AI refuses PlayerNotice and stays Idle, while the loose animal,
        // with no pilot, takes it.
        EnemyFactory.Ai(animal, "Idle");
        EnemyFactory.Ai(animal, "PlayerNotice");
        EnemyFactory.Ai(loose, "PlayerNotice");
        Assert.True(Printed($"ai {animal} EnemyAnimal PlayerNotice: refused, state=Idle"));
        Assert.True(Printed($"ai {loose} EnemyAnimal PlayerNotice: done"));

        // A 1500-unit sideways mouse move, then three frames for the motion to go out, turns the
        // aim off the survivor, so the next click charges at no one.
        UnityEngine.InputSystem.InputState.MoveMouse(1500, 0);
        Engine.Frames(3);
        Click("leftButton");
        Assert.Equal("Aim at a visible survivor.", Session.Notice);
        Assert.Equal("Idle", State(animal));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TheAimKeepsASurvivorWithinTwelveDegreesOrCloseToTheRayInFrontAndInSight()
    {
        Level();
        int animal = Spawn("Animal", 0, 0);
        Engine.Frames(15);
        bool Charge(float yaw, float pitch)
        {
            EnemyFactory.Ai(animal, "Idle");
            // Resetting to Idle first makes each try start from the same state; yaw and pitch are
            // the aim's offsets in degrees from the survivor.
            return NativeActions.TryPerform(M(animal), 0, yaw, pitch, out _);
        }

        // 11 degrees is inside the twelve-degree cone, 13 degrees on either axis is outside, and
        // 180 degrees puts the survivor behind.
        Assert.True(Charge(0, 0));
        Assert.True(Charge(11, 0));
        Assert.False(Charge(13, 0));
        Assert.False(Charge(0, 13));
        Assert.False(Charge(180, 0));

        // 1 m away, 30 degrees off is 0.5 m from the ray; 45 degrees off is 0.71 m.
        HostGame.PlacePlayer(2, new Vector3(0, 0, 1));
        Assert.True(Charge(30, 0));
        Assert.False(Charge(45, 0));

        HostGame.PlacePlayer(2, new Vector3(0, 0, 5));
        // The box sits halfway between the animal at the origin and the survivor 5 m ahead, at eye
        // height, so it blocks the line of sight until it is disabled.
        var screen = new GameObject("Screen");
        screen.transform.position = new Vector3(0, 1.5f, 2.5f);
        var box = screen.AddComponent<BoxCollider>();
        Assert.False(Charge(0, 0));
        box.enabled = false;
        Assert.True(Charge(0, 0));
    }

    [Fact]
    public void SetStateUsesEachKindsOwnSetterForAnExactStateName()
    {
        Level();
        int head = Spawn("HeadController", 0, -3), animal = Spawn("Animal", 0, 0), hugger = Spawn("HeartHugger", 3, 0),
            bomber = Spawn("BombThrower", -3, 0);
        Engine.Frames(15);

        Assert.True(NativeActions.SetState(M(animal), "Roam"));
        Assert.True(NativeActions.SetState(M(hugger), "Aggro"));
        Assert.True(NativeActions.SetState(M(bomber), "Melee"));
        Assert.Equal(("Roam", "Aggro", "Melee"), (State(animal), State(hugger), State(bomber)));

        // Names must match exactly: lower-case "idle" fails, "Fly" is not an animal state, and the
        // head controller refuses Chase and stays Idle.
        Assert.False(NativeActions.SetState(M(animal), "idle"));
        Assert.False(NativeActions.SetState(M(animal), "Fly"));
        Assert.False(NativeActions.SetState(M(head), "Chase"));
        Assert.Equal(("Roam", "Idle"), (State(animal), State(head)));
    }

    [Fact]
    public void ThePilotedCreaturesNativeAttacksRunOnlyInsideARequest()
    {
        Level();
        int animal = Spawn("Animal", 0, 0), loose = Spawn("Animal", 6, -6), bomber = Spawn("BombThrower", -3, 0),
            snatcher = Spawn("Snatcher", 0, 7), head = Spawn("HeadController", 3, 0), hunter = Spawn("Hunter", 4, 2);
        Engine.Frames(15);
        // A vision trigger on the survivor makes an unpiloted creature notice them; the piloted
        // animal ignores it unless it comes inside a request.
        void See(int id) => M(id).Vision.VisionTrigger(2001, Survivor, false, true);

        See(animal);
        See(loose);
        Assert.Equal(("Idle", "PlayerNotice"), (State(animal), State(loose)));
        using (Request(animal)) See(animal);
        Assert.Equal("PlayerNotice", State(animal));

        PilotOn(bomber);
        var thrower = (EnemyBombThrower)M(bomber).Controller;
        thrower.UpdatePlayerTarget(Survivor);
        Assert.False(thrower.AttackSetLogic());
        using (Request(bomber)) Assert.True(thrower.AttackSetLogic());
        Assert.Equal("Attack", State(bomber));

        // The survivor stands 2 m behind the Snatcher: the kick sense only counts its timer down unless asked.
        PilotOn(snatcher);
        var kicker = (EnemySnatcher)M(snatcher).Controller;
        kicker.UpdateState(EnemySnatcher.State.Chase);
        kicker.BackKickSenseTick();
        Assert.Equal("Chase", State(snatcher));
        // A timer below zero shows the sense ran its countdown but did not start the kick.
        Assert.True(kicker.backKickSenseTimer < 0f);
        using (Request(snatcher)) kicker.BackKickSenseTick();
        Assert.Equal("BackKickApproach", State(snatcher));

        PilotOn(head);
        var bite = ((EnemyHeadController)M(head).Controller).AnimationSystem;
        bite.ChaseBiteTrigger();
        Assert.Equal(0, bite.bites);
        using (Request(head)) bite.ChaseBiteTrigger();
        Assert.Equal(1, bite.bites);

        PilotOn(hunter);
        // A sound at the survivor's position leaves the piloted hunter Idle; only inside a request
        // does it switch to Investigate.
        M(hunter).Hearing.Set(new Vector3(0, 1, 5), false);
        Assert.Equal("Idle", State(hunter));
        using (Request(hunter)) M(hunter).Hearing.Set(new Vector3(0, 1, 5), false);
        Assert.Equal("Investigate", State(hunter));
    }

    [Fact]
    public void BalloonsReadPlacingBeforeCooldownBeforeBusyBeforeSpace()
    {
        Level();
        int boy = Spawn("BirthdayBoy", 0, 0, "Roam");
        Engine.Frames(15);
        BalloonState Read() => BirthdayBalloons.Read(M(boy), out _);
        var door = new GameObject("Door");
        var frame = door.AddComponent<BoxCollider>();
        frame.size = new Vector3(4, 4, 4);
        // The 4 m box at the origin overlaps the boy, so there is no space; disabling it leaves
        // room and the balloons read Ready.
        Assert.Equal(BalloonState.NoSpace, Read());
        frame.enabled = false;
        Assert.Equal(BalloonState.Ready, Read());

        Click("rightButton");
        Assert.Equal("Placing balloons.", Session.Notice);
        Assert.Equal(BalloonState.Placing, Read());
        // The native placement ends in Idle, a busy state, but the 8 s recovery shows first.
        Engine.Wait(2.2f);
        Assert.Equal("Idle", State(boy));
        Assert.Equal(BalloonState.Cooldown, BirthdayBalloons.Read(M(boy), out float left));
        Assert.InRange(left, 7f, 8f);
        // With between 7 and 8 s left, the label reads "8s".
        Assert.Equal("8s", Session.BalloonLabel());

        // Inside a request placement starts again, and Placing is read first even while the
        // recovery is still counting.
        using (Request(boy)) NativeActions.SetState(M(boy), "PlaceBalloon");
        Assert.Equal(BalloonState.Placing, Read());
        // 10.5 s outlasts both the placement and the 8 s recovery; with the box back on, Busy is
        // still read before NoSpace.
        Engine.Wait(10.5f);
        frame.enabled = true;
        Assert.Equal(BalloonState.Busy, Read());
    }
}
