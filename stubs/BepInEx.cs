/*
 * Stand-in for the BepInEx mod loader: the plug-in attribute, BaseUnityPlugin with its Logger and
 * Config, the configuration file, and the Chainloader that starts plug-ins at game start. A config
 * file is read when it is opened and written with every bound entry on each Bind, so a user edits
 * it to change a setting. Stand-in only: Chainloader.Start(assembly) loads that assembly's plug-ins.
 */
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
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        // What the file held when opened, by section and key.
        private readonly Dictionary<(string, string), string> written = new Dictionary<(string, string), string>();
        private readonly List<(string section, string key, Func<string> line)> bound = new List<(string, string, Func<string>)>();
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    written[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        /// <summary>The value from the file when it holds the key, else the default; the file is
        /// then written with every entry bound so far. Binding a key again returns its entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (entries.TryGetValue((section, key), out object existing)) return (ConfigEntry<T>)existing;
            T value = defaultValue;
            if (written.TryGetValue((section, key), out string text))
            {
                try { value = Parse<T>(text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException) { }
            }
            var entry = new ConfigEntry<T>(value);
            entries[(section, key)] = entry;
            bound.Add((section, key, () => "# " + description + Environment.NewLine + key + " = " + Format(entry.Value)));
            Save();
            return entry;
        }

        private static T Parse<T>(string text)
        {
            if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private void Save()
        {
            var file = new StringBuilder();
            foreach (IGrouping<string, (string section, string key, Func<string> line)> group in bound.GroupBy(entry => entry.section))
            {
                file.AppendLine("[" + group.Key + "]").AppendLine();
                foreach ((string section, string key, Func<string> line) entry in group) file.AppendLine(entry.line()).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.ToString());
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The object every plug-in is a component of.</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Stand-in only: loads each [BepInPlugin] class of the assembly onto the manager
        /// object, which runs its Awake, as BepInEx does at game start.</summary>
        public static void Start(Assembly assembly)
        {
            if (ManagerObject == null) ManagerObject = new GameObject("BepInEx_Manager");
            foreach (Type type in assembly.GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    ManagerObject.AddComponent(type);
        }
    }
}
