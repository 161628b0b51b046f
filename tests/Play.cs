using System.IO;
using System.Text.Json.Nodes;
using FybCommon;
using Host;
using MelonLoader;
using UnityEngine;

namespace WorkerRestock.Tests;

/// <summary>Starts the mod once, as the loader does, and plays worlds through the host's own world loading.</summary>
internal static class Play
{
    private static RestockCore _mod;
    private static readonly string DataFile = Path.Combine(Path.GetTempPath(), "worker-restock-test.save.json");

    public static RestockCore Mod
    {
        get
        {
            if (_mod == null) { _mod = new RestockCore(); _mod.OnInitializeMelon(); }
            return _mod;
        }
    }

    /// <summary>
    /// A botanist's rack "shelf" at (1,0,2) holding 10 soil (stack 20, $10 at "Shop"), $1000 cash and
    /// bank; a worker empties it at 10 s and the run ends at 30 s.
    /// </summary>
    public static JsonObject Shelf() => JsonNode.Parse("""
        { "items": [ { "id": "soil", "name": "Soil", "stackLimit": 20 }, { "id": "junk", "name": "Junk", "stackLimit": 20 } ],
          "shops": [ { "name": "Shop", "listings": [ { "item": "soil", "price": 10 } ] } ],
          "cash": 1000, "bank": 1000,
          "properties": [ { "name": "Home",
            "racks": [ { "id": "shelf", "position": [1, 0, 2], "slots": [ { "item": "soil", "qty": 10 } ] } ],
            "employees": [ { "role": "Botanist", "supplies": "shelf" } ] } ],
          "timeline": [ { "at": 10, "do": "take", "target": "shelf", "slot": 0, "qty": 10 }, { "at": 30, "do": "end" } ] }
        """).AsObject();

    /// <summary>Sets the run's end second, dropping the old end.</summary>
    public static JsonObject EndAt(this JsonObject world, float at)
    {
        var timeline = world["timeline"].AsArray();
        for (int i = timeline.Count - 1; i >= 0; i--) if ((string)timeline[i]["do"] == "end") timeline.RemoveAt(i);
        timeline.Add(new JsonObject { ["at"] = at, ["do"] = "end" });
        return world;
    }

    public static JsonObject Event(this JsonObject world, string json)
    {
        world["timeline"].AsArray().Add(JsonNode.Parse(json));
        return world;
    }

    /// <summary>
    /// Plays a world as a new session, with the preferences given and the save's data (the mod's
    /// value in it) if any, then unloads it. Returns the world and everything printed.
    /// </summary>
    public static (World World, string Log) Run(JsonObject json, string payFrom = "Cash", bool messages = true,
        bool enabled = true, string saved = null)
    {
        var mod = Mod;
        MelonPreferences.GetEntry<string>("WorkerAutoRestock", "PayFrom").Value = payFrom;
        MelonPreferences.GetEntry<bool>("WorkerAutoRestock", "Messages").Value = messages;
        MelonPreferences.GetEntry<bool>("WorkerAutoRestock", "Enabled").Value = enabled;
        // Past the last session's supplier cache and message wait.
        Time.unscaledTime += 1000f;
        FortifyApi.Sent.Clear();
        if (saved == null) File.Delete(DataFile);
        else File.WriteAllText(DataFile, new JsonObject { ["WorkerAutoRestock"] = saved }.ToJsonString());

        var world = World.Parse(json.ToJsonString());
        var log = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(log);
        try { world.Play(mod, DataFile); }
        finally { FortifyApi.OnUnloaded(); System.Console.SetOut(console); }
        return (world, log.ToString());
    }

    /// <summary>What the last run's save wrote for the mod.</summary>
    public static string Saved() => JsonNode.Parse(File.ReadAllText(DataFile))["WorkerAutoRestock"]?.GetValue<string>();
}
