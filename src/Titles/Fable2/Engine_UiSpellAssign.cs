#nullable enable
using System;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// One spell assignment surface (the HUD wheel or the book's blade), drawn from the wheel's
/// pattern book: the book's "SpellAssigning" art, its adjuster seated on the guest's row and
/// each Spell1..Spell5 row showing the will under that row's cursor. The secondary option is the
/// mod spell pick the player has tabbed to (<see cref="Engine_UiSpellPicks"/>): equip (X) assigns
/// the will under the cursor to it, flip (Y) removes the row's will from it.
/// </summary>
public sealed partial class Engine_UiSpellAssign : Node3D
{
    /// <summary>The book element the set is drawn from.</summary>
    public const string ArtName = "SpellAssigning";

    private const string PromptName = "SecondaryPrompts";

    /// <summary>The adjuster's height per row; row 0 sits at -160.</summary>
    private const float RowPitch = 80f;
    private const float FirstRowY = -160f;

    public enum SecondaryAction { None, Choose, Remove }

    public Engine_UiTheme? Book { get; set; }
    public Func<string, Texture2D?>? ResolveTexture { get; set; }
    public int Player { get; set; } = 1;
    public bool HasArt { get; private set; }

    private Node3D? _art;
    private MeshInstance3D? _prompts;
    private Engine_UiModel.SpellWheelState _state;
    private Engine_UiModel.SpellAssignState _live;
    private readonly int[] _shownWill = { -2, -2, -2, -2, -2 };

    /// <summary>The secondary option of the menu player, or null when no mod declares a pick.</summary>
    public static Engine_UiSpellPicks.Pick? Secondary => Engine_UiSpellPicks.Active(1);

    private static Engine_UiSpellPicks.Pick? SecondaryOf(int player) => Engine_UiSpellPicks.Active(player);

    public static bool SecondaryUnlocked(int player)
        => SecondaryOf(player) is { } pick && Engine_UiSpellPicks.Unlocked(pick, player);

    /// <summary>Removal wins when both buttons are pressed; nothing without a secondary option.</summary>
    public static SecondaryAction SecondaryPressed(bool flip, bool equip)
        => Secondary is null ? SecondaryAction.None
            : flip ? SecondaryAction.Remove
            : equip ? SecondaryAction.Choose
            : SecondaryAction.None;

    /// <summary>Assign the will under the cursor (the row's opened will where the cursor holds
    /// none) to the player's secondary option on the row.</summary>
    public static void ChooseSecondary(int player, int row, int? will, int origin)
    {
        int chosen = will ?? origin;
        if (chosen < 0 || SecondaryOf(player) is not { } pick || !Engine_UiSpellPicks.Unlocked(pick, player)
            || pick.Excludes(chosen))
        {
            return;
        }
        Engine_UiSpellPicks.Choose(pick, player, row, chosen);
    }

    /// <summary>Clear the row of the player's secondary option (will -1).</summary>
    public static void RemoveSecondary(int player, int row)
    {
        if (SecondaryOf(player) is { } pick && Engine_UiSpellPicks.Unlocked(pick, player))
        {
            Engine_UiSpellPicks.Choose(pick, player, row, -1);
        }
    }

    /// <summary>Tab the player's secondary option through the declared picks.</summary>
    public static void StepSecondary(int player, int delta)
        => Engine_UiSpellPicks.StepCursor(player, delta, Engine_UiSpellPicks.Mods.Count);

    /// <summary>Forget the declared picks, so they are read again from the enabled mods.</summary>
    public static void ReloadSecondary() => Engine_UiSpellPicks.Reload();

    /// <summary>Instance the book's art at its authored place; HasArt tells whether it was there.</summary>
    public void Build()
    {
        _art = Book?.Art(ArtName);
        HasArt = _art is not null;
        if (_art is null)
        {
            return;
        }
        _art.Name = ArtName;
        if (Book!.ArtSourceNode(ArtName) is { } source)
        {
            _art.Transform = source.Transform;
        }
        AddChild(_art);
    }

    /// <summary>Seat the adjuster on the guest's row and show each row's will under its cursor.</summary>
    public void FollowGuest(Engine_UiModel.SpellWheelState state)
    {
        _state = state;
        if (_art is null)
        {
            return;
        }
        if (Engine_UiTheme.FindByName(_art, "Adjuster") is Node3D adjuster)
        {
            adjuster.Visible = state.Known;
            if (state.Known)
            {
                adjuster.Position = new Vector3(adjuster.Position.X, FirstRowY + RowPitch * state.Row, adjuster.Position.Z);
            }
        }
        for (int row = 0; row < _shownWill.Length; row++)
        {
            int will = state.WillAt(row, state.CellOf(row)) ?? -1;
            ShowWill(row, will);
        }
    }

    /// <summary>Dim the rows whose shown will is not the one assigned there.</summary>
    public void SetLive(Engine_UiModel.SpellAssignState spells)
    {
        _live = spells;
        if (_art is null)
        {
            return;
        }
        for (int row = 0; row < _shownWill.Length; row++)
        {
            if (Engine_UiTheme.FindByName(_art, $"Spell{row + 1}") is Node3D spell
                && IconOf(spell) is { MaterialOverride: ShaderMaterial material })
            {
                bool assigned = !_live.Known || _live.On(row) == _shownWill[row];
                material.SetShaderParameter("opacity", assigned ? 1f : 0.55f);
            }
        }
    }

    /// <summary>The will under the cursor of the guest's row, or null when the wheel is unread.</summary>
    public int? CursorWill() => _state.WillAt(_state.Row, _state.CellOf(_state.Row));

    /// <summary>The line naming the secondary option and its buttons, built once beneath the art.</summary>
    public void EnsurePrompts(Engine_UiOwnedBook book)
    {
        Engine_UiTheme? theme = Book ?? book.Book;
        if (theme is null || (_prompts is not null && IsInstanceValid(_prompts)))
        {
            return;
        }
        _prompts = theme.Label(string.Empty, 18, Colors.White, horizontalAlign: 1);
        _prompts.Name = PromptName;
        _prompts.Position = new Vector3(0f, FirstRowY - RowPitch, 0f);
        _prompts.Visible = false;
        AddChild(_prompts);
    }

    public void ShowPrompts(bool show, int player)
    {
        if (_prompts is null || !IsInstanceValid(_prompts))
        {
            return;
        }
        _prompts.Visible = show;
        if (show && SecondaryOf(player) is { } pick && Book is { } theme)
        {
            theme.Paint(_prompts, $"X  {pick.Name}    Y  Remove", 18, Colors.White, 1);
        }
    }

    private void ShowWill(int row, int will)
    {
        if (_shownWill[row] == will || _art is null
            || Engine_UiTheme.FindByName(_art, $"Spell{row + 1}") is not Node3D spell)
        {
            return;
        }
        _shownWill[row] = will;
        spell.Visible = will >= 0;
        if (will < 0 || will >= Engine_UiScreenConstants.Wills.Length || IconOf(spell) is not { } icon
            || ResolveTexture?.Invoke("art\\gui\\wheelicons\\abilities\\" + Engine_UiScreenConstants.Wills[will].Item1 + ".tex")
                is not { } texture)
        {
            return;
        }
        icon.MaterialOverride = Engine_UiTheme.IconMaterial(texture, 1f);
    }

    private static MeshInstance3D? IconOf(Node node)
    {
        if (node is MeshInstance3D mesh)
        {
            return mesh;
        }
        foreach (Node child in node.GetChildren())
        {
            if (IconOf(child) is { } found)
            {
                return found;
            }
        }
        return null;
    }
}
