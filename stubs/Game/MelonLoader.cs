// Stand-in for the MelonLoader mod loader: the members the mod and the host program use.
// Preferences live in memory and are read from and written to a MelonPreferences.cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public Type SystemType { get; }
    public string Name { get; }
    public string Version { get; }
    public string Author { get; }

    /// <summary>
    /// The stub drops downloadLink, while MelonLoader's real attribute keeps it as DownloadLink.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
    {
        SystemType = type; Name = name; Version = version; Author = author;
    }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    /// <summary>
    /// The stub ignores both arguments, while MelonLoader's real attribute keeps them as Developer
    /// and Name so the loader can match them against the running game.
    /// </summary>
    public MelonGameAttribute(string developer = null, string name = null) { }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; }
    public HarmonyLib.Harmony HarmonyInstance { get; }

    protected MelonMod()
    {
        var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
        string name = info?.Name ?? GetType().Name;
        LoggerInstance = new MelonLogger.Instance(name);
        HarmonyInstance = new HarmonyLib.Harmony(GetType().Assembly.GetName().Name);
    }

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
}

public static class MelonLogger
{
    public class Instance
    {
        private readonly string _name;
        public Instance(string name) { _name = name; }

        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
    }
}

public abstract class MelonPreferences_Entry
{
    public string Identifier { get; protected set; }
    internal abstract string Raw { get; }
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    public T Value { get; set; }

    internal MelonPreferences_Entry(string identifier, T value) { Identifier = identifier; Value = value; }

    /// <summary>
    /// Only bools are written bare here, and every other value, numbers included, goes out quoted,
    /// while MelonLoader writes the file as TOML with numbers unquoted.
    /// </summary>
    internal override string Raw => Value is bool b ? (b ? "true" : "false") : $"\"{Value}\"";
}

public sealed class MelonPreferences_Category
{
    public string Identifier { get; }
    public string DisplayName { get; }
    internal readonly List<MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName; }

    /// <summary>An entry already there is returned as it is; a new one takes the file's value, else the default.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null, bool is_hidden = false)
    {
        foreach (var e in Entries) if (e.Identifier == identifier) return e as MelonPreferences_Entry<T>;
        T value = default_value;
        if (MelonPreferences.FileValues.TryGetValue(Identifier + "." + identifier, out var raw))
        {
            try { value = (T)Convert.ChangeType(raw.Trim('"'), typeof(T)); } catch { }
        }
        var entry = new MelonPreferences_Entry<T>(identifier, value);
        Entries.Add(entry);
        return entry;
    }
}

public static class MelonPreferences
{
    private static readonly List<MelonPreferences_Category> Categories = new();
    /// <summary>"Category.Entry" -> the value as written in the file.</summary>
    internal static readonly Dictionary<string, string> FileValues = new();

    public static MelonPreferences_Category GetCategory(string identifier) =>
        Categories.Find(c => c.Identifier == identifier);

    public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
    {
        var cat = GetCategory(identifier);
        if (cat == null) Categories.Add(cat = new MelonPreferences_Category(identifier, display_name ?? identifier));
        return cat;
    }

    public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier) =>
        GetCategory(category)?.Entries.Find(e => e.Identifier == identifier) as MelonPreferences_Entry<T>;

    /// <summary>Reads a cfg file: [Category] lines, then Key = value lines. A missing file leaves the defaults.</summary>
    public static void Load(string path)
    {
        if (!File.Exists(path)) return;
        string cat = "";
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // The stub reads only section headers and flat "Key = value" lines, and it does not
            // parse the TOML that MelonLoader's real file uses.
            if (line.StartsWith("[") && line.EndsWith("]")) cat = line[1..^1].Trim();
            else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
            {
                int eq = line.IndexOf('=');
                FileValues[cat + "." + line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
    }

    public static void Save(string path)
    {
        var lines = new List<string>();
        foreach (var cat in Categories)
        {
            lines.Add($"[{cat.Identifier}]");
            foreach (var e in cat.Entries) lines.Add($"{e.Identifier} = {e.Raw}");
            lines.Add("");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllLines(path, lines);
    }
}
