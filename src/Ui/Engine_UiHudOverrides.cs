namespace Peldelix.Ui;

/// <summary>
/// Process-wide record of per-player HUD overrides: icons, slides and held
/// pieces. Every change bumps the generation.
/// </summary>
public static class Engine_UiHudOverrides
{
    /// The HUD icon slot size in pixels.
    public const int IconSize = 128;

    /// Bumped on every change, so the screen in view knows to send.
    public static int Generation { get; private set; }

    /// <summary>
    /// All three collections share the lock on Icons.
    /// </summary>
    public static int Count { get { lock (Icons) return Icons.Count + Slides.Count + Holds.Count; } }

    /// The held pieces of a player, sorted.
    public static List<string> HoldsFor(int player)
    {
        var named = new List<string>();
        lock (Icons)
        {
            foreach ((int p, string element) in Holds)
                if (p == player) named.Add(element);
        }
        // Sorted outside the lock, on the caller's own copy.
        named.Sort(StringComparer.Ordinal);
        return named;
    }

    public static bool AnyFor(int player)
    {
        lock (Icons)
        {
            foreach ((int p, _) in Icons.Keys) if (p == player) return true;
            foreach ((int p, _) in Slides.Keys) if (p == player) return true;
            foreach ((int p, _) in Holds) if (p == player) return true;
        }
        return false;
    }

    public static void Clear()
    {
        lock (Icons)
        {
            // Clearing nothing does not bump the generation.
            if (Icons.Count + Slides.Count + Holds.Count == 0) return;
            Icons.Clear(); Slides.Clear(); Holds.Clear(); Generation++;
        }
    }

    /// <summary>
    /// Whether the path equals the key or ends in it; a dotted key is also
    /// tried with its leading fragments dropped, down to its last two.
    /// </summary>
    public static bool MatchesPath(string path, string key)
    {
        // A blank key never matches. For example, key "a.b.c" is tried whole, then as "b.c", then
        // stops, so path "x.b.c" matches through ".b.c". The leading dot keeps "xc" from matching
        // "c".
        for (string suffix = key.Trim(); suffix.Length != 0; )
        {
            if (string.Equals(path, suffix, StringComparison.OrdinalIgnoreCase)
                || path.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                return true;
            int dot = suffix.IndexOf('.');
            suffix = dot >= 0 && suffix.IndexOf('.', dot + 1) >= 0 ? suffix[(dot + 1)..] : string.Empty;
        }
        return false;
    }

    /// Size and offset of an image scaled to fit inside the slot, inset by
    /// a margin and centred.
    public static (int Width, int Height, int OffsetX, int OffsetY) FitIcon(int width, int height, int size = IconSize)
    {
        // Empty or non-positive input, or a slot under 2, yields all zeros.
        if (width <= 0 || height <= 0 || size < 2) return default;
        const double Margin = 0.84;
        // For example, 256×128 in the 128 slot gives scale 0.42, size 108×54 and offset (10, 37).
        // Math.Round rounds halves to even, and each side is at least 1 px.
        double scale = size * Margin / Math.Max(width, height);
        int w = Math.Max(1, (int)Math.Round(width * scale)), h = Math.Max(1, (int)Math.Round(height * scale));
        return (w, h, (size - w) / 2, (size - h) / 2);
    }

    /// Only a texture of exactly the slot's size fits it.
    public static bool FitsSlot(int width, int height, int size = IconSize)
        => width == size && height == size;

    private static string Key(string name) => (name ?? string.Empty).Trim();

    private static IEnumerable<int> Players(int player)
    {
        // Stored keys are only ever player 1 or 2, so reads for player 0 find nothing.
        if (player == 0) { yield return 1; yield return 2; }    // every
        else yield return player;
    }

    /// The icon a player has set for a piece's path, or none.
    public static string IconForPiece(int player, string pieceId)
    {
        lock (Icons)
            foreach (((int p, string element), string icon) in Icons)
                if (p == player && MatchesPath(pieceId, element)) return icon;
        return null;
    }

    /// Sets or, with an empty texture, removes an element's icon.
    public static bool SetIcon(int player, string element, string texture)
    {
        string key = Key(element);
        // True means the input was accepted, not that anything changed; only a change bumps the
        // generation.
        if (key.Length == 0 || player is < 0 or > 2) return false;
        lock (Icons)
        {
            bool changed = false;
            foreach (int p in Players(player))
            {
                string file = (texture ?? string.Empty).Trim();
                if (file.Length == 0)
                    changed |= Icons.Remove((p, key));
                else if (!Icons.TryGetValue((p, key), out string had) || had != file)
                { Icons[(p, key)] = file; changed = true; }
            }
            if (changed) Generation++;
        }
        return true;
    }

    /// Sets or, with slide 0, removes an element's slide.
    public static bool SetSlide(int player, string element, int slide)
    {
        string key = Key(element);
        if (key.Length == 0 || player is < 0 or > 2 || slide < 0) return false;
        lock (Icons)
        {
            bool changed = false;
            foreach (int p in Players(player))
            {
                // Slide 0 removes, and negatives were rejected above.
                if (slide == 0) changed |= Slides.Remove((p, key));
                else if (!Slides.TryGetValue((p, key), out int had) || had != slide)
                { Slides[(p, key)] = slide; changed = true; }
            }
            if (changed) Generation++;
        }
        return true;
    }

    public static bool SetHold(int player, string piece, bool on)
    {
        string key = Key(piece);
        if (key.Length == 0 || player is < 0 or > 2) return false;
        lock (Icons)
        {
            bool changed = false;
            foreach (int p in Players(player))
                changed |= on ? Holds.Add((p, key)) : Holds.Remove((p, key));
            if (changed) Generation++;
        }
        return true;
    }

    /// Every icon set for a player: element and icon.
    public static List<(string Element, string Icon)> IconsFor(int player)
    {
        var icons = new List<(string, string)>();
        lock (Icons)
            foreach ((var key, string icon) in Icons)
                if (key.Player == player) icons.Add((key.Element, icon));
        return icons;
    }

    /// Every slide set for a player: element and slide.
    public static List<(string Element, int Slide)> SlidesFor(int player)
    {
        var slides = new List<(string, int)>();
        lock (Icons)
            foreach ((var key, int slide) in Slides)
                if (key.Player == player) slides.Add((key.Element, slide));
        return slides;
    }

    private static readonly Dictionary<(int Player, string Element), string> Icons = [];
    private static readonly Dictionary<(int Player, string Element), int> Slides = [];
    /// Held pieces and their player.
    private static readonly HashSet<(int Player, string Element)> Holds = [];
}
