// Stand-in for BepInEx 6 (IL2CPP), the loader that starts the plug-in: the plug-in attribute, BasePlugin,
// settings read from BepInEx/config/<guid>.cfg in the working folder, and a log that writes to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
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

        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public abstract void Load();

        /// <summary>Makes the behaviour on an object of its own; the engine then calls its Update() each frame.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            T behaviour = new GameObject(typeof(T).Name).Attach((T)Activator.CreateInstance(typeof(T), IntPtr.Zero));
            MonoBehaviour.Live.Add(behaviour);
            return behaviour;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>The settings of one plug-in: [Section] headers and Key = Value lines, # for comments.</summary>
    public class ConfigFile
    {
        readonly Dictionary<string, string> _values = new();

        public ConfigFile(string path)
        {
            // A missing file leaves every setting at its default, and nothing is ever written
            // back, whereas BepInEx creates the file and saves the bound defaults into it.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _values[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            T value = defaultValue;
            if (_values.TryGetValue(section + "." + key, out string text))
            {
                value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                if (description.AcceptableValues != null) value = (T)description.AcceptableValues.Clamp(value);
            }
            // Each call makes a new entry, and setting its Value only changes the field; BepInEx
            // hands back the entry already bound to that key, and clamps and saves each value that
            // is set.
            return new ConfigEntry<T> { Value = value };
        }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it as Description and writes
        /// it above the setting in the file.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T _min, _max;

        public AcceptableValueRange(T min, T max) { _min = min; _max = max; }

        internal override object Clamp(object v) => _min.CompareTo(v) > 0 ? _min : _max.CompareTo(v) < 0 ? _max : v;
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Info, Warning, Error }

    public class ManualLogSource
    {
        readonly string _source;

        public ManualLogSource(string source) { _source = source; }

        public void LogInfo(object data) => Write(LogLevel.Info, data);
        public void LogWarning(object data) => Write(LogLevel.Warning, data);
        public void LogError(object data) => Write(LogLevel.Error, data);

        void Write(LogLevel level, object data) => Console.WriteLine($"[{level,-7}:{_source}] {data}");
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // The log's interpolated-string helpers live here in BepInEx; this log takes plain strings.
    internal static class Unused { }
}
