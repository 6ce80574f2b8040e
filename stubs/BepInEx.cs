// Stand-in for BepInEx 6 (Unity IL2CPP): the plugin attribute and base class, the log (written to
// the console) and the config file (BepInEx/config/<GUID>.cfg under the working folder).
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
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>
        /// Each call makes its own object named after the type and registers nothing with IL2CPP.
        /// BepInEx's version first injects the type into IL2CPP.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            GameObject host = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            return host.AddComponent<T>();
        }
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

        public void LogInfo(object data)
        {
            Console.WriteLine($"[Info   :{SourceName}] {data}");
        }

        public void LogError(object data)
        {
            Console.WriteLine($"[Error  :{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> read = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith("#") && eq > 0)
                {
                    read[section + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, configDescription);
            entries.Add(entry);
            T value = defaultValue;
            if (read.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                }
            }

            entry.Value = value;
            return entry;
        }

        internal void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(section.Key).AppendLine("]");
                foreach (ConfigEntryBase e in section)
                {
                    // Only the description and value are written here, whereas BepInEx also writes
                    // each setting's type and default value.
                    sb.Append("## ").AppendLine(e.Description.Description);
                    sb.Append(e.Key).Append(" = ")
                      .AppendLine(Convert.ToString(e.BoxedValue, CultureInfo.InvariantCulture)).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
        }

        public override object BoxedValue => value;

        // A value outside the acceptable ones is brought back within them; a set is saved.
        public T Value
        {
            get => value;
            // Every set here rewrites the whole file, even for an unchanged value, and raises no
            // SettingChanged event. BepInEx's setter returns early when the value is unchanged.
            set
            {
                this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                file.Save();
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            values = acceptableValues;
        }

        public override object Clamp(object value)
        {
            return values.Contains((T)value) ? value : values[0];
        }
    }
}
