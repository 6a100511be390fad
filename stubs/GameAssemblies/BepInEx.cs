// Stand-in for BepInEx 5 (the plugin loader): BaseUnityPlugin with its Logger and Config, the
// BepInPlugin attribute, a config file kept as "[Section]", "## description", "Key = Value" lines
// so values survive a restart, and the log printing "[Level: Source] text".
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
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here; BepInEx's BepInPlugin keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        // Set by the start to the game's folder.
        public static string GameRootPath { get; set; } = ".";
        public static string ConfigPath { get { return Path.Combine(GameRootPath, "BepInEx", "config"); } }
        public static string CachePath { get { return Path.Combine(GameRootPath, "BepInEx", "cache"); } }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).Single();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        private void Log(string level, object data) { System.Console.WriteLine("[" + level + ": " + source + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly List<string[]> values = new List<string[]>();   // section, key, value, description

        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            string section = string.Empty;
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                {
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        values.Add(new[] { section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim(), null });
                    }
                }
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string[] row = values.FirstOrDefault(v => v[0] == section && v[1] == key);
            if (row == null) values.Add(row = new[] { section, key, ToText(defaultValue), null });
            row[3] = description;
            T value;
            try { value = (T)Convert.ChangeType(row[2], typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { value = defaultValue; }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, row, value);
            entry.Value = value;
            return entry;
        }

        internal static string ToText(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(path))
                foreach (IGrouping<string, string[]> section in values.GroupBy(v => v[0]))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (string[] v in section)
                    {
                        writer.WriteLine();
                        if (v[3] != null) writer.WriteLine("## " + v[3]);
                        writer.WriteLine(v[1] + " = " + v[2]);
                    }
                    writer.WriteLine();
                }
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile file;
        private readonly string[] row;
        private T value;

        internal ConfigEntry(ConfigFile file, string[] row, T value) { this.file = file; this.row = row; this.value = value; }

        public T Value
        {
            get { return value; }
            // Saves the whole file on every set, even when the value is unchanged, and Bind sets
            // it once too; BepInEx ignores a set that doesn't change the value.
            set { this.value = value; row[2] = ConfigFile.ToText(value); file.Save(); }
        }
    }
}
