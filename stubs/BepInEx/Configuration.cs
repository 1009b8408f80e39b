// Stand-in for BepInEx's config file: settings bound by section and key, read from the plug-in's
// .cfg file when it has them and written back so that a user can edit them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here only stores it; in BepInEx, setting an entry's value raises
        /// SettingChanged and saves the file when SaveOnConfigSet is on.
        /// </summary>
        public T Value { get; set; }

        internal override string Text => Value is bool b ? (b ? "true" : "false")
            : Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public class ConfigFile
    {
        readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> _bound = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            string section = "";
            if (File.Exists(configPath))
                foreach (var raw in File.ReadAllLines(configPath))
                {
                    var line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        _read[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (_read.TryGetValue(section + "\n" + key, out var text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            // Binding the same section and key twice adds a second entry here, and Save writes
            // both; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = value };
            _bound.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = new List<string>();
            foreach (var e in _bound)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (var section in sections)
            {
                sb.Append('[').Append(section).Append("]\n\n");
                foreach (var e in _bound)
                {
                    if (e.Section != section) continue;
                    if (!string.IsNullOrEmpty(e.Description)) sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
