// Stand-in for FybCommon, the maker's shared library, written from how the mod calls it. It
// registers a mod and its preferences category, sends phone messages, keeps per-save data, and
// tells of the game's save flow through events. The host program drives that flow with
// OnLoaded, OnSaving and OnUnloaded, as the game's own save system would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;

namespace FybCommon;

public static class FortifyApi
{
    private static readonly Dictionary<string, string> Data = new();
    private static string _icon;
    private static MelonMod _mod;

    /// <summary>Phone messages sent so far, as (title, text).</summary>
    public static readonly List<(string Title, string Text)> Sent = new();

    public static bool InGame { get; private set; }
    public static bool DataReady { get; private set; }
    public static bool Linked { get; private set; }

    public static event Action AfterLoad, BeforeSave, Unloaded;

    public static void Init(MelonMod mod, string id, string name)
    {
        _mod = mod;
        MelonPreferences.CreateCategory(id, name);
    }

    public static void SetNotifyIcon(string icon) => _icon = icon;

    public static void Notify(string title, string text)
    {
        Sent.Add((title, text));
        Console.WriteLine($"[Phone] ({_icon}) {title}: {text}");
    }

    /// <summary>Links the companion add-on once its assembly is loaded.</summary>
    public static void Frame()
    {
        if (Linked) return;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            if (asm.GetType("HoldTheFort.AutoRestock") != null) { Linked = true; return; }
    }

    public static string GetData(string key) => Data.TryGetValue(key, out var value) ? value : null;

    public static void SetData(string key, string value) => Data[key] = value;

    /// <summary>A save was loaded: its data file (if any) is read, then AfterLoad is raised.</summary>
    public static void OnLoaded(string dataFile)
    {
        Data.Clear();
        if (File.Exists(dataFile))
            foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(dataFile)))
                Data[kv.Key] = kv.Value;
        DataReady = true;
        InGame = true;
        AfterLoad?.Invoke();
    }

    /// <summary>The game saves: BeforeSave lets mods store their data, which is then written out.</summary>
    public static void OnSaving(string dataFile)
    {
        BeforeSave?.Invoke();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dataFile)));
        File.WriteAllText(dataFile, JsonSerializer.Serialize(Data));
    }

    public static void OnUnloaded()
    {
        InGame = false;
        DataReady = false;
        Data.Clear();
        Unloaded?.Invoke();
    }
}
