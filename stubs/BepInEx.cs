// Stand-in for BepInEx, the mod loader: the plug-in attribute, the plug-in base class with its
// logger and config file, and the loader's paths. The game folder is the working directory; the
// host (the example) does the loading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub; BepInEx keeps it on the attribute as the
        /// plug-in's version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        public static string BepInExRootPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogMessage(object data) => Log("Message", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A settings file of [Section] headers and "Key = value" lines. Saved values win over the
    /// defaults; every bound entry is written back with its description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly SortedDictionary<string, SortedDictionary<string, string>> _values =
            new SortedDictionary<string, SortedDictionary<string, string>>();
        private readonly Dictionary<string, string> _notes = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) Keys(section)[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var value = defaultValue;
            if (Keys(section).TryGetValue(key, out var text))
                value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
            _notes[section + "/" + key] = $"## {description}\n# Setting type: {typeof(T).Name}\n# Default value: {Text(defaultValue)}";
            return new ConfigEntry<T>(this, section, key) { Value = value };
        }

        private SortedDictionary<string, string> Keys(string section)
        {
            if (!_values.TryGetValue(section, out var keys)) _values[section] = keys = new SortedDictionary<string, string>();
            return keys;
        }

        internal static string Text(object value) => value is bool b ? (b ? "true" : "false") : value.ToString();

        internal void Save(string section, string key, object value)
        {
            Keys(section)[key] = Text(value);
            var file = new StringBuilder();
            foreach (var s in _values)
            {
                file.Append('[').Append(s.Key).Append("]\n\n");
                foreach (var k in s.Value)
                {
                    if (_notes.TryGetValue(s.Key + "/" + k.Key, out var note)) file.Append(note).Append('\n');
                    file.Append(k.Key).Append(" = ").Append(k.Value).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, file.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly string _section;
        private readonly string _key;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key)
        {
            _file = file;
            _section = section;
            _key = key;
        }

        /// <summary>Setting the value saves the file, as the loader does.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                // Every assignment saves here, the same value included; BepInEx ignores an
                // unchanged value and otherwise raises SettingChanged before saving.
                _file.Save(_section, _key, value);
            }
        }
    }
}
