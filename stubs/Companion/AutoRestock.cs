// Stand-in for the companion add-on's worker restock: the levels it learned, and its own restock
// step, which says when it runs.
using System;
using System.Collections.Generic;

namespace HoldTheFort;

public static class AutoRestock
{
    public sealed class Level
    {
        public string Id;
        public int Qty;
    }

    /// <summary>Slot key -> the item and quantity the add-on keeps that slot filled with.</summary>
    public static readonly Dictionary<string, Level> Levels = new();

    private static int _runs;

    public static void Update()
    {
        _runs++;
        if (_runs == 1 || _runs % 600 == 0) Console.WriteLine($"[HoldTheFort] AutoRestock.Update ran its own restock (run {_runs}, {Levels.Count} levels).");
    }
}
