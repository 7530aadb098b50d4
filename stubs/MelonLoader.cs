// Stand-in for MelonLoader: the mod base class and attribute, the logger, preferences kept in
// UserData/MelonPreferences.cfg, coroutines, and the loader (MelonHost) that a host program calls to
// load a mod assembly, raise scene events and run frames. Not the real loader.
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute(Type type, string name, string version, string author) : Attribute
    {
        public Type SystemType { get; } = type;
        public string Name { get; } = name;
        public string Version { get; } = version;
        public string Author { get; } = author;
    }

    public abstract class MelonMod
    {
        public MelonInfoAttribute Info { get; internal set; } = null!;
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; } = null!;

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class Melon<T> where T : MelonMod
    {
        public static T Instance { get; internal set; } = null!;
        public static MelonLogger.Instance Logger { get; internal set; } = null!;
    }

    public static class MelonLogger
    {
        public class Instance(string name)
        {
            public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{name}] [Warning] {txt}");
            public void Error(string txt) => Console.WriteLine($"[{name}] [Error] {txt}");
        }
    }

    /// <summary>
    /// The loader: loads a mod assembly through its [MelonInfo], passes scene events on, and runs a
    /// frame as Unity would: Update, coroutines, then one OnGUI pass per input event and a Repaint.
    /// </summary>
    public static class MelonHost
    {
        public static readonly List<MelonMod> Mods = new();

        static MelonHost()
        {
            SceneManager.sceneLoaded += scene => Mods.ForEach(m => m.OnSceneWasLoaded(0, scene.name));
            SceneManager.sceneUnloaded += scene => Mods.ForEach(m => m.OnSceneWasUnloaded(0, scene.name));
        }

        public static MelonMod LoadMod(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                       ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no [MelonInfo]");
            if (Mods.Count == 0) MelonPreferences.Load();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.Info = info;
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            var melon = typeof(Melon<>).MakeGenericType(info.SystemType);
            melon.GetProperty("Instance")!.SetValue(null, mod);
            melon.GetProperty("Logger")!.SetValue(null, new MelonLogger.Instance(info.Name));
            Mods.Add(mod);
            Console.WriteLine($"[MelonLoader] Loading {info.Name} v{info.Version} by {info.Author}");
            mod.OnInitializeMelon();
            MelonPreferences.Save();
            return mod;
        }

        /// <summary>
        /// Removes every mod's patches and coroutines, so a mod can be loaded again; the first mod
        /// loaded after this reads the preferences file anew.
        /// </summary>
        public static void UnloadAll()
        {
            foreach (var mod in Mods) mod.HarmonyInstance.UnpatchAll(mod.HarmonyInstance.Id);
            Mods.Clear();
            MelonCoroutines.StopAll();
        }

        public static void RunFrame(params Event[] input)
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Mods.ForEach(m => m.OnUpdate());
            MelonCoroutines.Process();
            foreach (var e in input.Append(new Event { type = EventType.Repaint }))
            {
                Event.current = e;
                GUI.Drawn.Clear();
                Mods.ForEach(m => m.OnGUI());
            }
        }

        public static void RunSeconds(float seconds)
        {
            for (var t = 0f; t < seconds; t += Time.deltaTime) RunFrame();
        }
    }

    public static class MelonPreferences
    {
        public static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static readonly Dictionary<string, Dictionary<string, string>> Saved = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string? display_name = null)
        {
            var category = Categories.Find(c => c.Identifier == identifier);
            if (category != null) return category;
            category = new MelonPreferences_Category(identifier, display_name ?? identifier);
            Categories.Add(category);
            return category;
        }

        internal static string? SavedValue(string category, string key) =>
            Saved.TryGetValue(category, out var values) && values.TryGetValue(key, out var value) ? value : null;

        /// <summary>Forgets every category and reads the file anew.</summary>
        public static void Load()
        {
            Categories.Clear();
            Saved.Clear();
            if (!File.Exists(FilePath)) return;
            Dictionary<string, string>? current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = new Dictionary<string, string>();
                    Saved[line[1..^1].Trim()] = current;
                    continue;
                }
                var eq = line.IndexOf('=');
                if (current == null || eq < 0) continue;
                current[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"');
            }
        }

        /// <summary>Writes every category, keeping values of entries that no mod created.</summary>
        public static void Save()
        {
            var text = new System.Text.StringBuilder();
            foreach (var category in Categories)
            {
                var values = Saved.TryGetValue(category.Identifier, out var v) ? v : Saved[category.Identifier] = new();
                foreach (var entry in category.Entries)
                {
                    if (entry.OldIdentifier != null) values.Remove(entry.OldIdentifier);
                    values[entry.Identifier] = entry.ValueText;
                }
            }
            foreach (var (name, values) in Saved)
            {
                text.Append('[').Append(name).Append("]\n");
                var category = Categories.Find(c => c.Identifier == name);
                foreach (var (key, value) in values)
                {
                    var entry = category?.Entries.Find(e => e.Identifier == key);
                    if (entry != null) text.Append("# ").Append(entry.DisplayName).Append(": ").Append(entry.Description).Append('\n');
                    text.Append(key).Append(" = ").Append(value).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, text.ToString());
        }
    }

    public class MelonPreferences_Category(string identifier, string displayName)
    {
        public string Identifier { get; } = identifier;
        public string DisplayName { get; } = displayName;
        internal readonly List<MelonPreferences_Entry> Entries = new();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null,
            string? description = null, bool is_hidden = false, bool dont_save_default = false,
            Preferences.ValueValidator? validator = null, string? edited_value_name = null)
        {
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, display_name ?? identifier,
                description ?? "", validator, edited_value_name);
            var saved = MelonPreferences.SavedValue(Identifier, identifier)
                        ?? (edited_value_name != null ? MelonPreferences.SavedValue(Identifier, edited_value_name) : null);
            if (saved != null && MelonPreferences_Entry<T>.TryParse(saved, out var value)) entry.Value = value;
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry(string identifier, string displayName, string description, string? oldIdentifier)
    {
        public string Identifier { get; } = identifier;
        public string DisplayName { get; } = displayName;
        public string Description { get; } = description;
        internal string? OldIdentifier { get; } = oldIdentifier;
        internal abstract string ValueText { get; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private readonly Preferences.ValueValidator? _validator;
        private T _value = default!;

        internal MelonPreferences_Entry(string identifier, T defaultValue, string displayName, string description,
            Preferences.ValueValidator? validator, string? oldIdentifier)
            : base(identifier, displayName, description, oldIdentifier)
        {
            _validator = validator;
            Value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set => _value = _validator == null ? value : (T)_validator.EnsureValid(value!);
        }

        internal override string ValueText => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture)!;

        internal static bool TryParse(string text, out T value)
        {
            value = default!;
            try
            {
                if (typeof(T).IsEnum)
                {
                    if (!Enum.TryParse(typeof(T), text, true, out var parsed) || !Enum.IsDefined(typeof(T), parsed)) return false;
                    value = (T)parsed;
                }
                else value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }

    public static class MelonCoroutines
    {
        private class Routine(IEnumerator body)
        {
            public readonly Stack<IEnumerator> Stack = new([body]);
            public float ResumeAt;
            public int ResumeFrame;
        }

        private static readonly List<Routine> Running = new();

        /// <summary>Runs the coroutine up to its first yield at once, as Unity does.</summary>
        public static object Start(IEnumerator routine)
        {
            var r = new Routine(routine);
            Running.Add(r);
            Step(r);
            return r;
        }

        public static void Stop(object coroutine) => Running.Remove((Routine)coroutine);

        internal static void StopAll() => Running.Clear();

        internal static void Process()
        {
            foreach (var r in Running.ToArray())
                if (Running.Contains(r) && Time.frameCount >= r.ResumeFrame && Time.time >= r.ResumeAt) Step(r);
        }

        private static void Step(Routine r)
        {
            while (r.Stack.Count > 0)
            {
                var top = r.Stack.Peek();
                if (!top.MoveNext())
                {
                    r.Stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        r.Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        r.ResumeAt = Time.time + wait.Seconds;
                        return;
                    default:
                        r.ResumeFrame = Time.frameCount + 1;
                        return;
                }
            }
            Running.Remove(r);
        }
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        public abstract object EnsureValid(object value);
    }

    /// <summary>Clamps a value into [min, max].</summary>
    public class ValueRange<T>(T min, T max) : ValueValidator where T : IComparable
    {
        public override object EnsureValid(object value) =>
            ((T)value).CompareTo(min) < 0 ? min : ((T)value).CompareTo(max) > 0 ? max : value;
    }
}
