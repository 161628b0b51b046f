using Il2CppScheduleOne.ItemFramework;
using S1API.Money;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// Tops a slot back up to its remembered quantity at the cheapest known price (never more than
    /// its stack limit, never more than the listing has in stock), paid from the online balance and
    /// recorded as a transaction.
    /// </summary>
    private static void TryRestock(ItemSlot slot, Level lv, Il2CppScheduleOne.Property.Property prop, string key)
    {
        // An item with no known price drops its level. The slot stays unmanaged until it is set
        // again.
        if (!_offers.TryGetValue(lv.Id, out var offer)) { Levels.Remove(key); return; }
        var item = Il2CppScheduleOne.Registry.GetItem(lv.Id);
        if (item == null) { Levels.Remove(key); return; }

        var amount = lv.Qty;
        // With 30 remembered, a stack limit of 20 and 12 in stock, 12 are bought.
        try { var lim = item.StackLimit; if (lim > 0) amount = Mathf.Min(amount, lim); } catch { }
        try { if (offer.Listing != null && !offer.Listing.IsUnlimitedStock) amount = Mathf.Min(amount, offer.Listing.CurrentStock); } catch { }
        if (amount <= 0) { Warn(key, item.Name + " is sold out at " + offer.Shop, true); return; }

        var cost = offer.Price * amount;
        float bank = 0f;
        // An unreadable balance counts as 0, so nothing is bought.
        try { bank = Money.GetOnlineBalance(); } catch { }
        if (bank < cost) { Warn(key, $"not enough in the bank for {amount}x {item.Name} (${cost:N0})", true); return; }

        try
        {
            var inst = item.GetDefaultInstance(amount);
            if (inst == null) return;
            // The slot is filled before paying, so a failed fill charges nothing. A failed payment
            // below takes the items back out.
            slot.SetStoredItem(inst, false);
        }
        catch (Exception ex) { RestockCore.Log.Warning("Couldn't fill a slot with " + item.Name + ": " + ex.Message); return; }

        // The unit price is passed as negative with the quantity, so the charge is price times
        // amount.
        try { Money.CreateOnlineTransaction($"Restock: {item.Name}", -offer.Price, amount, "Worker Auto Restock at " + prop.PropertyName); }
        catch (Exception ex) { RestockCore.Log.Warning("Restock payment: " + ex.Message); try { slot.ChangeQuantity(-amount, false); } catch { } return; }
        try { if (offer.Listing != null && !offer.Listing.IsUnlimitedStock) offer.Listing.RemoveStock(amount); } catch { }

        // Success lifts the warning cooldown, so the next failure is reported at once. It also
        // starts the 20 s restock cooldown.
        WarnedUntil.Remove(key);
        RestockedAt[key] = UnityEngine.Time.unscaledTime;
        EmptySince.Remove(key);
        // Totals are grouped by display name.
        Bought.TryGetValue(item.Name, out var sofar);
        Bought[item.Name] = sofar + amount;
        _boughtCost += cost;
        RestockCore.Log.Msg($"Restocked {amount}x {item.Name} at {prop.PropertyName} (${cost:N0}).");
    }

    /// <summary>Sends the batched notification of what was bought.</summary>
    private static void Report()
    {
        _nextMessage = UnityEngine.Time.unscaledTime + MessageInterval;
        var parts = new List<string>();
        foreach (var kv in Bought) parts.Add($"{kv.Value}x {kv.Key}");
        if (RestockCore.Messages)
            FybCommon.FortifyApi.Notify("Workers restocked", string.Join(", ", parts) + $": ${_boughtCost:N0} from the bank.");
        // The batch is cleared even when messages are off, so it never builds up.
        Bought.Clear();
        _boughtCost = 0f;
    }
}
