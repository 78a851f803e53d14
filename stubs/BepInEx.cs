// Stand-in for BepInEx, the plug-in loader: the plug-in attribute, its config file and logger.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID = GUID, Name = Name, Version = Version;
    }

    public static class Paths
    {
        /// <summary>
        /// A settable field here; in BepInEx callers cannot set ConfigPath, which the loader fills.
        /// </summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        /// <summary>
        /// A plain field, so setting it neither saves nor raises an event, unlike BepInEx's Value
        /// property, which saves the file by default.
        /// </summary>
        public T Value;
    }

    // A file of [Section] headers and `Key = Value` lines, read when it is created.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new();
        private readonly List<(string section, string key, Func<object> value)> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
                    if (line.StartsWith('[')) section = line.Trim('[', ']');
                    else if (line.Split('=', 2) is [var key, var value]) stored[section + "." + key.Trim()] = value.Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = stored.TryGetValue(section + "." + key, out string text) ? (T)Convert.ChangeType(text, typeof(T)) : defaultValue };
            entries.Add((section, key, () => entry.Value));
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, entries.GroupBy(e => e.section).SelectMany(section => section.Select(e => $"{e.key} = {e.value()}").Prepend($"[{section.Key}]")));
        }
    }
}
