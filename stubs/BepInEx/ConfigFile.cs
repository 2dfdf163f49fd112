// Stand-in for BepInEx's ConfigFile: a plain "[Section] / Key = value" file that Bind reads and writes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The file is read into sections and keys, in file order, when the object is built. Each Bind
    /// parses any stored text for that key, writes the bound value back, and saves the whole file.
    /// Binding the same key again returns the first entry, or throws if the type differs.
    /// </summary>
    public class ConfigFile
    {
        private readonly object _lock = new();

        // Every section and key in file order: the bound entries and whatever else the file held.
        private readonly List<string> _sections = new();
        private readonly Dictionary<string, List<string>> _keys = new();
        private readonly Dictionary<(string section, string key), string> _raw = new();
        private readonly Dictionary<(string section, string key), Bound> _bound = new();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read(File.ReadAllLines(configPath));
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            lock (_lock)
            {
                if (_bound.TryGetValue((section, key), out var known))
                {
                    if (known.Entry is ConfigEntry<T> same)
                        return same;
                    throw new InvalidOperationException($"[{section}] {key} is already bound as {known.Type.Name}");
                }

                var value = defaultValue;
                if (_raw.TryGetValue((section, key), out var text) && TryParse(text, out T parsed))
                    value = parsed;

                var entry = new ConfigEntry<T>(value);
                Remember(section, key);
                _raw[(section, key)] = Format(value);
                _bound[(section, key)] = new Bound(entry, typeof(T), description, Format(defaultValue));
                Save();
                return entry;
            }
        }

        private void Read(string[] lines)
        {
            string section = "";
            foreach (var line in lines)
            {
                var t = line.Trim();
                if (t.Length == 0 || t.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal))
                {
                    section = t.Substring(1, t.Length - 2).Trim();
                    continue;
                }

                var eq = t.IndexOf('=');
                if (eq <= 0)
                    continue;
                var key = t.Substring(0, eq).Trim();
                Remember(section, key);
                _raw[(section, key)] = t.Substring(eq + 1).Trim();
            }
        }

        private void Remember(string section, string key)
        {
            if (!_keys.TryGetValue(section, out var keys))
            {
                _sections.Add(section);
                _keys[section] = keys = new List<string>();
            }

            if (!keys.Contains(key))
                keys.Add(key);
        }

        private void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _sections)
            {
                sb.Append('[').Append(section).Append(']').AppendLine();
                foreach (var key in _keys[section])
                {
                    sb.AppendLine();
                    if (_bound.TryGetValue((section, key), out var b))
                    {
                        if (!string.IsNullOrEmpty(b.Description))
                            foreach (var line in b.Description.Split('\n'))
                                sb.Append("## ").Append(line.TrimEnd('\r')).AppendLine();
                        sb.Append("# Setting type: ").Append(b.Type.Name).AppendLine();
                        sb.Append("# Default value: ").Append(b.DefaultText).AppendLine();
                    }

                    sb.Append(key).Append(" = ").Append(_raw[(section, key)]).AppendLine();
                }

                sb.AppendLine();
            }

            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format<T>(T value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>
        /// This stub parses only string, bool, int, float, double and enum text, and enums ignore
        /// case. Any other T silently falls back to the default value, unlike BepInEx, which throws
        /// when a setting's type has no converter.
        /// </summary>
        private static bool TryParse<T>(string text, out T value)
        {
            object result = null;
            var ok = false;
            var type = typeof(T);
            var inv = CultureInfo.InvariantCulture;

            if (type == typeof(string))
            {
                result = text;
                ok = true;
            }
            else if (type == typeof(bool))
            {
                ok = bool.TryParse(text, out var b);
                result = b;
            }
            else if (type == typeof(int))
            {
                ok = int.TryParse(text, NumberStyles.Integer, inv, out var i);
                result = i;
            }
            else if (type == typeof(float))
            {
                ok = float.TryParse(text, NumberStyles.Float, inv, out var f);
                result = f;
            }
            else if (type == typeof(double))
            {
                ok = double.TryParse(text, NumberStyles.Float, inv, out var d);
                result = d;
            }
            else if (type.IsEnum)
            {
                ok = Enum.TryParse(type, text, true, out result);
            }

            value = ok ? (T)result : default;
            return ok;
        }

        private sealed class Bound
        {
            public Bound(object entry, Type type, string description, string defaultText)
            {
                Entry = entry;
                Type = type;
                Description = description;
                DefaultText = defaultText;
            }

            public object Entry { get; }
            public Type Type { get; }
            public string Description { get; }
            public string DefaultText { get; }
        }
    }
}
