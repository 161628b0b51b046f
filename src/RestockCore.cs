/*
 * Keeps workers' supplies topped up. Startup registers preferences, wires Restock's load, save and
 * reset handlers to FortifyApi events, and patches the game. Each in-game frame, OnUpdate drives
 * FortifyApi. When the companion add-on is linked, it tries once to prefix that add-on's restock
 * so it is skipped, and imports its stored levels into Restock. Restocking then runs only on the
 * server. PayAvailable and PayCharge read PayFrom to report spendable funds and to split a charge
 * between carried cash and an online transaction.
 */
using MelonLoader;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using FybCommon;
using WorkerRestock;

[assembly: MelonInfo(typeof(RestockCore), "Worker Auto Restock", "1.1.4", "EldeLio", null)]
[assembly: MelonGame(null, null)]

namespace WorkerRestock
{
    public sealed class RestockCore : MelonMod
    {
        internal static MelonLogger.Instance Log;
        private static MelonPreferences_Entry<bool> _enabled, _notify;
        /// <summary>
        /// _ok is set only when startup finishes, so OnUpdate does nothing after a failed start.
        /// _off makes the stay-off message log once. _tookOver limits the takeover to a single
        /// attempt.
        /// </summary>
        private static bool _ok, _off, _tookOver;
        /// <summary>
        /// True only while the prefix is installed. When it is false and the companion is linked,
        /// this mod stays idle and the companion restocks.
        /// </summary>
        internal static bool FortifyPaused;
        private static bool _imported;

        internal static bool Enabled => _enabled?.Value ?? true;
        internal static bool Messages => _notify?.Value ?? true;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            try
            {
                FortifyApi.Init(this, "WorkerAutoRestock", "Worker Auto Restock");
                FortifyApi.SetNotifyIcon("soil");

                MelonPreferences_Category cat = MelonPreferences.GetCategory("WorkerAutoRestock");
                _enabled = cat.CreateEntry("Enabled", true, "Auto restock on",
                    "Refill the slots your workers use when they run empty.", false);
                _notify = cat.CreateEntry("Messages", true, "Phone messages",
                    "A message when something is restocked (or can't be).", false);

                FortifyApi.AfterLoad += Restock.Load;
                FortifyApi.BeforeSave += Restock.Save;
                FortifyApi.Unloaded += Restock.Reset;
                // Clearing the flag on unload lets the companion's levels be imported again after
                // the next load.
                FortifyApi.Unloaded += () => _imported = false;

                Restock.Patch(HarmonyInstance);
                _ok = true;
                Log.Msg("Worker Auto Restock loaded: the supplies your workers use are " +
                        "refilled from the shops, paid from your cash (change PayFrom to use the bank).");
            }
            catch (Exception e)
            {
                Log.Error("Worker Auto Restock couldn't start: " + e.Message +
                    ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
            }
            // Called for its side effect: it creates the PayFrom entry if missing, even when
            // startup failed. The returned total is discarded.
            PayAvailable();
        }

        public override void OnUpdate()
        {
            if (!_ok || !FortifyApi.InGame) return;
            FortifyApi.Frame();
            // Checked every frame, but the takeover runs once. If it fails or finds no method,
            // FortifyPaused stays false and the next line keeps this mod idle.
            if (FortifyApi.Linked && !_tookOver)
            {
                _tookOver = true;
                TakeOverFromFortify(HarmonyInstance);
            }
            if (FortifyApi.Linked && !FortifyPaused) { if (!_off) { _off = true; Log.Msg("Fortify Your Base restocks your workers itself, so Worker Auto Restock stays off (no double buying)."); } return; }
            if (!IsServer()) return;       // shop buying is a server operation (networking)
            // Errors are caught so later frames still run. Warnings print only on frames divisible
            // by 600, to limit log spam.
            try { Restock.Update(); }
            catch (Exception e) { if (Time.frameCount % 600 == 0) Log.Warning("Restock: " + e.Message); }
        }

        private static bool IsServer()
        {
            // Any failure reading the network state counts as not being the server, so nothing is
            // bought.
            try { return Il2CppFishNet.InstanceFinder.IsServer; } catch { return false; }
        }

        // Puts a prefix on Fortify's AutoRestock.Update so that this mod does the restocking.
        private static void TakeOverFromFortify(HarmonyLib.Harmony harmony)
        {
            try
            {
                Type ar = AccessTools.TypeByName("HoldTheFort.AutoRestock");
                MethodInfo up = ar != null ? AccessTools.DeclaredMethod(ar, "Update") : null;
                // Returning here leaves FortifyPaused false, so the companion keeps restocking.
                if (up == null) return;
                harmony.Patch(up, prefix: new HarmonyMethod(typeof(RestockCore), nameof(SkipFortifyRestock)));
                FortifyPaused = true;
                Log.Msg("Fortify Your Base is installed: Worker Auto Restock now runs the " +
                    "worker restocking for both mods (the fixed version, so nothing is bought twice).");
            }
            catch (Exception e)
            {
                Log.Warning("Couldn't take over Fortify Your Base's restock (" + e.Message + "); leaving it to Fortify.");
                FortifyPaused = false;
            }
        }

        private static bool SkipFortifyRestock()
        {
            // Returning false makes Harmony skip the companion's Update. Each skipped call also
            // gives the one-time import a chance to run once that data is ready.
            if (FortifyPaused) { ImportFortifyLevels(); return false; }
            return true;
        }

        // Fortify's Levels map, once its data is up: key -> (item, qty). Read through reflection.
        private static void ImportFortifyLevels()
        {
            if (_imported || !FortifyApi.DataReady) return;
            // Set before reading, so a failed or empty import is not retried until the next
            // unload.
            _imported = true;
            try
            {
                Type t = AccessTools.TypeByName("HoldTheFort.AutoRestock");
                object dict = AccessTools.Field(t, "Levels")?.GetValue(null);
                if (!(dict is IDictionary d)) return;
                var levels = new List<(string key, string item, int qty)>();
                foreach (DictionaryEntry en in d)
                {
                    object v = en.Value; if (v == null) continue;
                    Type vt = v.GetType();
                    string id = AccessTools.Field(vt, "Id")?.GetValue(v) as string;
                    object qv = AccessTools.Field(vt, "Qty")?.GetValue(v);
                    // Entries without a string Id or an int Qty are skipped. A key that is not a
                    // string is passed on as null.
                    if (id == null || !(qv is int q)) continue;
                    levels.Add((en.Key as string, id, q));
                }
                Restock.ImportLevels(levels);
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Payment: how the auto-buys are charged.
        //   Cash        - only the cash you're carrying (default)
        //   CashThenBank - cash first, the rest of the price from your bank account
        //   Bank        - only the bank account
        // Change [WorkerAutoRestock] PayFrom in MelonPreferences.cfg.
        // ------------------------------------------------------------------
        // Funds to pay with, per the preference: cash-first setups add what you carry in
        // cash to what's in the bank.
        public static float PayAvailable()
        {
            int mode = 0;
            try
            {
                var p = MelonPreferences.GetEntry<string>("WorkerAutoRestock", "PayFrom")
                        ?? (MelonPreferences.GetCategory("WorkerAutoRestock") ?? MelonPreferences.CreateCategory("WorkerAutoRestock", "Worker Auto Restock"))
                            .CreateEntry<string>("PayFrom", "Cash", "Pay restocks from",
                                "Cash (default): only the cash you carry. CashThenBank: your cash first, the bank covers the rest. Bank: only your bank account.");
                string v = (p.Value ?? "").Trim().ToLowerInvariant();
                // " CashThenBank " becomes "cashthenbank", which is mode 1, and "card" gives mode
                // 2. Anything else, including a read failure, stays 0 (cash).
                mode = v.StartsWith("cashthen") || v == "both" ? 1 : (v.StartsWith("bank") || v == "card" ? 2 : 0);
            }
            catch { }
            float cash = 0f, bank = 0f;
            try { cash = S1API.Money.Money.GetCashBalance(); } catch { }
            try { bank = S1API.Money.Money.GetOnlineBalance(); } catch { }
            // A balance that can't be read counts as 0. With 30 cash and 100 in the bank, mode 1
            // reports 130.
            return mode == 2 ? bank : (mode == 1 ? cash + bank : cash);
        }

        public static void PayCharge(string name, float unit, float qty, string note)
        {
            int mode = 0;
            try
            {
                var p = MelonPreferences.GetEntry<string>("WorkerAutoRestock", "PayFrom");
                // A missing entry is not created here and is read as cash.
                string v = p != null ? (p.Value ?? "").Trim().ToLowerInvariant() : "cash";
                mode = v.StartsWith("cashthen") || v == "both" ? 1 : (v.StartsWith("bank") || v == "card" ? 2 : 0);
            }
            catch { }
            // Only a positive value of minus unit times qty is charged. For unit -2.5 and qty 4
            // the total is 10; a zero or same-signed pair charges nothing.
            float total = -unit * qty;
            if (total <= 0f) return;
            // Take as much of the price in cash as the mode and your carried cash allow,
            // and charge the rest to the online account as a transaction.
            float fromCash = 0f;
            if (mode != 2)
            {
                float cashNow = 0f;
                try { cashNow = S1API.Money.Money.GetCashBalance(); } catch { }
                // Cash mode takes the full total from cash whatever is carried. In mode 1 with 6
                // carried and a total of 10, 6 comes from cash and 4 goes online.
                fromCash = mode == 0 ? total : Math.Min(total, Math.Max(0f, cashNow));
                if (fromCash > 0f) S1API.Money.Money.ChangeCashBalance(-fromCash, visualizeChange: true, playCashSound: false);
            }
            float onlineAmt = total - fromCash;
            // A remainder of 0.005 or less is not sent as a transaction.
            if (onlineAmt > 0.005f) S1API.Money.Money.CreateOnlineTransaction(name, -onlineAmt, 1f, note);
        }
    }
}
