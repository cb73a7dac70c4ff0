// Stand-in for BepInEx 5's ConfigFile and ConfigEntry<T> (BepInEx.Configuration): a .cfg of
// [Section] / Key = Value lines with their descriptions, read on construction and written on save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        // Values read from the file that nothing has bound yet; kept and written back on save.
        private readonly Dictionary<(string, string), string> _orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        private void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var key = (section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(key, out var entry)) entry.Text = value;
                else _orphans[key] = value;
            }
        }

        /// <summary>
        /// BepInEx throws ArgumentException for a type its TOML converter cannot handle and for a
        /// section or key holding characters such as = or [; this stub binds any of them.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            if (_entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue, description);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out var text)) { entry.Text = text; _orphans.Remove((section, key)); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        internal void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var keys = _entries.Keys.Concat(_orphans.Keys);
            foreach (var section in keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                sb.Append($"[{section}]\n\n");
                foreach (var key in keys.Where(k => k.Item1 == section).OrderBy(k => k.Item2, StringComparer.Ordinal))
                {
                    if (_entries.TryGetValue(key, out var e))
                    {
                        if (!string.IsNullOrEmpty(e.Description))
                            foreach (var d in e.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).Append('\n');
                        // BepInEx also writes an acceptable-values line for enum settings; this
                        // stub does not.
                        sb.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {ConfigEntryBase.ToText(e.DefaultValue)}\n");
                        sb.Append($"{key.Item2} = {e.Text}\n\n");
                    }
                    else sb.Append($"{key.Item2} = {_orphans[key]}\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal readonly ConfigFile ConfigFile;
        internal readonly string Description;
        internal readonly Type SettingType;
        internal readonly object DefaultValue;

        internal ConfigEntryBase(ConfigFile file, Type type, object defaultValue, string description)
        {
            ConfigFile = file; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        internal abstract object Boxed { get; set; }

        // The value as the file holds it (invariant culture); an unreadable value leaves the current one.
        internal string Text
        {
            get => ToText(Boxed);
            set
            {
                // BepInEx unescapes string values and logs a warning for a value it cannot parse;
                // this stub takes strings verbatim and drops a bad value silently.
                try { Boxed = SettingType == typeof(string) ? value : SettingType.IsEnum ? Enum.Parse(SettingType, value, true) : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException || e is InvalidCastException) { }
            }
        }

        internal static string ToText(object v) => v switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            _ => v.ToString(),
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, string description)
            : base(file, typeof(T), defaultValue, description) => _value = defaultValue;

        public T Value
        {
            get => _value;
            // BepInEx also raises SettingChanged events on a change; this stub only saves.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        internal override object Boxed { get => _value; set => _value = (T)value; }
    }
}
