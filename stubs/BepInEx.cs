// Stand-in for BepInEx, the mod loader (not served here): the plugin attribute, base class,
// logger, paths and config file that the plugin calls, reading settings from its .cfg file.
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
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public static class Paths
    {
        /// <summary>Set by the host; by default BepInEx/config under the current folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => System.Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads the "Key = value" lines under "[Section]" headers of a .cfg file, if it exists.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith("#")) _values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!_values.TryGetValue(section + "." + key, out string text)) return new ConfigEntry<T> { Value = defaultValue };
            object value = typeof(T) == typeof(KeyboardShortcut)
                ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                : Convert.ChangeType(text, typeof(T));
            return new ConfigEntry<T> { Value = (T)value };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; } = default!;
    }

    public struct KeyboardShortcut(KeyCode mainKey)
    {
        public KeyCode MainKey { get; } = mainKey;
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
