/*
 * Builds the text, visibility flags and slide indices for the shop front page from the bridge's
 * shop data. Results are keyed by node path under the front-page contents. State recomputes at
 * most once per process frame and returns the cached result to any further callers in that frame.
 * Compute fills the three dictionaries according to whether the shop is a trader's, is owned, and
 * has a sale. Localised strings come from Loc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldelix.Text;

namespace Peldelix.Titles.Fable2;

public static class Engine_UiShopFrontPage
{
    private const string Page = "Foreground.FrontPage.Contents.";
    private const string Tag = "GUI_SCREEN_SHOP_FRONT_PAGE_";
    public sealed class Statements
    {
        public readonly Dictionary<string, string> Values = new();
        public readonly Dictionary<string, bool> Active = new();
        public readonly Dictionary<string, int> Slides = new();
    }
    /// <summary>
    /// Starts at MaxValue so the first call always computes.
    /// </summary>
    private static ulong _frame = ulong.MaxValue;
    private static Statements? _said;
    public static Statements? State(Engine_BabelDatabase? strings)
    {
        ulong frame = Godot.Engine.GetProcessFrames();
        if (frame != _frame) { _frame = frame; _said = Compute(Fable2Bridge.GetShopFront(), strings); }
        return _said;
    }
    /// <summary>
    /// Tries the key, then the key with "TEXT_" in front. Empty results are skipped, and the key
    /// itself is the final fallback. An empty key gives an empty string.
    /// </summary>
    private static string Loc(Engine_BabelDatabase? strings, string key)
    {
        if (key.Length == 0) return string.Empty;
        if (strings != null)
        {
            if (strings.TryGetString(key, out string value) && value.Length > 0) return value;
            if (strings.TryGetString("TEXT_" + key, out value) && value.Length > 0) return value;
        }
        return key;
    }
    private static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns a price factor into a percentage off. For example, 0.75 gives 25 and 1.25 gives -25,
    /// truncated toward zero.
    /// </summary>
    private static int Percent(float x) => (int)((1 - x) * 100);
    private static Statements? Compute(Fable2Bridge.ShopFront s, Engine_BabelDatabase? strings)
    {
        // Unknown shop data gives null, so callers see no state at all.
        if (!s.Known) return null;
        var a = new Statements();
        if (s.Trader)
        {
            a.Values[Page + "ShopName"] = Loc(strings, s.Crier ? "TEXT_CHARACTER_OCCUPATION_TOWN_CRIER" : Tag + "TRAVELING_TRADER");
            a.Active[Page + "Group.EconomyDescription"] = false;
        }
        else
        {
            a.Values[Page + "ShopName"] = Loc(strings, s.NameKey);
            a.Values[Page + "Group.EconomyDescription"] = Loc(strings, s.AnecdoteKey);
        }
        // Stars are truncated and then doubled. For example, 3.7 stars gives slide 6.
        a.Slides[Page + "StarRating"] = 2 * (int)MathF.Truncate(s.Stars);
        // A wealth of 1.25 shows "25.0% " with the mark-up string, and 0.8 shows "20.0% " with the
        // discount string.
        float w = s.Wealth; bool markup = w > 1; float delta = markup ? (w - 1) * 100 : (1 - w) * 100;
        a.Values[Page + "Group.Wealth.ShopWealthValue"] = delta.ToString("0.0", CultureInfo.InvariantCulture) + "% " + Loc(strings, Tag + (markup ? "MARK_UP" : "DISCOUNT"));
        if (s.HasKeeperName) a.Values[Page + "Group.OwnerKeeper.ShopKeeperValue"] = s.KeeperName;
        if (s.Owner)
        {
            a.Slides[Page + "Group.OwnerKeeper"] = 2;
            if (s.TitleKey.Length != 0) a.Values[Page + "Group.OwnerKeeper.ShopOwnerValue"] = Loc(strings, s.TitleKey);
            a.Active[Page + "Group.ShopkeeperOpinions"] = false;
            a.Active[Page + "Group.SpecialReward"] = false;
            // Math.Abs drops the sign, so a factor above 1 shows the same as the matching
            // discount.
            a.Values[Page + "Group.ShopOwnerDiscount.ShopOwnersDiscountValue"] = Int(Math.Abs(Percent(s.OwnerDiscount))) + "%";
        }
        else
        {
            a.Slides[Page + "Group.OwnerKeeper"] = 1;
            a.Active[Page + "Group.ShopOwnerDiscount"] = false;
            foreach ((string leaf, float value, string tag) in new[] { ("LoveValue", s.Love, "DISCOUNT"), ("HateValue", s.Hate, "MARK_UP"), ("FearValue", s.Fear, "DISCOUNT") })
                a.Values[Page + "Group.ShopkeeperOpinions." + leaf] = Int(Math.Abs(Percent(value))) + "% " + Loc(strings, Tag + tag);
            // A special factor below 1 shows its percentage. Otherwise the reward group is hidden.
            if (s.Special < 1) a.Values[Page + "Group.SpecialReward.SpecialRewardDiscountValue"] = Int(Percent(s.Special)) + "%";
            else a.Active[Page + "Group.SpecialReward"] = false;
        }
        // A factor of 0.75 gives -25, which is a sale shown as "-25%". A factor of 1.25 gives +25,
        // which is a shortage shown as "+25%".
        int sale = (int)((1 - s.SaleFactor) * -100);
        if (s.SaleKnown && sale != 0)
        {
            a.Values[Page + "Group.SaleShortage.Sale"] = Loc(strings, Tag + (sale < 0 ? "SALE" : "SHORTAGE"));
            a.Values[Page + "Group.SaleShortage.PricesValue"] = (sale > 0 ? "+" : "") + Int(sale) + "%";
            // The singular string is used for exactly one day, and "%1" in it is replaced by the
            // day count.
            a.Values[Page + "Group.SaleShortage.TimeRemainingValue"] = Loc(strings, Tag + (s.SaleDays == 1 ? "DAY" : "DAYS")).Replace("%1", Int(s.SaleDays), StringComparison.Ordinal);
        }
        else a.Active[Page + "Group.SaleShortage"] = false;
        return a;
    }
}
