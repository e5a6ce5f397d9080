// Stand-in for BepInEx's settings file: a real .cfg file that Bind writes and Reload re-reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly BepInPlugin owner;
        // Bound entries in bind order; section and key together name one.
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file, by "section\nkey".
        Dictionary<string, string> fileValues;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            this.owner = owner;
            fileValues = ReadFile();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (var old in entries)
            {
                if (old.Section == section && old.Key == key)
                {
                    return (ConfigEntry<T>)old;
                }
            }
            var entry = new ConfigEntry<T>(section, key, defaultValue, description);
            if (fileValues.TryGetValue(Id(section, key), out string text))
            {
                entry.SetText(text);
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        // Re-reads the file; each bound entry found there takes the file's value.
        public void Reload()
        {
            fileValues = ReadFile();
            foreach (var e in entries)
            {
                if (fileValues.TryGetValue(Id(e.Section, e.Key), out string text))
                {
                    e.SetText(text);
                }
            }
        }

        // Writes every bound entry, grouped by section, with its description and default.
        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(owner.GUID).Append('\n');
            }
            var sections = new List<string>();
            // Only bound entries are written, so a value the file holds for a setting nothing has
            // bound is lost on save; BepInEx writes such orphaned entries back to the file.
            foreach (var e in entries)
            {
                if (!sections.Contains(e.Section))
                {
                    sections.Add(e.Section);
                }
            }
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append("\n[").Append(section).Append("]\n");
                foreach (var e in entries)
                {
                    if (e.Section != section)
                    {
                        continue;
                    }
                    sb.Append("\n## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetText()).Append('\n');
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        Dictionary<string, string> ReadFile()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    values[Id(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        static string Id(string section, string key) { return section + "\n" + key; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }

        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal abstract string GetText();
        internal abstract void SetText(string text);

        // Writes a value the way the file holds it (invariant culture; a Vector3 as "x, y, z").
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case Vector3 v: return string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", v.x, v.y, v.z);
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        // Reads a value of the given type from the file's text; throws when it does not parse.
        internal static object FromText(string text, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, inv);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, inv);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Vector3))
            {
                string[] p = text.Split(',');
                if (p.Length != 3) throw new FormatException("expected x, y, z: " + text);
                return new Vector3(
                    float.Parse(p[0], NumberStyles.Float, inv),
                    float.Parse(p[1], NumberStyles.Float, inv),
                    float.Parse(p[2], NumberStyles.Float, inv));
            }
            // Only string, bool, int, float, enums and Vector3 are handled here; BepInEx's own
            // type converter also reads the other integer widths, double and decimal.
            throw new NotSupportedException("setting type " + type.Name);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly T defaultValue;

        // Setting it does not save the file (the plug-in reloads when the file changes).
        public T Value { get; set; }

        internal ConfigEntry(string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            this.defaultValue = defaultValue;
            Value = defaultValue;
        }

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => ToText(defaultValue);
        internal override string GetText() { return ToText(Value); }

        // A value that does not parse leaves the entry as it was.
        internal override void SetText(string text)
        {
            try
            {
                // Assigning Value raises no event here, whereas BepInEx's ConfigEntry raises
                // SettingChanged when a value read from the file changes it.
                Value = (T)FromText(text, typeof(T));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
            }
        }
    }
}
