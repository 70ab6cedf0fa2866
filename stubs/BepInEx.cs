// Stand-in for the mod loader (BepInEx): the plug-in base class, its attributes, settings (kept in
// memory), logging to the console, and a loader that starts a plug-in as the game's loader does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;

        public string DependencyGUID { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// Loads the assembly, finds its [BepInPlugin] class and adds it to a GameObject of its own,
        /// which runs its Awake.
        public static BaseUnityPlugin LoadPlugin(string path)
        {
            Type type = Assembly.LoadFrom(path).GetTypes()
                .First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            var holder = new GameObject(type.GetCustomAttribute<BepInPlugin>().GUID);
            return (BaseUnityPlugin)holder.AddComponent(type);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> _entries = new Dictionary<string, object>();

        /// The entry of that section and key, made with the default value the first time.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Entries are keyed by section and key joined with a dot, so ("a.b", "c") and ("a",
            // "b.c") share one entry here, while BepInEx keeps them apart.
            if (!_entries.TryGetValue(section + "." + key, out object entry))
            {
                _entries[section + "." + key] = entry = new ConfigEntry<T> { Value = defaultValue, Description = configDescription };
            }
            return (ConfigEntry<T>)entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value only stores it: there is no clamping to AcceptableValues and no
        /// SettingChanged event, unlike BepInEx, whose setter clamps the value and raises that
        /// event.
        /// </summary>
        public T Value { get; set; }
        public ConfigDescription Description { get; internal set; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) => _source = sourceName;

        public void LogInfo(object data) => System.Console.WriteLine("[Info   :" + _source + "] " + data);
        public void LogError(object data) => System.Console.WriteLine("[Error  :" + _source + "] " + data);
    }
}
