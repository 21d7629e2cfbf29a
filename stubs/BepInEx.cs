// Stand-in for the BepInEx mod loader: the plugin attributes, BaseUnityPlugin and its settings file,
// with the members the plugin and the library's stand-in use. It loads no plugins itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    /// <summary>
    /// The stub keeps only the GUID and drops the name and version, which BepInEx also keeps on the
    /// attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Guid = guid;
        }

        public string Guid { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string dependencyGuid, DependencyFlags flags)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // As the loader does: each plugin's settings live in BepInEx/config/<GUID>.cfg.
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.Guid + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file: Bind takes the value stored under its section and key, else the default, and
    /// the file is written again with every bound setting so a user can edit it between starts.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();
        internal readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        public event EventHandler SettingChanged;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0 && !line.StartsWith("#")) _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A setting bound again is the same entry.
            var entry = (ConfigEntry<T>)Entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_stored.TryGetValue(section + "\n" + key, out var raw)) entry.Serialized = raw;
            Entries.Add(entry);
            Save();
            return entry;
        }

        internal void Changed()
        {
            Save();
            // The event is raised here with empty arguments, while BepInEx passes
            // SettingChangedEventArgs naming the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in Entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var e in section)
                {
                    // Only the description is written above each key, while BepInEx also writes a
                    // header and comment lines for the setting's type, default value and
                    // acceptable range.
                    sb.Append("\n## ").Append(e.Description.Description).Append('\n').Append(e.Key).Append(" = ").Append(e.Serialized).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;

        // The value as the file and a server's sync write it; setting it raises no SettingChanged.
        internal abstract string Serialized { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
        {
            _file = file;
            Section = section;
            Key = key;
            Description = description;
            _value = Clamp(value);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (Equals(value, _value)) return;
                _value = value;
                _file.Changed();
            }
        }

        internal override string Serialized
        {
            get { return Convert.ToString(_value, CultureInfo.InvariantCulture); }
            // A value that does not convert throws here, while BepInEx logs a warning and keeps
            // the current value.
            set { _value = Clamp((T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)); }
        }

        private T Clamp(T value)
        {
            return Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
    }

    public class ConfigDescription
    {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;
        internal readonly object[] Tags;

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        /// <summary>
        /// The bounds' order is not checked here, while BepInEx's range throws when the minimum is
        /// not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(_min) < 0 ? _min : v.CompareTo(_max) > 0 ? _max : v;
        }
    }
}
