/*
 * Stand-in for the BepInEx 5 loader, with only the members that the plug-in calls: the plug-in
 * attribute, BaseUnityPlugin with its Info, Logger and Config, and a config file of
 * `key = value` lines under [section] headers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public class PluginInfo
    {
        /// <summary>The plug-in assembly's file.</summary>
        public string Location { get; internal set; }
    }

    public class ManualLogSource
    {
        private readonly string name;

        internal ManualLogSource(string name)
        {
            this.name = name;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + name + "] " + data);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", meta.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        /// <summary>Values as text, keyed by "section.key": first those read from the file, then the bound ones.</summary>
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description)> bound =
            new List<(string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            if (File.Exists(path))
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (eq > 0 && !line.StartsWith("#"))
                        values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
        }

        /// <summary>
        /// Takes the file's value when it has one, else the default, and writes the file again with
        /// every entry bound so far, so that a user finds each setting there.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)converter.ConvertFromInvariantString(text);
            values[section + "." + key] = converter.ConvertToInvariantString(entry.Value);
            bound.Add((section, key, description));

            var sb = new StringBuilder();
            foreach (var group in bound.GroupBy(b => b.Section))
            {
                sb.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var b in group)
                    sb.AppendLine("## " + b.Description).AppendLine(b.Key + " = " + values[b.Section + "." + b.Key]).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
            return entry;
        }
    }
}
