/*
 * Defines immutable value types for the Fable2 bridge: a logbook view, a HUD value, quest entries,
 * journey and shop price lookups, and family details. Each type is filled in one step, through its
 * constructor or its init accessors, and read back through properties or an explicit Deconstruct.
 * Each Deconstruct lists its outputs in constructor order, so tuple-style patterns bind by
 * position. QuestJourney and ShopPrice pair a Known flag with an id, and their IsFor checks let a
 * caller test whether a result belongs to the record or ticket it asks about.
 */
namespace Peldelix.Titles.Fable2;

public static partial class Fable2Bridge
{
    /// <summary>
    /// This is a record class, so equality compares Stats by array reference. Two views holding
    /// equal numbers in different arrays are therefore not equal.
    /// </summary>
    public sealed record LogbookOrbView(int[] Stats, string Name);

    public readonly partial record struct PlayerTwoHud
    {
        /// <summary>
        /// Field initializers cannot read instance members, so Title and Icons here are
        /// primary-constructor parameters. The fields start with the constructor arguments, and the
        /// init accessors below can overwrite them in an object initializer.
        /// </summary>
        private readonly string? _title = Title;
        private readonly string[]? _icons = Icons;

        public string? Title
        {
            get { return _title; }
            init { _title = value; }
        }

        public string[]? Icons
        {
            get { return _icons; }
            init { _icons = value; }
        }

        /// <summary>
        /// The outputs come in the order Target, Title, Icons, so a positional pattern such as (t,
        /// title, icons) binds in that sequence.
        /// </summary>
        public void Deconstruct(out uint Target, out string? Title, out string[]? Icons)
        {
            Target = this.Target; Title = this.Title; Icons = this.Icons;
        }
    }

    public readonly record struct QuestEntry
    {
        /// <summary>
        /// ObjectiveEntity is the only optional argument and defaults to 0, so callers may pass
        /// just the first fourteen values.
        /// </summary>
        public QuestEntry(uint RecordId,
                          bool Unlocked, bool Completed, bool Failed, bool OnWorldMap, bool Viewed,
                          bool Primary, bool Active, int Rating,
                          int RewardRenown, int RewardMoney, int ObjectiveParameter, float DaysRemaining,
                          int TaskCount, uint ObjectiveEntity = 0u)
        {
            this.RecordId = RecordId;
            this.Unlocked = Unlocked;
            this.Completed = Completed;
            this.Failed = Failed;
            this.OnWorldMap = OnWorldMap;
            this.Viewed = Viewed;
            this.Primary = Primary;
            this.Active = Active;
            this.Rating = Rating;
            this.RewardRenown = RewardRenown;
            this.RewardMoney = RewardMoney;
            this.ObjectiveParameter = ObjectiveParameter;
            this.DaysRemaining = DaysRemaining;
            this.TaskCount = TaskCount;
            this.ObjectiveEntity = ObjectiveEntity;
        }

        public uint RecordId { get; init; }
        public bool Unlocked { get; init; }
        public bool Completed { get; init; }
        public bool Failed { get; init; }
        public bool OnWorldMap { get; init; }
        public bool Viewed { get; init; }
        public bool Primary { get; init; }
        public bool Active { get; init; }
        public int Rating { get; init; }
        public int RewardRenown { get; init; }
        public int RewardMoney { get; init; }
        public int ObjectiveParameter { get; init; }
        public float DaysRemaining { get; init; }
        public int TaskCount { get; init; }
        public uint ObjectiveEntity { get; init; }

        /// <summary>
        /// The fifteen out parameters follow the constructor order exactly. Adding a field means
        /// updating both in step, or positional patterns will shift onto the wrong values.
        /// </summary>
        public void Deconstruct(out uint RecordId,
                                out bool Unlocked, out bool Completed, out bool Failed, out bool OnWorldMap, out bool Viewed,
                                out bool Primary, out bool Active, out int Rating,
                                out int RewardRenown, out int RewardMoney, out int ObjectiveParameter, out float DaysRemaining,
                                out int TaskCount, out uint ObjectiveEntity)
        {
            RecordId = this.RecordId; Unlocked = this.Unlocked; Completed = this.Completed; Failed = this.Failed;
            OnWorldMap = this.OnWorldMap; Viewed = this.Viewed; Primary = this.Primary; Active = this.Active;
            Rating = this.Rating; RewardRenown = this.RewardRenown; RewardMoney = this.RewardMoney;
            ObjectiveParameter = this.ObjectiveParameter; DaysRemaining = this.DaysRemaining;
            TaskCount = this.TaskCount; ObjectiveEntity = this.ObjectiveEntity;
        }
    }

    public readonly record struct QuestJourney
    {
        public QuestJourney(bool Known, uint Record, string? Distance, string? Travel, string? Region, string? Prompt,
                              string? Days)
        {
            this.Known = Known; this.Record = Record; this.Distance = Distance; this.Travel = Travel;
            this.Region = Region; this.Prompt = Prompt; this.Days = Days;
        }

        public bool Known { get; init; }
        public uint Record { get; init; }
        public string? Distance { get; init; }
        public string? Travel { get; init; }
        public string? Region { get; init; }
        public string? Prompt { get; init; }
        public string? Days { get; init; }

        /// <summary>
        /// Matches only when the journey is Known, its Record equals the argument, and the argument
        /// is nonzero. With Known=true and Record=5, IsFor(5) is true and IsFor(7) is false. A
        /// Known entry with Record 0 never matches, and a default struct (Known false) matches
        /// nothing.
        /// </summary>
        public bool IsFor(uint record)
        {
            return Known && Record == record && record != 0u;
        }

        public void Deconstruct(out bool Known, out uint Record, out string? Distance, out string? Travel, out string? Region,
                                out string? Prompt, out string? Days)
        {
            Known = this.Known; Record = this.Record; Distance = this.Distance; Travel = this.Travel;
            Region = this.Region; Prompt = this.Prompt; Days = this.Days;
        }
    }

    public readonly record struct ShopPrice
    {
        public ShopPrice(bool Known, uint Ticket, int Price, uint Record)
        {
            this.Known = Known;
            this.Ticket = Ticket;
            this.Price = Price;
            this.Record = Record;
        }

        public bool Known { get; init; }
        public uint Ticket { get; init; }
        public int Price { get; init; }
        public uint Record { get; init; }

        /// <summary>
        /// Uses the same rule as QuestJourney.IsFor, keyed on Ticket: zero never matches. Record
        /// plays no part in the test, so a price is matched by ticket alone.
        /// </summary>
        public bool IsFor(uint ticket)
        {
            return Known && Ticket == ticket && ticket != 0u;
        }

        /// <summary>
        /// The outputs come in the order Known, Ticket, Price, Record, matching the constructor.
        /// </summary>
        public void Deconstruct(out bool Known, out uint Ticket, out int Price, out uint Record)
        {
            Known = this.Known; Ticket = this.Ticket; Price = this.Price; Record = this.Record;
        }
    }

    public readonly partial record struct FamilyDetails
    {
        /// <summary>
        /// All thirteen values are stored as given, with no checks. The text fields are nullable
        /// strings, so a null simply means the value is absent.
        /// </summary>
        public FamilyDetails(bool Known, string? Name, string? Children, string? Region, string? Distance,
                             string? Travel, string? Note, string? DailyUpkeep, string? TotalUpkeep,
                             string? Happiness, string? HomeHappiness, string? UpkeepHappiness,
                             string? Prompt)
        {
            this.Known = Known; this.Name = Name; this.Children = Children; this.Region = Region; this.Distance = Distance;
            this.Travel = Travel; this.Note = Note; this.DailyUpkeep = DailyUpkeep; this.TotalUpkeep = TotalUpkeep;
            this.Happiness = Happiness; this.HomeHappiness = HomeHappiness;
            this.UpkeepHappiness = UpkeepHappiness; this.Prompt = Prompt;
        }

        public bool Known { get; init; }
        public string? Name { get; init; }
        public string? Children { get; init; }
        public string? Region { get; init; }
    }
}
