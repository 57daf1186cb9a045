namespace Peldelix.Titles.Fable2.PubGames.Framework;

/* The Bank choice options. */
public enum BankOption
{
    /// <summary>
    /// Cancel is -1 so the real options stay 0 to 3.
    /// </summary>
    Cancel = -1,
    QuickChips = 0,
    GetChips = 1,
    PayDebtWithGold = 2,
    CashOut = 3
}
