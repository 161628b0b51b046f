using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppFishNet;
using MelonLoader;
using FybFortifyApi = FybCommon.FortifyApi;

namespace WorkerRestock;

/// <summary>
/// Worker Auto Restock: keeps the supplies your workers use topped up, refilled from the shops and paid from
/// your bank. When Fortify Your Base is installed, this mod runs the worker restocking for both mods.
/// </summary>
public sealed class RestockCore : MelonMod
{
    internal static MelonLogger.Instance Log;

    static MelonPreferences_Entry<bool> _enabled;   // refill workers' slots
    static MelonPreferences_Entry<bool> _notify;    // phone messages
    static bool _ok;
    static bool _off;
    static bool _tookOver;
    internal static bool FortifyPaused;
    static bool _imported;

    internal static bool Enabled => _enabled?.Value ?? true;
    internal static bool Messages => _notify?.Value ?? true;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        try
        {
            FybFortifyApi.Init(this, "WorkerAutoRestock", "Worker Auto Restock");
            FybFortifyApi.SetNotifyIcon("soil");

            var cat = MelonPreferences.GetCategory("WorkerAutoRestock");
            _enabled = cat.CreateEntry("Enabled", true, "Auto restock on", "Refill the slots your workers use when they run empty.");
            _notify = cat.CreateEntry("Messages", true, "Phone messages", "A message when something is restocked (or can't be).");

            FybFortifyApi.AfterLoad += Restock.Load;
            FybFortifyApi.BeforeSave += Restock.Save;
            FybFortifyApi.Unloaded += Restock.Reset;
            // Clears the import flag so the next loaded save imports Fortify's levels again.
            FybFortifyApi.Unloaded += () => _imported = false;

            Restock.Patch(HarmonyInstance);
            _ok = true;
            Log.Msg("Worker Auto Restock loaded: the supplies your workers use are refilled from the shops, paid from your bank.");
        }
        catch (Exception e)
        {
            Log.Error("Worker Auto Restock couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    public override void OnUpdate()
    {
        if (!_ok || !FybFortifyApi.InGame) return;
        FybFortifyApi.Frame();

        // _tookOver is set before the attempt, so a failed takeover is not retried every frame.
        if (FybFortifyApi.Linked && !_tookOver) { _tookOver = true; TakeOverFromFortify(HarmonyInstance); }

        // Paused stays false when Fortify's Update could not be patched; Fortify then keeps
        // restocking and this mod stays idle.
        if (FybFortifyApi.Linked && !FortifyPaused)
        {
            // The shared feature runs in Fortify right now; do nothing here (so nothing is restocked twice).
            if (!_off) { _off = true; Log.Msg("Fortify Your Base restocks your workers itself, so Worker Auto Restock stays off (no double buying)."); }
            return;
        }
        // Only the server buys. IsServer returns false if the network query throws, so clients
        // never restock.
        if (!IsServer()) return;
        // A failing update would otherwise log every frame; warnings are limited to one frame in
        // 600.
        try { Restock.Update(); } catch (Exception e) { if (Time.frameCount % 600 == 0) Log.Warning("Restock: " + e.Message); }
    }

    static bool IsServer() { try { return InstanceFinder.IsServer; } catch { return false; } }

    /// <summary>
    /// If Fortify Your Base is installed, its restock update is skipped and Worker Auto Restock runs the worker
    /// restocking for both mods, so nothing is bought twice. Fortify's stock levels are carried over.
    /// </summary>
    static void TakeOverFromFortify(HarmonyLib.Harmony harmony)
    {
        try
        {
            Type atype = AccessTools.TypeByName("HoldTheFort.AutoRestock");
            var update = atype != null ? AccessTools.DeclaredMethod(atype, "Update") : null;
            // Without Fortify's Update method, FortifyPaused stays false and restocking is left to
            // Fortify.
            if (update == null) return;
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(RestockCore), nameof(SkipFortifyRestock)));
            FortifyPaused = true;
            Log.Msg("Fortify Your Base is installed: Worker Auto Restock now runs the worker restocking for both mods (the fixed version, so nothing is bought twice).");
        }
        catch (Exception e) { Log.Warning("Couldn't take over Fortify Your Base's restock (" + e.Message + "); leaving it to Fortify."); FortifyPaused = false; }
    }

    /// <summary>
    /// Harmony prefix: returning false skips Fortify's Update. The import runs here, on Fortify's
    /// own update calls.
    /// </summary>
    static bool SkipFortifyRestock()
    {
        if (FortifyPaused) { ImportFortifyLevels(); return false; }
        return true;
    }

    /// <summary>
    /// Once, carry Fortify's saved levels into our own records, so the switch costs the player nothing.
    /// </summary>
    static void ImportFortifyLevels()
    {
        // Waits for save data before importing. The flag is set before the try, so an import that
        // throws is not retried until the next unload.
        if (_imported || !FybFortifyApi.DataReady) return;
        _imported = true;
        try
        {
            var atype = AccessTools.TypeByName("HoldTheFort.AutoRestock");
            var dict = AccessTools.Field(atype, "Levels")?.GetValue(null) as IDictionary;
            if (dict == null) return;
            var list = new List<(string Owner, string Id, int Qty)>();
            foreach (DictionaryEntry kv in dict)
            {
                var obj = kv.Value; if (obj == null) continue;
                var t = obj.GetType();
                var id = AccessTools.Field(t, "Id")?.GetValue(obj) as string;
                var qty = AccessTools.Field(t, "Qty")?.GetValue(obj);
                // Entries without a string Id or an int Qty are skipped. Owner is null when the
                // key isn't a string.
                if (id != null && qty is int q) list.Add((kv.Key as string, id, q));
            }
            Restock.ImportLevels(list);
        }
        catch { }
    }
}
