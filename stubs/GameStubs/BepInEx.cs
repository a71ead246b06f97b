// Stand-in for BepInEx (BepInEx, BepInEx.Configuration): the plug-in base class, its attribute, the
// config folder and a config file that writes every bound setting with its description, reads the
// values already in the file and saves on change.
using System;
using System.Collections.Generic;
using System.Globalization;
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
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        public static string ConfigPath;
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile m_config;

        protected ConfigFile Config => m_config ?? (m_config = new ConfigFile(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg")));
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private static readonly KeyCode[] s_modifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        /// <summary>Reads "LeftShift + K": the modifier keys, then the main key.</summary>
        public static KeyboardShortcut Parse(string text)
        {
            KeyCode[] keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            KeyCode main = keys.LastOrDefault(k => !s_modifierKeys.Contains(k));
            if (main == KeyCode.None && keys.Length > 0) main = keys.Last();
            return new KeyboardShortcut(main, keys.Where(k => k != main).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        internal string DefaultText;
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File;

        internal string Serialize() => Write(BoxedValue);

        internal static string Write(object value) => value is float f ? f.ToString(CultureInfo.InvariantCulture)
            : value is bool b ? (b ? "true" : "false") : value.ToString();

        public void SetSerializedValue(string text) => BoxedValue = Read(text, BoxedValue.GetType());

        internal static object Read(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public T Value
        {
            get => m_value;
            set
            {
                m_value = value;
                // Setting Value here only stores it and rewrites the file. BepInEx's ConfigEntry
                // also raises SettingChanged, which this stub never does, so code that listens for
                // changes is not notified.
                File?.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly string m_path;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> m_fileValues = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            m_path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    m_fileValues[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// A missing section or key makes First throw InvalidOperationException. BepInEx's indexer
        /// looks up its entry dictionary and throws KeyNotFoundException instead.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => m_entries.First(e => e.Section == section && e.Key == key);

        /// <summary>
        /// Binding the same section and key twice adds a second entry here. BepInEx returns the
        /// entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, DefaultText = ConfigEntryBase.Write(defaultValue) };
            entry.Value = defaultValue;
            if (m_fileValues.TryGetValue(section + "." + key, out string text))
            {
                try
                {
                    entry.Value = (T)ConfigEntryBase.Read(text, typeof(T));
                }
                catch (Exception)
                {
                    Debug.LogWarning("Config value " + section + "." + key + " could not be read: " + text);
                }
            }
            entry.File = this;
            m_entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in m_entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.BoxedValue.GetType().Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Serialize()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            System.IO.File.WriteAllText(m_path, sb.ToString());
        }
    }
}
