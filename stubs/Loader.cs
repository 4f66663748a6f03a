// Stand-in for the BepInEx loader: the plug-in attribute, the plug-in base class, a config file read
// from BepInEx/config/<guid>.cfg (lines "Key = value") and a log writing to the console.
using System;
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
        public BepInPlugin(string guid, string name, string version) => (GUID, Name, Version) = (guid, name, version);
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string path;

        public ConfigFile(string path) => this.path = path;

        /// <summary>The value the file sets for key, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Unlike BepInEx, which keys settings by section and key and writes their defaults to
            // the file, this stub ignores section and description, takes the first matching key in
            // any section and never writes the file.
            var line = File.Exists(path)
                ? File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).FirstOrDefault(p => p.Length == 2 && p[0].Trim() == key)
                : null;
            return new ConfigEntry<T> { Value = line == null ? defaultValue : (T)Convert.ChangeType(line[1].Trim(), typeof(T), CultureInfo.InvariantCulture) };
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source) => this.source = source;
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
        public void LogDebug(object data) => Console.WriteLine($"[Debug:{source}] {data}");
    }
}
