using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorkerRestock;

/// <summary>
/// Worker Auto Restock: when a slot one of your workers uses at a station or supply crate runs empty,
/// it's refilled from the cheapest price on the shops, paid straight from the bank account.
/// </summary>
internal static partial class Restock
{
    /// <summary>
    /// Levels are stored as JSON under this key, so renaming it leaves levels already saved unread.
    /// </summary>
    private const string SaveKey = "WorkerAutoRestock";
    private const float ScanSeconds = 3f;
    private const float StartupDelay = 5f;
    private const float ConfirmEmptySeconds = 5f;
    private const float CooldownSeconds = 20f;
    private const float ClosedGrace = 6f;
    private const float MessageInterval = 60f;
    /// <summary>
    /// 1800 seconds, so a warning for one slot repeats at most once per 30 minutes.
    /// </summary>
    private const float WarnCooldown = 1800f;
    private const float OffersSeconds = 60f;
    private const float SuppliersSeconds = 300f;

    /// <summary>
    /// Stays null until the first RefreshOffers; Scan refreshes before it reads the map.
    /// </summary>
    private static Dictionary<string, Offer> _offers;
    private static float _offersAt;
    private static Il2CppArrayBase<Il2CppScheduleOne.Economy.Supplier> _suppliers;
    private static float _suppliersAt;
    private static bool _loggedSuppliers;
    private static float _nextScan;
    private static float _boughtCost;
    private static float _nextMessage;

    /// <summary>
    /// Not readonly because Load swaps in a deserialized map. Keys are a spot key plus "#" and the
    /// slot index, such as "T1.0,0.0,2.5#0".
    /// </summary>
    private static Dictionary<string, Level> Levels = new();
    private static readonly Dictionary<string, float> WarnedUntil = new();
    private static readonly Dictionary<string, int> Bought = new();
    private static readonly Dictionary<string, float> ClosedAt = new();
    private static readonly Dictionary<string, float> EmptySince = new();
    private static readonly Dictionary<string, float> RestockedAt = new();

    /// <summary>World state for this session: slot levels, per-spot cooldowns and the notification batch.</summary>
    public static void Reset()
    {
        Levels = new();
        WarnedUntil.Clear(); ClosedAt.Clear(); EmptySince.Clear(); RestockedAt.Clear(); Bought.Clear();
        _boughtCost = 0f;
        // A null map makes the next scan rebuild the prices at once, without waiting out
        // OffersSeconds.
        _offers = null;
        // The first scan after a reset waits StartupDelay (5 s).
        _nextScan = UnityEngine.Time.unscaledTime + StartupDelay;
    }

    /// <summary>Reads the slot levels saved with this save (a fresh start when there are none).</summary>
    public static void Load()
    {
        // Reset comes first, so an unreadable save still leaves an empty, usable state.
        Reset();
        try
        {
            var raw = FybCommon.FortifyApi.GetData(SaveKey);
            if (!string.IsNullOrEmpty(raw))
                Levels = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Level>>(raw) ?? new();
        }
        catch (Exception ex) { RestockCore.Log.Warning($"Couldn't read the saved restock levels ({ex.Message}); starting fresh."); Levels = new(); }
    }

    /// <summary>Writes the slot levels to the save.</summary>
    public static void Save()
    {
        // Only Level's public properties (Id, Qty) are written.
        try { FybCommon.FortifyApi.SetData(SaveKey, System.Text.Json.JsonSerializer.Serialize(Levels)); }
        catch (Exception ex) { RestockCore.Log.Warning($"Couldn't save the restock levels: {ex.Message}"); }
    }

    /// <summary>Called every frame by RestockCore: the periodic scan and the deferred notification.</summary>
    public static void Update()
    {
        if (!RestockCore.Enabled || !FybCommon.FortifyApi.DataReady)
            return;
        if (UnityEngine.Time.unscaledTime >= _nextScan)
        {
            // The next scan is scheduled before Scan runs, so a throwing scan is retried every 3
            // s, not every frame.
            _nextScan = UnityEngine.Time.unscaledTime + ScanSeconds;
            try { Scan(); } catch (Exception ex) { RestockCore.Log.Warning($"Auto restock: {ex.Message}"); }
        }
        // _nextMessage starts at 0, so the first purchase is announced in the same frame. Later
        // ones are batched for up to MessageInterval.
        if (Bought.Count > 0 && UnityEngine.Time.unscaledTime >= _nextMessage)
            Report();
    }

    /// <summary>Position key of a station or storage unit, stable across sessions.</summary>
    private static string PosKey(Vector3 p) => $"{p.x:0.0},{p.y:0.0},{p.z:0.0}";

    /// <summary>A station or storage unit worker restocking can refill: its key and input slots,
    /// plus who is using it.</summary>
    private sealed record Spot(
        string Key,
        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.ItemFramework.ItemSlot> Slots,
        bool PlayerUsing,
        bool Fed = false,
        bool NpcUsing = false);

    /// <summary>What one unit of an item costs at a given place (the cheapest wins).</summary>
    private sealed class Offer
    {
        public Il2CppScheduleOne.UI.Shop.ShopListing Listing;
        public float Price;
        public string Shop;
    }

    /// <summary>What is wanted in a slot: the item and how many it held (kept across saves).</summary>
    private sealed class Level
    {
        /// <summary>
        /// These are get/set properties so System.Text.Json reads and writes them.
        /// </summary>
        public string Id { get; set; }
        public int Qty { get; set; }
    }
}
