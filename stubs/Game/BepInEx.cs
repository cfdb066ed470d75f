// Stand-in for the plug-in loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in identity, a read-only
// config file of `Key = Value` lines under `[Section]`, and log sources printing through the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            // A type without the BepInPlugin attribute falls back to its own type name here, both
            // for the log source and for the config file name. Real BepInEx refuses to create a
            // plug-in that lacks the attribute.
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"), true);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

        // Reads the file once; a missing file leaves every entry at its default. Nothing is written back.
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && line[0] != '#' && line.Contains("="))
                {
                    var at = line.IndexOf('=');
                    saved[(section, line.Substring(0, at).Trim())] = line.Substring(at + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Each call builds a fresh entry, so binding the same section and key twice gives two
        /// independent entries. Real BepInEx returns the entry already bound for that section and
        /// key.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out var text)) entry.Value = Parse<T>(text, defaultValue);
            return entry;
        }

        static T Parse<T>(string text, T fallback)
        {
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }
    }

    public class ConfigEntry<T>
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public T DefaultValue { get; }
        /// <summary>
        /// This is a plain property here: setting it raises no change event and saves nothing,
        /// unlike BepInEx's ConfigEntry.
        /// </summary>
        public T Value { get; set; }
        internal ConfigEntry(string section, string key, T defaultValue, string description)
        {
            Section = section; Key = key; DefaultValue = Value = defaultValue; Description = description;
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] modifiers;
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; this.modifiers = modifiers ?? new KeyCode[0]; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        // `Main + Modifier + ...`, e.g. `F9` or `G + LeftControl`; an unknown name gives Empty.
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception) { return Empty; }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Engine.Print("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
