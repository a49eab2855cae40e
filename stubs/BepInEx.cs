// Stand-in for the BepInEx plugin loader: plugin attributes, BaseUnityPlugin, the Chainloader,
// config files in BepInEx's cfg layout, keyboard shortcuts and log sources.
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads the plugin types of the given assemblies onto one manager object; a plugin whose
        // dependency is among them loads after it.
        public static void Initialize(params Assembly[] assemblies)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            List<Type> waiting = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            var ids = waiting.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).ToList();
            while (waiting.Count > 0)
            {
                // Plugins load here in dependency order only. BepInProcess is never checked, and a
                // hard dependency that is not among the given assemblies is simply ignored.
                // BepInEx skips a plugin whose hard dependency is missing and reports an error. If
                // no waiting type has its dependencies met, for example when two plugins depend on
                // each other, First throws here.
                Type next = waiting.First(t => t.GetCustomAttributes<BepInDependency>()
                    .All(d => !ids.Contains(d.DependencyGUID) || PluginInfos.ContainsKey(d.DependencyGUID)));
                waiting.Remove(next);
                PluginInfos[next.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = (BaseUnityPlugin)manager.AddComponent(next) };
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Each message goes straight to standard output as one line. BepInEx instead passes log
        /// events to its registered listeners, such as the console and the log file.
        /// </summary>
        private void Write(string level, object data) => System.Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Neither bound is checked against the other here, whereas BepInEx rejects a minimum that
        /// is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal object DefaultValue;
        internal ConfigDescription Description;
        internal abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        public T Value
        {
            get => _value;
            // Setting a value only clamps and stores it. BepInEx also raises SettingChanged and,
            // by default, saves the file when the value changes.
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }
        internal override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<(string, string), string> _values;
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _values = ReadFile();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value already in the file is taken instead of the default; the file is then written
        // with every bound setting.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Binding the same section and key twice adds a second entry here, and Save writes
            // both. BepInEx returns the entry that is already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, DefaultValue = defaultValue, Description = description, Value = defaultValue };
            _entries.Add(entry);
            if (_values.TryGetValue((section, key), out string text)) entry.BoxedValue = Read(text, typeof(T), defaultValue);
            Save();
            return entry;
        }

        public void Reload()
        {
            _values = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
                if (_values.TryGetValue((entry.Section, entry.Key), out string text)) entry.BoxedValue = Read(text, entry.DefaultValue.GetType(), entry.BoxedValue);
        }

        public void Save()
        {
            // Only bound entries are written, so a key read from the file but never bound is lost
            // on the next save. BepInEx keeps such orphaned entries in the file.
            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section.OrderBy(e => e.Key))
                {
                    lines.Add("");
                    lines.Add("## " + entry.Description.Description);
                    lines.Add("# Setting type: " + entry.DefaultValue.GetType().Name);
                    lines.Add("# Default value: " + Write(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) lines.Add(entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Key + " = " + Write(entry.BoxedValue));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                    values[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return values;
        }

        // A value that does not parse keeps what the setting had.
        private static object Read(string text, Type type, object fallback)
        {
            try
            {
                if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception error) when (error is FormatException || error is ArgumentException) { return fallback; }
        }

        internal static string Write(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
