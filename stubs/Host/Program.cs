// Stand-in for the host game's executable with its plug-in loader: loads every plug-in DLL in plugins/ as the loader
// does, then plays the host's part from typed commands, one a line, from FILE or standard input (`#` starts a comment).
// Input commands run their own frames: `key NAME[+NAME...] [FRAMES]` holds the key(s) and runs FRAMES frames (default 1),
// so `key W 60` then `status` reads W held for one second; `mouse` runs its motion frame and two still frames; `click`,
// `press`, `menu`, `chat` and `focus` each run one frame. A key or button still down from the previous command is first
// released by one extra frame, so that each command is a fresh press. `frames N` and `wait SECONDS` run more. Every
// line printed goes through Engine.Print.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Reads commands a line at a time, splits each with Split (double quotes group words and keep an
/// empty token), checks argument counts and numbers with Need, Int and Float, and runs it through
/// Run. A Usage error prints only its message; any other exception is first unwrapped from
/// reflection and type-initializer wrappers and then prints its type, message and first stack
/// frame. SyncVersions runs at the start of every frame and after every command, copying the local
/// player's rpvp.version to each remote player unless `version` set an override for that actor, and
/// `room` clears those overrides. Show and Status print what a test reads back: cameras and draw
/// colours, visible texts and buttons, room and player properties, roster triples and the creature
/// and host-game lines.
/// </summary>
static class Program
{
    const string VersionKey = "rpvp.version", TeamsKey = "rpvp.teams", ClockKey = "rpvp.clock";
    const byte EventCode = 181;
    static readonly Dictionary<int, string> versions = new(); // remote players' "rpvp.version" overrides (null = none)
    static Vector2 motion; // the last `mouse` motion, which `gamemouse` reads as the game would on its frame

    sealed class Usage : Exception { public Usage(string message) : base(message) { } }

    static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        TextReader input = Console.In;
        if (args.Length > 0)
        {
            if (!File.Exists(args[0])) { Engine.Print("error: no command file " + args[0]); return 1; }
            input = File.OpenText(args[0]);
        }
        LoadPlugins();
        Engine.FrameStarted += SyncVersions;
        for (string line; (line = input.ReadLine()) != null;)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) continue;
            Engine.Print("> " + line);
            try { Run(Split(line)); }
            catch (Exception e)
            {
                while (e is TargetInvocationException or TypeInitializationException && e.InnerException != null) e = e.InnerException;
                if (e is Usage) Engine.Print("error: " + e.Message);
                else Engine.Print($"error: {e.GetType().Name}: {e.Message}{At(e)}");
            }
            SyncVersions();
        }
        return 0;
    }

    static string At(Exception e)
    {
        string frame = e.StackTrace?.Split('\n').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0);
        return frame == null ? "" : " (" + frame + ")";
    }

    // ---- the loader ----
    static void Log(string level, string text) => Engine.Print($"[{level,-7}:{"BepInEx",10}] {text}");

    static void LoadPlugins()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
        Log("Message", "BepInEx 5 stand-in - host game");
        var found = new List<(Type type, string name, string version)>();
        string dir = Path.Combine(AppContext.BaseDirectory, "plugins");
        // Only *.dll files directly in plugins/ are loaded, in path order; BepInEx 5 also searches
        // the folder's subfolders.
        foreach (string file in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.dll").OrderBy(f => f) : Enumerable.Empty<string>())
        {
            Type[] types;
            try { types = Assembly.LoadFrom(file).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception e) { Log("Error", $"Could not load {Path.GetFileName(file)}: {e.Message}"); continue; }
            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(BepInEx.BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var attribute = type.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType == typeof(BepInEx.BepInPlugin));
                if (attribute == null || attribute.ConstructorArguments.Count < 3) continue;
                found.Add((type, attribute.ConstructorArguments[1].Value as string, attribute.ConstructorArguments[2].Value as string));
            }
        }
        Log("Info", $"{found.Count} plugin{(found.Count == 1 ? "" : "s")} to load");
        // Plug-ins load in the order found, with no sorting by BepInDependency and no check for a
        // repeated GUID; BepInEx 5 orders plug-ins by their dependencies and skips one whose GUID
        // is already loaded.
        foreach (var (type, name, version) in found)
        {
            Log("Info", $"Loading [{name} {version}]");
            try
            {
                // Each plug-in gets its own GameObject named after its type; BepInEx 5 adds every
                // plug-in as a component of one shared manager object, so components found through
                // GetComponent differ.
                var holder = new GameObject(type.FullName);
                Object.DontDestroyOnLoad(holder);
                holder.AddComponent(type);
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Log("Error", $"Error loading [{name} {version}]: {e.GetType().Name}: {e.Message}{At(e)}");
            }
        }
        Log("Message", "Chainloader startup complete");
    }

    // ---- commands ----
    static void Run(string[] a)
    {
        switch (a[0].ToLowerInvariant())
        {
            case "room":
                Need(a, 2);
                {
                    bool offline = a[1] == "offline", host = a[1] == "host";
                    if (!offline && !host && a[1] != "join") throw new Usage("room offline|host N|join N");
                    Need(a, offline ? 2 : 3, offline ? 2 : 3);
                    int players = offline ? 0 : Int(a[2], host ? 1 : 2, 20);
                    // Moving to another room leaves the current one first, for one frame, as a real client would.
                    if (!offline && PhotonNetwork.InRoom) { PhotonStandIn.Offline(); Engine.Frame(); }
                    if (offline) PhotonStandIn.Offline(); else if (host) PhotonStandIn.Host(players); else PhotonStandIn.Join(players);
                }
                versions.Clear();
                Engine.Print(RoomLine());
                break;
            case "version":
                Need(a, 3, 3);
                {
                    int actor = Int(a[1], 1, 99);
                    InRoom();
                    if (actor == PhotonNetwork.LocalPlayer.ActorNumber) throw new Usage("actor " + actor + " is the local player");
                    versions[actor] = a[2].Equals("none", StringComparison.OrdinalIgnoreCase) ? null : a[2];
                    SyncVersions();
                    Engine.Print($"version actor {actor}: {versions[actor] ?? "(none)"}");
                }
                break;
            case "arrive": Need(a, 2, 2); InRoom(); PhotonStandIn.Arrive(Int(a[1], 1, 99)); Engine.Print(RoomLine()); break;
            case "depart": Need(a, 2, 2); InRoom(); PhotonStandIn.Depart(Int(a[1], 1, 99)); Engine.Print(RoomLine()); break;
            case "event":
                Need(a, 3);
                {
                    InRoom();
                    var payload = new List<object> { LocalVersion() ?? "", (byte)Int(a[2], 0, 255) };
                    payload.AddRange(a.Skip(3).Select(Arg));
                    PhotonStandIn.Deliver(Int(a[1], 1, 99), EventCode, payload.ToArray());
                }
                break;
            case "roomprops":
                Need(a, 3, 3);
                {
                    InRoom();
                    if (PhotonNetwork.IsMasterClient) throw new Usage("this client is the master; it publishes the roster itself");
                    var roster = new List<int>();
                    if (a[1] != "-")
                        foreach (string triple in a[1].Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] p = triple.Split(',');
                            if (p.Length != 3) throw new Usage("roster entries are ACTOR,MOB,EPOCH");
                            roster.AddRange(p.Select(s => Int(s, int.MinValue, int.MaxValue)));
                        }
                    PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [TeamsKey] = roster.ToArray(), [ClockKey] = Int(a[2], int.MinValue, int.MaxValue) });
                }
                break;
            case "scene":
                Need(a, 2, 2);
                {
                    string name = a[1].ToLowerInvariant();
                    if (!new[] { "menu", "lobby", "truck", "level", "shop", "arena" }.Contains(name)) throw new Usage("scene menu|lobby|truck|level|shop|arena");
                    Engine.LoadScene(name, () => HostGame.BuildScene(name));
                    Engine.Frame();
                }
                break;
            case "player": Need(a, 5, 5); HostGame.PlacePlayer(Int(a[1], 1, 99), Vec(a, 2)); break;
            case "enemy":
                Need(a, 5, 6);
                Engine.Print($"enemy {EnemyFactory.Spawn(a[1], Vec(a, 2), a.Length > 5 ? a[5] : null)} {a[1]}");
                break;
            case "ai": Need(a, 3, 3); EnemyFactory.Ai(Int(a[1], int.MinValue, int.MaxValue), a[2]); break;
            case "despawn": Need(a, 2, 2); Creature(a[1]).GetComponentInParent<EnemyParent>().Despawn(); break;
            case "respawn": Need(a, 2, 2); Creature(a[1]).GetComponentInParent<EnemyParent>().SpawnRPC(); break;
            case "forceleave":
                Need(a, 2, 2);
                Engine.Print($"forceleave {a[1]}: {(SemiFunc.EnemyForceLeave(Creature(a[1])) ? "told to leave" : "not told")}");
                break;
            case "native": Need(a, 3, 3); EnemyFactory.Native(Int(a[1], int.MinValue, int.MaxValue), a[2]); break;
            case "noise":
                Need(a, 4, 5);
                {
                    var type = AudioManager.AudioType.Default;
                    if (a.Length > 4 && !Enum.TryParse(a[4], true, out type))
                        throw new Usage("sound types: " + string.Join(", ", Enum.GetNames(typeof(AudioManager.AudioType))));
                    HostGame.Noise(Vec(a, 1), type);
                }
                break;
            case "hearing":
                Need(a, 3, 3);
                {
                    int id = Int(a[1], int.MinValue, int.MaxValue);
                    var hearing = Object.FindObjectsByType<EnemyStateInvestigate>(FindObjectsSortMode.None)
                        .FirstOrDefault(h => h.GetComponent<PhotonView>() is PhotonView v && v && v.ViewID == id);
                    if (!hearing) throw new Usage($"no creature {id} with hearing");
                    hearing.rangeMultiplier = Float(a[2]);
                    Engine.Print($"creature {id} hearing range multiplier {N(hearing.rangeMultiplier)}");
                }
                break;
            case "item": Need(a, 3); HostGame.AddItem(a[1], string.Join(" ", a.Skip(2))); break;
            case "hurt": Need(a, 2, 2); HostGame.Hurt(Int(a[1], 1, 99)); break;
            case "die": Need(a, 2, 2); HostGame.Die(Int(a[1], 1, 99)); break;
            case "key":
                Need(a, 2, 3);
                {
                    int frames = a.Length > 2 ? Int(a[2], 1, 100000) : 1;
                    Press(a[1].Split('+').Select(Control).ToArray(), frames);
                }
                break;
            // The motion frame, then two still frames, so that input passed on about 30 times a second has gone out.
            case "mouse": Need(a, 3, 3); motion = new Vector2(Float(a[1]), Float(a[2])); InputState.MoveMouse(motion.x, motion.y); Engine.Frames(3); break;
            case "click":
                Need(a, 2, 2);
                if (a[1] != "left" && a[1] != "right") throw new Usage("click left|right");
                Press(new[] { a[1] + "Button" }, 1);
                break;
            case "press": Need(a, 2); Press(string.Join(" ", a.Skip(1))); break;
            case "gamekey": Need(a, 2, 2); Engine.Print($"gamekey {a[1]}: {(HostGame.GameKey(a[1]) ? "true" : "false")}"); break;
            case "gamemouse":
                Need(a, 1, 1);
                {
                    Vector2 read = HostGame.GameMouse(motion);
                    Engine.Print($"gamemouse (motion {N(motion.x)}, {N(motion.y)}): x {N(read.x)} y {N(read.y)}");
                }
                break;
            case "chat": Need(a, 2, 2); HostGame.Chat(OnOff(a[1], "open", "close")); Engine.Frame(); break;
            case "grab": Need(a, 3, 3); HostGame.GrabBeam(Int(a[1], 1, 99), OnOff(a[2], "on", "off")); break;
            case "focus": Need(a, 2, 2); Engine.Focused = OnOff(a[1], "on", "off"); Engine.Frame(); break;
            case "menu": Need(a, 2, 2); HostGame.Menu(OnOff(a[1], "open", "close")); Engine.Frame(); break;
            case "frames": Need(a, 2, 2); Engine.Frames(Int(a[1], 0, 1000000)); break;
            case "wait": Need(a, 2, 2); Engine.Wait(Float(a[1])); break;
            case "show": Need(a, 1, 1); Show(); break;
            case "status": Need(a, 1, 1); Status(); break;
            default: throw new Usage("unknown command " + a[0]);
        }
    }

    // ---- remote players' protocol: each carries the local player's published value unless overridden ----
    static string LocalVersion() => PhotonNetwork.InRoom ? PhotonNetwork.LocalPlayer.CustomProperties[VersionKey] as string : null;

    static void SyncVersions()
    {
        if (!PhotonNetwork.InRoom) return;
        string local = LocalVersion();
        int me = PhotonNetwork.LocalPlayer.ActorNumber;
        foreach (Player player in PhotonNetwork.CurrentRoom.Players.Values)
        {
            if (player.ActorNumber == me) continue;
            string value = versions.TryGetValue(player.ActorNumber, out string own) ? own : local;
            if (value == null) player.CustomProperties.Remove(VersionKey);
            else player.CustomProperties[VersionKey] = value;
        }
    }

    // ---- show: what the screen shows ----
    static void Show()
    {
        var cameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToList();
        if (cameras.Count == 0) Engine.Print("cameras: none");
        foreach (Camera camera in cameras)
        {
            Transform t = camera.transform;
            Engine.Print($"camera {camera.name}{(camera == Camera.main ? " (main)" : "")}: position {V(t.position)} rotation {V(t.eulerAngles)} fov {N(camera.fieldOfView)} mask {camera.cullingMask} clear {camera.clearFlags}");
            Engine.Print("  draws: " + Draws(camera));
        }
        int texts = 0;
        foreach (TextMeshProUGUI text in VisibleTexts())
        {
            Button button = ButtonOf(text);
            Engine.Print($"text \"{Flat(text.text)}\"{(button != null ? " [button]" : "")}{(button != null && Disabled(button) ? " [disabled]" : "")}{Beside(text)}");
            texts++;
        }
        if (texts == 0) Engine.Print("texts: none");
    }

    // Draws counted by material colour, each with the farthest point it draws from the camera.
    static string Draws(Camera camera)
    {
        var colours = new Dictionary<string, (int count, float farthest)>();
        Vector3 eye = camera.transform.position;
        foreach (var draw in camera.AttachedBuffers.SelectMany(b => b.Draws))
        {
            Mesh mesh = draw.Mesh;
            var points = mesh != null && mesh.isReadable && draw.Submesh < mesh.subMeshCount
                ? mesh.GetIndices(draw.Submesh).Select(i => draw.Matrix.MultiplyPoint3x4(mesh.vertices[i])) : new[] { draw.Position };
            string colour = ColourName(draw.Material);
            var (count, farthest) = colours.TryGetValue(colour, out var seen) ? seen : (0, 0f);
            colours[colour] = (count + 1, points.Select(p => Vector3.Distance(eye, p)).Append(farthest).Max());
        }
        if (colours.Count == 0) return "none";
        string[] order = { "black", "white", "cyan" };
        return string.Join(" ", order.Where(colours.ContainsKey).Concat(colours.Keys.Except(order).OrderBy(k => k))
            .Select(k => $"{k}={colours[k].count} (farthest {N(colours[k].farthest)} m)"));
    }

    static string ColourName(Material material)
    {
        if (material == null) return "none";
        Color c = material.color;
        return c.r < 0.15f && c.g < 0.15f && c.b < 0.15f ? "black" : c.r > 0.85f && c.g > 0.85f && c.b > 0.85f ? "white"
            : c.r < 0.3f && c.g > 0.6f && c.b > 0.6f ? "cyan" : $"{N(c.r)},{N(c.g)},{N(c.b)}";
    }

    static IEnumerable<TextMeshProUGUI> VisibleTexts() =>
        Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
            .Where(t => t.enabled && !string.IsNullOrWhiteSpace(t.text) && UnderEnabledCanvas(t.transform));

    static bool UnderEnabledCanvas(Transform t)
    {
        bool found = false;
        for (; t != null; t = t.parent)
        {
            Canvas canvas = t.GetComponent<Canvas>();
            if (canvas == null) continue;
            if (!canvas.enabled) return false;
            found = true;
        }
        return found;
    }

    // A text is a button's when it is that button's label (its first text), not another text placed under it.
    static Button ButtonOf(TextMeshProUGUI text)
    {
        Button button = text.GetComponentInParent<Button>();
        return button != null && button.GetComponentInChildren<TextMeshProUGUI>(true) == text ? button : null;
    }

    // A text placed under another text (a badge beside a name) names that text.
    static string Beside(TextMeshProUGUI text)
    {
        TextMeshProUGUI owner = text.transform.parent != null ? text.transform.parent.GetComponent<TextMeshProUGUI>() : null;
        return owner != null ? $" beside \"{Flat(owner.text)}\"" : "";
    }

    static bool Disabled(Button button) { MenuButton menuButton = button.GetComponent<MenuButton>(); return menuButton != null && menuButton.disabled; }

    // Holds the controls for `frames` frames and runs them; a control still down from the last command is first
    // released by one frame, so that every key or click command is a fresh press.
    static void Press(string[] controls, int frames)
    {
        if (controls.Any(Down)) Engine.Frame();
        foreach (string control in controls) InputState.Hold(control, frames);
        Engine.Frames(frames);
    }

    static bool Down(string control) => control switch
    {
        "leftButton" => Mouse.current.leftButton.isPressed,
        "rightButton" => Mouse.current.rightButton.isPressed,
        "middleButton" => Mouse.current.middleButton.isPressed,
        _ => Keyboard.current[Enum.Parse<Key>(control)].isPressed,
    };

    static void Press(string label)
    {
        Button button = VisibleTexts().Where(t => t.text.Trim().Equals(label, StringComparison.OrdinalIgnoreCase))
            .Select(ButtonOf).FirstOrDefault(b => b != null);
        if (button == null) throw new Usage($"no visible button reads \"{label}\"");
        if (Disabled(button)) { Engine.Print($"press: \"{label}\" is disabled"); return; }
        if (!button.Click()) Engine.Print($"press: \"{label}\" is not interactable");
        Engine.Frame();
    }

    // ---- status: room, properties, roster, creatures, host game ----
    static void Status()
    {
        Engine.Print(RoomLine());
        if (PhotonNetwork.InRoom)
        {
            Room room = PhotonNetwork.CurrentRoom;
            int me = PhotonNetwork.LocalPlayer.ActorNumber, master = PhotonNetwork.MasterClient.ActorNumber;
            Engine.Print("room properties: " + Props(room.CustomProperties));
            foreach (Player player in room.Players.Values.OrderBy(p => p.ActorNumber))
                Engine.Print($"player {player.ActorNumber}{(player.ActorNumber == me ? " (local)" : "")}{(player.ActorNumber == master ? " (master)" : "")}: {Props(player.CustomProperties)}");
        }
        var teams = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.CustomProperties[TeamsKey] as int[] : null;
        if (teams == null || teams.Length < 3) Engine.Print("roster: (empty)");
        else
            Engine.Print("roster: " + string.Join("; ", Enumerable.Range(0, teams.Length / 3)
                .Select(i => $"actor {teams[3 * i]} mob {teams[3 * i + 1]} epoch {teams[3 * i + 2]}")));
        foreach (string line in EnemyFactory.Status()) Engine.Print(line);
        foreach (string line in HostGame.Status()) Engine.Print(line);
        foreach (TextMeshProUGUI text in VisibleTexts().Where(t => ButtonOf(t) == null))
            Engine.Print($"screen text \"{Flat(text.text)}\"{Beside(text)}");
    }

    static string RoomLine() => !PhotonNetwork.InRoom ? "room: offline"
        : $"room: in room as actor {PhotonNetwork.LocalPlayer.ActorNumber} of {PhotonNetwork.CurrentRoom.Players.Count}, {(PhotonNetwork.IsMasterClient ? "master" : "client")}"
          + $" (players {string.Join(",", PhotonNetwork.CurrentRoom.Players.Keys.OrderBy(k => k))})";

    static string Props(Hashtable table) =>
        table == null || table.Count == 0 ? "(none)" : string.Join(", ", table.OrderBy(p => p.Key.ToString()).Select(p => $"{p.Key}={PhotonStandIn.Format(p.Value)}"));

    // ---- parsing and formatting ----
    static string[] Split(string line)
    {
        var tokens = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line)
        {
            if (c == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(c) && !quoted) { if (any) tokens.Add(current.ToString()); current.Clear(); any = false; }
            else { current.Append(c); any = true; }
        }
        if (any) tokens.Add(current.ToString());
        return tokens.ToArray();
    }

    static void Need(string[] a, int min, int max = int.MaxValue)
    {
        if (a.Length < min) throw new Usage($"{a[0]}: missing argument");
        if (a.Length > max) throw new Usage($"{a[0]}: too many arguments");
    }

    static void InRoom() { if (!PhotonNetwork.InRoom) throw new Usage("not in a room (room host N or room join N first)"); }

    static int Int(string s, int min, int max)
    {
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) throw new Usage($"not a whole number: {s}");
        if (v < min || v > max) throw new Usage($"out of range ({min}..{max}): {s}");
        return v;
    }

    static float Float(string s)
    {
        if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || float.IsNaN(v) || float.IsInfinity(v))
            throw new Usage($"not a number: {s}");
        return v;
    }

    static Enemy Creature(string id)
    {
        Enemy enemy = EnemyFactory.Find(Int(id, int.MinValue, int.MaxValue));
        return enemy ? enemy : throw new Usage("no creature " + id);
    }

    static Vector3 Vec(string[] a, int at) => new(Float(a[at]), Float(a[at + 1]), Float(a[at + 2]));

    static bool OnOff(string s, string yes, string no) =>
        s == yes ? true : s == no ? false : throw new Usage($"expected {yes} or {no}: {s}");

    static object Arg(string token)
    {
        int colon = token.IndexOf(':');
        string type = colon > 0 ? token.Substring(0, colon) : "", text = colon > 0 ? token.Substring(colon + 1) : token;
        switch (type)
        {
            case "i": return Int(text, int.MinValue, int.MaxValue);
            case "f": return Float(text);
            case "b": return (byte)Int(text, 0, 255);
            case "s": return text;
            case "v":
                string[] p = text.Split(',');
                if (p.Length != 3) throw new Usage($"v:x,y,z expected: {token}");
                return new Vector3(Float(p[0]), Float(p[1]), Float(p[2]));
            default: throw new Usage($"event argument needs a type (i: f: b: s: v:): {token}");
        }
    }

    static string Control(string name)
    {
        foreach (string button in new[] { "leftButton", "rightButton", "middleButton" })
            if (name.Equals(button, StringComparison.OrdinalIgnoreCase)) return button;
        if (int.TryParse(name, out _) || !Enum.TryParse(name, true, out Key key) || key == Key.None) throw new Usage("unknown key " + name);
        return key.ToString();
    }

    static string N(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    static string V(Vector3 v) => $"({N(v.x)}, {N(v.y)}, {N(v.z)})";
    static string Flat(string text) => text.Replace("\r", "").Replace("\n", " | ");
}
