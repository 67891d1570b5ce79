// Stand-in for MelonLoader (MelonMod, MelonLogger, MelonPreferences, RegisterTypeInIl2Cpp, MelonEnvironment) — the real loader is not on this machine.
using System.Globalization;
using System.Text;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>Set by the host (tests point it at a temp directory).</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "UserData");
    }
}

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterTypeInIl2CppAttribute : Attribute { }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }
        protected MelonMod() { LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetName().Name); }
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    /// <summary>Prints to the console and keeps every line in <see cref="Lines"/> for tests.</summary>
    public static class MelonLogger
    {
        public static readonly List<string> Lines = new();

        static void Write(string level, string src, string s)
        {
            var line = (src != null ? $"[{src}] " : "") + level + s;
            lock (Lines) { Lines.Add(line); Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {line}"); }
        }

        public static void Msg(string s) => Write("", null, s);
        public static void Warning(string s) => Write("[Warning] ", null, s);
        public static void Error(string s) => Write("[Error] ", null, s);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string s) => Write("", _name, s);
            public void Warning(string s) => Write("[Warning] ", _name, s);
            public void Error(string s) => Write("[Error] ", _name, s);
        }
    }

    /// <summary>Preferences kept in UserData/MelonPreferences.cfg: `[Category]` then `Key = value` lines (strings quoted).</summary>
    public static class MelonPreferences
    {
        static readonly Dictionary<string, MelonPreferences_Category> _cats = new();
        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            if (!_cats.TryGetValue(identifier, out var c)) _cats[identifier] = c = new MelonPreferences_Category(identifier, displayName ?? identifier);
            return c;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => _cats.GetValueOrDefault(identifier);

        /// <summary>Forgets the in-memory categories so the next CreateCategory reads the file again (host reset).</summary>
        public static void Forget() => _cats.Clear();

        /// <summary>The file as category → key → raw value text, in file order.</summary>
        internal static List<(string Cat, List<(string Key, string Raw)> Items)> ReadFile()
        {
            var r = new List<(string, List<(string, string)>)>();
            if (!File.Exists(FilePath)) return r;
            List<(string, string)> cur = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var l = raw.Trim();
                if (l.Length == 0 || l[0] == '#') continue;
                // Only `[Category]` headers and `Key = value` lines are read. The real MelonLoader
                // parses this file as TOML, so here a trailing `# comment` after a value stays
                // part of the raw value.
                if (l[0] == '[' && l[^1] == ']') r.Add((l[1..^1].Trim(), cur = new()));
                else if (cur != null && l.IndexOf('=') is int eq and > 0) cur.Add((l[..eq].Trim(), l[(eq + 1)..].Trim()));
            }
            return r;
        }

        internal static void WriteFile(List<(string Cat, List<(string Key, string Raw)> Items)> cats)
        {
            var sb = new StringBuilder();
            foreach (var (cat, items) in cats)
            {
                sb.Append('[').Append(cat).Append("]\n");
                foreach (var (k, v) in items) sb.Append(k).Append(" = ").Append(v).Append('\n');
                sb.Append('\n');
            }
            Directory.CreateDirectory(Utils.MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, sb.ToString());
        }
    }

    public class MelonPreferences_Category
    {
        readonly List<MelonPreferences_Entry> _entries = new();
        public string Identifier { get; }
        public string DisplayName { get; }
        public IReadOnlyList<MelonPreferences_Entry> Entries => _entries;

        internal MelonPreferences_Category(string id, string displayName) { Identifier = id; DisplayName = displayName; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false)
        {
            if (_entries.Find(e => e.Identifier == identifier) is MelonPreferences_Entry<T> same) return same;
            var e = new MelonPreferences_Entry<T>(identifier, display_name ?? identifier, description, default_value);
            var raw = MelonPreferences.ReadFile().Find(c => c.Cat == Identifier).Items?.Find(i => i.Key == identifier).Raw;
            if (raw != null) e.Parse(raw);
            _entries.Add(e);
            return e;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => _entries.Find(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;

        /// <summary>Writes this category's values into the file, keeping the other categories.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            // printmsg is ignored in this stub; the real category logs a save message when it is
            // true.
            var all = MelonPreferences.ReadFile();
            int i = all.FindIndex(c => c.Cat == Identifier);
            var items = i >= 0 ? all[i].Items : new();
            if (i < 0) all.Add((Identifier, items));
            foreach (var e in _entries)
            {
                int k = items.FindIndex(x => x.Key == e.Identifier);
                if (k >= 0) items[k] = (e.Identifier, e.Serialize()); else items.Add((e.Identifier, e.Serialize()));
            }
            MelonPreferences.WriteFile(all);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected init; }
        public string DisplayName { get; protected init; }
        public string Description { get; protected init; }
        internal abstract string Serialize();
        public abstract void Parse(string raw);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; }

        internal MelonPreferences_Entry(string id, string displayName, string description, T defaultValue)
        {
            Identifier = id; DisplayName = displayName; Description = description; DefaultValue = Value = defaultValue;
        }

        /// <summary>
        /// Strings escape only backslash and quote, whereas TOML writers also escape control
        /// characters. A string holding a newline is written raw here and splits into separate
        /// lines when ReadFile reads it back.
        /// </summary>
        internal override string Serialize() => Value switch
        {
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Value?.ToString() ?? "",
        };

        /// <summary>A value that does not parse leaves the default, as MelonLoader does.</summary>
        public override void Parse(string raw)
        {
            try
            {
                if (typeof(T) == typeof(string))
                    Value = (T)(object)(raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"' ? raw[1..^1].Replace("\\\"", "\"").Replace("\\\\", "\\") : raw);
                else if (typeof(T).IsEnum) Value = (T)Enum.Parse(typeof(T), raw.Trim('"'), true);
                else Value = (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { Value = DefaultValue; }
        }
    }
}
