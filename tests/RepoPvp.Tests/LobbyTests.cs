/*
 * Covers lobby team choice as players make it, and the host's checks around it. Local input (F8 or
 * the team button) and remote toggles delivered as event 181 change the Session. The host
 * publishes the result as the "rpvp.teams" room property, and the lobby's labels and badges are
 * read back from the scene. The helpers here are internal so that LobbySessionTests can reuse
 * them.
 */
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RepoPvp.Tests;

/// <summary>Team choice in the lobby as players make it, and the room kept in step by the host.</summary>
public class LobbyTests : Play
{
    /// <summary>
    /// A single source for the protocol string, used both in version properties and as the first
    /// element of every event 181 payload.
    /// </summary>
    internal const string Protocol = ControlRules.Protocol;

    [Fact]
    public void F8AndTheTeamButtonToggleTheMonsterTeamAndTheLobbyAndRoomFollow()
    {
        Host(3, "lobby");
        // Only actors 2 and 3 are marked. Actor 1 is the local host, whose version is set by the
        // plug-in.
        Versions(Protocol, 2, 3);

        Key("F8");
        Assert.True(Shows("TEAM: MONSTER"));
        Assert.True(Shows("MONSTERS 1/1"));
        Assert.Equal("MONSTER", Badge(1));
        Assert.Equal("SURVIVOR", Badge(2));
        // The roster is published flat, in groups of three per member: the actor number first,
        // then the possessed mob id, which is 0 before any possession.
        Assert.Equal(new[] { 1, 0, 1 }, Roster());

        Assert.True(TeamButton().GetComponent<Button>().Click());
        // After the click, one frame lets the lobby text and badges refresh.
        Engine.Frame();
        Assert.True(Shows("TEAM: SURVIVOR"));
        Assert.True(Shows("MONSTERS 0/1"));
        Assert.Equal("SURVIVOR", Badge(1));
        // Leaving the team publishes an empty array, not a missing property.
        Assert.Empty(Roster());
    }

    internal static void Versions(string version, params int[] actors)
    {
        foreach (int actor in actors) PhotonStandIn.Player(actor).CustomProperties["rpvp.version"] = version;
    }

    /// <summary>
    /// Disabled texts are skipped, so a hidden label with the same words does not count.
    /// </summary>
    internal static bool Shows(string text) =>
        Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Any(t => t.enabled && t.text == text);

    /// <summary>
    /// The badge is the last text under the player's name entry.
    /// </summary>
    internal static string Badge(int actor) =>
        Object.FindObjectsByType<MenuPlayerListed>(FindObjectsSortMode.None).Single(r => r.playerPhoton.ActorNumber == actor)
            .playerName.GetComponentsInChildren<TextMeshProUGUI>().Last().text;

    internal static MenuButton TeamButton() =>
        Object.FindObjectsByType<MenuButton>(FindObjectsSortMode.None).Single(b => b.buttonTextString.StartsWith("TEAM:"));

    /// <summary>
    /// The result is null when the property is missing or is not an int array.
    /// </summary>
    internal static int[] Roster() => PhotonNetwork.CurrentRoom.CustomProperties["rpvp.teams"] as int[];

    /// <summary>
    /// Delivers a remote team toggle: event 181 with the protocol and operation 0, the same payload
    /// a client sends to the master.
    /// </summary>
    internal static void Toggle(int actor) => PhotonStandIn.Deliver(actor, 181, new object[] { Protocol, (byte)0 });

    /// <summary>
    /// Operation 5 is the reply the host sends to a single actor, carrying a notice text.
    /// </summary>
    internal static bool Told(int actor, string notice) => Printed($"event 181 -> actors {actor}: [{Protocol}, 5, {notice}]");
}

/// <summary>The host's refusals, the protocol check and the locks of the Session.</summary>
public class LobbySessionTests : Play
{
    [Fact]
    public void TooFewPlayersOrAFullTeamRefuseAndAChoiceMadeOfflineIsSentOnJoining()
    {
        // In an offline lobby the local player is alone, and one player gives no monster slot, so
        // F8 is refused with a notice.
        Scene("lobby");
        Key("F8");
        Assert.Equal("Two players are needed for PvP.", Session.Notice);
        Assert.True(LobbyTests.Shows("PVP: 2+ PLAYERS"));
        Assert.Equal("SURVIVOR", LobbyTests.Badge(1));
        Assert.True(LobbyTests.TeamButton().disabled);

        PhotonStandIn.Host(3);
        Engine.Frame();
        // The offline choice is not applied as soon as the room exists.
        Assert.False(Session.HasRole(1));
        LobbyTests.Versions(LobbyTests.Protocol, 2, 3);
        // The held choice is sent only once the other players report a matching protocol, which
        // the two frames allow for.
        Engine.Frames(2);
        Assert.Equal(new[] { 1, 0, 1 }, LobbyTests.Roster());

        // With three players there is one slot, and actor 1 holds it, so actor 2 is refused and
        // only that actor hears about it.
        LobbyTests.Toggle(2);
        Assert.True(LobbyTests.Told(2, "Monster team full."));
        Assert.False(Session.HasRole(2));
    }

    [Fact]
    public void APlayerWithAnotherProtocolBlocksChoicesThenDropsTheRosterAfterThreeSeconds()
    {
        Host(3, "lobby");
        LobbyTests.Versions(LobbyTests.Protocol, 2, 3);
        Key("F8");
        // Actor 3 changes protocol after the roster was made, which blocks further choices.
        LobbyTests.Versions("other", 3);

        // This second F8 would leave the team, but it is refused, so actor 1 keeps its role.
        Key("F8");
        Assert.EndsWith(". Allow a moment for joining players to load.", Session.Notice);
        Assert.True(LobbyTests.TeamButton().disabled);
        LobbyTests.Toggle(2);
        // The refusal reply sent to actor 2 ends with this phrase.
        Assert.True(Printed(" before choosing teams.]"));
        Assert.True(Session.HasRole(1));

        // Once the mismatch has lasted three seconds the roster is emptied, the empty array is
        // published, and the notice names the protocol.
        Engine.Wait(3);
        Assert.Equal(0, Session.Teams.Count);
        Assert.Empty(LobbyTests.Roster());
        Assert.EndsWith(" protocol.", Session.Notice);
    }

    [Fact]
    public void AClientSendsItsToggleToTheMasterFollowsThePublishedRosterAndDropsItUnderAHostWithoutThePlugIn()
    {
        // Joins as a client. The local player is actor 2, so the host (1) and actor 3 are marked
        // compatible.
        PhotonStandIn.Join(3);
        LobbyTests.Versions(LobbyTests.Protocol, 1, 3);
        Scene("lobby");
        Key("F8");
        Assert.True(Printed($"event 181 -> master: [{LobbyTests.Protocol}, 0]"));
        // A client does not change the roster itself. It only asks the master and waits for the
        // published roster.
        Assert.False(Session.HasRole(2));

        // The host publishes actor 2 with the clock value, and the client adopts it on the next
        // frame.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { ["rpvp.teams"] = new[] { 2, 0, 1 }, ["rpvp.clock"] = 1 });
        Engine.Frame();
        Assert.True(Session.HasRole(2));
        Assert.Equal("MONSTER", LobbyTests.Badge(2));

        // A null version stands for a host without the plug-in. After three seconds the client
        // drops the roster.
        LobbyTests.Versions(null, 1);
        Engine.Wait(3);
        Assert.Equal(0, Session.Teams.Count);
        Assert.StartsWith("PvP disabled: the current host needs", Session.Notice);
    }

    [Fact]
    public void TeamsAreLockedInALevelAndTrimmedToTheSmallerPartyOnlyBackInTheTruck()
    {
        Host(5, "level");
        LobbyTests.Versions(LobbyTests.Protocol, 2, 3, 4, 5);
        Key("F8");
        // In a level, F8 is refused locally, and a remote toggle is answered with a locked notice,
        // so the roster stays empty.
        Assert.Equal("Teams are locked for this round. Change teams in the lobby.", Session.Notice);
        LobbyTests.Toggle(2);
        Assert.True(LobbyTests.Told(2, "Teams are locked. Choose in the lobby."));
        Assert.Equal(0, Session.Teams.Count);

        Scene("truck");
        Key("F8");
        LobbyTests.Toggle(2);
        // In the truck both toggles are accepted, because five players allow two monster slots.
        Assert.Equal(new[] { 1, 0, 1, 2, 0, 2 }, LobbyTests.Roster());

        Scene("level");
        // Actor 5 leaving drops the party to four, which allows one slot, but the level keeps
        // teams locked, so both members stay.
        PhotonStandIn.Depart(5);
        Engine.Frame();
        Assert.Equal(2, Session.Teams.Count);

        Scene("truck");
        // Back in the truck the roster is trimmed to one. The higher actor, 2, is dropped and told
        // that the survivor team was selected for it.
        Assert.Equal(new[] { 1 }, Session.Teams.Pilots.Select(p => p.Actor));
        Assert.True(LobbyTests.Told(2, "Party size changed. Survivor team selected."));
    }
}
