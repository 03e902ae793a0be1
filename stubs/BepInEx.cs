// Stand-in for BepInEx, the plug-in loader that starts the plug-in inside the game: the plug-in
// attributes, a plug-in's logger and its settings file, config/<plug-in GUID>.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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

        /// <summary>
        /// Version is ignored here; BepInEx keeps it as the plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored, so no dependency is checked, unlike BepInEx, which won't
        /// load a plug-in whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>
    /// ConfigPath is a writable field here; in BepInEx it is a read-only path under the BepInEx
    /// folder.
    /// </summary>
    public static class Paths
    {
        // Where the plug-ins' settings files are kept.
        public static string ConfigPath = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false)[0];
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    // Prints to the console, as BepInEx's console log does.
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // Reads the values a user set in the file, if there is one.
        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub; BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_read.TryGetValue((section, key), out string text))
            {
                entry.Read(text);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound setting, so the file lists them all for the user to edit.
        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    // Only the description is written above a setting; BepInEx also writes its
                    // type, default value and acceptable values.
                    lines.Add("## " + entry.Description.Description);
                    lines.Add(entry.Key + " = " + entry.Written);
                }
                lines.Add("");
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        internal abstract string Written { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Saves on every set and has no SettingChanged event; BepInEx raises that event and
            // saves only when the value actually changes.
            set
            {
                _value = Clamp(value);
                _file.Save();
            }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal override string Written => _value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : _value.ToString();

        // A value the file holds that can't be read leaves the default in place.
        internal void Read(string text)
        {
            try
            {
                object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                _value = Clamp((T)value);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                System.Console.WriteLine($"[Warning:BepInEx] {Key} = {text} can't be read; using {Written}.");
            }
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check that minValue is below maxValue here; BepInEx throws an ArgumentException in
        /// that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers;
        }

        public KeyCode MainKey { get; }

        // Pressed this frame, with every modifier held.
        public bool IsDown() => Input.GetKeyDown(MainKey) && (_modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(_modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string str)
        {
            KeyCode[] keys = str.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
