/*
 * Collects the stations and storage units that one property's employees work with. Each becomes a
 * Spot keyed by its rounded position, "T" for stations and "S" for storage, so a unit reached
 * through several workers or routes is added once. Botanists add their selected supplies storage.
 * Chemists add their chem stations, lab ovens, mix stations and cauldrons. Packagers add their
 * stations, their brick presses and the source storage of each route. Each spot records whether a
 * player or NPC is using it and whether a route delivers into it, and Scan uses these flags to
 * decide whether to refill.
 */
using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// Every station or storage unit worker restocking can refill: the station itself and its input
    /// slots.
    /// </summary>
    private static List<Spot> WorkerSpots(Il2CppScheduleOne.Property.Property prop)
    {
        var spots = new List<Spot>();
        var keys = new HashSet<string>();
        // Stations this property's packager routes deliver into: those are left to the route
        var fed = RouteDestinations(prop);
        // The station key uses the same "T" plus PosKey format as RouteDestinations, so the fed
        // lookup matches. keys.Add returns false for a repeat, and the first entry wins.
        void AddStation(Component bc, Il2CppSystem.Collections.Generic.List<ItemSlot> inputs, NetworkObject player, NetworkObject npc)
        {
            if (bc == null || inputs == null) return;
            // Positions are rounded to one decimal, so for example x values of 1.04 and 0.96 both
            // become "1.0" and give the same key.
            var key = "T" + PosKey(bc.transform.position);
            if (keys.Add(key))
                spots.Add(new Spot(key, inputs, player != null, fed.Contains(key), npc != null));
        }
        void AddStorage(Component be)
        {
            if (be == null) return;
            // Passing true includes inactive children, and every StorageEntity under the object
            // becomes its own spot.
            foreach (var se in be.GetComponentsInChildren<StorageEntity>(true))
            {
                if (se == null) continue;
                var key = "S" + PosKey(se.transform.position);
                if (keys.Add(key))
                {
                    // Open right now, or closed moments ago
                    var opened = false;
                    // Recent covers the grace period after ClosedPostfix stamps a close. If the
                    // read throws, the unit counts as not in use.
                    try { opened = se.IsOpened || Recent(key); } catch { }
                    // Storage spots keep the default Fed and NpcUsing of false, so only player use
                    // holds back their refill.
                    spots.Add(new Spot(key, se.ItemSlots, opened));
                }
            }
        }
        var emps = prop.Employees;
        for (var e = 0; emps != null && e < emps.Count; e++)
        {
            var emp = emps[e];
            if (emp == null) continue;
            // Each employee is read inside its own try, so one broken setup skips only that
            // worker. Its warning is keyed by its index.
            try
            {
                // The casts are tried in order (botanist, chemist, packager), and each match ends
                // with continue or the end of the loop.
                var bot = emp.TryCast<Botanist>();
                if (bot != null)
                {
                    var sup = bot.configuration?.Supplies?.SelectedObject;
                    if (sup != null) AddStorage(sup);
                    continue;
                }
                var chem = emp.TryCast<Chemist>();
                if (chem != null)
                {
                    var cfg = chem.configuration;
                    if (cfg != null)
                    {
                        if (cfg.ChemStations != null)
                            foreach (var cs in cfg.ChemStations)
                            { if (cs != null) AddStation(cs, cs.InputSlots, cs.PlayerUserObject, cs.NPCUserObject); }
                        if (cfg.LabOvens != null)
                            foreach (var lo in cfg.LabOvens)
                            { if (lo != null) AddStation(lo, lo.InputSlots, lo.PlayerUserObject, lo.NPCUserObject); }
                        if (cfg.MixStations != null)
                            foreach (var ms in cfg.MixStations)
                            { if (ms != null) AddStation(ms, ms.InputSlots, ms.PlayerUserObject, ms.NPCUserObject); }
                        if (cfg.Cauldrons != null)
                            foreach (var cd in cfg.Cauldrons)
                            { if (cd != null) AddStation(cd, cd.InputSlots, cd.PlayerUserObject, cd.NPCUserObject); }
                    }
                    continue;
                }
                var pack = emp.TryCast<Packager>();
                if (pack != null)
                {
                    var cfg = pack.configuration;
                    if (cfg != null)
                    {
                        if (cfg.AssignedStations != null)
                            foreach (var pk in cfg.AssignedStations)
                            { if (pk != null) AddStation(pk, pk.InputSlots, pk.PlayerUserObject, pk.NPCUserObject); }
                        if (cfg.AssignedBrickPresses != null)
                            foreach (var bp in cfg.AssignedBrickPresses)
                            { if (bp != null) AddStation(bp, bp.InputSlots, bp.PlayerUserObject, bp.NPCUserObject); }
                        var rs = cfg.Routes?.Routes;
                        if (rs != null)
                            foreach (var rt in rs)
                            {
                                // A route's source storage is added as a spot; its destination is
                                // not added here but marked as fed through RouteDestinations.
                                var origin = rt?.Source?.LinkOrigin;
                                if (origin == null) continue;
                                var src = origin.GetComponentInParent<BuildableItem>();
                                if (src != null) AddStorage(src);
                            }
                    }
                }
            }
            catch (Exception ex) { Warn("emp" + e, "couldn't read a worker's setup (" + ex.Message + ")", false); }
        }
        // Spots appear in employee order, and within each employee in the order of its
        // configuration lists.
        return spots;
    }
}
