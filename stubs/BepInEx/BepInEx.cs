// Stand-in for the BepInEx mod loader: the plug-in base class and attribute, its paths, and config files that a
// person edits by hand.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Name and Version are dropped in this stub, while BepInEx keeps both on the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; }
        public string GUID { get; }
    }

    public static class Paths
    {
        // Set by the loader at start: BepInEx/config under the game's folder.
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile m_config;

        // <GUID>.cfg in the config folder.
        public ConfigFile Config => m_config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"), true);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly string m_path;
        readonly Dictionary<string, string> m_saved = new Dictionary<string, string>();
        readonly List<(string section, string key, string description, string defaultText, Func<string> value)> m_entries =
            new List<(string, string, string, string, Func<string>)>();

        /// <summary>
        /// saveOnInit is ignored here, so the file is first written by Bind; BepInEx writes it at
        /// once when this is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            m_path = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    m_saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        // The value saved in the file wins over the default; the file then lists every bound entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, defaultValue);
            if (m_saved.TryGetValue(section + "." + key, out var text))
            {
                try { entry.m_value = Parse<T>(text); }
                catch (Exception e) when (e is FormatException || e is ArgumentException) { }
            }
            m_entries.Add((section, key, description, Format(defaultValue), () => Format(entry.Value)));
            Save();
            return entry;
        }

        static T Parse<T>(string text) => typeof(T) == typeof(KeyboardShortcut)
            ? (T)(object)new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        static string Format(object value) => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Save()
        {
            var lines = new List<string>();
            foreach (var section in m_entries.Select(e => e.section).Distinct())
            {
                lines.Add($"[{section}]");
                lines.Add("");
                foreach (var e in m_entries.Where(e => e.section == section))
                    lines.AddRange(new[] { "## " + e.description, "# Default value: " + e.defaultText, $"{e.key} = {e.value()}", "" });
            }
            File.WriteAllLines(m_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        readonly ConfigFile m_file;
        internal T m_value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            m_file = file;
            m_value = value;
        }

        // Setting the value saves the file.
        public T Value
        {
            get => m_value;
            set { m_value = value; m_file.Save(); }
        }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }
}
