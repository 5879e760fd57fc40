// Stand-in for the mod loader (BepInEx, its IL2CPP build) that loads the plug-in into the game: the
// plug-in attributes, BasePlugin, the chainloader, the log and the config file, plus the one member of
// the loader's Harmony build that Lib.Harmony lacks. Only what the plug-ins and the example host call.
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
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        /// <summary>
        /// The flags are dropped here, while BepInEx keeps them on the attribute as Flags: a hard
        /// dependency must be present, and a soft one only orders loading when it is.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; internal set; }
        internal string Description;
        internal abstract string Text { get; }
        // Takes the value written in the file; false when it can't be read or is the same.
        internal abstract bool Differs(string text, out object value);
        internal abstract void SetBoxed(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T value;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                File.Changed(this);
            }
        }

        internal void Init(T v) => value = v;
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void SetBoxed(object v) => Value = (T)v;

        internal override bool Differs(string text, out object v)
        {
            v = null;
            try { v = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
            return !Equals(v, value);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    // The file: "[Section]", then for each entry "## description" and "Key = Value".
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string path) { ConfigFilePath = path; }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx hands
        /// back the entry already bound to that definition.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { File = this, Definition = new ConfigDefinition(section, key), Description = description };
            e.Init(defaultValue);
            if (Read().TryGetValue((section, key), out var text) && e.Differs(text, out var v)) e.Init((T)v);
            entries.Add(e);
            Save();
            return e;
        }

        // Reads the file again; each entry whose value changes raises SettingChanged.
        public void Reload()
        {
            var values = Read();
            foreach (var e in entries)
                if (values.TryGetValue((e.Definition.Section, e.Definition.Key), out var text) && e.Differs(text, out var v))
                    e.SetBoxed(v);
        }

        internal void Changed(ConfigEntryBase e)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(e));
            if (SaveOnConfigSet) Save();
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            if (!File.Exists(ConfigFilePath)) return values;
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    var at = line.IndexOf('=');
                    values[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
                }
            }
            return values;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                lines.Add($"[{group.Key}]");
                lines.Add("");
                foreach (var e in group)
                {
                    lines.Add("## " + e.Description);
                    lines.Add($"{e.Definition.Key} = {e.Text}");
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; internal set; }
        public ConfigFile Config { get; internal set; }

        public abstract void Load();

        // The behaviour lives on an object of its own that is kept for the whole game.
        public T AddComponent<T>() where T : MonoBehaviour => new GameObject(typeof(T).FullName).AddComponent<T>();
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new IL2CPPChainloader();
        /// <summary>
        /// Maps each GUID straight to the plug-in object here; in BepInEx this dictionary holds
        /// PluginInfo records, and the plug-in object is their Instance.
        /// </summary>
        public Dictionary<string, BasePlugin> Plugins { get; } = new Dictionary<string, BasePlugin>();

        // Loads the given plug-in classes, each after those of them it depends on, with its log and its
        // config (config/<GUID>.cfg under the loader's folder).
        public void Load(string loaderFolder, IEnumerable<Type> pluginTypes)
        {
            var left = pluginTypes.ToList();
            while (left.Count > 0)
            {
                var waiting = left.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).ToList();
                // A dependency on a GUID that is not among the given types counts as met here,
                // whereas BepInEx does not load a plug-in whose hard dependency is missing.
                var type = left.First(t => !t.GetCustomAttributes<BepInDependency>().Any(d => waiting.Contains(d.DependencyGUID)));
                left.Remove(type);
                var info = type.GetCustomAttribute<BepInPlugin>();
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                plugin.Log = new ManualLogSource(info.Name);
                plugin.Config = new ConfigFile(Path.Combine(loaderFolder, "config", info.GUID + ".cfg"));
                Plugins[info.GUID] = plugin;
                plugin.Load();
            }
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
