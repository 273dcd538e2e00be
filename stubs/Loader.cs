// Stand-in for the mod loader's API: the plug-in attribute and base class, its config folder, settings
// and log, with only the members that the plug-in and the example host call. Settings are kept in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// GUID and Version are dropped here, while BepInEx's attribute keeps all three.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;

        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; } = new ConfigFile();
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes to the console.</summary>
    public class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string sourceName) => source = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Binding a key again replaces the entry and resets it to the default here, where
            // BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(configDescription) { Value = defaultValue };
            entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The description text is not kept in this stub; only the acceptable values are.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) => AcceptableValues = acceptableValues;

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value) =>
            ((T)value).CompareTo(min) < 0 ? min : ((T)value).CompareTo(max) > 0 ? max : value;
    }

    public abstract class ConfigEntryBase
    {
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Parses a value as it is written in a settings file, then clamps it.</summary>
        public void SetSerializedValue(string value) => BoxedValue = SettingType.IsEnum
            ? Enum.Parse(SettingType, value, true)
            : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigDescription description;
        private T value;

        internal ConfigEntry(ConfigDescription description) => this.description = description;

        public T Value
        {
            get => value;
            set => this.value = description?.AcceptableValues == null ? value : (T)description.AcceptableValues.Clamp(value);
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }
}

namespace Stubs
{
    /// <summary>The loader's part: adds each [BepInPlugin] class of an assembly to a GameObject.</summary>
    public static class Loader
    {
        public static BepInEx.BaseUnityPlugin[] LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            return assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<BepInEx.BepInPlugin>() != null)
                .Select(t => (BepInEx.BaseUnityPlugin)manager.AddComponent(t))
                .ToArray();
        }
    }
}
