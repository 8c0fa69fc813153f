// Stand-in for BepInEx.Configuration: a config file that really writes and re-reads its .cfg text, its entries,
// descriptions, acceptable value ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// Unlike BepInEx, whose constructor throws when the minimum is not below the maximum, this
        /// stub accepts any pair of bounds.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Raised when the value changes, by code or by <see cref="ConfigFile.Reload"/>.</summary>
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            // Saves on every change, whereas BepInEx saves here only while the file's
            // SaveOnConfigSet is true (its default), a switch this stub does not have.
            ConfigFile.Save();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                value = Clamp(value);
                if (Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    /// <summary>
    /// The .cfg file: "[Section]" headers, "## description" and "# ..." comments, "Key = value" lines. Binding an
    /// entry takes the value in the file, if any; setting a value saves the file; Reload re-reads it.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values in the file that no entry is bound to yet, kept so that saving does not lose them.
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        private bool reloading;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (entries)
            {
                if (entries.TryGetValue((section, key), out ConfigEntryBase existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
                entries[(section, key)] = entry;
                if (orphans.TryGetValue((section, key), out string text))
                {
                    orphans.Remove((section, key));
                    reloading = true;
                    TrySet(entry, text);
                    reloading = false;
                }
                Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file; bound entries whose value changed raise SettingChanged.</summary>
        public void Reload()
        {
            lock (entries)
            {
                reloading = true;
                try
                {
                    orphans.Clear();
                    string section = string.Empty;
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        int equals = line.IndexOf('=');
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                        }
                        else if (!line.StartsWith("#") && equals > 0)
                        {
                            var key = (section, line.Substring(0, equals).Trim());
                            string text = line.Substring(equals + 1).Trim();
                            if (entries.TryGetValue(key, out ConfigEntryBase entry))
                            {
                                TrySet(entry, text);
                            }
                            else
                            {
                                orphans[key] = text;
                            }
                        }
                    }
                }
                finally
                {
                    reloading = false;
                }
            }
        }

        public void Save()
        {
            lock (entries)
            {
                if (reloading)
                {
                    return;
                }
                // The text starts straight with the first section, whereas BepInEx writes a header
                // naming the owning plugin and its GUID when the file was created with plugin
                // metadata.
                var text = new StringBuilder();
                var all = entries.Select(e => (e.Key, (ConfigEntryBase)e.Value, (string)null)).Concat(orphans.Select(o => (o.Key, (ConfigEntryBase)null, o.Value)));
                foreach (var group in all.GroupBy(e => e.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + group.Key + "]").AppendLine();
                    foreach (((string, string) key, ConfigEntryBase entry, string orphan) in group)
                    {
                        if (entry != null)
                        {
                            foreach (string line in entry.Description.Description.Split('\n').Where(l => l.Length > 0))
                            {
                                text.AppendLine("## " + line.TrimEnd('\r'));
                            }
                            text.AppendLine("# Setting type: " + entry.SettingType.Name);
                            // No "# Acceptable value range" or "# Acceptable values" line is
                            // written, though BepInEx writes one for each entry that has
                            // acceptable values.
                            text.AppendLine("# Default value: " + ToText(entry.DefaultValue));
                        }
                        text.AppendLine(key.Item2 + " = " + (entry != null ? ToText(entry.BoxedValue) : orphan)).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        // A value the file can't read leaves the entry as it is.
        private static void TrySet(ConfigEntryBase entry, string text)
        {
            try
            {
                entry.BoxedValue = FromText(text, entry.SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                Logger.CreateLogSource("Config").LogWarning($"{entry.Definition}: can't read \"{text}\" as {entry.SettingType.Name}");
            }
        }

        private static string ToText(object value) => value switch
        {
            bool b => b ? "true" : "false",
            string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r"),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty,
        };

        private static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                var value = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    value.Append(c != '\\' || i + 1 == text.Length ? c : text[++i] switch { 'n' => '\n', 'r' => '\r', char other => other });
                }
                return value.ToString();
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key and the modifier keys held with it; written to the .cfg as "F5 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? new KeyCode[0];
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, and TrySet then logs it and leaves the entry
            // unchanged, whereas BepInEx's Deserialize logs an error itself and returns an empty
            // shortcut.
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? default : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? string.Empty : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();

        public override int GetHashCode() => ToString().GetHashCode();
    }
}
