/*
 * Stand-in for BepInEx: the plug-in base class, its logger, the loaded-plugin list and a ConfigFile that
 * does its real work (values loaded from BepInEx/config/<plugin id>.cfg, clamped, raised on change,
 * saved as text). Also the two HarmonyX members the plug-in calls, handed on to Lib.Harmony.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    /// <summary>
    /// Writes straight to the console, whereas BepInEx's log source hands each message to its
    /// registered log listeners.
    /// </summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path is relative to the working directory, whereas BepInEx builds it from its
            // own config folder under the game root.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), false);
            Logger = new ManualLogSource(info.Name);
        }
    }

    public sealed class PluginInfo { public BaseUnityPlugin Instance { get; set; } }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Starts empty, and nothing in this stub adds to it, unlike the chainloader, which registers
    /// each plug-in it loads.
    /// </summary>
    public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new(); }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key)
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
    }

    public abstract class AcceptableValueBase { public abstract object Clamp(object value); public abstract string Range { get; } }
    /// <summary>
    /// This stub accepts any pair of bounds, unlike BepInEx, whose constructor throws when minValue
    /// is not below maxValue.
    /// </summary>
    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) => minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
        public override string Range => $"From {minValue} to {maxValue}";
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags;
    }

    public abstract class ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = file;
        public ConfigDefinition Definition { get; } = definition;
        public ConfigDescription Description { get; } = description;
        public object DefaultValue { get; } = defaultValue;
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// A Vector2 is written as "x, y" here, while BepInEx stores Unity vectors as JSON text.
        /// </summary>
        public string GetSerializedValue() => BoxedValue switch
        {
            Color c => ColorUtility.ToHtmlStringRGBA(c),
            Vector2 v => FormattableString.Invariant($"{v.x}, {v.y}"),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var other => other.ToString()
        };
        /// <summary>Parses text as the entry's type and sets it, as the settings window and the loader do; text it cannot read keeps the value, with a warning.</summary>
        public void SetSerializedValue(string text)
        {
            Type type = DefaultValue.GetType();
            string[] parts = text.Split(',');
            try
            {
                BoxedValue = type == typeof(Color) ? ColorUtility.TryParseHtmlString("#" + text.Trim(), out Color c) ? c : throw new FormatException(text)
                    : type == typeof(Vector2) ? new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture))
                    : type.IsEnum ? Enum.Parse(type, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or InvalidCastException or ArgumentException or OverflowException or IndexOutOfRangeException)
            {
                new ManualLogSource("BepInEx").LogWarning($"{Definition.Section}.{Definition.Key}: cannot read \"{text}\"; keeping {GetSerializedValue()}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description) => value = Clamp(defaultValue);
        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new();
        /// <summary>Values read from the file whose entries are not bound yet; they are kept on Save.</summary>
        private readonly Dictionary<(string, string), string> orphans = new();
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = "";
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && equals > 0) orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            if (saveOnInit) Save();
        }
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (entries.TryGetValue((section, key), out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, new(section, key), defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.TryGetValue((section, key), out string text))
            {
                orphans.Remove((section, key));
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = save;
            }
            return entry;
        }
        public bool Remove(ConfigDefinition key) => entries.Remove((key.Section, key.Key));
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out var bound) ? bound as ConfigEntry<T> : null;
            return entry != null;
        }
        /// <summary>
        /// Writes only the description and range comments above each value, whereas BepInEx's Save
        /// also writes a header and each setting's type and default value.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using var writer = new StreamWriter(path);
            var all = entries.Select(e => (e.Key, e.Value.GetSerializedValue(), (ConfigEntryBase)e.Value)).Concat(orphans.Select(o => (o.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(e => e.Key.Item1).OrderBy(g => g.Key))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var ((_, key), text, entry) in group.OrderBy(e => e.Key.Item2))
                {
                    writer.WriteLine();
                    if (entry != null) writer.WriteLine($"## {entry.Description.Description}");
                    if (entry?.Description.AcceptableValues != null) writer.WriteLine($"# Acceptable value range: {entry.Description.AcceptableValues.Range}");
                    writer.WriteLine($"{key} = {text}");
                }
                writer.WriteLine();
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXMembers
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
