using HarmonyLib;
using Il2CppScheduleOne.Storage;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// Checks every worker input slot on the owned properties: remembers what each slot held and
    /// refills the ones that ran empty.
    /// </summary>
    private static void Scan()
    {
        var owned = Il2CppScheduleOne.Property.Property.OwnedProperties;
        if (owned == null) return;
        // Afterwards _offers is never null, because RefreshOffers assigns a map whenever none
        // exists.
        RefreshOffers();

        // Every slot key visited this pass. Levels keys missing from it are dropped at the end.
        var seen = new HashSet<string>();
        for (var p = 0; p < owned.Count; p++)
        {
            var prop = owned[p];
            if (prop == null) continue;
            foreach (var spot in WorkerSpots(prop))
            {
                var spotSlots = spot.Slots;
                for (var s = 0; spotSlots != null && s < spotSlots.Count; s++)
                {
                    var slot = spotSlots[s];
                    if (slot == null) continue;

                    var key = spot.Key + "#" + s;
                    seen.Add(key);
                    var now = slot.ItemInstance;
                    // An absent ItemInstance counts as 0, whatever Quantity reports.
                    var qty = now != null ? slot.Quantity : 0;
                    var nowId = now?.ID;
                    Levels.TryGetValue(key, out var before);

                    // A slot with anything in it, or one a player is using, is not counting down as empty
                    if (qty > 0 || spot.PlayerUsing) EmptySince.Remove(key);

                    if (spot.PlayerUsing)
                    {
                        // The player's change: keep sellable settings, clear anything unsellable
                        if (qty > 0 && _offers.ContainsKey(nowId))
                            Levels[key] = new Level { Id = nowId, Qty = qty };
                        else if (qty <= 0 || before == null || before.Id != nowId)
                            Levels.Remove(key);
                        // Spots in player use are never restocked, only re-read.
                        continue;
                    }
                    if (qty > 0)
                    {
                        if (before == null || before.Id != nowId)
                        {
                            // A new item in the slot: is it sellable at a known price?
                            if (_offers.ContainsKey(nowId)) Levels[key] = new Level { Id = nowId, Qty = qty };
                            else Levels.Remove(key);
                        }
                        else if (qty > before.Qty)
                            before.Qty = qty;       // a player (or delivery) put more in: keep the current level
                        continue;
                    }
                    if (before == null) continue;   // nothing wanted there, nothing known: not our slot
                    var locked = false;
                    // A lock flag that can't be read counts as unlocked.
                    try { locked = slot.IsLocked || slot.IsAddLocked; } catch { }
                    // A station a delivery route feeds, or one an NPC is using, keeps its slots to itself;
                    // anything else is refilled once the slot has stayed empty for a moment
                    if (!locked && !spot.Fed && !spot.NpcUsing && ConfirmedEmpty(key)) TryRestock(slot, before, prop, key);
                }
            }
        }

        // Forget anything that no longer exists, so the save doesn't keep growing.
        var gone = new List<string>();
        // Keys are gathered first, because removing from a Dictionary while enumerating it throws.
        foreach (var key in Levels.Keys)
            if (!seen.Contains(key)) gone.Add(key);
        foreach (var key in gone) Levels.Remove(key);
    }

    /// <summary>The player closed that storage unit moments ago.</summary>
    private static bool Recent(string key)
        => ClosedAt.TryGetValue(key, out var t) && UnityEngine.Time.unscaledTime - t < ClosedGrace;

    /// <summary>
    /// Stamps the moment every storage unit gets closed, so a crate that was just closed is still
    /// treated as in use for a short while.
    /// </summary>
    public static void Patch(Harmony h)
    {
        try
        {
            // Without OnClosed there is no hook, and a crate counts as in use only while it is
            // open.
            var m = AccessTools.DeclaredMethod(typeof(StorageEntity), "OnClosed");
            if (m != null)
                h.Patch(m, postfix: new HarmonyMethod(typeof(Restock), nameof(ClosedPostfix)));
        }
        catch (Exception ex) { RestockCore.Log.Warning("Storage hook: " + ex.Message); }
    }

    /// <summary>
    /// Harmony binds __instance by that exact parameter name.
    /// </summary>
    private static void ClosedPostfix(StorageEntity __instance)
    {
        try
        {
            // Must match the "S" key that AddStorage builds, or Recent never finds it.
            if (__instance != null)
                ClosedAt["S" + PosKey(__instance.transform.position)] = UnityEngine.Time.unscaledTime;
        }
        catch { }
    }
}
