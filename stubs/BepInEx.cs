// Stand-in for the BepInEx mod loader's plug-in API: a plain host that lets the plug-in's code
// run. It is not BepInEx; settings live in memory and the log goes to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info?.GUID ?? GetType().Name) + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        private static string configPath;

        /// <summary>BepInEx/config under the current folder unless set; made when missing.</summary>
        public static string ConfigPath
        {
            get
            {
                if (configPath == null) configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
                Directory.CreateDirectory(configPath);
                return configPath;
            }
            set => configPath = value;
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        public ConfigFile(string configPath) { }

        /// <summary>The entry for section and key, made with the default the first time.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "." + key;
            if (!entries.TryGetValue(id, out var e)) entries[id] = e = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)e;
        }
    }

    public class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue) { Value = defaultValue; }
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        /// <summary>True in the frame the key went down.</summary>
        public bool IsDown() => StandIn.IsKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
