// Stand-in for BepInEx's configuration (not the mod loader): a ConfigFile really reads and writes its
// "[Section]" / "Key = value" file, so a value edited in the file before Bind (or before Reload) is
// the value used; setting ConfigEntry.Value fires SettingChanged and saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<ConfigEntryBase> _entries = new();
        Dictionary<(string, string), string> _unbound = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // A key bound before under another type fails this test, so a second entry is added;
            // BepInEx returns the earlier entry cast to the new type, which throws.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_unbound.Remove((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file again; bound entries whose value changed fire SettingChanged.
        public void Reload()
        {
            var read = new Dictionary<(string, string), string>();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                    else if (line.Length > 0 && line[0] != '#' && line.IndexOf('=') is var eq and > 0)
                        read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
            _unbound = read.Where(r => !_entries.Any(e => (e.Section, e.Key) == r.Key)).ToDictionary(r => r.Key, r => r.Value);
            foreach (var entry in _entries)
                if (read.TryGetValue((entry.Section, entry.Key), out string text)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = _entries.Select(e => e.Section).Concat(_unbound.Keys.Select(k => k.Item1)).Distinct();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == section))
                    text.Append("## ").Append(e.Description).Append("\n# Setting type: ").Append(e.SettingType.Name)
                        .Append("\n# Default value: ").Append(ConfigEntryBase.Show(e.DefaultValue))
                        .Append('\n').Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                foreach (var u in _unbound.Where(u => u.Key.Item1 == section))
                    text.Append(u.Key.Item2).Append(" = ").Append(u.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Show(BoxedValue);

        // Text that does not read as the setting's type leaves the value as it was.
        public void SetSerializedValue(string text)
        {
            // Text that does not parse is dropped silently here, while BepInEx logs a warning
            // naming the setting and the value.
            try
            {
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : SettingType == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
            {
            }
        }

        internal static string Show(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, defaultValue, description) => _value = defaultValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // The file is saved on every change, with no switch to turn that off; BepInEx
                // saves only while the file's SaveOnConfigSet is on, and also raises the file's
                // own SettingChanged event.
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
