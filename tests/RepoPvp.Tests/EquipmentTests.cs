using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RepoPvp.Tests;

public class EquipmentTests : Play
{
    /// <summary>
    /// The expected survivors. They are written in alphabetical order because Names sorts before
    /// joining.
    /// </summary>
    const string Kept = "Grenade, Inflatable Hammer, Staff Launcher";

    /// <summary>
    /// Sorting makes the comparison independent of spawn order. Duplicates are kept, so an item
    /// spawned twice shows up twice.
    /// </summary>
    static string Names(IEnumerable<Item> items) => string.Join(", ", items.Select(i => i.itemName).OrderBy(n => n));

    /// <summary>
    /// Every ItemAttributes in the scene, which is every item standing in the world, named through
    /// its item.
    /// </summary>
    static string Standing() =>
        Names(Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Select(a => a.item));

    // Every remote player runs the same plug-in, as the host program's players do.
    static void HostLobby(int players)
    {
        // Actor 1 is the local host and already carries its own version, so the copy starts at
        // actor 2. With matching versions no player blocks the team choice.
        Host(players, "lobby");
        for (int actor = 2; actor <= players; actor++)
            PhotonStandIn.Player(actor).CustomProperties["rpvp.version"] = PhotonNetwork.LocalPlayer.CustomProperties["rpvp.version"];
    }

    /// <summary>
    /// Single throws when there is no instance or more than one, so using it also asserts that
    /// exactly one exists.
    /// </summary>
    static T Only<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None).Single();

    [Fact]
    public void WeaponsLeaveTheShopTheTruckAndTheLevel()
    {
        // Each entry is a category word followed by an item name. Splitting into at most two parts
        // keeps names with spaces, such as "Cart Cannon", whole.
        foreach (var entry in new[] { "gun Handgun", "grenade Grenade", "cart Cart Cannon", "melee Inflatable Hammer",
                     "melee Sledge Hammer", "launcher Staff Launcher" })
            HostGame.AddItem(entry.Split(' ', 2)[0], entry.Split(' ', 2)[1]);
        // The host is set up with two players only after the catalogue is filled.
        PhotonStandIn.Host(2);

        Scene("shop");
        Assert.Equal(Kept, Names(ShopManager.instance.potentialItems));
        Assert.Equal(Kept, Standing());

        Scene("truck");
        Assert.Equal(Kept, Names(ItemManager.instance.purchasedItems));
        Assert.Equal(Kept, Standing());
        // Every catalogue item is spawned once more. Only the three kept ones appear, each of them
        // now twice.
        foreach (var item in StatsManager.instance.itemDictionary.Values)
            PunManager.instance.ItemSpawnApply(new PunManager.ItemSpawnRequest { prefab = item.prefab });
        Assert.Equal("Grenade, Grenade, Inflatable Hammer, Inflatable Hammer, Staff Launcher, Staff Launcher", Standing());

        Scene("level");
        Assert.Equal(Kept, Standing());
        // On entering the level the blocked items are only hidden and reported in the status. No
        // network destroy has happened yet.
        Assert.Contains("items hidden: Cart Cannon, Handgun, Sledge Hammer", HostGame.Status());
        Assert.False(Printed("network destroy"));
        // The destroys happen on the next frame, and after that the "items hidden" status line is
        // gone.
        Engine.Frame();
        Assert.DoesNotContain(HostGame.Status(), line => line.StartsWith("items hidden"));
        Assert.True(Printed("network destroy Item Handgun (view 7"));
        Assert.True(Printed("network destroy Item Sledge Hammer (view 7"));
        Assert.Equal(Kept, Standing());
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void OnlyASurvivorWatchesTheThinMan()
    {
        HostLobby(2);
        Scene("level");
        EnemyFactory.Spawn("ThinMan", new Vector3(0f, 0f, 3f), null);
        // Two frames give the enemy time to update its on-screen state before it is read.
        Engine.Frames(2);
        Assert.True(Only<EnemyOnScreen>().OnScreenLocal);

        Scene("lobby");
        // F8 in the lobby puts the local player on the monster team for the next level.
        Key("F8");
        Scene("level");
        EnemyFactory.Spawn("ThinMan", new Vector3(0f, 0f, 3f), null);
        Engine.Frames(2);
        Assert.True(TeamBodies.IsMonster(PlayerAvatar.instance));
        Assert.False(Only<EnemyOnScreen>().OnScreenLocal);
        Assert.False(Only<EnemyOnScreen>().GetOnScreen(PlayerAvatar.instance));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TheHeadGrabberPassesOverAMonsterPlayersHead()
    {
        HostLobby(3);
        Key("F8");
        Scene("level");
        EnemyFactory.Spawn("HeadGrabber", new Vector3(8f, 0f, 3f), null);
        Engine.Frame();
        // The monster player's head lies nearest; a survivor's head a little farther.
        var monsterHead = PlayerAvatar.instance.playerDeathHead;
        // The head is placed 2 m ahead of the grabber at (8, 0, 3) and switched on, so it would be
        // chosen by distance alone.
        monsterHead.transform.position = new Vector3(8f, 0.3f, 5f);
        monsterHead.gameObject.SetActive(true);
        HostGame.PlacePlayer(2, new Vector3(6f, 0f, 5f));
        HostGame.Die(2);

        // The query radius of 10 covers both heads.
        var head = Only<EnemyHeadGrabber>().GetClosestDeathHead(10f);

        // The Unity object converts to true only when the query returned a live head.
        Assert.True(head);
        Assert.Equal(2, head.playerAvatar.photonView.OwnerActorNr);
        Assert.Equal(3, SemiFunc.PlayerGetList().Count); // filtered only inside the head query
    }
}
