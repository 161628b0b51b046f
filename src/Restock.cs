/*
 * Every three seconds, the scan walks each owned property's employees and gathers the station
 * input slots and supply racks they are configured to use. For each slot, keyed by rounded
 * position and index, it learns which sellable item it holds and the highest quantity seen. A slot
 * that stays empty past a confirmation window, and is not locked, in use or a route destination,
 * is refilled to that quantity at the cheapest known price, and the player is charged through
 * RestockCore. The price list is built in full on the first scan, then rebuilt each minute a few
 * shops or suppliers per frame. Purchases are totalled into one notice at most once a minute, and
 * failure notes are throttled per slot to once every 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using FybCommon;
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Shop;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WorkerRestock;

/// <summary>
/// Watches the storage the employees' stations draw from, learns what each slot is kept filled with,
/// and when a slot has been empty for a while, pays for the cheapest matching offer and puts it back in.
/// </summary>
internal static class Restock
{
    /// <summary>
    /// Key the learned levels are stored under through FortifyApi.GetData and SetData.
    /// </summary>
    private const string SaveKey = "WorkerAutoRestock";

    /// <summary>slot identity -> the item (and how much) the employee was filling that slot with</summary>
    private sealed class Level
    {
        /// <summary>
        /// Item ID, looked up in the price list and the item registry when refilling.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Highest quantity seen in the slot, which is the refill target, capped later by stack
        /// limit and shop stock.
        /// </summary>
        public int Qty { get; set; }
    }

    /// <summary>
    /// Keys are a prefix ("T" for a station, "S" for a storage rack), the rounded position, "#" and
    /// the slot index, e.g. "T1.0,0.5,2.0#0"; not readonly because Reset and Load swap in a new
    /// dictionary.
    /// </summary>
    private static Dictionary<string, Level> Levels = new(); // owner's slot levels, persisted

    // UI breadcrumbs (per session)
    private static readonly Dictionary<string, float> WarnedUntil = new(); // "couldn't fill" lines, throttled
    /// <summary>
    /// Keyed by the item's display name, so Report lists one total per name.
    /// </summary>
    private static readonly Dictionary<string, int> Bought = new();        // name -> count bought since the last message
    /// <summary>
    /// Written by ClosedPostfix and read by Recent, which counts a rack as in use for 6 seconds
    /// after closing.
    /// </summary>
    private static readonly Dictionary<string, float> ClosedAt = new();    // storage key -> when the player last closed it

    // known-empty confirmation and a short cool-off per slot (see TryRestock)
    private static readonly Dictionary<string, float> EmptySince = new();
    /// <summary>
    /// Read by ConfirmedEmpty to hold off a second refill of the same slot for CooldownSeconds.
    /// </summary>
    private static readonly Dictionary<string, float> RestockedAt = new(); // where each slot last put stock back in

    /// <summary>Seconds between scans.</summary>
    private const float ScanSeconds = 3f;

    /// <summary>
    /// Keyed by item ID, case-insensitive (see StartOffers); null until the first build, which Scan
    /// forces before it reads it.
    /// </summary>
    private static Dictionary<string, Offer> _offers;      // latest known price list, refreshed every minute
    private static float _offersAt;
    private sealed class Offer
    {
        /// <summary>
        /// Listing whose stock is reduced after a purchase; Shop is the shop name or the supplier's
        /// first name, used in messages.
        /// </summary>
        public ShopListing Listing;
        public float Price;
        public string Shop;
    }
    /// <summary>
    /// _suppliersAt is the time after which the cached array is rebuilt.
    /// </summary>
    private static Supplier[] _suppliers;              // cached supplier NPCs (rescanned every 5 minutes)
    private static float _suppliersAt;

    // price list, built incrementally: a few shops or suppliers a frame
    private static Dictionary<string, Offer> _building;
    /// <summary>
    /// Cursors into the shop list and the supplier array, plus a count of supplier-only items; they
    /// persist across frames so StepOffers resumes where it stopped.
    /// </summary>
    private static int _bShop, _bSup, _bNewSup;
    /// <summary>
    /// Reset does not clear this, so the supplier note is logged at most once for the process run.
    /// </summary>
    private static bool _loggedSuppliers;
    /// <summary>
    /// Earliest time Report may run again; starting at 0, the first purchase is reported on the
    /// next Update.
    /// </summary>
    private static float _nextMessage;

    private static float _nextScan;
    /// <summary>
    /// Money spent since the last Report, shown in its notice.
    /// </summary>
    private static float _boughtCost;

    /// <summary>Empty for this long before we trust it (a sale/fill or an open worker settles within this).</summary>
    private const float ConfirmEmptySeconds = 5f;
    /// <summary>Don't re-restock the same slot this soon (catches a straggler sale landing after the refill).</summary>
    private const float CooldownSeconds = 20f;

    /// <summary>
    /// Clearing _offers makes the next Scan build a full price list synchronously; the supplier
    /// cache is kept.
    /// </summary>
    public static void Reset()
    {
        Levels = new Dictionary<string, Level>();
        WarnedUntil.Clear();
        ClosedAt.Clear();
        EmptySince.Clear();
        RestockedAt.Clear();
        Bought.Clear();
        _boughtCost = 0;
        _offers = null;
        _building = null;
        _nextScan = Time.unscaledTime + 5f; // shopping starts a little after the load
    }

    public static void Load()
    {
        // Reset first, so a missing or unreadable save leaves a fresh, empty state.
        Reset();
        try
        {
            var raw = FybCommon.FortifyApi.GetData(SaveKey);
            // A JSON "null" deserializes to null, which falls back to an empty dictionary.
            if (!string.IsNullOrEmpty(raw)) Levels = JsonSerializer.Deserialize<Dictionary<string, Level>>(raw) ?? new();
        }
        catch (Exception ex)
        {
            RestockCore.Log.Warning($"Couldn't read the saved restock levels ({ex.Message}); starting fresh.");
            Levels = new Dictionary<string, Level>();
        }
    }

    public static void Save()
    {
        // Serializes the whole Levels map as JSON; failures are only logged.
        try { FybCommon.FortifyApi.SetData(SaveKey, JsonSerializer.Serialize(Levels)); }
        catch (Exception ex) { RestockCore.Log.Warning($"Couldn't save the restock levels: {ex.Message}"); }
    }

    // ---- scanning ----------------------------------------------------------------------------------

    public static void Update()
    {
        // Nothing runs while the feature is off or FortifyApi has no data loaded yet.
        if (!RestockCore.Enabled || !FybCommon.FortifyApi.DataReady) return;
        if (Time.unscaledTime >= _nextScan)
        {
            // The next scan is scheduled before scanning, so a scan that throws is still retried
            // no sooner than ScanSeconds later.
            _nextScan = Time.unscaledTime + ScanSeconds;
            try { Scan(); }
            catch (Exception ex) { RestockCore.Log.Warning($"Auto restock: {ex.Message}"); }
        }
        // Reports only when something was bought and at least a minute has passed since the last
        // notice.
        if (Bought.Count > 0 && Time.unscaledTime >= _nextMessage) Report();
        // StartOffers already moved _offersAt a minute ahead, so after a failed build the previous
        // list stays in use until then.
        try { TickOffers(); } catch { _building = null; } // never let a half-built list live through an error
    }

    private sealed class Spot
    {
        /// <summary>
        /// "T" plus position for a station, "S" plus position for a rack inside supply storage.
        /// </summary>
        public string Key;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> Slots;
        /// <summary>
        /// For stations, a player user object is set; for racks, the rack is open or was closed
        /// within the last 6 seconds.
        /// </summary>
        public bool PlayerUsing;
        public bool Fed;     // a Packager route delivers here: never restock it
        /// <summary>
        /// Only stations set NpcUsing and Fed; rack spots leave both false.
        /// </summary>
        public bool NpcUsing;
    }

    /// <summary>The storage spots the workers maintain (their configured supply stations only), as one list.</summary>
    private static List<Spot> WorkerSpots(Property prop)
    {
        // Spots are deduplicated by key, so a station or rack shared by several employees appears
        // once, as first found.
        var spots = new List<Spot>();
        var keys = new HashSet<string>();
        // Holds station-style keys, so only spots added by AddStation are matched against it.
        var fed = RouteDestinations(prop); // Packager route destinations: these get filled by the routes

        void AddStation(UnityEngine.Component bc, Il2CppSystem.Collections.Generic.List<ItemSlot> inputs, NetworkObject player, NetworkObject npc)
        {
            if (bc == null || inputs == null) return;
            // Identity is the position rounded to 0.1, so moving a station gives it a new key and
            // its old levels are dropped at the end of Scan.
            var key = "T" + PosKey(bc.transform.position);
            if (!keys.Add(key)) return; // the same station configured by two employees
            spots.Add(new Spot { Key = key, Slots = inputs, PlayerUsing = player != null, NpcUsing = npc != null, Fed = fed.Contains(key) });
        }

        void AddStorage(UnityEngine.Component be)
        {
            if (be == null) return;
            // Inactive children are included; each StorageEntity under the buildable becomes its
            // own spot.
            foreach (var rack in be.GetComponentsInChildren<StorageEntity>(true))
            {
                if (rack == null) continue;
                var key = "S" + PosKey(rack.transform.position);
                if (!keys.Add(key)) continue;
                bool open = false;
                // If reading the open state throws, the rack is treated as not in use.
                try { open = rack.IsOpened || Recent(key); } catch { }
                spots.Add(new Spot { Key = key, Slots = rack.ItemSlots, PlayerUsing = open });
            }
        }

        var emps = prop.Employees;
        for (int i = 0; emps != null && i < emps.Count; i++)
        {
            var emp = emps[i];
            if (emp == null) continue;
            // An error in one employee's setup is warned under a per-index key and the loop moves
            // on to the next employee.
            try
            {
                // Each employee is handled as the first of Botanist, Chemist or Packager it casts
                // to.
                var bot = emp.TryCast<Botanist>();
                if (bot != null)
                {
                    var shelf = bot.configuration?.Supplies?.SelectedObject;
                    if (shelf != null) AddStorage(shelf);
                    continue;
                }
                var chem = emp.TryCast<Chemist>();
                if (chem != null)
                {
                    var cfg = chem.configuration;
                    if (cfg == null) continue;
                    // Chem stations, lab ovens, mix stations and cauldrons are all added as
                    // stations with their input slots and user objects.
                    if (cfg.ChemStations != null) foreach (var st in cfg.ChemStations) { if (st == null) continue; AddStation(st, st.InputSlots, st.PlayerUserObject, st.NPCUserObject); }
                    if (cfg.LabOvens != null) foreach (var st in cfg.LabOvens) { if (st == null) continue; AddStation(st, st.InputSlots, st.PlayerUserObject, st.NPCUserObject); }
                    if (cfg.MixStations != null) foreach (var st in cfg.MixStations) { if (st == null) continue; AddStation(st, st.InputSlots, st.PlayerUserObject, st.NPCUserObject); }
                    if (cfg.Cauldrons != null) foreach (var st in cfg.Cauldrons) { if (st == null) continue; AddStation(st, st.InputSlots, st.PlayerUserObject, st.NPCUserObject); }
                    continue;
                }
                var pkg = emp.TryCast<Packager>();
                if (pkg != null)
                {
                    var cfg = pkg.configuration;
                    if (cfg == null) continue;
                    if (cfg.AssignedStations != null) foreach (var st in cfg.AssignedStations) { if (st == null) continue; AddStation(st, st.InputSlots, st.PlayerUserObject, st.NPCUserObject); }
                    if (cfg.AssignedBrickPresses != null) foreach (var st in cfg.AssignedBrickPresses) { if (st == null) continue; AddStation(st, st.InputSlots, st.PlayerUserObject, st.NPCUserObject); }
                    // the storage a transit route picks up from counts as supply storage
                    var routes = cfg.Routes?.Routes;
                    // Each route's source is traced up to its BuildableItem, and every rack inside
                    // it is added as supply storage.
                    if (routes != null) foreach (var route in routes)
                    {
                        var origin = route?.Source?.LinkOrigin;
                        if (origin == null) continue;
                        var be = origin.GetComponentInParent<BuildableItem>();
                        if (be != null) AddStorage(be);
                    }
                }
            }
            catch (Exception ex) { Warn("emp" + i, $"couldn't read a worker's setup ({ex.Message})", false); }
        }
        return spots;
    }

    private static void Scan()
    {
        var props = Property.OwnedProperties;
        if (props == null) return;
        // Guarantees _offers is non-null for the ContainsKey and TryGetValue calls below.
        RefreshOffers(); // makes sure a price list exists

        // Every slot key visited this scan; learned levels for keys not visited are dropped at the
        // end.
        var seen = new HashSet<string>();
        foreach (var prop in props)
        {
            if (prop == null) continue;
            foreach (var spot in WorkerSpots(prop))
            {
                var inputs = spot.Slots;
                for (int i = 0; inputs != null && i < inputs.Count; i++)
                {
                    var slot = inputs[i];
                    if (slot == null) continue;
                    var key = spot.Key + "#" + i;
                    seen.Add(key);

                    var inst = slot.ItemInstance;
                    // An empty slot reads as quantity 0 and a null ID.
                    var qty = inst != null ? slot.Quantity : 0;
                    var id = inst?.ID;
                    Levels.TryGetValue(key, out var lv);

                    // Stock present, or the player in the storage, restarts the empty confirmation
                    // from scratch.
                    if (qty > 0 || spot.PlayerUsing) EmptySince.Remove(key);

                    // While the player uses the spot, sellable stock replaces the level exactly,
                    // even if lower; emptying the slot drops it, and an unsellable item drops it
                    // unless it matches the learned ID.
                    if (spot.PlayerUsing)
                    {
                        // the owner's hands are deep in it: own their changes, defer our own buys
                        if (qty > 0 && _offers.ContainsKey(id)) Levels[key] = new Level { Id = id, Qty = qty };
                        else if (qty <= 0 || lv == null || lv.Id != id) Levels.Remove(key);
                        continue;
                    }
                    // Outside player use the level only grows: learned 10, now 14 becomes 14; now
                    // 6 keeps 10 as the refill target.
                    if (qty > 0)
                    {
                        if (lv == null || lv.Id != id)
                        {
                            // a new item in this slot: learn it (only if the item is for sale anywhere)
                            if (_offers.ContainsKey(id)) Levels[key] = new Level { Id = id, Qty = qty };
                            else Levels.Remove(key);
                        }
                        else if (qty > lv.Qty) lv.Qty = qty; // the level went up
                        continue;
                    }
                    // empty slot with a known target: confirmation over a few scans, never while locked or in use
                    if (lv == null) continue;
                    bool locked = false;
                    try { locked = slot.IsLocked || slot.IsAddLocked; } catch { }
                    // ConfirmedEmpty is checked last, so locked, route-fed or NPC-used slots never
                    // start their empty timer.
                    if (locked || spot.Fed || spot.NpcUsing || !ConfirmedEmpty(key)) continue;
                    TryRestock(slot, lv, prop, key);
                }
            }
        }

        // Collected first because Levels cannot be modified while its keys are being enumerated.
        var drop = new List<string>();
        foreach (var key in Levels.Keys) if (!seen.Contains(key)) drop.Add(key);
        foreach (var key in drop) Levels.Remove(key);
    }

    /// <summary>Did the player just close a storage rack (the hand-filling wave) ?</summary>
    private static bool Recent(string key) =>
        ClosedAt.TryGetValue(key, out var t) && Time.unscaledTime - t < 6f;

    /// <summary>Hooks storage closing, so a rack the player just closed still counts as in use.</summary>
    public static void Patch(Harmony h)
    {
        // A postfix on StorageEntity.OnClosed; if the method is not found, nothing is patched and
        // no warning is logged.
        try
        {
            var method = AccessTools.DeclaredMethod(typeof(StorageEntity), "OnClosed");
            if (method != null) h.Patch(method, postfix: new HarmonyMethod(typeof(Restock), nameof(ClosedPostfix)));
        }
        catch (Exception ex) { RestockCore.Log.Warning($"Storage hook: {ex.Message}"); }
    }

    /// <summary>
    /// Builds the same "S" plus position key as AddStorage, so the close time matches the rack's
    /// spot.
    /// </summary>
    private static void ClosedPostfix(StorageEntity __instance)
    {
        try { if (__instance != null) ClosedAt["S" + PosKey(__instance.transform.position)] = Time.unscaledTime; } catch { }
    }

    // ---- shopping ----------------------------------------------------------------------------------

    private static void TryRestock(ItemSlot slot, Level lv, Property prop, string key)
    {
        // Drops the level when the item is no longer in the price list or the registry.
        if (!_offers.TryGetValue(lv.Id, out var o)) { Levels.Remove(key); return; } // no longer sold anywhere: let it be
        var def = Il2CppScheduleOne.Registry.GetItem(lv.Id);
        if (def == null) { Levels.Remove(key); return; }

        // Worked example: level 30, stack limit 20, limited listing with 12 left gives 12; at
        // price 5 the cost is 60.
        int qty = lv.Qty;
        try { int limit = def.StackLimit; if (limit > 0) qty = Mathf.Min(qty, limit); } catch { }
        try { if (o.Listing != null && !o.Listing.IsUnlimitedStock) qty = Mathf.Min(qty, o.Listing.CurrentStock); } catch { }
        // Zero means the listing is out of stock; the note is throttled by Warn.
        if (qty <= 0) { Warn(key, $"{def.Name} is sold out at {o.Shop}", tell: true); return; }

        var cost = o.Price * qty;
        float money = 0;
        // If reading the balance throws, money stays 0 and the purchase is skipped as
        // unaffordable.
        try { money = RestockCore.PayAvailable(); } catch { }
        if (money < cost) { Warn(key, $"not enough money for {qty}x {def.Name} (${cost:N0})", tell: true); return; }

        try
        {
            // The slot is filled before paying, so a failed fill charges nothing.
            var inst = def.GetDefaultInstance(qty);
            if (inst == null) return;
            slot.SetStoredItem(inst, false); // network sync + slot-changed, like a sale
        }
        catch (Exception ex) { RestockCore.Log.Warning($"Couldn't fill a slot with {def.Name}: {ex.Message}"); return; }

        try
        {
            // Charged as a negative unit price times quantity, labelled with the item and property
            // name.
            RestockCore.PayCharge($"Restock: {def.Name}", -o.Price, qty,
                $"Worker Auto Restock at {prop.PropertyName}");
        }
        // An unpaid fill is taken back out of the slot, and nothing is counted as bought.
        catch (Exception ex) { RestockCore.Log.Warning($"Restock payment: {ex.Message}"); try { slot.ChangeQuantity(-qty, false); } catch { } return; }
        // Unlimited listings keep their stock; limited ones lose what was bought.
        try { if (o.Listing != null && !o.Listing.IsUnlimitedStock) o.Listing.RemoveStock(qty); } catch { }

        // A success clears the slot's warning throttle, starts its cool-off and resets its empty
        // timer.
        WarnedUntil.Remove(key);
        RestockedAt[key] = Time.unscaledTime;     // cool-off starts now
        EmptySince.Remove(key);
        Bought.TryGetValue(def.Name, out var n);
        Bought[def.Name] = n + qty;
        _boughtCost += cost;
        RestockCore.Log.Msg($"Restocked {qty}x {def.Name} at {prop.PropertyName} (${cost:N0}).");
    }

    private static void Report()
    {
        // The next report waits at least a minute from now.
        _nextMessage = Time.unscaledTime + 60f;
        var parts = new List<string>();
        foreach (var kv in Bought) parts.Add($"{kv.Value}x {kv.Key}");
        // The tallies are cleared even when in-game messages are off.
        if (RestockCore.Messages) FortifyApi.Notify("Workers restocked", $"{string.Join(", ", parts)}: ${_boughtCost:N0} spent.");
        Bought.Clear();
        _boughtCost = 0;
    }

    /// <summary>Log (and, if asked, the in-game note) at most once per key every 30 minutes.</summary>
    private static void Warn(string key, string text, bool tell)
    {
        // Each key warns at most once every 1800 seconds; a successful restock removes the key, so
        // the next failure warns at once.
        if (WarnedUntil.TryGetValue(key, out var until) && Time.unscaledTime < until) return;
        WarnedUntil[key] = Time.unscaledTime + 1800f;
        RestockCore.Log.Msg($"Auto restock: {text}.");
        // Upper-cases the first letter, so "not enough money…" is shown as "Not enough money…".
        if (tell && RestockCore.Messages) FortifyApi.Notify("Restock skipped", $"{char.ToUpperInvariant(text[0])}{text[1..]}.");
    }

    // ---- everything that can be bought right now ---------------------------------------------------

    /// <summary>Builds the price list in one go when there is none yet.</summary>
    private static void RefreshOffers()
    {
        // Runs only when no list exists yet; refreshes after that happen through TickOffers.
        if (_offers != null) return;
        _building = null;
        // With an unlimited budget, one StepOffers call visits every shop and supplier and clears
        // _building, ending the loop.
        StartOffers();
        while (_building != null) StepOffers(int.MaxValue); // only reached with no list yet
    }

    private static void StartOffers()
    {
        // Case-insensitive, so IDs differing only in case share one offer.
        _building = new Dictionary<string, Offer>(StringComparer.OrdinalIgnoreCase);
        _bShop = _bSup = _bNewSup = 0;
        // Set when a build starts, so the next rebuild begins a minute after this one started.
        _offersAt = Time.unscaledTime + 60f; // restock passes don't need finer than this
        try // the supplier NPCs are rescanned at most every 5 minutes
        {
            // Rebuilt when missing, empty or older than 5 minutes, keeping any Supplier the NPC
            // registry casts to.
            if (_suppliers == null || _suppliers.Length == 0 || Time.unscaledTime > _suppliersAt)
            {
                var all = new List<Supplier>();
                var npcs = NPCManager.NPCRegistry;
                for (int si = 0; npcs != null && si < npcs.Count; si++) { var npc = npcs[si]; if (npc == null) continue; var sup = npc.TryCast<Supplier>(); if (sup != null) all.Add(sup); }
                _suppliers = all.ToArray();
                _suppliersAt = Time.unscaledTime + 300f;
            }
        }
        catch (Exception ex) { RestockCore.Log.Warning($"Supplier price list: {ex.Message}"); }
    }

    /// <summary>Advance the incremental list build (called from Update every frame).</summary>
    internal static void TickOffers()
    {
        // Outside a build, a new one starts only when a list already exists and is a minute old;
        // the first build comes from Scan.
        if (_building == null)
        {
            if (_offers != null && Time.unscaledTime >= _offersAt) StartOffers();
            else return;
        }
        // At most four shops or suppliers per frame.
        StepOffers(4);
    }

    private static void StepOffers(int budget)
    {
        var best = _building;
        if (best == null) return;
        // One counter spans both loops; returning early keeps the cursors and _building, so the
        // next tick continues.
        int done = 0;

        // every shop the player could buy from
        try
        {
            // If reading shops throws, the shop cursor jumps to the end and the build continues
            // with suppliers.
            var shops = ShopInterface.AllShops;
            while (shops != null && _bShop < shops.Count)
            {
                if (done++ >= budget) return;
                var shop = shops[_bShop++];
                if (shop == null || shop.Listings == null) continue;
                for (int i = 0; i < shop.Listings.Count; i++)
                {
                    var l = shop.Listings[i];
                    if (l == null || l.Item == null) continue;
                    var id = l.Item.ID;
                    if (string.IsNullOrEmpty(id)) continue;
                    float price = l.Price;
                    if (price <= 0) continue;
                    // Strictly cheaper prices win, so on a tie the first shop seen keeps the
                    // offer.
                    if (!best.TryGetValue(id, out var o) || price < o.Price) best[id] = new Offer { Listing = l, Price = price, Shop = shop.ShopName };
                }
            }
        }
        catch (Exception ex) { RestockCore.Log.Warning($"Price list: {ex.Message}"); _bShop = int.MaxValue; }

        // unlocked suppliers also sell things shops don't carry (the seed supplier's seeds):
        // their offers count where the item is new or cheaper.
        try
        {
            // Only suppliers whose relationship is unlocked contribute offers.
            while (_suppliers != null && _bSup < _suppliers.Length)
            {
                if (done++ >= budget) return;
                var sup = _suppliers[_bSup++];
                if (sup == null || sup.Shop == null || sup.Shop.Listings == null) continue;
                bool unlocked = false; try { unlocked = sup.RelationData != null && sup.RelationData.Unlocked; } catch { }
                if (!unlocked) continue;
                for (int i = 0; i < sup.Shop.Listings.Count; i++)
                {
                    var l = sup.Shop.Listings[i];
                    if (l == null || l.Item == null || string.IsNullOrEmpty(l.Item.ID)) continue;
                    float price = l.Price;
                    if (price <= 0) continue;
                    // A supplier-only item counts toward _bNewSup; a cheaper price replaces the
                    // shop offer; an equal or higher one is skipped.
                    if (!best.TryGetValue(l.Item.ID, out var o)) { _bNewSup++; }
                    else if (price < o.Price) { }        // cheaper than what's listed: take it
                    else continue;
                    best[l.Item.ID] = new Offer { Listing = l, Price = price, Shop = sup.FirstName };
                }
            }
        }
        catch (Exception ex) { RestockCore.Log.Warning($"Supplier price list: {ex.Message}"); }

        if (_bNewSup > 0 && !_loggedSuppliers)
        {
            _loggedSuppliers = true;
            RestockCore.Log.Msg($"Supplier goods can be restocked too ({_bNewSup} items from unlocked suppliers, like seeds).");
        }
        // An empty result keeps the previous list, but becomes the list if none existed, so
        // _offers is never null afterwards.
        if (best.Count > 0 || _offers == null) _offers = best;
        _building = null;
    }

    // ---- helpers -----------------------------------------------------------------------------------

    /// <summary>Empty for a while, and out of the cool-off the last refill started.</summary>
    private static bool ConfirmedEmpty(string key)
    {
        // Worked example with 3-second scans: first seen empty at t=100 (timer set, false), t=103
        // is false (3 < 5), t=106 is true.
        float now = Time.unscaledTime;
        // During the 20-second cool-off the empty timer is not even started, so confirmation
        // begins only after it ends.
        if (RestockedAt.TryGetValue(key, out var at) && now - at < CooldownSeconds) return false;
        if (!EmptySince.TryGetValue(key, out var since)) { EmptySince[key] = now; return false; }
        return now - since >= ConfirmEmptySeconds;
    }

    private static HashSet<string> RouteDestinations(Property prop)
    {
        // Destination buildables are keyed "T" plus position, matching station spot keys; on an
        // error, the keys gathered so far are returned.
        var keys = new HashSet<string>();
        try
        {
            var employees = prop.Employees;
            for (int i = 0; employees != null && i < employees.Count; i++)
            {
                var pkg = employees[i]?.TryCast<Packager>();
                var routes = pkg?.configuration?.Routes?.Routes;
                if (routes == null) continue;
                foreach (var route in routes)
                {
                    var dest = route?.Destination?.LinkOrigin;
                    if (dest == null) continue;
                    var be = dest.GetComponentInParent<BuildableItem>();
                    if (be != null) keys.Add("T" + PosKey(be.transform.position));
                }
            }
        }
        catch { }
        return keys;
    }

    internal static void ImportLevels(IEnumerable<(string key, string id, int qty)> levels)
    {
        // Only complete entries with a positive quantity are added, and existing levels are never
        // overwritten.
        foreach (var (key, id, qty) in levels)
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(id) && qty > 0 && !Levels.ContainsKey(key))
                Levels[key] = new Level { Id = id, Qty = qty };
    }

    /// <summary>
    /// One decimal per axis; for example (1.04, 0.46, -2.0) gives 1.0, 0.5 and -2.0 joined by
    /// commas.
    /// </summary>
    private static string PosKey(Vector3 p) => $"{p.x:0.0},{p.y:0.0},{p.z:0.0}";
}
