// Stand-in for BepInEx's config files (BepInEx.Configuration): ConfigFile.Bind reads "Key = Value"
// under "[Section]" from the .cfg file and writes the default there (with its description) when
// the key is missing; setting ConfigEntry.Value saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _gate = new object();
        // Lines of the file, kept in order so comments and unknown keys survive a save.
        private readonly List<string> _lines = new List<string>();

        public string ConfigFilePath { get; private set; }
        public bool SaveOnConfigSet { get; set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            SaveOnConfigSet = true;
            if (File.Exists(configPath)) _lines.AddRange(File.ReadAllLines(configPath, Encoding.UTF8));
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_gate)
            {
                // Each Bind builds a new entry, so binding the same section and key twice in this
                // stub gives two entries whose values are not shared, unlike BepInEx, which
                // returns the entry already bound for that key.
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
                string raw;
                int line = Find(section, key, out raw);
                if (line >= 0)
                {
                    T parsed;
                    entry.SetSilently(TryParse(raw, out parsed) ? parsed : defaultValue);
                }
                else
                {
                    entry.SetSilently(defaultValue);
                    Insert(section, key, Format(defaultValue), typeof(T), description);
                    Save();
                }
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Only the description text is kept; this stub's ConfigDescription has no
            // acceptable-value range, so values are never clamped, unlike BepInEx, which clamps a
            // bound value to the range given in its ConfigDescription.
            return Bind(section, key, defaultValue, configDescription != null ? configDescription.Description : "");
        }

        public void Save()
        {
            lock (_gate)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllLines(ConfigFilePath, _lines, new UTF8Encoding(false));
            }
        }

        internal void Store(string section, string key, string value, Type type, string description)
        {
            lock (_gate)
            {
                string raw;
                int line = Find(section, key, out raw);
                if (line >= 0) _lines[line] = key + " = " + value;
                else Insert(section, key, value, type, description);
                if (SaveOnConfigSet) Save();
            }
        }

        internal static string Format(object value)
        {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is IFormattable) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        private static bool TryParse<T>(string raw, out T value)
        {
            value = default(T);
            try
            {
                Type t = typeof(T);
                object v;
                if (t == typeof(string)) v = raw;
                else if (t.IsEnum) v = Enum.Parse(t, raw, true);
                else if (t == typeof(bool)) v = bool.Parse(raw);
                else v = Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
                value = (T)v;
                return true;
            }
            catch { return false; }
        }

        // Line index of "key = value" inside [section], or -1; raw gets the trimmed value.
        private int Find(string section, string key, out string raw)
        {
            raw = null;
            string current = null;
            for (int i = 0; i < _lines.Count; i++)
            {
                string s = _lines[i].Trim();
                if (s.Length == 0 || s.StartsWith("#", StringComparison.Ordinal)) continue;
                if (s.StartsWith("[", StringComparison.Ordinal) && s.EndsWith("]", StringComparison.Ordinal))
                {
                    current = s.Substring(1, s.Length - 2).Trim();
                    continue;
                }
                if (current != section) continue;
                int eq = s.IndexOf('=');
                if (eq <= 0) continue;
                if (s.Substring(0, eq).Trim() != key) continue;
                raw = s.Substring(eq + 1).Trim();
                return i;
            }
            return -1;
        }

        // Adds the key with its description at the end of its section, or a new section at the end.
        private void Insert(string section, string key, string value, Type type, string description)
        {
            var block = new List<string>();
            if (!string.IsNullOrEmpty(description)) block.Add("## " + description.Replace("\n", "\n## "));
            block.Add("# Setting type: " + type.Name);
            block.Add("# Default value: " + value);
            block.Add(key + " = " + value);
            block.Add("");

            int start = -1;
            for (int i = 0; i < _lines.Count; i++)
            {
                string s = _lines[i].Trim();
                if (s == "[" + section + "]") { start = i; break; }
            }
            if (start < 0)
            {
                if (_lines.Count > 0 && _lines[_lines.Count - 1].Trim().Length > 0) _lines.Add("");
                _lines.Add("[" + section + "]");
                _lines.Add("");
                _lines.AddRange(block);
                return;
            }
            int end = _lines.Count;
            for (int i = start + 1; i < _lines.Count; i++)
            {
                string s = _lines[i].Trim();
                if (s.StartsWith("[", StringComparison.Ordinal) && s.EndsWith("]", StringComparison.Ordinal)) { end = i; break; }
            }
            _lines.InsertRange(end, block);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; private set; }
        public ConfigDescription(string description) { Description = description ?? ""; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; protected set; }
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? "";
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.Store(Section, Key, ConfigFile.Format(value), typeof(T), Description);
                var h = SettingChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }

        internal void SetSilently(T value) { _value = value; }
    }
}
