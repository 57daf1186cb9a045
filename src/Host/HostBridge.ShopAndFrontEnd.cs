namespace Peldelix.Host;

public static partial class HostBridge
{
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
