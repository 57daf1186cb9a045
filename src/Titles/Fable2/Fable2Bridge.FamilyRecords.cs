/*
 * Immutable value records for a game's family, dye, scar and shop-front data, held as strings,
 * flags, numbers and floats, with value equality from the record struct form.
 */
namespace Peldelix.Titles.Fable2;

public static partial class Fable2Bridge
{
    public readonly partial record struct FamilyDetails
    {
        /// <summary>
        /// These backing fields are readonly but can still be set by the init accessors below, so
        /// values are fixed once an object initializer finishes; a default instance leaves every
        /// one of them null.
        /// </summary>
        private readonly string _distance, _travel, _note, _dailyUpkeep, _totalUpkeep, _happiness, _homeHappiness, _upkeepHappiness, _prompt;

        public string Distance { get => _distance; init => _distance = value; }
        public string Travel { get => _travel; init => _travel = value; }
        public string Note { get => _note; init => _note = value; }
        public string DailyUpkeep { get => _dailyUpkeep; init => _dailyUpkeep = value; }
        public string TotalUpkeep { get => _totalUpkeep; init => _totalUpkeep = value; }
        public string Happiness { get => _happiness; init => _happiness = value; }
        public string HomeHappiness { get => _homeHappiness; init => _homeHappiness = value; }
        public string UpkeepHappiness { get => _upkeepHappiness; init => _upkeepHappiness = value; }
        public string Prompt { get => _prompt; init => _prompt = value; }

        /// <summary>
        /// Positional deconstruction into thirteen values: Known, Name, Children and Region first,
        /// then the nine string properties in their declared order, so a deconstructing pattern
        /// must list all thirteen in this order.
        /// </summary>
        public void Deconstruct(
            out bool Known,
            out string Name,
            out string Children,
            out string Region,
            out string Distance,
            out string Travel,
            out string Note,
            out string DailyUpkeep,
            out string TotalUpkeep,
            out string Happiness,
            out string HomeHappiness,
            out string UpkeepHappiness,
            out string Prompt)
        {
            Known = this.Known;
            Name = this.Name;
            Children = this.Children;
            Region = this.Region;
            Distance = this.Distance;
            Travel = this.Travel;
            Note = this.Note;
            DailyUpkeep = this.DailyUpkeep;
            TotalUpkeep = this.TotalUpkeep;
            Happiness = this.Happiness;
            HomeHappiness = this.HomeHappiness;
            UpkeepHappiness = this.UpkeepHappiness;
            Prompt = this.Prompt;
        }
    }
    /// <summary>
    /// Item is optional and defaults to 0 when omitted, so new DyeState(true, false, true) has Item
    /// 0.
    /// </summary>
    public readonly record struct DyeState(bool Slot1, bool Slot2, bool Worn, uint Item = 0);
    /// <summary>
    /// Red, Green and Blue are bytes, so each ranges from 0 to 255; Brightness is an unconstrained
    /// float.
    /// </summary>
    public readonly record struct SlotDye(byte Red, byte Green, byte Blue, float Brightness);
    /// <summary>
    /// Primary and Secondary are nullable, so either slot can be absent independently of the other.
    /// </summary>
    public readonly record struct WornDye(uint Record, SlotDye? Primary, SlotDye? Secondary);
    public readonly record struct Scar(uint Area, uint Record, bool Permanent);
    public readonly partial record struct ShopFront(
        bool Known,
        bool Trader,
        bool Crier,
        bool HasKeeperName,
        bool Owner,
        bool SaleKnown,
        float Stars,
        float Wealth,
        float OwnerDiscount,
        float Love,
        float Hate,
        float Fear,
        float Special,
        float SaleFactor,
        int SaleDays,
        string NameKey,
        string AnecdoteKey,
        string KeeperName,
        string TitleKey);
}
