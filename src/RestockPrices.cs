/*
 * Builds a case-insensitive map from item ID to the cheapest listing priced above zero. It fills
 * the map from the general shop list first, then from the shops of unlocked suppliers. The full
 * rebuild runs at most once per OffersSeconds, and the supplier objects are searched for again
 * only every SuppliersSeconds. If either pass throws, the error is logged and whatever the map
 * already holds is kept.
 */
using Il2CppScheduleOne.UI.Shop;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// Cheapest price of each sellable item across the shops (refreshed once a minute), with the
    /// listings of unlocked suppliers counted too.
    /// </summary>
    private static void RefreshOffers()
    {
        // The first call always builds, because _offers is null until then; after that the method
        // returns early until the refresh time arrives.
        if (_offers != null && UnityEngine.Time.unscaledTime < _offersAt) return;
        // The next refresh time is set before the work starts, so a pass that throws still waits a
        // full interval before trying again.
        _offersAt = UnityEngine.Time.unscaledTime + OffersSeconds;
        var map = new Dictionary<string, Offer>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var shops = ShopInterface.AllShops;
            for (var k = 0; shops != null && k < shops.Count; k++)
            {
                var sh = shops[k];
                if (sh == null || sh.Listings == null) continue;
                for (var i = 0; i < sh.Listings.Count; i++)
                {
                    var l = sh.Listings[i];
                    if (l == null || l.Item == null) continue;
                    var id = l.Item.ID;
                    if (string.IsNullOrEmpty(id)) continue;
                    var p = l.Price;
                    if (p <= 0f) continue;
                    // Strict less-than means a tie keeps the first shop found: a price of 5 at
                    // shop A and then 5 at shop B leaves A.
                    if (!map.TryGetValue(id, out var cur) || p < cur.Price)
                        map[id] = new Offer { Listing = l, Price = p, Shop = sh.ShopName };
                }
            }
        }
        catch (Exception ex) { RestockCore.Log.Warning("Price list: " + ex.Message); }

        // The suppliers aren't in that shop list: every unlocked supplier's own listings count too,
        // where they add an item or beat the price already found.
        int suppliersNew = 0;
        try
        {
            // The cached supplier array is reused until SuppliersSeconds pass, and is searched for
            // again at once if it is empty.
            if (_suppliers == null || _suppliers.Length == 0 || UnityEngine.Time.unscaledTime > _suppliersAt)
            {
                _suppliers = GameObject.FindObjectsOfType<Il2CppScheduleOne.Economy.Supplier>();
                _suppliersAt = UnityEngine.Time.unscaledTime + SuppliersSeconds;
            }

            for (var k = 0; _suppliers != null && k < _suppliers.Length; k++)
            {
                var sup = _suppliers[k];
                if (sup == null || sup.Shop == null || sup.Shop.Listings == null) continue;
                bool open = false;
                // If reading the relation throws, the supplier is treated as locked and skipped.
                try { open = sup.RelationData != null && sup.RelationData.Unlocked; } catch { }
                if (!open) continue;
                for (var i = 0; i < sup.Shop.Listings.Count; i++)
                {
                    var l = sup.Shop.Listings[i];
                    if (l == null || l.Item == null || string.IsNullOrEmpty(l.Item.ID)) continue;
                    var p = l.Price;
                    if (p <= 0f) continue;
                    // Only items no shop listed are counted as new; a cheaper supplier price for a
                    // known item overwrites the entry without counting.
                    if (!map.TryGetValue(l.Item.ID, out var cur)) suppliersNew++;
                    else if (p >= cur.Price) continue;
                    map[l.Item.ID] = new Offer { Listing = l, Price = p, Shop = sup.FirstName };
                }
            }
        }
        catch (Exception ex) { RestockCore.Log.Warning("Supplier price list: " + ex.Message); }

        // Reset does not clear this flag, so the message is logged once.
        if (suppliersNew > 0 && !_loggedSuppliers)
        {
            _loggedSuppliers = true;
            RestockCore.Log.Msg($"Supplier goods can be restocked too ({suppliersNew} items from unlocked suppliers, like seeds).");
        }
        // An empty result keeps the previous prices instead of wiping them. On the first run, an
        // empty map still replaces null, so callers can use ContainsKey.
        if (map.Count > 0 || _offers == null) _offers = map;
    }
}
