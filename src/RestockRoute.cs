using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using System.Collections.Generic;
using UnityEngine;

namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// A slot counts as empty only once it has stayed empty for a few seconds, and not shortly
    /// after it was restocked.
    /// </summary>
    private static bool ConfirmedEmpty(string key)
    {
        var now = UnityEngine.Time.unscaledTime;
        // Within CooldownSeconds (20 s) of a restock the slot never counts as empty.
        if (RestockedAt.TryGetValue(key, out var at) && now - at < CooldownSeconds) return false;
        // The first empty sighting starts the timer. With 3 s scans and a 5 s confirm, a refill
        // comes on the third empty scan (0, 3, 6 s).
        if (!EmptySince.TryGetValue(key, out var since)) { EmptySince[key] = now; return false; }
        return now - since >= ConfirmEmptySeconds;
    }

    /// <summary>
    /// Station spots the property's packagers' routes deliver INTO (the destination side of every
    /// route).
    /// </summary>
    private static HashSet<string> RouteDestinations(Il2CppScheduleOne.Property.Property prop)
    {
        var set = new HashSet<string>();
        try
        {
            var emps = prop.Employees;
            for (var e = 0; emps != null && e < emps.Count; e++)
            {
                var pack = emps[e]?.TryCast<Packager>();
                var rs = pack?.configuration?.Routes?.Routes;
                if (rs == null) continue;
                foreach (var rt in rs)
                {
                    var dst = rt?.Destination?.LinkOrigin;
                    if (dst == null) continue;
                    var bi = dst.GetComponentInParent<BuildableItem>();
                    if (bi != null) set.Add("T" + PosKey(bi.transform.position));
                }
            }
        }
        catch { }
        return set;
    }
}
