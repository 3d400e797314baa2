// Stand-in for BepInEx's configuration (BepInEx.Configuration): a working replacement. Each plug-in
// has a <GUID>.cfg file in the config folder, written with defaults and descriptions and read back
// at the next start; values are clamped to their acceptable range.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// BepInEx's constructor throws when MinValue is not below MaxValue. This stub accepts any
        /// pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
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

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal object Default;
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigFile File;
        public T Value
        {
            get => _value;
            set
            {
                // Every set here saves the file and raises no event. BepInEx instead ignores a
                // value equal to the current one, and otherwise raises SettingChanged and saves
                // only when SaveOnConfigSet is on.
                _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                File?.Save();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string, string), string> _read = new();

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                    _read[(section, line[..line.IndexOf('=')].Trim())] = line[(line.IndexOf('=') + 1)..].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, while BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = configDescription, Default = defaultValue };
            T value = defaultValue;
            if (_read.TryGetValue((section, key), out var text))
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            _entries.Add(entry);
            entry.Value = value;
            entry.File = this;
            Save();
            return entry;
        }

        private static string Text(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Keys read from the file but never bound are left out of what this writes, while BepInEx
        /// keeps them as orphaned entries and writes them back.
        /// </summary>
        internal void Save()
        {
            var s = new StringBuilder($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n");
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                s.Append($"\n[{group.Key}]\n");
                foreach (var e in group)
                {
                    s.Append($"\n## {e.Description.Description}\n# Setting type: {e.BoxedValue.GetType().Name}\n# Default value: {Text(e.Default)}\n");
                    if (e.Description.AcceptableValues != null) s.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                    s.Append($"{e.Key} = {Text(e.BoxedValue)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            System.IO.File.WriteAllText(_path, s.ToString());
        }
    }
}
