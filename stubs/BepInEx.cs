// Stand-in for BepInEx, the plug-in loader, which no registry serves: the plug-in's base class and
// attributes, its settings file and its log, as far as the plug-in calls them. The host loads a plug-in
// as BepInEx does, by adding it to a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are dropped here, while BepInEx keeps the GUID and flags and uses them to
        /// order plug-ins or to skip one whose hard dependency is missing. This stub does neither.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            // The path is relative to the working directory, while BepInEx puts the file in its
            // own config folder under the game's directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, while BepInEx throws an ArgumentException when the minimum
        /// is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        internal override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;

        /// <summary>The value as the settings file holds it.</summary>
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        internal override string Text
        {
            get => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            // A value in the file that will not convert throws out of Bind here, while BepInEx
            // logs a warning and keeps the default. Enums, which BepInEx also reads, fail here
            // because Convert.ChangeType cannot make them from a string.
            set => Value = typeof(T) == typeof(KeyboardShortcut) ? (T)(object)KeyboardShortcut.Deserialize(value)
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A settings file of [Section], ## description and key = value lines. Values already in the file win
    /// over the defaults, also for keys bound later, and are kept in it until then.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> inFile = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(line => line.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value])
                    inFile[(section, key.Trim())] = value.Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var known = entries.FirstOrDefault(entry => entry.Section == section && entry.Key == key);
            if (known != null) return (ConfigEntry<T>)known;
            var created = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(created);
            if (inFile.TryGetValue((section, key), out var text)) created.Text = text;
            Save();
            return created;
        }

        internal void Save()
        {
            var settings = entries.Select(entry => (entry.Section, entry.Key, entry.Description.Description, entry.Text))
                .Concat(inFile.Where(pair => !entries.Any(entry => (entry.Section, entry.Key) == pair.Key))
                    .Select(pair => (pair.Key.Item1, pair.Key.Item2, (string)null, pair.Value)));
            var text = new StringBuilder();
            foreach (var section in settings.GroupBy(setting => setting.Item1).OrderBy(section => section.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var setting in section)
                {
                    if (!string.IsNullOrEmpty(setting.Item3)) text.AppendLine("## " + setting.Item3);
                    text.AppendLine($"{setting.Item2} = {setting.Item4}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    /// <summary>A key pressed while its modifiers are held, written "K + LeftControl".</summary>
    public class KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey) && modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", modifiers.Prepend(MainKey));

        internal static KeyboardShortcut Deserialize(string text)
        {
            // A part that is not a KeyCode name throws here, while BepInEx logs an error and
            // returns an empty shortcut instead.
            var keys = text.Split('+').Select(part => Enum.Parse<KeyCode>(part.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys[1..]);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
