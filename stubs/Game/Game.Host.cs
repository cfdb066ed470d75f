// Stand-in for the host game's scene content and its control API (global namespace): HostGame builds each scene the
// way the host game lays it out (managers, menu pages, level geometry, player bodies, items), and the host program
// and the tests drive players, items, menus and noises through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Builds each scene from plain objects and exposes calls that drive its players, items, menus,
/// chat, input and noises, plus a text status report. The managers and the item catalogue are
/// created once, kept across scene loads, and dropped with every cached singleton when the engine
/// resets. AddItem registers each item in the stats manager as purchased and keeps its prefab under
/// an inactive root, so scene builds spawn copies of it as shop stock, truck purchases or standing
/// level items. BuildScene picks the level, marks a handoff while it builds, then adds the menu
/// canvas and, outside the two menu scenes, the world, one avatar per room player ordered by actor
/// number, the level generator and the items. Control calls find an avatar by its view's owner
/// actor and print a message instead of acting when none exists.
/// </summary>
public static class HostGame
{
    static GameObject managers, prefabs, itemsRoot;
    static int nextItemView;

    static HostGame() { Engine.Resetting += Clear; }

    static void Clear()
    {
        managers = prefabs = itemsRoot = null;
        nextItemView = 0;
        RunManager.instance = null; StatsManager.instance = null; InputManager.instance = null; PunManager.instance = null;
        ItemManager.instance = null; ChatManager.instance = null; GameDirector.instance = null; LevelGenerator.Instance = null;
        MenuManager.instance = null; MenuHolder.instance = null; ShopManager.instance = null; LightManager.instance = null;
        AudioListenerFollow.instance = null; AmbienceLoop.instance = null; PlayerAvatar.instance = null;
        PlayerController.instance = null; SpectateCamera.instance = null; DebugComputerCheck.instance = null;
    }

    // ---------------- players of the room ----------------

    internal static int LocalActor => PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 1;

    internal static List<KeyValuePair<int, Player>> RoomPlayers()
    {
        if (!PhotonNetwork.InRoom) return new List<KeyValuePair<int, Player>> { new KeyValuePair<int, Player>(1, PhotonNetwork.LocalPlayer) };
        return PhotonNetwork.CurrentRoom.Players.OrderBy(p => p.Key).ToList();
    }

    static PlayerAvatar Avatar(int actor)
    {
        foreach (var avatar in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.InstanceID))
            if (avatar.photonView && avatar.photonView.OwnerActorNr == actor) return avatar;
        Engine.Print($"no player avatar for actor {actor}");
        return null;
    }

    // ---------------- persistent managers and the item catalogue ----------------

    static void EnsurePersistent()
    {
        if (managers) return;
        managers = new GameObject("Managers");
        Object.DontDestroyOnLoad(managers);
        var run = managers.AddComponent<RunManager>();
        run.levelMainMenu = new Level { name = "Main Menu" };
        run.levelLobbyMenu = new Level { name = "Lobby Menu" };
        run.levelLobby = new Level { name = "Lobby" };
        run.levelShop = new Level { name = "Shop" };
        run.levelArena = new Level { name = "Arena" };
        run.levels.Add(new Level { name = "Level - Manor" });
        run.levels.Add(new Level { name = "Level - Arctic" });
        managers.AddComponent<StatsManager>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<PunManager>();
        managers.AddComponent<ItemManager>();
        managers.AddComponent<ChatManager>();
        prefabs = new GameObject("Item Prefabs");
        prefabs.SetActive(false);
        Object.DontDestroyOnLoad(prefabs);
    }

    public static void AddItem(string type, string name)
    {
        EnsurePersistent();
        if (!Enum.TryParse(type, true, out SemiFunc.itemType kind))
        {
            Engine.Print($"unknown item type {type} (types: {string.Join(", ", Enum.GetNames(typeof(SemiFunc.itemType)))})");
            return;
        }
        var item = new Item { name = "Item " + name, itemName = name, itemType = kind };
        var go = new GameObject(item.name);
        go.transform.SetParent(prefabs.transform, false);
        go.layer = LayerMask.NameToLayer("PhysGrabObject");
        Box(go, Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f), true);
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<ItemEquippable>();
        go.AddComponent<ItemAttributes>().item = item;
        item.prefab = new PrefabRef { ResourcePath = "Items/" + item.name, Prefab = go };
        var stats = StatsManager.instance;
        stats.itemDictionary[item.name] = item;
        stats.itemsPurchased[item.name] = 1;
    }

    // An item object standing in the current scene (networked in a room).
    internal static GameObject StandItem(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        if (!itemsRoot) itemsRoot = new GameObject("Items");
        var go = Object.Instantiate(prefab, itemsRoot.transform, false);
        go.name = prefab.name;
        go.transform.SetPositionAndRotation(position, rotation);
        var view = go.GetComponent<PhotonView>();
        if (view) { view.ViewID = PhotonNetwork.InRoom ? 700 + ++nextItemView : 0; view.OwnerActorNr = PhotonNetwork.InRoom ? PhotonNetwork.MasterClient.ActorNumber : 0; }
        return go;
    }

    // ---------------- building blocks ----------------

    internal static GameObject Ui(string name, Transform parent, float x, float y)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(200f, 30f);
        return go;
    }

    internal static TextMeshProUGUI Text(GameObject go, string text)
    {
        var label = go.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    static MenuButton MakeButton(string label, Transform parent, float x, float y)
    {
        var go = Ui("Button " + label, parent, x, y);
        go.SetActive(false);
        Text(Ui("Text", go.transform, 0f, 0f), label);
        go.AddComponent<Button>();
        var button = go.AddComponent<MenuButton>();
        button.buttonTextString = label;
        go.SetActive(true);
        return button;
    }

    static GameObject Child(string name, GameObject parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static GameObject Box(GameObject go, Vector3 localPosition, Vector3 size, bool collider)
    {
        var body = localPosition == Vector3.zero ? go : Child(go.name + " Mesh", go, localPosition);
        body.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(size);
        body.AddComponent<MeshRenderer>();
        if (collider) body.AddComponent<BoxCollider>().size = size;
        return body;
    }

    static void Solid(string name, Transform parent, Vector3 position, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        Box(go, Vector3.zero, size, true);
    }

    static Camera MakeCamera(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        var camera = go.AddComponent<Camera>();
        camera.fieldOfView = 70f;
        camera.tag = "MainCamera";
        return camera;
    }

    static T Place<T>(string name, Transform parent, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    // ---------------- scenes ----------------

    public static void BuildScene(string name)
    {
        EnsurePersistent();
        var run = RunManager.instance;
        Level level = name switch
        {
            "menu" => run.levelMainMenu, "lobby" => run.levelLobbyMenu, "truck" => run.levelLobby, "shop" => run.levelShop,
            "arena" => run.levelArena, "level" => run.levels[run.levelsCompleted % run.levels.Count],
            _ => throw new ArgumentException("unknown scene " + name + " (menu, lobby, truck, level, shop, arena)"),
        };
        run.handoff = true;
        run.restarting = false;
        run.levelNext = null;
        run.levelCurrent = level;
        itemsRoot = null;
        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        BuildMenu(name);
        if (name == "menu" || name == "lobby")
        {
            MakeCamera("Menu Camera", null, new Vector3(0f, 1.5f, -5f)).gameObject.AddComponent<AudioListener>();
            run.runStarted = false;
        }
        else
        {
            BuildWorld(name);
            var players = RoomPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                var spot = new Vector3(2f * i - (players.Count - 1), 0f, name == "level" ? -5f : 0f);
                director.PlayerList.Add(MakeAvatar(players[i].Key, players[i].Key == LocalActor, spot));
            }
            var generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
            generator.Level = level;
            BuildItems(name);
            generator.Generated = true;
            run.runStarted = true;
        }
        director.currentState = GameDirector.gameState.Main;
        run.handoff = false;
    }

    static void BuildMenu(string scene)
    {
        // As in the host game, one screen canvas holds the game's HUD and the menu holder; the menu manager is apart.
        var root = new GameObject("HUD Canvas", typeof(RectTransform));
        root.AddComponent<Canvas>();
        var manager = new GameObject("Menu Manager").AddComponent<MenuManager>();
        var holder = Ui("Menu Holder", root.transform, 0f, 0f).AddComponent<MenuHolder>();
        var cursor = Ui("Menu Cursor", holder.transform, 0f, 0f);
        manager.cursor = cursor.AddComponent<MenuCursor>();
        cursor.SetActive(false);
        if (scene == "menu")
        {
            var page = Ui("Menu Page Main", holder.transform, 0f, 0f);
            Text(Ui("Title", page.transform, 0f, 120f), "MAIN MENU");
            manager.currentMenuPage = page.AddComponent<MenuPage>();
        }
        else if (scene == "lobby")
        {
            var page = Ui("Menu Page Lobby", holder.transform, 0f, 0f);
            page.SetActive(false);
            var lobby = page.AddComponent<MenuPageLobby>();
            lobby.playerList = Ui("Player List", page.transform, 0f, 0f).transform;
            lobby.customizeButton = MakeButton("CUSTOMIZE", page.transform, -300f, -200f);
            lobby.inviteButton = MakeButton("INVITE", page.transform, 300f, -200f);
            page.SetActive(true);
            manager.currentMenuPage = lobby;
        }
        cursor.SetActive(manager.currentMenuPage != null);
    }

    static void BuildWorld(string scene)
    {
        var world = new GameObject("Level").transform;
        Solid("Floor", world, new Vector3(0f, -0.1f, 0f), new Vector3(40f, 0.2f, 40f));
        if (scene == "level")
        {
            Solid("Wall North", world, new Vector3(0f, 1.5f, 10f), new Vector3(20f, 3f, 0.3f));
            Solid("Wall South", world, new Vector3(0f, 1.5f, -10f), new Vector3(20f, 3f, 0.3f));
            Solid("Wall East", world, new Vector3(10f, 1.5f, 0f), new Vector3(0.3f, 3f, 20f));
            Solid("Wall West", world, new Vector3(-10f, 1.5f, 0f), new Vector3(0.3f, 3f, 20f));
            Solid("Wall Inner", world, new Vector3(-4f, 1.5f, 3f), new Vector3(6f, 3f, 0.3f));
            var points = new[] { new Vector3(-7f, 0f, -7f), new Vector3(7f, 0f, -7f), new Vector3(-7f, 0f, 7f), new Vector3(7f, 0f, 7f), new Vector3(0f, 0f, 8f), new Vector3(8f, 0f, 0f), new Vector3(-8f, 0f, 0f) };
            for (int i = 0; i < points.Length; i++) Place<LevelPoint>("Level Point " + (i + 1), world, points[i]);
            Place<RoomVolume>("Room West", world, new Vector3(-5f, 1.5f, 0f)).size = new Vector3(10f, 3f, 20f);
            Place<RoomVolume>("Room East", world, new Vector3(5f, 1.5f, 0f)).size = new Vector3(10f, 3f, 20f);
            Place<AudioSource>("Machine Hum", world, new Vector3(6f, 1f, 6f));
            Place<AudioSource>("Room Tone", world, new Vector3(-6f, 1f, 6f)).gameObject.AddComponent<AmbienceLoopOverride>();
        }
        Place<AudioSource>("Ambience Loop", world, Vector3.zero).gameObject.AddComponent<AmbienceLoop>();
        Place<LightManager>("Light Manager", world, Vector3.zero);
        var hud = Ui("Game HUD", MenuHolder.instance.transform.parent, 0f, 0f);
        Text(Ui("Health", hud.transform, -400f, -250f), "HEALTH 100");
    }

    static PlayerAvatar MakeAvatar(int actor, bool local, Vector3 position)
    {
        var root = new GameObject("PlayerAvatar " + actor);
        var go = Child("Player Avatar", root, Vector3.zero);
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        view.ViewID = actor * 1000 + 1;
        view.OwnerActorNr = actor;
        go.AddComponent<Rigidbody>();
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.isLocal = local;
        var player = PhotonNetwork.InRoom ? PhotonStandIn.Player(actor) : null;
        avatar.playerName = player != null ? player.NickName : "Player " + actor;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        var collision = Child("Collision", go, new Vector3(0f, 0.9f, 0f));
        collision.layer = LayerMask.NameToLayer("Player");
        var capsule = collision.AddComponent<CapsuleCollider>();
        capsule.tag = "Player";
        avatar.playerAvatarCollision = collision.AddComponent<PlayerAvatarCollision>();
        avatar.playerAvatarCollision.Collider = capsule;
        var visuals = Child("Visuals", go, Vector3.zero);
        avatar.playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        Box(Child("Body", visuals, new Vector3(0f, 0.9f, 0f)), Vector3.zero, new Vector3(0.5f, 1.8f, 0.5f), false);
        var eye = Child("Vision Target", go, new Vector3(0f, 1.5f, 0f));
        avatar.PlayerVisionTarget = eye.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = eye.transform;
        var tumble = Child("Tumble", go, new Vector3(0f, 0.9f, 0f));
        avatar.tumble = tumble.AddComponent<PlayerTumble>();
        avatar.tumble.physGrabObject = tumble.AddComponent<PhysGrabObject>();
        var check = go.AddComponent<RoomVolumeCheck>();
        check.CheckPosition = new Vector3(0f, 1f, 0f);
        check.currentSize = new Vector3(0.5f, 1.8f, 0.5f);
        avatar.RoomVolumeCheck = check;
        var head = new GameObject("PlayerDeathHead " + actor);
        head.SetActive(false);
        avatar.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        avatar.playerDeathHead.playerAvatar = avatar;
        Box(head, Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), true);
        if (!local) return avatar;

        PlayerAvatar.instance = avatar;
        var body = new GameObject("Player Controller");
        body.transform.position = position;
        body.AddComponent<Rigidbody>();
        body.AddComponent<CapsuleCollider>().center = new Vector3(0f, 0.9f, 0f);
        var camera = MakeCamera("Main Camera", body.transform, new Vector3(0f, 1.5f, 0f));
        body.AddComponent<PlayerController>().cameraTransform = camera.transform;
        var listener = new GameObject("Audio Listener");
        listener.AddComponent<AudioListener>();
        var follow = listener.AddComponent<AudioListenerFollow>();
        follow.TargetPositionTransform = follow.TargetRotationTransform = camera.transform;
        listener.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
        LightManager.instance.lightCullTarget = camera.transform;
        avatar.playerHealth.hud = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Health");
        return avatar;
    }

    // truck: the purchased items are spawned; shop: the shop's pools are spawned; level: the catalogue stands.
    static void BuildItems(string scene)
    {
        var stats = StatsManager.instance;
        var spawns = new List<Item>();
        if (scene == "truck")
        {
            ItemManager.instance.GetPurchasedItems();
            spawns.AddRange(ItemManager.instance.purchasedItems);
        }
        else if (scene == "shop")
        {
            var shop = new GameObject("Shop Manager").AddComponent<ShopManager>();
            shop.GetAllItemsFromStatsManager();
            foreach (var list in new[] { shop.potentialItems, shop.potentialItemConsumables, shop.potentialItemUpgrades, shop.potentialItemHealthPacks }.Concat(shop.potentialSecretItems.Values))
                spawns.AddRange(list);
        }
        else if (scene == "level")
        {
            int i = 0;
            foreach (var item in stats.itemDictionary.Values) StandItem(item.prefab.Prefab, new Vector3(-4f + 1.5f * i++, 0.2f, 3f), Quaternion.identity);
        }
        for (int i = 0; i < spawns.Count; i++)
            PunManager.instance.ItemSpawnApply(new PunManager.ItemSpawnRequest { prefab = spawns[i].prefab, position = new Vector3(-4f + 1.5f * i, 0.2f, 3f) });
    }

    // ---------------- control ----------------

    public static void Hurt(int actor) { var avatar = Avatar(actor); if (avatar) avatar.playerHealth.Hurt(25, false); }
    public static void Die(int actor) { var avatar = Avatar(actor); if (avatar) avatar.PlayerDeath(-1); }

    public static void Menu(bool open)
    {
        if (!MenuManager.instance) { Engine.Print("no menu in this scene"); return; }
        MenuManager.instance.EscapeMenu(open);
    }

    // What the game's own mouse reading answers now for a motion, as it reads it on the frame the motion arrives.
    public static Vector2 GameMouse(Vector2 motion)
    {
        EnsurePersistent();
        var delta = UnityEngine.InputSystem.Mouse.current.delta;
        var before = delta.value;
        delta.value = motion;
        try { return new Vector2(InputManager.instance.GetMouseX(), InputManager.instance.GetMouseY()); }
        finally { delta.value = before; }
    }

    public static void Chat(bool open)
    {
        EnsurePersistent();
        ChatManager.instance.chatState = open ? ChatManager.ChatState.Active : ChatManager.ChatState.Inactive;
    }

    public static void GrabBeam(int actor, bool active)
    {
        var avatar = Avatar(actor);
        if (!avatar) return;
        avatar.physGrabber.physGrabBeamActive = active;
        Engine.Print($"player {actor} grab beam {(active ? "on" : "off")}");
    }

    public static bool GameKey(string inputKey)
    {
        EnsurePersistent();
        if (!Enum.TryParse(inputKey, true, out InputKey key) || !Enum.IsDefined(typeof(InputKey), key))
            throw new ArgumentException($"unknown InputKey {inputKey} ({string.Join(", ", Enum.GetNames(typeof(InputKey)))})");
        return InputManager.instance.KeyDown(key);
    }

    // A sound of the type plays at the point, and every creature whose hearing reaches it investigates.
    public static void Noise(Vector3 position, AudioManager.AudioType type = AudioManager.AudioType.Default)
    {
        new Sound { Name = "Noise " + type, Type = type }.Play(position);
        foreach (var investigate in Object.FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.InstanceID))
            if (Vector3.Distance(investigate.transform.position, position) <= 30f * investigate.rangeMultiplier)
                investigate.Set(position, false);
    }

    public static void PlacePlayer(int actor, Vector3 position)
    {
        var avatar = Avatar(actor);
        if (!avatar) return;
        avatar.transform.position = position;
        if (avatar.isLocal && PlayerController.instance) PlayerController.instance.transform.position = position;
    }

    // ---------------- status ----------------

    static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.x, v.y, v.z);
    static string Names(IEnumerable<string> names) { var list = names.ToList(); return list.Count == 0 ? "none" : string.Join(", ", list); }
    static string Items(IEnumerable<Item> items) => Names(items.Where(i => i).Select(i => i.itemName));

    public static IEnumerable<string> Status()
    {
        var lines = new List<string>();
        var run = RunManager.instance;
        if (run) lines.Add($"level: {(run.levelCurrent ? run.levelCurrent.name : "none")}" + (run.levelNext ? $" (changing to {run.levelNext.name})" : ""));
        foreach (var avatar in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).OrderBy(a => a.photonView ? a.photonView.OwnerActorNr : 0))
        {
            var root = avatar.transform.parent ? avatar.transform.parent : avatar.transform;
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            bool hidden = renderers.Length > 0 && renderers.All(r => !r.enabled || r.forceRenderingOff || !r.gameObject.activeInHierarchy);
            var bodies = root.GetComponentsInChildren<Rigidbody>(true).ToList();
            if (avatar.isLocal && PlayerController.instance && PlayerController.instance.rb) bodies.Add(PlayerController.instance.rb);
            bool kinematic = bodies.Count > 0 && bodies.All(b => b.isKinematic);
            lines.Add($"avatar {avatar.photonView.OwnerActorNr}{(avatar.isLocal ? " (local)" : "")}: disabled={avatar.isDisabled} hidden={hidden} kinematic={kinematic} health={avatar.playerHealth.health}{(avatar.deadSet ? " dead" : "")} at {V(avatar.transform.position)}");
        }
        var standing = Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None);
        if (standing.Length > 0 || itemsRoot) lines.Add("items standing: " + Names(standing.Select(a => a.item ? a.item.itemName : a.name).OrderBy(n => n)));
        var hiddenItems = itemsRoot ? itemsRoot.GetComponentsInChildren<ItemAttributes>(true).Where(a => !a.gameObject.activeInHierarchy).ToList() : new List<ItemAttributes>();
        if (hiddenItems.Count > 0) lines.Add("items hidden: " + Names(hiddenItems.Select(a => a.item ? a.item.itemName : a.name).OrderBy(n => n)));
        var shop = ShopManager.instance;
        if (shop) lines.Add($"shop pools: items [{Items(shop.potentialItems)}] consumables [{Items(shop.potentialItemConsumables)}] upgrades [{Items(shop.potentialItemUpgrades)}] health packs [{Items(shop.potentialItemHealthPacks)}] secret [{Items(shop.potentialSecretItems.Values.SelectMany(l => l))}]");
        if (ItemManager.instance && run && run.levelCurrent == run.levelLobby) lines.Add("purchased items: " + Items(ItemManager.instance.purchasedItems));
        foreach (var parent in Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.InstanceID))
        {
            var renderers = parent.GetComponentsInChildren<Renderer>(true);
            var hidden = renderers.Where(r => r.forceRenderingOff || !r.enabled).Select(r => r.name).ToList();
            lines.Add($"creature {parent.name}: hidden renderers {hidden.Count}/{renderers.Length}{(hidden.Count > 0 ? " (" + string.Join(", ", hidden) + ")" : "")}");
        }
        var follow = AudioListenerFollow.instance;
        if (follow) lines.Add($"audio listener: follows {(follow.TargetPositionTransform ? follow.TargetPositionTransform.name : "nothing")} at {V(follow.transform.position)}, volume {AudioListener.volume.ToString("0.##", CultureInfo.InvariantCulture)}");
        var sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.InstanceID);
        if (sources.Length > 0) lines.Add("muted sources: " + Names(sources.Where(s => s.mute).Select(s => s.name)));
        var local = PlayerAvatar.instance;
        if (local && local.RoomVolumeCheck) lines.Add($"room check on {local.RoomVolumeCheck.name}: {Names(local.RoomVolumeCheck.CurrentRooms.Where(r => r).Select(r => r.name))}");
        if (LightManager.instance) lines.Add("light cull target: " + (LightManager.instance.lightCullTarget ? LightManager.instance.lightCullTarget.name : "none"));
        var menu = MenuManager.instance;
        if (menu) lines.Add("menu page: " + (menu.currentMenuPage ? menu.currentMenuPage.name : "none"));
        if (ChatManager.instance && !ChatManager.instance.StateIsInactive()) lines.Add("chat: open");
        return lines;
    }
}
