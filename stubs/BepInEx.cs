// Stand-in for BepInEx 5: the plugin attributes, BaseUnityPlugin, the logger and the .cfg config file.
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
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public static class Paths
    {
        /// <summary>The BepInEx/config folder. Settable here so the host can point it at a folder of its own.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource
    {
        string SourceName { get; }
    }

    public interface ILogListener
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }
    }

    public static class Logger
    {
        /// <summary>Everyone who receives every log line (the console is written to as well).</summary>
        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // Writes the line to the console itself and hands it straight to every listener; in
            // BepInEx the source only raises its LogEvent, and listeners, the console one
            // included, receive it through Logger.
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            var args = new LogEventArgs(data, level, this);
            foreach (ILogListener listener in Logger.Listeners.ToArray())
            {
                listener.LogEvent(this, args);
            }
        }

        /// <summary>
        /// Only these three shortcuts; BepInEx also has LogFatal, LogMessage and LogDebug.
        /// </summary>
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            // Any text is accepted; BepInEx's ConfigDefinition throws ArgumentException for
            // characters such as =, [ or ] in a section or key.
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty and the tags are dropped; BepInEx throws
            // ArgumentNullException on null and keeps the tags in a Tags property.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }

            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.ToText(MinValue) + " to " + ConfigFile.ToText(MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // Nothing checks that the type can be written to the file or that AcceptableValues
            // matches it; BepInEx throws ArgumentException for either.
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.ToText(BoxedValue);

        /// <summary>Sets the value from its text in the file; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = ConfigFile.FromText(value, SettingType);
            }
            catch (Exception)
            {
                // Fails silently; BepInEx logs a warning naming the setting and the text it could
                // not parse.
                return;
            }

            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        internal void WriteDescription(StringBuilder writer)
        {
            if (Description.Description.Length > 0)
            {
                writer.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }

            writer.AppendLine("# Setting type: " + SettingType.Name);
            writer.AppendLine("# Default value: " + ConfigFile.ToText(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                writer.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                // No further line for a [Flags] enum, where BepInEx adds one saying several values
                // can be given at once, separated by commas.
                writer.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }

                _value = value;
                // Only the file's SettingChanged is raised; BepInEx's ConfigEntry<T> also has a
                // SettingChanged event of its own for changes to that entry.
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        /// <summary>Lines of the file that no plugin has bound (yet), keyed by section and key; kept when the file is rewritten.</summary>
        private readonly Dictionary<(string Section, string Key), string> _orphanedEntries = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                ReadFile();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised when the value of any entry in this file changes.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase existing = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null)
            {
                return existing as ConfigEntry<T>
                    ?? throw new ArgumentException($"The setting {section}.{key} is already bound with type {existing.SettingType.Name}.");
            }

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_orphanedEntries.Remove((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public void Save()
        {
            var writer = new StringBuilder();
            if (_ownerMetadata != null)
            {
                writer.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                writer.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                writer.AppendLine();
            }

            var lines = _entries.Select(e => (e.Definition.Section, e.Definition.Key, Entry: e, Text: (string)null))
                .Concat(_orphanedEntries.Select(o => (o.Key.Section, o.Key.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.AppendLine("[" + section.Key + "]");
                foreach (var line in section.OrderBy(l => l.Key, StringComparer.Ordinal))
                {
                    writer.AppendLine();
                    line.Entry?.WriteDescription(writer);
                    writer.AppendLine(line.Key + " = " + (line.Entry != null ? line.Entry.GetSerializedValue() : line.Text));
                }

                writer.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        /// <summary>An entry's value changed: saves the file if SaveOnConfigSet is on, then raises SettingChanged.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }

            // An exception from a handler goes back up to whoever set the value; BepInEx catches
            // and logs each handler's exception.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
        }

        /// <summary>
        /// Runs only from the constructor, before any Bind, so every line read is kept as an
        /// orphan; BepInEx has this as the public Reload, which also sets entries already bound and
        /// raises ConfigReloaded.
        /// </summary>
        private void ReadFile()
        {
            _orphanedEntries.Clear();
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    _orphanedEntries[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>A value as it is written in the file: invariant culture, enums by name, Color as hex RRGGBBAA.</summary>
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case bool flag:
                    return flag ? "true" : "false";
                case Color color:
                    return string.Concat(new[] { color.r, color.g, color.b, color.a }
                        .Select(c => Mathf.RoundToInt(Mathf.Clamp01(c) * 255f).ToString("X2")));
                // Strings go through unchanged here; BepInEx escapes backslashes, quotes, tabs and
                // line breaks in string settings and unescapes them on reading.
                case IConvertible convertible:
                    return convertible.ToString(CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            text = text.Trim().Trim('"');
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }

            if (type == typeof(Color))
            {
                string hex = text.TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8)
                {
                    throw new FormatException("Not a colour: " + text);
                }

                float Channel(int index) => index * 2 < hex.Length
                    ? int.Parse(hex.Substring(index * 2, 2), NumberStyles.HexNumber) / 255f
                    : 1f;
                return new Color(Channel(0), Channel(1), Channel(2), Channel(3));
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
