namespace Peldelix.Host;

public static partial class HostBridge
{
    /// Targeted character query: relationship flags and values for the targeted character.
    public readonly partial record struct TargetedQuery
    {
        /// <summary>
        /// Init-only, so each property is fixed once an object initializer ends, and a
        /// with-expression gives a changed copy.
        /// </summary>
        public bool Button { get => hha; init => hha = value; }

        public int SlideSet { get => hhb; init => hhb = value; }

        public bool Divorce { get => hhc; init => hhc = value; }

        /// <summary>
        /// Set independently of Divorce, and returned whether or not that flag is true.
        /// </summary>
        public float DivorceValue { get => hhd; init => hhd = value; }

        public bool Marry { get => hhe; init => hhe = value; }

        /// <summary>
        /// Set independently of Marry, as DivorceValue is of Divorce.
        /// </summary>
        public float MarryValue { get => hhf; init => hhf = value; }

        public float Opinion { get => hhg; init => hhg = value; }
    }

    /// Sale row: string keys plus days left and the multiplier.
    public readonly record struct Sale(uint NameKey, uint DescriptionKey, uint RegionKey, int DaysLeft, float Multiplier)
    {
        /// <summary>
        /// Strictly greater, so a multiplier of exactly 1.0 is no shortage, 1.25 is one, and NaN
        /// never is.
        /// </summary>
        public bool IsShortage => Multiplier > 1.0f;
    }

    /// Furniture descriptor: known and gate flags, the installed count, kind, type, the held values
    /// and the multiplier carried with the table.
    public readonly record struct Furniture(bool Known, bool Gate, int Installed, int Kind, int Type, int[] Values, float Multiplier);

    /// FrontEndWindow child cells, their ready states, the presentation state and whether a cell
    /// has been stamped.
    public readonly record struct FrontEndInit(uint LogoCell, uint ButtonCell, uint LogoReady, uint ButtonReady, uint Presentation, bool Stamped)
    {
        /// at least one cell was captured
        public bool InitRan => LogoCell != 0 || ButtonCell != 0;

        /// both cells are ready
        public bool TickGatePasses => LogoReady != 0 && ButtonReady != 0;
    }

    /// <summary>
    /// Byte sizes of the two decode textures plus their logical plane dimensions.
    /// </summary>
    public readonly record struct VideoPlanes(int LumaWidth, int LumaHeight, int ChromaWidth, int ChromaHeight, int LumaBytes, int ChromaBytes);

    /// <summary>Save listing entry: its index and description.</summary>
    public readonly partial record struct SaveCard(int Index, string Description);
}
