// Stand-in for the BepInEx mod loader (BepInEx): the plug-in attribute and base class, the
// settings in the plug-in's .cfg file and the log, which prints as BepInEx's console does.
// BepInEx can't be had here; the host loads the plug-in itself (see example/).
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

    public static class Paths
    {
        public static string ConfigPath { get; set; } = ".";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data)
        {
            System.Console.WriteLine("[Info   :" + _name + "] " + data);
        }

        public void LogWarning(object data)
        {
            System.Console.WriteLine("[Warning:" + _name + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// The plug-in's .cfg file: what the user wrote there wins over a default, and the file is
    /// written anew, every setting with its description, each time one is bound.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly string _header;
        private readonly Dictionary<string, string> _written = new Dictionary<string, string>();
        private readonly List<(string Section, Func<string> Text)> _entries = new List<(string, Func<string>)>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            _path = configPath;
            _header = "## Settings file was created by plugin " + owner.Name + " v" + owner.Version
                + "\n## Plugin GUID: " + owner.GUID + "\n";
            if (!File.Exists(configPath)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0)
                    _written[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key again adds a second entry, and a second line in the
        /// file, here; BepInEx hands back the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, configDescription.AcceptableValues);
            string text;
            if (_written.TryGetValue(section + "." + key, out text)) entry.Value = (T)FromText(text, typeof(T));

            AcceptableValueBase range = configDescription.AcceptableValues;
            _entries.Add((section, () => "\n## " + configDescription.Description
                + "\n# Setting type: " + typeof(T).Name
                + "\n# Default value: " + ToText(defaultValue)
                + (range != null ? "\n# " + range.ToDescriptionString() : "")
                + "\n" + key + " = " + ToText(entry.Value) + "\n"));
            Save();
            return entry;
        }

        private void Save()
        {
            StringBuilder sb = new StringBuilder(_header);
            foreach (var section in _entries.GroupBy(e => e.Section))
            {
                sb.Append("\n[").Append(section.Key).Append("]\n");
                foreach (var entry in section) sb.Append(entry.Text());
            }
            File.WriteAllText(_path, sb.ToString());
        }

        private static string ToText(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object FromText(string text, Type type)
        {
            return type == typeof(KeyboardShortcut)
                ? KeyboardShortcut.Deserialize(text)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly AcceptableValueBase _range;
        private T _value;

        internal ConfigEntry(T defaultValue, AcceptableValueBase range)
        {
            _range = range;
            Value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set { _value = _range != null ? (T)_range.Clamp(value) : value; }
        }
    }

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
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// Nothing checks the bounds here; BepInEx throws an ArgumentException when minValue is not
        /// below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_max.CompareTo(value) < 0) return _max;
            if (_min.CompareTo(value) > 0) return _min;
            return value;
        }

        public override string ToDescriptionString()
        {
            return FormattableString.Invariant($"Acceptable value range: From {_min} to {_max}");
        }
    }

    /// <summary>
    /// A key with the modifiers held with it, written in the .cfg as "K + LeftControl".
    /// </summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey
        {
            get { return _keys[0]; }
        }

        public IEnumerable<KeyCode> Modifiers
        {
            get { return _keys.Skip(1); }
        }

        public override string ToString()
        {
            return string.Join(" + ", _keys);
        }

        /// <summary>
        /// An unknown key name throws here; BepInEx catches that, logs an error and gives an empty
        /// shortcut.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
