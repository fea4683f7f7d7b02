// Stand-in for MelonLoader, the mod loader: the mod base class, its logger, preferences kept in a
// plain file under UserData/, coroutines run once a frame, and the assembly attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    /// <summary>
    /// This class has only the five callbacks the host drives; MelonLoader's MelonMod also has
    /// others, such as OnFixedUpdate, OnGUI and OnDeinitializeMelon, which are never called here.
    /// </summary>
    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The download link is accepted but dropped, whereas MelonLoader's attribute keeps it as
        /// DownloadLink.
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

    public static class MelonLogger
    {
        /// <summary>Where every log line goes; the host may point it elsewhere.</summary>
        public static TextWriter Out { get; set; } = Console.Out;

        public class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string txt) => Write("", txt);
            public void Warning(string txt) => Write("WARNING ", txt);
            public void Error(string txt) => Write("ERROR ", txt);

            /// <summary>
            /// Each line is stamped with the game's Time.time, unlike MelonLoader's console, which
            /// shows the wall-clock time.
            /// </summary>
            private void Write(string level, string txt) =>
                Out.WriteLine($"[{Time.time:F2}] [{_name}] {level}{txt}");
        }
    }

    /// <summary>
    /// The entries live in UserData/MelonPreferences.cfg as
    /// <c>[Category]</c> headers and <c>Entry = "value"</c> lines, written whenever an entry is made or set.
    /// </summary>
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, Dictionary<string, string>> _stored;

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            Categories.RemoveAll(c => c.Identifier == identifier);
            var category = new MelonPreferences_Category(identifier, display_name);
            Categories.Add(category);
            return category;
        }

        /// <summary>Forgets what was read, so the next entry made reads the file again, as at a new start.</summary>
        public static void Reload()
        {
            Categories.Clear();
            _stored = null;
        }

        internal static string Stored(string category, string entry)
        {
            if (_stored == null) _stored = Read();
            return _stored.TryGetValue(category, out var entries) && entries.TryGetValue(entry, out var value) ? value : null;
        }

        public static void Save()
        {
            if (_stored == null) _stored = Read();
            foreach (var category in Categories)
            {
                if (!_stored.TryGetValue(category.Identifier, out var entries)) _stored[category.Identifier] = entries = new();
                foreach (var entry in category.Entries) entries[entry.Identifier] = entry.Text;
            }
            var lines = new List<string>();
            foreach (var (name, entries) in _stored)
            {
                lines.Add($"[{name}]");
                lines.AddRange(entries.Select(e => $"{e.Key} = \"{e.Value.Replace("\\", "\\\\").Replace("\"", "\\\"")}\""));
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, lines);
        }

        private static Dictionary<string, Dictionary<string, string>> Read()
        {
            var stored = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return stored;
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    var name = line[1..^1].Trim();
                    if (!stored.TryGetValue(name, out current)) stored[name] = current = new();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (current == null || eq <= 0 || line.StartsWith('#')) continue;
                var value = line[(eq + 1)..].Trim();
                if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                    value = value[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\");
                current[line[..eq].Trim()] = value;
            }
            return stored;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName ?? identifier;
        }

        public string Identifier { get; }
        public string DisplayName { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null)
        {
            Entries.RemoveAll(e => e.Identifier == identifier);
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            var stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null) entry.Text = stored;
            Entries.Add(entry);
            MelonPreferences.Save();
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract string Text { get; set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;

        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            Identifier = identifier;
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                MelonPreferences.Save();
            }
        }

        internal override string Text
        {
            get => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? "";
            set => _value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Runs each routine once a frame (the host steps them): null waits a frame, WaitForSeconds its time.</summary>
    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => Coroutine.Start(routine, null);

        public static void Stop(object routine)
        {
            if (routine is Coroutine c) Coroutine.Stop(c);
            else if (routine is IEnumerator e) Coroutine.Stop(e);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Here the folder is settable and lies under the working directory; in MelonLoader it is
        /// the UserData folder beside the game and cannot be set.
        /// </summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
