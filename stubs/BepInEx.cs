// Stands in for BepInEx 5, the mod loader: plugin base, config file and log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID = GUID, Name = Name, Version = Version;
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ManualLogSource Logger;
        public ConfigFile Config;

        public BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile($"BepInEx/config/{info.GUID}.cfg");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// This stub uses a plain field, while BepInEx makes Value a property that checks the new
        /// value against any acceptable-value rule and raises SettingChanged.
        /// </summary>
        public T Value;
    }

    public class ConfigFile(string path)
    {
        string[] saved = File.Exists(path) ? File.ReadAllLines(path) : [];
        List<(string section, string line)> entries = new();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var text = saved.SkipWhile(line => line != $"[{section}]").Skip(1).TakeWhile(line => !line.StartsWith('[')).FirstOrDefault(line => line.StartsWith(key + " = "))?[(key.Length + 3)..];
            var entry = new ConfigEntry<T> { Value = text != null ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue };
            entries.Add((section, FormattableString.Invariant($"\n## {description}\n{key} = {entry.Value}")));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).Select(g => $"[{g.Key}]" + string.Concat(g.Select(e => e.line)) + "\n"));
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Writes straight to the console, while BepInEx sends log events to its registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level}:{sourceName}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogError(object data) => Log("Error", data);
        public void LogFatal(object data) => Log("Fatal", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogMessage(object data) => Log("Message", data);
        public void LogWarning(object data) => Log("Warning", data);
    }
}
