// Stand-in for the BepInEx mod loader: loading a plug-in, its settings file, logging and the main-thread helper.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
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
        /// <summary>
        /// Kept as the given text, while BepInEx parses the version into a version object.
        /// </summary>
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Config = new(Path.Combine(Paths.ConfigPath, GetType().GetCustomAttribute<BepInPlugin>()!.GUID + ".cfg"));

        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        // The working directory is the game's folder.
        public static string ConfigPath { get; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new MainThread();

        // The game's main thread is not rebuilt: each call runs at once, one at a time.
        class MainThread : ISynchronizeInvoke
        {
            /// <summary>
            /// True on every thread here, including the one that made the call; BepInEx answers
            /// true only off the game's main thread.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object?[]? args) => Task.FromResult(Invoke(method, args));

            public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;

            public object? Invoke(Delegate method, object?[]? args)
            {
                lock (this) return method.DynamicInvoke(args);
            }
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        public static readonly GameObject ManagerObject = new("BepInEx_Manager");

        // Adds each class of the assembly marked [BepInPlugin] to the manager object, which runs its Awake.
        public static void Start(Assembly pluginAssembly)
        {
            foreach (Type type in pluginAssembly.GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() is { } info)
                {
                    Log.LogInfo($"Loading [{info.Name} {info.Version}]");
                    ManagerObject.AddComponent(type);
                }
        }
    }
}

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public struct KeyboardShortcut
    {
        public static readonly IEnumerable<KeyCode> AllKeyCodes = Enum.GetValues<KeyCode>();
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription? description)
        {
            Definition = definition;
            SettingType = settingType;
            Description = description ?? new("");
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// Plain invariant-culture text; BepInEx goes through its TOML type converter, which for
        /// instance escapes strings.
        /// </summary>
        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture) ?? "";

        // A value that does not fit the setting's type throws.
        public void SetSerializedValue(string value) => BoxedValue = SettingType.IsEnum
            ? Enum.Parse(SettingType, value)
            : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription? description)
            : base(definition, typeof(T), description) => value = defaultValue;

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => value;
            // Unlike BepInEx, the value is not clamped to the description's acceptable values
            // first, and a change does not save the file.
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => value!;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        Dictionary<ConfigDefinition, string> values = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) values = Read();
        }

        public string ConfigFilePath { get; }

        // A setting takes the value that the file holds for it; binding it again gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription? configDescription = null)
        {
            ConfigDefinition definition = new(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase? bound)) return (ConfigEntry<T>)bound;
            ConfigEntry<T> entry = new(definition, defaultValue, configDescription);
            // A stored value that cannot be parsed throws here and stops the bind, where BepInEx
            // logs a warning and keeps the default.
            if (values.TryGetValue(definition, out string? text)) entry.SetSerializedValue(text);
            entries[definition] = entry;
            Save();
            return entry;
        }

        public void Reload()
        {
            values = Read();
            foreach ((ConfigDefinition definition, string text) in values)
                if (entries.TryGetValue(definition, out ConfigEntryBase? entry)) entry.SetSerializedValue(text);
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            using StreamWriter writer = new(ConfigFilePath);
            // Only bound settings are written, so a key that the file holds but nothing has bound
            // yet is dropped; BepInEx writes such orphaned entries back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.Values.GroupBy(entry => entry.Definition.Section))
            {
                writer.WriteLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    writer.WriteLine($"## {entry.Description.Description}");
                    if (entry.Description.AcceptableValues != null)
                        writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}");
                }
                writer.WriteLine();
            }
        }

        // The plain form: [section], # comments and key = value. Any other line means the file cannot be read.
        Dictionary<ConfigDefinition, string> Read()
        {
            Dictionary<ConfigDefinition, string> read = new();
            string section = "";
            foreach (string line in File.ReadAllLines(ConfigFilePath).Select(line => line.Trim()))
            {
                if (line.Length == 0 || line.StartsWith('#')) continue;
                // BepInEx skips a line it cannot read, while this stub throws instead.
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (line.Split('=', 2) is [string key, string value]) read[new(section, key.Trim())] = value.Trim();
                else throw new FormatException($"{ConfigFilePath} cannot be read at \"{line}\"");
            }
            return read;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);

        // Every level goes to the console, debug lines included.
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
