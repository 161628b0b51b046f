// Stand-in for S1API's money access: the cash the player carries and the online (bank) balance.
namespace S1API.Money;

public static class Money
{
    public static float Cash, Online;

    public static float GetCashBalance() => Cash;
    public static float GetOnlineBalance() => Online;

    public static void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => Cash += change;

    /// <summary>Books unit price times quantity on the online balance (negative for a payment).</summary>
    public static void CreateOnlineTransaction(string transactionName, float unitAmount, float quantity, string transactionNote) =>
        Online += unitAmount * quantity;
}
