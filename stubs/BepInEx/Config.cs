// Stand-in for the mod loader's API (BepInEx 6, IL2CPP): the core configuration file,
// BepInEx/config/BepInEx.cfg under the host's folder. Its entries are the "Key = Value" lines of
// the file's [Section]s; setting an entry's value rewrites that line of the file.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigFile file;
        readonly ConfigDefinition def;
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T value) { this.file = file; this.def = def; this.value = value; }

        public T Value
        {
            get => value;
            set
            {
                this.value = value;
                string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                file.Write(def, value is bool ? text.ToLowerInvariant() : text);
            }
        }
    }

    public class ConfigFile
    {
        static ConfigFile s_core;

        /// <summary>BepInEx.cfg of the host's folder.</summary>
        public static ConfigFile CoreConfig =>
            s_core ??= new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "BepInEx.cfg"));

        public ConfigFile(string path) { ConfigFilePath = path; }

        public string ConfigFilePath { get; }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = null;
            string raw = Read(key, out _);
            if (raw is null) return false;
            entry = new ConfigEntry<T>(this, key, (T)Convert.ChangeType(raw, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
            return true;
        }

        // Finds the value text of key; index is the line it stands on.
        string Read(ConfigDefinition key, out int index)
        {
            index = -1;
            if (!File.Exists(ConfigFilePath)) return null;
            var lines = File.ReadAllLines(ConfigFilePath);
            string section = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]")) { section = t[1..^1]; continue; }
                int eq = t.IndexOf('=');
                if (section == key.Section && eq > 0 && !t.StartsWith("#") && t[..eq].Trim() == key.Key)
                {
                    index = i;
                    return t[(eq + 1)..].Trim();
                }
            }
            return null;
        }

        internal void Write(ConfigDefinition key, string value)
        {
            if (Read(key, out int index) is null) return;
            var lines = new List<string>(File.ReadAllLines(ConfigFilePath));
            lines[index] = $"{key.Key} = {value}";
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
