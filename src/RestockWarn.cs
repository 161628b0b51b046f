namespace WorkerRestock;

internal static partial class Restock
{
    /// <summary>
    /// Logs (and once per 30 minutes tells the player) why a slot that asked to be refilled was
    /// not - the things a player can actually fix: an empty bank account, a shop out of stock.
    /// </summary>
    private static void Warn(string key, string text, bool tell)
    {
        // Any call, even one that only logs, starts the 30-minute silence for its key.
        if (WarnedUntil.TryGetValue(key, out var until) && UnityEngine.Time.unscaledTime < until) return;
        WarnedUntil[key] = UnityEngine.Time.unscaledTime + WarnCooldown;
        RestockCore.Log.Msg("Auto restock: " + text + ".");
        if (tell && RestockCore.Messages)
            FybCommon.FortifyApi.Notify("Restock skipped", char.ToUpperInvariant(text[0]) + text.Substring(1) + ".");
    }
}
