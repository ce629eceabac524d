// Replacement for BepInEx, the plugin loader: plugin base class and attributes, the settings file
// (BepInEx/config/<GUID>.cfg under the working directory) and console logging.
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
        /// Version is ignored here; the real attribute parses it and keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        /// <summary>
        /// The process name is dropped; the real attribute keeps it, and BepInEx loads the plugin
        /// only in a matching process.
        /// </summary>
        public BepInProcess(string ProcessName) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", metadata.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        /// <summary>
        /// Messages go straight to standard output; in BepInEx a log source hands them to the
        /// registered log listeners, such as the console and the log file.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// Tags are ignored, unlike BepInEx, which keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal string Serialized => BoxedValue is bool flag ? (flag ? "true" : "false")
            : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that does not convert to the setting's type leaves the value as it is.
        /// </summary>
        internal void SetSerialized(string text)
        {
            try { BoxedValue = Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture); }
            catch (Exception exception) when (exception is FormatException || exception is OverflowException) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;
        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>
        /// Holds the value inside its acceptable range; a change saves the file when SaveOnConfigSet
        /// is on and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                T next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(next, this.value)) return;
                this.value = next;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, new SettingChangedEventArgs(this));
            }
        }

        private T Clamp(T candidate) =>
            Description?.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate);
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntryBase this[string section, string key] =>
            entries.FirstOrDefault(entry => entry.Definition.Section == section && entry.Definition.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key again returns its entry. A value the user wrote in the file wins over the
        /// default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (this[section, key] is ConfigEntryBase known) return (ConfigEntry<T>)known;
            var created = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            if (written.TryGetValue((section, key), out string text))
            {
                bool save = SaveOnConfigSet;
                SaveOnConfigSet = false;
                created.SetSerialized(text);
                SaveOnConfigSet = save;
            }
            entries.Add(created);
            if (SaveOnConfigSet) Save();
            return created;
        }

        /// <summary>
        /// Reads the file again; each entry whose value changed raises SettingChanged.
        /// </summary>
        public void Reload()
        {
            Read();
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                foreach (ConfigEntryBase entry in entries)
                    if (written.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text)) entry.SetSerialized(text);
            }
            finally { SaveOnConfigSet = save; }
        }

        /// <summary>
        /// Writes only each section and each entry's description and value; the real file also has
        /// a header naming the plugin and, for each entry, its setting type, default value and
        /// acceptable range, and it keeps values read from the file whose keys were never bound,
        /// which this save drops.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath))
            {
                foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Definition.Section))
                {
                    writer.WriteLine($"[{section.Key}]");
                    writer.WriteLine();
                    foreach (ConfigEntryBase entry in section)
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description)) writer.WriteLine("## " + entry.Description.Description);
                        writer.WriteLine($"{entry.Definition.Key} = {entry.Serialized}");
                        writer.WriteLine();
                    }
                }
            }
        }

        private void Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (File.Exists(ConfigFilePath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    int split = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && split > 0)
                        values[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
            written = values;
        }
    }
}
