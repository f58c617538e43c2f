// Stand-in for the BepInEx mod loader: plug-in base class and attributes, the config file
// (<config folder>/<GUID>.cfg, read at Bind, written with every entry) and console logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID; public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    /// <summary>
    /// Here this is a plain writable field, which Host sets; in BepInEx the loader sets ConfigPath
    /// and plug-ins can only read it.
    /// </summary>
    public static class Paths { public static string ConfigPath = Path.Combine("BepInEx", "config"); }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
        }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }
    public class ManualLogSource
    {
        public string SourceName;
        public ManualLogSource(string name) { SourceName = name; }
        /// <summary>
        /// Unlike BepInEx, which hands messages to its log listeners and also has LogDebug,
        /// LogMessage and LogFatal, this stub prints every level straight to standard output.
        /// </summary>
        public void Log(LogLevel level, object data) => Console.Out.WriteLine($"[{level}: {SourceName}] {data}");
        public void LogInfo(object d) => Log(LogLevel.Info, d);
        public void LogWarning(object d) => Log(LogLevel.Warning, d);
        public void LogError(object d) => Log(LogLevel.Error, d);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description; public AcceptableValueBase AcceptableValues;
        /// <summary>
        /// The tags are dropped here, while BepInEx keeps them.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue, MaxValue;
        /// <summary>
        /// BepInEx throws when min is not below max; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override object Clamp(object v) => MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues;
        public AcceptableValueList(params T[] values) { AcceptableValues = values; }
        public override object Clamp(object v) => AcceptableValues.Contains((T)v) ? v : AcceptableValues[0];
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public abstract class ConfigEntryBase
    {
        public string Section, Key; public ConfigDescription Description; public object DefaultValue;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile file; T value;
        public T Value
        {
            get => value;
            // Unlike BepInEx, an unchanged value is still saved here, and no SettingChanged event
            // is raised.
            set { this.value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value; file.Save(); }
        }
        internal void Load(T v) => value = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        public override object BoxedValue => value;
    }

    public class ConfigFile
    {
        readonly string path; readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();

        public ConfigFile(string path, BepInPlugin owner)
        {
            this.path = path; this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                if (l.StartsWith("[") && l.EndsWith("]")) section = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && l.Contains('=')) { int i = l.IndexOf('='); read[(section, l.Substring(0, i).Trim())] = l.Substring(i + 1).Trim(); }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A value the user wrote in the file wins over the default; an unreadable one is dropped.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            // A second Bind of the same section and key adds another entry here, where BepInEx
            // returns the existing one.
            var e = new ConfigEntry<T> { file = this, Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            e.Load(defaultValue);
            if (read.TryGetValue((section, key), out var text))
                try { e.Load((T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture))); }
                catch (Exception) { }
            entries.Add(e);
            Save();
            return e;
        }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);

        public void Save()
        {
            var sb = new StringBuilder($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append($"\n[{group.Key}]\n");
                foreach (var e in group)
                {
                    sb.Append($"\n## {e.Description?.Description}\n# Setting type: {e.BoxedValue.GetType().Name}\n# Default value: {Write(e.DefaultValue)}\n");
                    if (e.Description?.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append($"{e.Key} = {Write(e.BoxedValue)}\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
