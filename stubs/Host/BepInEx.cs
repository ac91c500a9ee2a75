// Stand-in for BepInEx (BepInEx, .Configuration, .Bootstrap, .Logging): plugin attributes, a
// chainloader that loads plugin types the way BepInEx does, config files persisted as .cfg under
// Paths.ConfigPath, and log sources whose lines the host and tests can read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }
    /// <summary>
    /// In BepInEx, ConfigPath is a property with a private setter; here it is a plain field, which
    /// is what lets a host assign it.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine(Path.GetTempPath(), "BepInEx", "config"); }
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            // A type without BepInPlugin gives null here and then fails on metadata.GUID, whereas
            // BepInEx throws an InvalidOperationException naming the type. Info is always a new
            // object here, while BepInEx reuses the Chainloader.PluginInfos entry, so Info and
            // PluginInfos[GUID] are different objects in this stub.
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject;
        /// <summary>
        /// Lists every plugin type of the given assemblies in PluginInfos, then adds each as a
        /// component of the manager object, which runs its Awake.
        /// </summary>
        public static List<BaseUnityPlugin> Load(params Assembly[] assemblies)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            // Types load in the order GetTypes returns them and BepInDependency is ignored,
            // whereas the BepInEx chainloader sorts plugins by their dependencies and skips those
            // that lack a hard dependency.
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null).ToList();
            foreach (Type type in types)
            {
                BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (Type type in types)
            {
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                PluginInfos[plugin.Info.Metadata.GUID].Instance = plugin;
                loaded.Add(plugin);
            }
            return loaded;
        }
        /// <summary>Destroys the loaded plugins at once and forgets them.</summary>
        public static void Unload()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }
    public static class Logger
    {
        /// <summary>Every line written by any log source, as "[Level: Source] text".</summary>
        public static readonly List<string> Lines = new List<string>();
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        public void Log(LogLevel level, object data)
        {
            string line = "[" + level + ": " + SourceName + "] " + data;
            lock (Logger.Lines) Logger.Lines.Add(line);
            System.Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers ?? new KeyCode[0]; }
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]).Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw; BepInEx catches that, logs an error and
            // returns an empty shortcut.
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public abstract string Serialize();
        internal abstract void Deserialize(string text);
    }
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file;
        T value;
        public T DefaultValue { get; internal set; }
        internal T Raw { set => this.value = value; }
        /// <summary>
        /// Every set saves the file, even when the value is unchanged; BepInEx skips equal values
        /// and raises SettingChanged, an event this stub does not have.
        /// </summary>
        public T Value { get => value; set { this.value = value; if (file.SaveOnConfigSet) file.Save(); } }
        public override string Serialize() =>
            value is KeyboardShortcut k ? k.ToString() : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void Deserialize(string text)
        {
            object parsed = typeof(T) == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                : typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            Raw = (T)parsed;
        }
    }
    /// <summary>A .cfg file: "[Section]", "# description" and "Key = value" lines.</summary>
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path)) Reload();
            else if (saveOnInit) Save();
        }
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    orphans[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entry.Raw = defaultValue;
            if (orphans.TryGetValue((section, key), out string saved)) { entry.Deserialize(saved); orphans.Remove((section, key)); }
            entries.Add((section, key), entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public void Save()
        {
            if (ConfigFilePath == null) return;
            var text = new StringBuilder();
            var all = entries.Values.Select(e => (e.Section, e.Key, Value: e.Serialize(), e.Description))
                .Concat(orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Value: o.Value, Description: (string)null)));
            foreach (var group in all.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (e.Description != null) text.Append("## ").Append(e.Description.Replace("\n", " ")).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(e.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
