// Stand-in for BepInEx, the plug-in loader: the plug-in attribute and base class, its paths, config
// files kept in a real file, and logging to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// This stub drops the version argument; BepInEx's attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// This stub writes straight to the console; BepInEx passes log events to its listeners,
        /// such as the console and the log file.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of "[Section]" headers and "Key = value" lines. Bind reads a saved value or
    /// writes the default; setting a value saves; Reload re-reads the file.
    /// </summary>
    public sealed class ConfigFile
    {
        readonly List<ConfigEntryBase> entries = new();
        public ConfigFile(string path) { ConfigFilePath = path; }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding a key already bound with another type makes a second entry here; BepInEx
            // throws an ArgumentException instead.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> known) return known;
            ConfigEntry<T> entry = new(this, section, key, defaultValue, description);
            entries.Add(entry);
            if (Read().TryGetValue(section + "\n" + key, out string text)) entry.Parse(text, false);
            Save();
            return entry;
        }

        /// <summary>Re-reads the file; each value that changed raises its SettingChanged.</summary>
        public void Reload()
        {
            Dictionary<string, string> values = Read();
            foreach (ConfigEntryBase entry in entries)
                if (values.TryGetValue(entry.Section + "\n" + entry.Key, out string text)) entry.Parse(text, true);
        }

        Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is int at and > 0)
                    values[section + "\n" + line[..at].Trim()] = line[(at + 1)..].Trim();
            }
            return values;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, entries.GroupBy(e => e.Section).SelectMany(s => s.SelectMany(e => new[]
                { "", "## " + e.Description?.Description, e.Description?.AcceptableValues?.Text, e.Key + " = " + e.Text })
                .Where(l => l != null).Prepend("[" + s.Key + "]")));
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; }
        internal abstract void Parse(string text, bool raise);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file; Section = section; Key = key; Description = description; value = defaultValue;
        }

        /// <summary>Setting it clamps to the acceptable values, saves and raises SettingChanged.</summary>
        public T Value { get => value; set { if (Set(value)) { file.Save(); SettingChanged?.Invoke(this, EventArgs.Empty); } } }
        public event EventHandler SettingChanged;

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
        bool Set(T next)
        {
            if (Description?.AcceptableValues != null) next = (T)Description.AcceptableValues.Clamp(next);
            if (EqualityComparer<T>.Default.Equals(next, value)) return false;
            value = next; return true;
        }
        internal override void Parse(string text, bool raise)
        {
            T next;
            try { next = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { return; }
            if (Set(next) && raise) SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string Text { get; }
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        internal override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        internal override string Text => $"# Acceptable value range: From {min} to {max}";
    }
}
