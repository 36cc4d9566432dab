// Stand-in for MelonLoader, the loader that starts the mod inside the game: the melon base class
// with its callbacks, the registered melons, a console logger and the preferences file. Who plays
// the loader (the example or a test) creates the mod from MelonInfo and calls the callbacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType => type;
        public string Name => name;
        public string Version => version;
        public string Author => author;
    }

    public abstract class MelonTypeBase<T>
    {
        public static readonly List<T> RegisteredMelons = new();
    }

    public abstract class MelonMod : MelonTypeBase<MelonMod>
    {
        protected MelonMod() => HarmonyInstance = new HarmonyLib.Harmony(GetType().FullName);
        public MelonInfoAttribute Info { get; set; }
        public MelonLogger.Instance LoggerInstance { get; } = new();
        public HarmonyLib.Harmony HarmonyInstance { get; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            /// <summary>
            /// Writes to standard output with a fixed tag, whereas MelonLoader's logger writes to
            /// its own console and log file and prefixes the mod's name.
            /// </summary>
            public void Warning(string text) => Console.WriteLine("[Warning] " + text);
            public void Error(string text) => Console.WriteLine("[Error] " + text);
        }
    }

    /// <summary>
    /// Save writes every category to UserData/MelonPreferences.cfg, a [category] line and then
    /// "identifier = value" lines; CreateEntry takes the value saved there over its default.
    /// </summary>
    public static class MelonPreferences
    {
        private const string file_path = "UserData/MelonPreferences.cfg";
        public static readonly List<MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var category = Categories.Find(found => found.Identifier == identifier);
            if (category == null) Categories.Add(category = new MelonPreferences_Category(identifier));
            return category;
        }

        public static void Save()
        {
            var text = new StringBuilder();
            foreach (var category in Categories) {
                text.Append('[').Append(category.Identifier).Append("]\n");
                foreach (var entry in category.Entries)
                    text.Append(entry.Identifier).Append(" = ")
                        .Append(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)).Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file_path));
            File.WriteAllText(file_path, text.ToString());
        }

        internal static string saved(string category, string identifier)
        {
            if (!File.Exists(file_path)) return null;
            var section = "";
            foreach (var line in File.ReadLines(file_path)) {
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (section == category && line.Split(" = ") is [var key, var value] && key == identifier)
                    return value;
            }
            return null;
        }
    }

    public sealed class MelonPreferences_Category(string identifier)
    {
        public string Identifier => identifier;
        public readonly List<MelonPreferences_Entry> Entries = new();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            var entry = new MelonPreferences_Entry<T>(identifier) { Value = default_value };
            var saved = MelonPreferences.saved(Identifier, identifier);
            if (saved != null)
                entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), saved)
                    : Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture));
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry(string identifier)
    {
        public string Identifier => identifier;
        public abstract object BoxedValue { get; }
    }

    public sealed class MelonPreferences_Entry<T>(string identifier) : MelonPreferences_Entry(identifier)
    {
        private T value;
        public readonly MelonEvent<T, T> OnEntryValueChanged = new();
        public override object BoxedValue => value;

        public T Value
        {
            get => value;
            set
            {
                var old = this.value;
                this.value = value;
                if (!EqualityComparer<T>.Default.Equals(old, value)) OnEntryValueChanged.Invoke(old, value);
            }
        }
    }

    public sealed class MelonEvent<T1, T2>
    {
        private Action<T1, T2> subscribers;
        /// <summary>
        /// Subscribe here takes no priority and there is no Unsubscribe, unlike MelonLoader's
        /// MelonEvent, which offers both.
        /// </summary>
        public void Subscribe(Action<T1, T2> action) => subscribers += action;
        public void Invoke(T1 first, T2 second) => subscribers?.Invoke(first, second);
    }
}
