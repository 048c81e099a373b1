// Stand-in for MelonLoader, the mod loader inside the game: the mod's base class with its logger and Harmony
// instance, the MelonInfo registration, preferences saved in UserData/MelonPreferences.cfg, and coroutines that
// the host steps once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Only the mod's type and name are kept; the version and author arguments are dropped,
        /// whereas MelonLoader's attribute exposes them as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger.Instance(info.Name);
            HarmonyInstance = new HarmonyLib.Harmony(info.Name);
        }

        public MelonLogger.Instance LoggerInstance { get; }
        public HarmonyLib.Harmony HarmonyInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string name;
            public Instance(string name) { this.name = name; }
            /// <summary>
            /// Writes one line to standard output with no timestamp or colour; MelonLoader's logger
            /// also writes to its log file.
            /// </summary>
            public void Msg(string text) => Console.WriteLine("[" + name + "] " + text);
            public void Warning(string text) => Console.WriteLine("[" + name + "] [Warning] " + text);
        }
    }

    public static class MelonPreferences
    {
        private static readonly string file = Path.Combine("UserData", "MelonPreferences.cfg");
        private static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var saved = new Dictionary<string, string>();
            string section = null;
            foreach (var line in File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>())
            {
                var l = line.Trim();
                if (l.StartsWith("[")) section = l.Trim('[', ']');
                else if (section == identifier && l.Contains('=')) saved[l[..l.IndexOf('=')].Trim()] = l[(l.IndexOf('=') + 1)..].Trim().Trim('"');
            }
            var c = new MelonPreferences_Category(identifier, saved);
            categories.Add(c);
            return c;
        }

        public static void Save()
        {
            Directory.CreateDirectory("UserData");
            File.WriteAllLines(file, categories.SelectMany(c => c.Lines()));
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string identifier;
        private readonly Dictionary<string, string> saved;
        private readonly List<(string id, Func<object> value)> entries = new List<(string, Func<object>)>();

        internal MelonPreferences_Category(string identifier, Dictionary<string, string> saved) { this.identifier = identifier; this.saved = saved; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
        {
            // The displayName argument is ignored here, while MelonLoader keeps it as the entry's
            // display name.
            var e = new MelonPreferences_Entry<T> { Value = defaultValue };
            if (saved.TryGetValue(identifier, out var s)) e.Value = (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
            entries.Add((identifier, () => e.Value));
            return e;
        }

        internal IEnumerable<string> Lines() =>
            new[] { "[" + identifier + "]" }.Concat(entries.Select(e => e.id + " = " + e.value() switch
            {
                string s => "\"" + s + "\"",
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                var o => o.ToString(),
            })).Append("");
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> running = new List<IEnumerator>();

        // Runs to the first yield at once, as in Unity.
        public static object Start(IEnumerator routine)
        {
            if (routine.MoveNext()) running.Add(routine);
            return routine;
        }

        // One step of every running coroutine: the host calls this once a frame.
        public static void Step()
        {
            // Whatever a routine yields is ignored, so a wait or a nested routine pauses exactly
            // one frame, unlike MelonLoader, which honours such yields.
            foreach (var r in running.ToArray())
                if (!r.MoveNext()) running.Remove(r);
        }
    }
}
