// Stand-in for MelonLoader: the MelonMod base class, the console logger, the attributes through
// which the loader finds a mod, and MelonPreferences, which reads saved values back from and saves
// them to UserData/MelonPreferences.cfg (TOML, through Tomlet) under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is dropped here, while MelonLoader's attribute keeps it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null)
        {
            Developer = developer;
            Name = name;
        }

        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        private MelonLogger.Instance _logger;

        public MelonLogger.Instance LoggerInstance
            => _logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes only to the console, without the timestamp and the log file that MelonLoader
        /// adds.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[WARNING] " + text);
        public static void Error(string text) => Console.WriteLine("[ERROR] " + text);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => MelonLogger.Msg($"[{_name}] {text}");
            public void Warning(string text) => MelonLogger.Warning($"[{_name}] {text}");
            public void Error(string text) => MelonLogger.Error($"[{_name}] {text}");
        }
    }

    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static TomlDocument _loaded;

        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            // display_name is ignored here, and a repeated identifier adds a second category,
            // while MelonLoader hands back the category already created under that identifier.
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>The saved value of an entry, read once from the file; null when absent or unreadable.</summary>
        internal static TomlValue Saved(string category, string entry)
        {
            if (_loaded == null)
            {
                try { _loaded = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty(); }
                catch (Exception ex)
                {
                    MelonLogger.Warning("Could not read " + FilePath + ": " + ex.Message);
                    _loaded = TomlDocument.CreateEmpty();
                }
            }
            return _loaded.ContainsKey(category) && _loaded.GetSubTable(category).TryGetValue(entry, out TomlValue value) ? value : null;
        }

        internal static void Save()
        {
            TomlDocument document = TomlDocument.CreateEmpty();
            foreach (MelonPreferences_Category category in Categories)
            {
                var table = new TomlTable();
                foreach (MelonPreferences_Entry entry in category.Entries) table.PutValue(entry.Identifier, entry.ToToml());
                document.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, document.SerializedValue);
            _loaded = document;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            entry.Load(MelonPreferences.Saved(Identifier, identifier));
            Entries.Add(entry);
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.Save();
            if (printmsg) MelonLogger.Msg("Saved " + MelonPreferences.FilePath);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public string Identifier { get; }
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier)
        {
            Value = defaultValue;
        }

        public T Value { get; set; }

        /// <summary>A saved value of the wrong kind is ignored and the default kept.</summary>
        internal void Load(TomlValue saved)
        {
            object value = saved switch
            {
                TomlBoolean b when typeof(T) == typeof(bool) => b.Value,
                TomlLong l when typeof(T) == typeof(int) => (int)l.Value,
                TomlLong l when typeof(T) == typeof(float) => (float)l.Value,
                TomlDouble d when typeof(T) == typeof(float) => (float)d.Value,
                _ => null
            };
            if (value != null) Value = (T)value;
        }

        /// <summary>
        /// Only bool, int and float entries are written here, and any other type throws, while
        /// MelonLoader also saves strings and the other types Tomlet can serialize.
        /// </summary>
        internal override TomlValue ToToml() => Value switch
        {
            bool b => TomlBoolean.ValueOf(b),
            int i => new TomlLong(i),
            float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
            _ => throw new NotSupportedException("Preference type " + typeof(T).Name)
        };
    }
}
