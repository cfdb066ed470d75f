/*
 * Plays rounds as a monster pilot against a simulated host or client. A pilot possesses one enemy
 * at a time, identified by Session.MobId. E and Q cycle through the enemies, W and the mouse steer
 * and turn the piloted enemy, and the player's own avatar stays parked until the pilot is
 * released. The tests spawn enemies through EnemyFactory, drive frames and input, and read printed
 * lines and status. Level and Compatible are the shared setup helpers.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace RepoPvp.Tests;

/// <summary>A round played as a monster: possession, switching, steering, looking, the parked body and the round end.</summary>
public class RoundTests : Play
{
    [Fact]
    public void APilotSwitchesSteersAndLooksWhileItsBodyIsParkedUntilTheRoundEnds()
    {
        // Level leaves the local monster possessing the Animal, the first of the three enemies it
        // spawns.
        int animal = Level(out int bowtie, out int tumbler);
        Assert.Equal(animal, Session.MobId);
        Assert.True(Printed($"Possession: actor=1 mob={animal} epoch={Session.Epoch} Animal"));

        // The game's KeyDown answers for the frame a key goes down: a pilot's E reaches the plug-in, not the game.
        InputState.Hold("E", 1);
        Engine.Frame();
        Assert.False(HostGame.GameKey("Interact"));
        // E moves on to the next enemy in spawn order, from Animal to Bowtie, and Q moves back.
        Assert.Equal(bowtie, Session.MobId);
        Key("Q");
        Assert.Equal(animal, Session.MobId);

        InputState.Hold("W", 60);
        Engine.Frame();
        // W is not swallowed the way E is: the game's Forward key still reports held while the
        // pilot drives.
        Assert.True(HostGame.GameKey("Forward"));
        Engine.Frames(60);
        // The Animal starts at z = 3. After 60 frames of W it has moved forward by 3 to 3.6 m,
        // with x unchanged, while the other two enemies have not moved.
        Assert.InRange(At(animal).z - 3, 3f, 3.6f);
        Assert.Equal(0, At(animal).x, 2);
        Assert.Equal(new Vector3(4, 0, 3), At(bowtie));
        Assert.Equal(new Vector3(-4, 0, 3), At(tumbler));

        InputState.MoveMouse(200, 0);
        Engine.Frame();
        // The mouse movement goes to the pilot, and the game reads no mouse X.
        Assert.Equal(0f, InputManager.instance.GetMouseX());
        Engine.Frames(2);
        // Two frames later the 200 units of mouse X have turned into 24 degrees of yaw, applied to
        // the enemy's rotation.
        Assert.Equal(24, Session.Yaw, 2);
        Assert.Equal(24, Creature(Session, animal).Enemy.transform.eulerAngles.y, 2);

        // The parked avatar is disabled, hidden and kinematic, and damage leaves its health at
        // 100.
        Assert.Equal("disabled=True hidden=True kinematic=True health=100", Avatar(1));
        HostGame.Hurt(1);
        Assert.Equal("disabled=True hidden=True kinematic=True health=100", Avatar(1));

        // Switching the Animal into its Leave state passes the pilot on to the next enemy.
        EnemyFactory.Ai(animal, "Leave");
        Engine.Frame();
        Assert.Equal(bowtie, Session.MobId);

        HostGame.Die(2);
        // Killing the only survivor ends the round, and the level change comes between 4.4 and 4.6
        // seconds later.
        Engine.Wait(4.4f);
        Assert.False(Printed("ChangeLevel"));
        Engine.Wait(0.2f);
        Assert.True(Printed("ChangeLevel completed=False failed=True"));

        Scene("truck");
        // The truck releases the pilot (MobId 0) and gives the avatar back.
        Assert.Equal(0, Session.MobId);
        Assert.Equal("disabled=False hidden=False kinematic=False health=100", Avatar(1));
    }

    [Fact]
    public void DespawnsAndForcedLeavesPassThePilotOnAndLeavingPlayOrTheRoomReleasesIt()
    {
        int animal = Level(out int bowtie, out int tumbler);
        // A despawn passes the pilot on to Bowtie, and a forced leave passes it on to Tumbler.
        Creature(Session, animal).Parent.Despawn();
        Assert.Equal(bowtie, Session.MobId);
        Assert.True(SemiFunc.EnemyForceLeave(Creature(Session, bowtie).Enemy));
        Assert.Equal(tumbler, Session.MobId);
        Creature(Session, animal).Parent.SpawnRPC();
        EnemyFactory.Ai(animal, "Idle");
        // The Animal respawns and goes idle. After 15 frames it can be chosen again, and E wraps
        // from Tumbler, the last enemy, back to it.
        Engine.Frames(15);
        Key("E");
        Assert.Equal(animal, Session.MobId);

        // Leaving the Main state releases the pilot, and returning to Main assigns one again
        // within 15 frames.
        GameDirector.instance.currentState = GameDirector.gameState.Outro;
        Engine.Frame();
        Assert.Equal(0, Session.MobId);
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        Engine.Frames(15);
        Assert.NotEqual(0, Session.MobId);

        // Leaving the room gives the parked body back at once, and the game's own keys reach the game again.
        PhotonStandIn.Offline();
        Engine.Frame();
        Assert.Equal("disabled=False hidden=False kinematic=False health=100", Avatar(1));
        InputState.Hold("E", 1);
        Engine.Frame();
        Assert.True(HostGame.GameKey("Interact"));
    }

    [Fact]
    public void AGroupLeaveMovesThePilotOffItsKindUntilTheRetreatEndsAndAFreshSpawnClearsIt()
    {
        Host(2, "lobby");
        Compatible();
        Key("F8");
        Scene("level");
        // The two Gnomes share a group director, and the Animal is the only other enemy.
        int gnome = EnemyFactory.Spawn("Gnome", new Vector3(2, 0, 2), null), other = EnemyFactory.Spawn("Gnome", new Vector3(3, 0, 2), null);
        int animal = EnemyFactory.Spawn("Animal", new Vector3(0, 0, 3), null);
        Engine.Frames(15);
        Assert.Equal(gnome, Session.MobId);

        // One Gnome leaving moves the pilot off the Gnome kind altogether, skipping the other
        // Gnome and going to the Animal.
        EnemyFactory.Ai(gnome, "Leave");
        Assert.Equal(animal, Session.MobId);
        Engine.Frame();
        EnemyFactory.Ai(gnome, "Idle");
        Key("E");
        // The Gnome is idle again, but its kind stays skipped while the retreat lasts. After ten
        // seconds E reaches it.
        Assert.Equal(animal, Session.MobId);
        Engine.Wait(10);
        Key("E");
        Assert.Equal(gnome, Session.MobId);

        // A retreat still waiting for its destination is cleared for a member that spawns afresh, and a
        // director plan other than Leave or Idle cancels it for the rest.
        EnemyGnomeDirector.instance.UpdateState(EnemyGnomeDirector.State.Leave);
        EnemyGnomeDirector.instance.UpdateState(EnemyGnomeDirector.State.Idle);
        Assert.Equal(animal, Session.MobId);
        Creature(Session, gnome).Parent.SpawnRPC();
        EnemyFactory.Ai(gnome, "Idle");
        Engine.Frames(15);
        Key("E");
        Assert.Equal(gnome, Session.MobId);
        Key("E");
        Assert.Equal(animal, Session.MobId);
        // An Attack plan cancels the pending retreat, so Q from the Animal goes back to the second
        // Gnome.
        EnemyGnomeDirector.instance.UpdateState(EnemyGnomeDirector.State.Attack);
        Key("Q");
        Assert.Equal(other, Session.MobId);
    }

    [Fact]
    public void AClientSendsItsInputToTheMasterAndDropsInheritedAssignmentsOnBecomingHost()
    {
        // Joins as a client, where the local player is actor 2.
        PhotonStandIn.Join(2);
        Compatible();
        Scene("level");
        int animal = EnemyFactory.Spawn("Animal", new Vector3(0, 0, 3), null);
        EnemyFactory.Spawn("Bowtie", new Vector3(4, 0, 3), null);
        // The host's roster assigns actor 2 to the Animal, with clock 3.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["rpvp.teams"] = new[] { 2, animal, 3 }, ["rpvp.clock"] = 3 });
        Engine.Frames(15);
        Assert.Equal(animal, Session.MobId);

        // Only lines printed from here on are counted.
        int sent = Engine.Printed.Count;
        Key("W", 60);
        // Input goes to the master as operation 3 and names the mob. Sixty held frames give 26 to
        // 31 messages, roughly one every second frame rather than one every frame.
        Assert.InRange(Engine.Printed.Skip(sent).Count(l => l.StartsWith($"event 181 -> master: [{ControlRules.Protocol}, 3, 3, {animal},") && l.EndsWith(", 0, 1, 0, 0]")), 26, 31);
        Key("E");
        // E is sent as operation 1 rather than handled locally.
        Assert.Equal($"event 181 -> master: [{ControlRules.Protocol}, 1]", Engine.Printed.Last(l => l.EndsWith(", 1]")));

        PhotonStandIn.Depart(1);
        Engine.Frame();
        // When the host leaves, the local player becomes master and drops the inherited assignment
        // (epoch 4, waiting). It then possesses again under a new epoch.
        Assert.True(Printed("Possession: actor=2 mob=0 epoch=4 waiting"));
        Assert.True(Printed($"Possession: actor=2 mob={animal} epoch=5 Animal"));
    }

    /// <summary>
    /// Hosts two players, puts the local player on the monster team, and spawns Animal ahead of the
    /// player, Bowtie to the right and Tumbler to the left. The 15 frames let the first possession
    /// happen. Both other ids are returned through the out parameters.
    /// </summary>
    private int Level(out int bowtie, out int tumbler)
    {
        Host(2, "lobby");
        Compatible();
        Key("F8");
        Scene("level");
        HostGame.PlacePlayer(2, new Vector3(0, 0, 5));
        int animal = EnemyFactory.Spawn("Animal", new Vector3(0, 0, 3), null);
        bowtie = EnemyFactory.Spawn("Bowtie", new Vector3(4, 0, 3), null);
        tumbler = EnemyFactory.Spawn("Tumbler", new Vector3(-4, 0, 3), null);
        Engine.Frames(15);
        return animal;
    }

    /// <summary>
    /// Marks every player in the room, the local one included, with the current protocol.
    /// </summary>
    private static void Compatible()
    {
        foreach (var player in PhotonNetwork.CurrentRoom.Players.Values) player.CustomProperties["rpvp.version"] = ControlRules.Protocol;
    }

    private Vector3 At(int id) => Creature(Session, id).Enemy.transform.position;

    private static string Avatar(int actor)
    {
        string line = HostGame.Status().Single(l => l.StartsWith($"avatar {actor}"));
        // Keeps the avatar flags from "disabled" up to " at ", so the position is dropped from the
        // comparison.
        return line.Substring(line.IndexOf("disabled")).Split(" at ")[0];
    }
}
