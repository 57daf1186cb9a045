using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Hero;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Holds at most one choice: an augment or a remover, never both.
/// </summary>
public static class Engine_UiAugmentFlow
{
    /// <summary>The script the items screen shows while an augment is held.</summary>
    public const string MenuScript = "AugmentMenu";

    /// <summary>The script the items screen shows while a remover is held.</summary>
    public const string RemoveMenuScript = "AugmentRemoveMenu";

    public const uint ItemsScreen = 15;

    /// <summary>
    /// The picker's row action: choose an augment.
    /// </summary>
    public const string SelectAction = "Inventory:augmentselect:";

    public const string SelectRemoverAction = "Inventory:augmentremoverselect:";

    /// <summary>The items screen's own action that applies the held augment.</summary>
    public const string ApplyAction = "Inventory:augment:";

    public const string RemoveAction = "Inventory:augmentremove:";

    /// <summary>The augment the player chose, until they put it away again.</summary>
    public static uint Augment { get; private set; }

    /// <summary>
    /// The remover the player chose, 0 while none is held.
    /// </summary>
    public static uint Remover { get; private set; }

    /// <summary>Whether an augment or a remover is held.</summary>
    public static bool Active => Augment != 0 || Remover != 0;

    /// <summary>The script the held augment or remover selects.</summary>
    public static string? HeldScript => Augment != 0 ? MenuScript : (Remover != 0 ? RemoveMenuScript : null);

    public static void Begin(uint augment)
    {
        // Choosing an augment drops any held remover, and BeginRemove does the reverse.
        Remover = 0;
        Augment = augment;
        GD.Print($"[augment] chose augment 0x{augment:X8} — the items screen shows '{MenuScript}'");
    }

    public static void BeginRemove(uint remover)
    {
        Augment = 0;
        Remover = remover;
        GD.Print($"[augment] chose remover 0x{remover:X8} — the items screen shows '{RemoveMenuScript}'");
    }

    /// <summary>
    /// Names is left as it was.
    /// </summary>
    public static void End()
    {
        if (Active)
        {
            // Logged before clearing so the put-away ids still show.
            GD.Print($"[augment] augment 0x{Augment:X8} / remover 0x{Remover:X8} put away");
        }
        Augment = 0;
        Remover = 0;
    }

    /// <summary>The picked augment's tab/details strings, for the items screen's header.</summary>
    public static (string Tab, string Details) Names { get; set; } = (string.Empty, string.Empty);
}
