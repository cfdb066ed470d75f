// Stand-in for the host game's own classes that are not creatures (global namespace): run and level state, players
// and their bodies, input, menus and the lobby page, items with the shop and truck lists, sound, listener and lights.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// ---------------- run, level, director ----------------

public class Level : Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public enum ChangeLevelType { Normal, RunLevel, Tutorial, LobbyMenu, MainMenu, Shop, Recording }
    public Level levelCurrent, levelNext, levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena;
    public List<Level> levels = new List<Level>();
    public int levelsCompleted;
    public bool restarting, runStarted, allPlayersDead, allPlayersDeadCheckDisabled;
    internal bool handoff;
    public readonly List<string> levelChanges = new List<string>();
    public bool SceneHandoffActive => handoff;

    private void Awake() { instance = this; }

    private void Update()
    {
        var director = GameDirector.instance;
        allPlayersDead = runStarted && director && director.PlayerList.Count > 0 && director.PlayerList.TrueForAll(p => !p || p.isDisabled);
    }

    internal bool IsRunLevel(Level level) => level != null && levels.Contains(level);

    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (restarting) return;
        Level next = _changeLevelType switch
        {
            ChangeLevelType.MainMenu => levelMainMenu,
            ChangeLevelType.LobbyMenu => levelLobbyMenu,
            ChangeLevelType.Shop => levelShop,
            ChangeLevelType.RunLevel => levels[levelsCompleted % levels.Count],
            _ => _levelFailed ? levelArena : IsRunLevel(levelCurrent) ? levelShop : levelCurrent == levelShop ? levelLobby
                : levelCurrent == levelLobby ? levels[levelsCompleted % levels.Count] : levelLobby,
        };
        if (_completedLevel) levelsCompleted++;
        restarting = true;
        levelNext = next;
        string line = $"ChangeLevel completed={_completedLevel} failed={_levelFailed} {_changeLevelType}: {(levelCurrent ? levelCurrent.name : "none")} -> {next.name}";
        levelChanges.Add(line);
        Engine.Print(line);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public Level Level;
    private void Awake() { Instance = this; }
}

public class LevelPoint : MonoBehaviour { }

public class RoomVolume : MonoBehaviour
{
    public Vector3 size = Vector3.one;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();
    public Vector3 CheckPosition;
    public Vector3 currentSize = Vector3.one;

    // The rooms whose box overlaps this check's box (CheckPosition is an offset from the object).
    private void Update()
    {
        if (CurrentRooms == null) CurrentRooms = new List<RoomVolume>();
        CurrentRooms.Clear();
        Vector3 at = transform.position + transform.rotation * CheckPosition;
        foreach (var room in Object.FindObjectsByType<RoomVolume>(FindObjectsSortMode.InstanceID))
        {
            Vector3 d = room.transform.position - at, reach = (room.size + currentSize) * 0.5f;
            if (Mathf.Abs(d.x) <= reach.x && Mathf.Abs(d.y) <= reach.y && Mathf.Abs(d.z) <= reach.z) CurrentRooms.Add(room);
        }
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public enum gameState { Load, Start, Main, Run, Outro, End }
    public gameState currentState = gameState.Load;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public bool DisableInput;

    private void Awake() { instance = this; }

    // Avatars of players who left the room are removed, as the game does when a player disconnects.
    private void Update()
    {
        for (int i = PlayerList.Count - 1; i >= 0; i--)
        {
            var player = PlayerList[i];
            if (!player) { PlayerList.RemoveAt(i); continue; }
            int actor = player.photonView ? player.photonView.OwnerActorNr : 0;
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom.Players.ContainsKey(actor)) continue;
            PlayerList.RemoveAt(i);
            Engine.Print($"player {actor} left: avatar removed");
            if (player.playerDeathHead) Destroy(player.playerDeathHead.gameObject);
            Destroy(player.transform.parent ? player.transform.parent.gameObject : player.gameObject);
        }
    }
}

public class DebugComputerCheck : MonoBehaviour
{
    public static DebugComputerCheck instance;
    public bool DebugDisable, LevelDebug, DeathLevelChange;
    private void Awake() { instance = this; }
}

public class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;
    private void Awake() { instance = this; }
}

public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    public class ItemSpawnRequest { public PrefabRef prefab; public Vector3 position; public Quaternion rotation = Quaternion.identity; }
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemSpawnApply(ItemSpawnRequest request)
    {
        if (request?.prefab == null || !request.prefab.IsValid()) return;
        HostGame.StandItem(request.prefab.Prefab, request.position, request.rotation);
    }
}

// ---------------- input ----------------

public enum InputKey
{
    Forward, Backward, Left, Right, Jump, Sprint, Crouch, Slide, Tumble, Click, RightClick, Scroll, Interact, Grab,
    Rotate, Inventory1, Inventory2, Inventory3, Map, Chat, Menu
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    public float mouseSensitivity = 0.1f;
    static readonly Dictionary<InputKey, string> bindings = new Dictionary<InputKey, string>
    {
        [InputKey.Forward] = "W", [InputKey.Backward] = "S", [InputKey.Left] = "A", [InputKey.Right] = "D",
        [InputKey.Jump] = "Space", [InputKey.Sprint] = "LeftShift", [InputKey.Crouch] = "LeftCtrl", [InputKey.Slide] = "C",
        [InputKey.Tumble] = "Q", [InputKey.Click] = "leftButton", [InputKey.RightClick] = "rightButton",
        [InputKey.Scroll] = "middleButton", [InputKey.Interact] = "E", [InputKey.Grab] = "leftButton", [InputKey.Rotate] = "R",
        [InputKey.Inventory1] = "Digit1", [InputKey.Inventory2] = "Digit2", [InputKey.Inventory3] = "Digit3",
        [InputKey.Map] = "Tab", [InputKey.Chat] = "T", [InputKey.Menu] = "Escape",
    };
    readonly HashSet<InputKey> heldLastFrame = new HashSet<InputKey>();

    private void Awake() { instance = this; }

    static ButtonControl Control(InputKey key)
    {
        if (!bindings.TryGetValue(key, out var name)) return null;
        var mouse = Mouse.current;
        switch (name)
        {
            case "leftButton": return mouse?.leftButton;
            case "rightButton": return mouse?.rightButton;
            case "middleButton": return mouse?.middleButton;
        }
        var keyboard = Keyboard.current;
        return keyboard != null && Enum.TryParse(name, out Key k) ? keyboard[k] : null;
    }

    static bool Held(InputKey key) { var c = Control(key); return c != null && c.isPressed; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseX() { var m = Mouse.current; return m == null ? 0f : m.delta.ReadValue().x * mouseSensitivity; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseY() { var m = Mouse.current; return m == null ? 0f : m.delta.ReadValue().y * mouseSensitivity; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyDown(InputKey key) { var c = Control(key); return c != null && c.wasPressedThisFrame; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyUp(InputKey key) => heldLastFrame.Contains(key) && !Held(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool KeyHold(InputKey key) => Held(key);

    private void LateUpdate()
    {
        heldLastFrame.Clear();
        foreach (var key in bindings.Keys) if (Held(key)) heldLastFrame.Add(key);
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public enum ChatState { Inactive, Active }
    public ChatState chatState;
    private void Awake() { instance = this; }
    public bool StateIsInactive() => chatState == ChatState.Inactive;

    // The chat key opens the chat box, the menu key closes it.
    private void Update()
    {
        var input = InputManager.instance;
        if (!input) return;
        if (chatState == ChatState.Inactive && input.KeyDown(InputKey.Chat)) chatState = ChatState.Active;
        else if (chatState == ChatState.Active && input.KeyDown(InputKey.Menu)) chatState = ChatState.Inactive;
    }
}

// ---------------- players ----------------

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhysGrabber physGrabber;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerDeathHead playerDeathHead;
    public string playerName;
    public bool isDisabled, deadSet, isLocal;
    public float enemyInvestigateDisableTimer;

    public void OverrideDisableEnemyInvestigate(float _time) { enemyInvestigateDisableTimer = _time; }

    // The local body follows the controller; its vision target looks where the camera looks.
    private void LateUpdate()
    {
        if (enemyInvestigateDisableTimer > 0f) enemyInvestigateDisableTimer -= Time.deltaTime;
        var controller = PlayerController.instance;
        if (!isLocal || !controller || deadSet) return;
        transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
        if (PlayerVisionTarget && PlayerVisionTarget.VisionTransform && controller.cameraTransform)
            PlayerVisionTarget.VisionTransform.rotation = controller.cameraTransform.rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (playerAvatarVisuals) playerAvatarVisuals.gameObject.SetActive(false);
        if (playerDeathHead)
        {
            playerDeathHead.transform.position = transform.position + new Vector3(0f, 0.3f, 0f);
            playerDeathHead.gameObject.SetActive(true);
            playerDeathHead.triggered = true;
        }
        Engine.Print($"PlayerDeath actor {(photonView ? photonView.OwnerActorNr : 0)} ({playerName})");
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerAvatarCollision : MonoBehaviour
{
    public CapsuleCollider Collider;
}

public class PlayerHealth : MonoBehaviour
{
    public bool isMenuAvatar;
    public int health = 100, maxHealth = 100;
    internal TextMeshProUGUI hud;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        var avatar = GetComponent<PlayerAvatar>();
        if (damage <= 0 || avatar && avatar.deadSet) return;
        health = Mathf.Max(0, health - damage);
        if (hud) hud.text = "HEALTH " + health;
        Engine.Print($"Hurt actor {(avatar && avatar.photonView ? avatar.photonView.OwnerActorNr : 0)}: -{damage}, health {health}");
        if (health == 0 && avatar) avatar.PlayerDeath(enemyIndex);
    }
}

public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public PhysGrabObject physGrabObject;
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool triggered;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public Rigidbody rb;
    public Transform cameraTransform;
    public float MoveSpeed = 2f, SprintSpeed = 4f, InputDisableTimer, KinematicTimer;
    float yaw, pitch;

    private void Awake() { instance = this; rb = GetComponent<Rigidbody>(); }
    public void InputDisable(float _time) { InputDisableTimer = Mathf.Max(InputDisableTimer, _time); }
    public void Kinematic(float _time) { KinematicTimer = Mathf.Max(KinematicTimer, _time); if (rb) rb.isKinematic = true; }

    // Looks with the mouse and walks with the movement keys, read through the game's InputManager.
    private void Update()
    {
        float dt = Time.deltaTime;
        if (KinematicTimer > 0f && (KinematicTimer -= dt) <= 0f && rb) rb.isKinematic = false;
        if (InputDisableTimer > 0f) { InputDisableTimer -= dt; return; }
        var input = InputManager.instance;
        if (!input || GameDirector.instance && GameDirector.instance.DisableInput || MenuManager.instance && MenuManager.instance.currentMenuPage) return;
        yaw = Mathf.Repeat(yaw + input.GetMouseX(), 360f);
        pitch = Mathf.Clamp(pitch - input.GetMouseY(), -85f, 85f);
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (cameraTransform) cameraTransform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        float ahead = (input.KeyHold(InputKey.Forward) ? 1f : 0f) - (input.KeyHold(InputKey.Backward) ? 1f : 0f);
        float side = (input.KeyHold(InputKey.Right) ? 1f : 0f) - (input.KeyHold(InputKey.Left) ? 1f : 0f);
        Vector3 move = transform.rotation * new Vector3(side, 0f, ahead);
        if (move.sqrMagnitude > 0f) transform.position += move.normalized * ((input.KeyHold(InputKey.Sprint) ? SprintSpeed : MoveSpeed) * dt);
    }

    private void OnDestroy() { if (instance == this) instance = null; }
}

public class PhysGrabObject : MonoBehaviour
{
    public Vector3 centerPoint;
    private void Awake() { centerPoint = transform.position; }
    private void Update() { centerPoint = transform.position; }
}

public class PhysGrabber : MonoBehaviour
{
    public bool physGrabBeamActive;
    public PhysGrabObject grabbedPhysGrabObject;
    public void ReleaseObject(int _viewID, float _disableTimer) { physGrabBeamActive = false; grabbedPhysGrabObject = null; }
}

public class SemiTentacle : MonoBehaviour { }

// ---------------- menus ----------------

public class MenuPage : MonoBehaviour { }
public class MenuCursor : MonoBehaviour { }
public class MenuSelectionBox : MonoBehaviour { }

public class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;
    private void Awake() { instance = this; }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MonoBehaviour currentMenuPage;
    internal MonoBehaviour pageBelow;
    internal MenuPage escapePage;
    internal MenuCursor cursor;

    private void Awake() { instance = this; }
    private void Update() { if (cursor) cursor.gameObject.SetActive(currentMenuPage != null); }

    internal void EscapeMenu(bool open)
    {
        if (open == (escapePage != null)) return;
        if (open)
        {
            var go = HostGame.Ui("Menu Page Escape", MenuHolder.instance ? MenuHolder.instance.transform : transform, 0f, 0f);
            HostGame.Text(HostGame.Ui("Title", go.transform, 0f, 120f), "PAUSED");
            escapePage = go.AddComponent<MenuPage>();
            pageBelow = currentMenuPage;
            currentMenuPage = escapePage;
        }
        else
        {
            escapePage.gameObject.SetActive(false);
            Destroy(escapePage.gameObject);
            escapePage = null;
            currentMenuPage = pageBelow;
        }
        if (cursor) cursor.gameObject.SetActive(currentMenuPage != null);
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public bool holdLogic = true, hasHold;
    public bool disabled;
    Button button;
    TextMeshProUGUI label;

    private void Awake()
    {
        button = GetComponent<Button>();
        label = GetComponentInChildren<TextMeshProUGUI>(true);
        if (label && !string.IsNullOrEmpty(buttonTextString)) label.text = buttonTextString;
        ResizeToText();
    }

    // A disabled button greys out and stops taking clicks.
    private void Update()
    {
        if (button) button.interactable = !disabled;
        if (label) label.color = disabled ? new Color(0.5f, 0.5f, 0.5f) : Color.white;
    }

    public void ResizeToText()
    {
        var rect = GetComponent<RectTransform>();
        if (rect && label) rect.sizeDelta = new Vector2((label.text ?? "").Length * 12f + 20f, rect.sizeDelta.y);
    }
}

public class MenuPlayerListed : MonoBehaviour
{
    public TextMeshProUGUI playerName;
    public Player playerPhoton;
    internal int actor;
}

public class MenuPageLobby : MonoBehaviour
{
    public MenuButton customizeButton, inviteButton;
    internal Transform playerList;
    readonly Dictionary<int, MenuPlayerListed> rows = new Dictionary<int, MenuPlayerListed>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { SyncPlayers(); }
    private void Update() { SyncPlayers(); }

    // One row per player in the room: rows are added as players arrive and removed as they leave.
    void SyncPlayers()
    {
        var players = HostGame.RoomPlayers();
        var gone = new List<int>();
        foreach (var row in rows) if (!players.Exists(p => p.Key == row.Key)) gone.Add(row.Key);
        foreach (int actor in gone)
        {
            if (rows[actor]) Destroy(rows[actor].gameObject);
            rows.Remove(actor);
        }
        foreach (var player in players)
        {
            if (rows.ContainsKey(player.Key)) continue;
            var go = HostGame.Ui("Player " + player.Key, playerList ? playerList : transform, 0f, 0f);
            var row = go.AddComponent<MenuPlayerListed>();
            row.actor = player.Key;
            row.playerPhoton = player.Value;
            row.playerName = HostGame.Text(HostGame.Ui("Name", go.transform, 0f, 0f), player.Value != null ? player.Value.NickName : "Player " + player.Key);
            rows[player.Key] = row;
        }
        int i = 0;
        foreach (var player in players) rows[player.Key].GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 150f - 40f * i++);
    }
}

// ---------------- items ----------------

public class Item : Object
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public PrefabRef prefab;
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath) && Prefab;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    internal bool started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        itemName = item ? item.itemName : name;
        started = true;
    }
}

public class ItemEquippable : MonoBehaviour { }

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    private void Awake() { instance = this; }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<Item> purchasedItems = new List<Item>();
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetPurchasedItems()
    {
        purchasedItems.Clear();
        var stats = StatsManager.instance;
        if (!stats) return;
        foreach (var entry in stats.itemsPurchased)
            if (stats.itemDictionary.TryGetValue(entry.Key, out var item))
                for (int i = 0; i < entry.Value; i++) purchasedItems.Add(item);
    }
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public List<Item> potentialItems = new List<Item>(), potentialItemConsumables = new List<Item>(),
        potentialItemUpgrades = new List<Item>(), potentialItemHealthPacks = new List<Item>();
    public Dictionary<SemiFunc.itemSecretShopType, List<Item>> potentialSecretItems = new Dictionary<SemiFunc.itemSecretShopType, List<Item>>();
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear(); potentialItemConsumables.Clear(); potentialItemUpgrades.Clear(); potentialItemHealthPacks.Clear();
        potentialSecretItems.Clear();
        if (!StatsManager.instance) return;
        foreach (var item in StatsManager.instance.itemDictionary.Values)
        {
            if (item.itemSecretShopType != SemiFunc.itemSecretShopType.none)
            {
                if (!potentialSecretItems.TryGetValue(item.itemSecretShopType, out var list)) potentialSecretItems[item.itemSecretShopType] = list = new List<Item>();
                list.Add(item);
                continue;
            }
            switch (item.itemType)
            {
                case SemiFunc.itemType.item_upgrade: case SemiFunc.itemType.player_upgrade: potentialItemUpgrades.Add(item); break;
                case SemiFunc.itemType.healthPack: potentialItemHealthPacks.Add(item); break;
                case SemiFunc.itemType.power_crystal: potentialItemConsumables.Add(item); break;
                default: potentialItems.Add(item); break;
            }
        }
    }
}

// ---------------- sound, listener, lights ----------------

public class AudioManager
{
    public enum AudioType { Default, HighFalloff, LowFalloff, Footstep, MaterialImpact, AmbienceBreaker, Global, Persistent, SoundEffect }
}

public class Sound
{
    public string Name = "Sound";
    public AudioManager.AudioType Type;

    // Plays a one-shot source at the position and returns it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        // Only a bare AudioSource on a new object is returned: no clip is set and playback is
        // never started, so nothing is heard, whereas the game's Sound plays its clip at the
        // position.
        if (volumeMultiplier <= 0f) return null;
        var go = new GameObject("Sound " + Name);
        go.transform.position = position;
        return go.AddComponent<AudioSource>();
    }
}

public class AmbienceLoop : MonoBehaviour
{
    public static AmbienceLoop instance;
    public AudioSource source;
    private void Awake() { instance = this; source = GetComponent<AudioSource>(); }
}

public class AmbienceLoopOverride : MonoBehaviour { }

public class AudioListenerFollow : MonoBehaviour
{
    public static AudioListenerFollow instance;
    public Transform TargetPositionTransform, TargetRotationTransform;
    private void Awake() { instance = this; }

    private void LateUpdate()
    {
        if (TargetPositionTransform) transform.position = TargetPositionTransform.position;
        if (TargetRotationTransform) transform.rotation = TargetRotationTransform.rotation;
    }
}

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public Transform lightCullTarget;
    private void Awake() { instance = this; }
}

// ---------------- SemiFunc ----------------

public static class SemiFunc
{
    public enum itemType { drone, orb, cart, item_upgrade, player_upgrade, power_crystal, grenade, melee, healthPack, gun, tracker, mine, pocket_cart, launcher, tool }
    public enum itemSecretShopType { none, shop_attic }

    static bool LevelIs(Func<RunManager, Level> level) => RunManager.instance && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent == level(RunManager.instance);

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
    public static bool MenuLevel() => LevelIs(r => r.levelMainMenu) || LevelIs(r => r.levelLobbyMenu);
    public static bool RunIsLobbyMenu() => LevelIs(r => r.levelLobbyMenu);
    public static bool RunIsLobby() => LevelIs(r => r.levelLobby);
    public static bool RunIsShop() => LevelIs(r => r.levelShop);
    public static bool RunIsArena() => LevelIs(r => r.levelArena);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static int LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default", "PhysGrabObject");

    public static Transform PlayerGetFaceEyeTransform(PlayerAvatar player) =>
        player && player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform : player ? player.transform : null;

    public static void LightManagerSetCullTargetTransform(Transform target) { if (LightManager.instance) LightManager.instance.lightCullTarget = target; }

    // Tells the creature to leave: its controller's own setter moves it to its first Leave* state; a creature
    // without one has its parent's forceLeave raised for its own AI. True when the creature was told.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EnemyForceLeave(Enemy enemy)
    {
        if (!enemy || enemy.CurrentState == EnemyState.Despawn) return false;
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (var behaviour in enemy.GetComponents<MonoBehaviour>())
        {
            if (!behaviour) continue;
            FieldInfo field = null;
            for (var t = behaviour.GetType(); field == null && t != null; t = t.BaseType) field = t.GetField("currentState", all | BindingFlags.DeclaredOnly);
            if (field == null || !field.FieldType.IsEnum) continue;
            string leave = Array.Find(Enum.GetNames(field.FieldType), n => n.StartsWith("Leave", StringComparison.Ordinal));
            MethodInfo setter = null;
            foreach (var name in new[] { "UpdateState", "StateSet", "SetState" })
                if (setter == null) setter = behaviour.GetType().GetMethod(name, all, null, new[] { field.FieldType }, null);
            if (leave == null || setter == null) continue;
            setter.Invoke(behaviour, new[] { Enum.Parse(field.FieldType, leave) });
            Engine.Print($"EnemyForceLeave {behaviour.GetType().Name}: {field.GetValue(behaviour)}");
            return true;
        }
        var parent = enemy.GetComponentInParent<EnemyParent>();
        if (!parent || !SetBool(parent, "forceLeave", true)) return false;
        Engine.Print($"EnemyForceLeave {parent.name}: forceLeave");
        return true;
    }

    // A creature touching a cart jumps over it.
    public static bool EnemyCartJump(Enemy enemy)
    {
        if (!enemy) return false;
        foreach (var grab in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (grab.name.IndexOf("Cart", StringComparison.OrdinalIgnoreCase) < 0 || Vector3.Distance(grab.transform.position, enemy.transform.position) > 1.5f) continue;
            var jump = enemy.GetComponent<EnemyJump>();
            return jump && SetBool(jump, "jumping", true);
        }
        return false;
    }

    static bool SetBool(object target, string name, bool value)
    {
        var field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (field == null || field.FieldType != typeof(bool)) return false;
        field.SetValue(target, value);
        return true;
    }
}
