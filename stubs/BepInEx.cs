// Stand-in for BepInEx, the plugin loader: BaseUnityPlugin, the plugin attribute, a log source whose
// lines are printed and kept for the host to read, a ConfigFile that reads and writes its .cfg file,
// the Chainloader's plugin list, and a way to load a plugin type as BepInEx does.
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
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// Only SoftDependency exists in this stub; BepInEx also defines HardDependency = 1.
        /// </summary>
        public enum DependencyFlags { SoftDependency = 2 }
        public string DependencyGUID { get; }
        /// <summary>
        /// Flags is ignored and not kept in this stub, whereas BepInEx stores it on the attribute.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta };
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        // Other plugins in the plugins folder, not loaded yet.
        private static readonly List<BepInPlugin> _found = new List<BepInPlugin>();

        /// <summary>Puts another plugin in the plugins folder; the next Load loads it in its turn.</summary>
        public static void AddPlugin(string guid, string name, string version) => _found.Add(new BepInPlugin(guid, name, version));

        /// <summary>Loads the plugins as BepInEx does, one at a time, each listed once it has loaded:
        /// a plugin's dependencies first, the rest by GUID. T is a component on its own GameObject,
        /// so Awake runs.</summary>
        public static T Load<T>() where T : BaseUnityPlugin
        {
            string guid = typeof(T).GetCustomAttribute<BepInPlugin>().GUID;
            var deps = typeof(T).GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).ToList();
            foreach (BepInPlugin p in _found.Where(p => deps.Contains(p.GUID) || string.CompareOrdinal(p.GUID, guid) < 0).ToList()) List(p);
            var go = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var plugin = go.AddComponent<T>();
            PluginInfos[guid] = plugin.Info;
            foreach (BepInPlugin p in _found.ToList()) List(p);
            return plugin;
        }

        private static void List(BepInPlugin p)
        {
            _found.Remove(p);
            PluginInfos[p.GUID] = new PluginInfo { Metadata = p };
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }

    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, for the host to read back.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool Print = true;
        public string SourceName { get; }

        public ManualLogSource(string name) { SourceName = name; }

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lines) Lines.Add(line);
            if (Print) Console.WriteLine(line);
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && o.Section == Section && o.Key == Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition def, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = def;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue()
        {
            object v = BoxedValue;
            return v is float f ? f.ToString(CultureInfo.InvariantCulture)
                : v is bool b ? (b ? "true" : "false")
                : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void SetSerializedValue(string value)
        {
            try
            {
                // A value that fails to parse is dropped silently in this stub and the entry keeps
                // its value. BepInEx also keeps the value but logs a warning.
                BoxedValue = SettingType.IsEnum ? Enum.Parse(SettingType, value.Trim(), true)
                    : SettingType == typeof(string) ? value
                    : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition def, T defaultValue, ConfigDescription description)
            : base(file, def, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            // Unlike BepInEx, a change here raises no SettingChanged event; only the save under
            // SaveOnConfigSet follows.
            set
            {
                if (Description?.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file of [Section] and Key = value lines, read when made and written on Save.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (line.Length > 0 && !line.StartsWith("#") && line.IndexOf('=') > 0)
                    {
                        int eq = line.IndexOf('=');
                        _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_orphans.TryGetValue(def, out string text)) { entry.SetSerializedValue(text); _orphans.Remove(def); }
            SaveOnConfigSet = save;
            if (save) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in _entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (ConfigEntryBase e in group)
                {
                    lines.Add("## " + (e.Description?.Description ?? "").Replace("\n", "\n## "));
                    lines.Add("# Default value: " + e.DefaultValue);
                    lines.Add(e.Definition.Key + " = " + e.GetSerializedValue());
                    lines.Add("");
                }
            }
            foreach (var orphan in _orphans) lines.Add($"[{orphan.Key.Section}]\n{orphan.Key.Key} = {orphan.Value}\n");
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
