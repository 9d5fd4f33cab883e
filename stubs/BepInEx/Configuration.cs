// Stand-in for BepInEx's configuration (BepInEx is not on this machine), written from the plug-in's
// callers: ConfigFile.Bind, ConfigEntry<T>.Value, ConfigDescription and the acceptable values. Each
// ConfigFile is a real .cfg file: "[Section]" headers, and per entry "## description" and "#"
// comment lines above "Key = value". A value in the file wins over the default at Bind (clamped to
// the acceptable values); the file is rewritten on every Bind and on every change of a Value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString()
            => "# Acceptable value range: From " + ConfigFile.Text(MinValue) + " to " + ConfigFile.Text(MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues)
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("no acceptable values");
            AcceptableValues = acceptableValues;
        }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value)
            => value is T t && AcceptableValues.Contains(t) ? value : AcceptableValues[0];
        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ConfigFile.Text(v)));
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags argument is dropped here, whereas BepInEx keeps it in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; Description = description ?? new ConfigDescription("");
        }
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract object Default { get; }
        internal abstract object Boxed { get; }
        internal abstract void SetText(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T m_value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description)
        {
            DefaultValue = defaultValue;
            m_value = Clamp(defaultValue);
        }
        public T DefaultValue { get; }
        internal override Type SettingType => typeof(T);
        internal override object Default => DefaultValue;
        internal override object Boxed => m_value;

        // Clamped through the acceptable values; a real change is saved at once.
        public T Value
        {
            get => m_value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, m_value)) return;
                m_value = value;
                // No SettingChanged event is raised on a change here, unlike BepInEx, which raises
                // one on the entry and on its ConfigFile.
                ConfigFile.Save();
            }
        }

        T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);

        // A value the file holds but that doesn't parse leaves the default.
        internal override void SetText(string text)
        {
            // A value that fails to parse is dropped without a word here, whereas BepInEx logs a
            // warning that the value will be ignored.
            try { m_value = Clamp((T)ConfigFile.Parse(text, typeof(T))); }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) { }
        }
    }

    public class ConfigFile
    {
        readonly string m_path;
        readonly object m_lock = new object();
        readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        // Values read from the file whose entries aren't bound (yet); kept when the file is rewritten.
        readonly Dictionary<(string, string), string> m_loose = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            m_path = Path.GetFullPath(configPath);
            if (!File.Exists(m_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(m_path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']') { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) m_loose[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Binding the same section and key again returns the entry made the first time.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (m_lock)
            {
                foreach (ConfigEntryBase e in m_entries)
                    if (e.Section == section && e.Key == key)
                        return e as ConfigEntry<T> ?? throw new InvalidOperationException(section + "." + key + " is bound as " + e.SettingType.Name);
                // No check is made here that T is a type the config system can convert or that the
                // section and key hold no forbidden characters, whereas BepInEx throws an
                // ArgumentException in both cases.
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                if (m_loose.TryGetValue((section, key), out string text)) { entry.SetText(text); m_loose.Remove((section, key)); }
                m_entries.Add(entry);
                Save();
                return entry;
            }
        }

        public void Save()
        {
            lock (m_lock)
            {
                var lines = new List<string>();
                var sections = m_entries.Select(e => e.Section).Concat(m_loose.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    lines.Add("[" + section + "]");
                    lines.Add("");
                    foreach (ConfigEntryBase e in m_entries.Where(e => e.Section == section))
                    {
                        foreach (string d in e.Description.Description.Split('\n')) lines.Add("## " + d.TrimEnd('\r'));
                        lines.Add("# Setting type: " + e.SettingType.Name);
                        lines.Add("# Default value: " + Text(e.Default));
                        if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                        lines.Add(e.Key + " = " + Text(e.Boxed));
                        lines.Add("");
                    }
                    foreach (var loose in m_loose.Where(l => l.Key.Item1 == section))
                    {
                        lines.Add(loose.Key.Item2 + " = " + loose.Value);
                        lines.Add("");
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(m_path));
                File.WriteAllLines(m_path, lines);
            }
        }

        // Invariant culture both ways; booleans as "true"/"false".
        internal static string Text(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        internal static object Parse(string text, Type type)
            => type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}
