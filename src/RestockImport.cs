namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// Feeds imported slot levels into this save's state; existing levels for the same slot are
    /// never overwritten.
    /// </summary>
    internal static void ImportLevels(System.Collections.Generic.IEnumerable<(string key, string id, int qty)> levels)
    {
        foreach (var (key, id, qty) in levels)
        {
            // Blank keys or IDs and quantities of zero or less are skipped.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(id) || qty <= 0) continue;
            // A level already known for that slot always wins over the import.
            if (!Levels.ContainsKey(key)) Levels[key] = new Level { Id = id, Qty = qty };
        }
    }

}
