// Stand-in for the BepInEx mod loader: plug-in attributes, the logger, the config file and the chain loader.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
        public string GUID, Name; public Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new Version(version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID; public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public static class Paths
    {
        public static string GameRootPath = ".";
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), true, Info);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject;
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new();
        static readonly ManualLogSource log = new("BepInEx");

        // Adds each [BepInPlugin] class of the assemblies to the manager object, dependencies first.
        public static void Start(params Assembly[] assemblies)
        {
            Plugins.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            var types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            void Load(string guid, HashSet<string> seen)
            {
                if (Plugins.ContainsKey(guid) || !seen.Add(guid)) return;
                var type = types[guid]; var info = type.GetCustomAttribute<BepInPlugin>();
                var deps = type.GetCustomAttributes<BepInDependency>().ToList();
                foreach (var d in deps) if (types.ContainsKey(d.DependencyGUID)) Load(d.DependencyGUID, seen);
                var missing = deps.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Plugins.ContainsKey(d.DependencyGUID)).Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0) { log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}"); return; }
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                Plugins[guid] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            foreach (var guid in types.Keys) Load(guid, new HashSet<string>());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract bool Accepts(object v, out object clamped);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override bool Accepts(object v, out object clamped)
        {
            var t = (T)v;
            clamped = t.CompareTo(MinValue) < 0 ? MinValue : t.CompareTo(MaxValue) > 0 ? MaxValue : t;
            return true;
        }
        public override string Describe() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues;
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        /// <summary>
        /// An unlisted value leaves the entry at its default here, whereas BepInEx replaces it with
        /// the first listed value.
        /// </summary>
        public override bool Accepts(object v, out object clamped) { clamped = v; return AcceptableValues.Contains((T)v); }
        public override string Describe() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Write(v)));
    }

    public class ConfigDescription
    {
        public string Description; public AcceptableValueBase AcceptableValues;
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them on the description.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key; public ConfigDescription Description; public Type SettingType; public object DefaultValue;
        public abstract object BoxedValue { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value;
        public override object BoxedValue => Value;
    }

    // The plug-in's settings file: read when made, saved at every Bind.
    public class ConfigFile
    {
        public string ConfigFilePath;
        readonly BepInPlugin owner;
        readonly Dictionary<(string, string), string> fromFile = new();
        readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path, bool saveOnInit, BepInPlugin owner = null)
        {
            ConfigFilePath = path; this.owner = owner;
            // saveOnInit is ignored, so a missing file is not created here. BepInEx saves at once
            // when the flag is set; here, the first Bind writes the file.
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int i = line.IndexOf('=');
                    fromFile[(section, line[..i].Trim())] = line[(i + 1)..].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var e = new ConfigEntry<T> { Section = section, Key = key, Description = description, SettingType = typeof(T), DefaultValue = defaultValue, Value = defaultValue };
            if (fromFile.TryGetValue((section, key), out var text) && TryRead(text, out T v))
            {
                if (description?.AcceptableValues == null) e.Value = v;
                else if (description.AcceptableValues.Accepts(v, out var ok)) e.Value = (T)ok;
            }
            entries.Add(e);
            Save();
            return e;
        }

        static bool TryRead<T>(string text, out T value)
        {
            value = default;
            try
            {
                object o = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true)
                    : TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                value = (T)o;
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static string Write(object v) => v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v?.ToString() ?? "";

        public void Save()
        {
            var sb = new StringBuilder();
            if (owner != null) sb.Append($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            // Only bound entries are written, so lines the file held for keys never bound are lost
            // at the first Bind. BepInEx keeps such orphaned entries and writes them back.
            foreach (var g in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append($"\n[{g.Key}]\n");
                foreach (var e in g)
                {
                    sb.Append($"\n## {e.Description?.Description}\n# Setting type: {e.SettingType.Name}\n# Default value: {Write(e.DefaultValue)}\n");
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.Describe() + "\n");
                    else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)) + "\n");
                    sb.Append($"{e.Key} = {Write(e.BoxedValue)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
