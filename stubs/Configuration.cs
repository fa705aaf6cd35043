// Stand-in for BepInEx.Configuration: a ConfigFile reads its .cfg once, hands each bound entry the
// value found under [section], else the default, and writes the file anew with every bound entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public string Description;

        public virtual object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }

        public override object BoxedValue { get { return Value; } }
    }

    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> m_fileValues = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (!File.Exists(ConfigFilePath)) return;

            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    m_fileValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding the same section and key again adds a second entry, and a second line on Save,
        /// whereas BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            if (m_fileValues.TryGetValue((section, key), out string text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            m_entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, so values read from the file but not yet bound are dropped,
        /// whereas BepInEx keeps them as orphaned entries.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            string section = null;
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (entry.Section != section)
                {
                    section = entry.Section;
                    text.AppendLine($"[{section}]").AppendLine();
                }
                text.AppendLine("## " + entry.Description);
                text.AppendLine($"{entry.Key} = {Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
