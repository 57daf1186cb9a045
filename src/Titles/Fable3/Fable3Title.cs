// Fable 3 title: registers itself, builds the fable 3 ui layers, drives the
// mod hooks and reads the hero's dog through the host bridge.
#nullable enable
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Animations;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Hero;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Mods;
using Peldelix.Text;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

public sealed class Fable3Title : Engine_TitleGame
{
    /// <summary>
    /// The module initializer runs this once when the assembly's module is initialized, so the
    /// title registers itself without any caller naming it.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTitle() => Register(new Fable3Title());

    public override Engine_Title Title => Engine_Title.Fable3;
    public override bool MorphedModelsKeepCloth => true;
    /// <summary>
    /// A host result of 2 marks the online client, and 1 or 2 counts as a joined peer; MenuPlayer
    /// below maps 2 to player 2 and every other result, including 0 and 1, to player 1.
    /// </summary>
    public override bool OnlineClient => HostBridge.PlayerOwned() == 2;
    public override bool PeerJoined => HostBridge.PlayerOwned() is 1 or 2;

    public override bool PresentsHostBoxes => true;

    /// <summary>The player the menus act for.</summary>
    public override int MenuPlayer =>
        HostBridge.PlayerOwned() == 2 ? 2 : 1;

    public override IReadOnlyDictionary<string, string> MarkerIconAliases =>
        Fable3IconArt.MarkerAliases;

    public override bool PricesAbilitiesInSeals => true;

    /// <summary>Per tick: drive the mod screen, publish the morphs once per registry
    /// generation, pump the mod abilities and, in game, re-declare them when the
    /// host's value falls behind the abilities carrying seals.
    /// </summary>
    public override void PumpMods(bool guestUp)
    {
        DriveModScreen(guestUp);
        // _morphRegistry starts at -1, so the first pump publishes unless the registry generation
        // is itself -1; after that, morphs are republished only when the generation moves.
        if (_morphRegistry != Engine_ModMorphs.Generation)
        {
            _morphRegistry = Engine_ModMorphs.Generation;
            foreach (string problem in Engine_ModMorphs.Problems)
            {
                GD.PushWarning($"[mods] morphs {problem}");
            }
            // The pre-increment stamps each publish with a new count, so the first publish carries
            // 1 and the second carries 2.
            Engine_ModMorphs.Publish(Engine_ModMorphs.All, HostBridge.SetModSetting, ++_morphsPublished);
        }
        Engine_UiModAbilities.Pump(guestUp);

        // Checked every two seconds, and only while some ability carries seals.
        if (!guestUp || !HostBridge.IsInGame)
        {
            return;
        }
        // gated counts abilities with at least one seal; a null or empty Seals list adds nothing.
        // If no ability has seals, the check returns before it reads the clock.
        int gated = 0;
        foreach (Engine_UiModAbilities.Ability ability in Engine_UiModAbilities.All)
        {
            gated += ability.Seals is { Count: > 0 } ? 1 : 0;
        }
        if (gated == 0)
        {
            return;
        }
        ulong now = Time.GetTicksMsec();
        // _lastAbilityCheck starts at 0, so the first check waits until the engine clock passes
        // 2000 ms. For example, at now 5000 with a last check at 3500, the 1500 ms gap returns
        // early.
        if (now - _lastAbilityCheck < 2000ul)
        {
            return;
        }
        _lastAbilityCheck = now;
        // A missing mod value is read as 0, so any gated ability then triggers a redeclare. A host
        // value of 2 against 3 gated abilities also redeclares, while 3 or more does not.
        if ((HostBridge.TryGetModValue("peldelix.abilities", out float unlocked) ? unlocked : 0f) < gated)
        {
            Engine_UiModAbilities.Redeclare();
        }
    }

    /// <summary>Shows the mod screen while its bit is held in game, hiding the hud and
    /// the stated screen under it, and releases the bit outside the game.</summary>
    private void DriveModScreen(bool guestUp)
    {
        bool inGame = guestUp && HostBridge.IsInGame;
        // Overrides are cleared only on the tick the game is left, not on every tick spent outside
        // it.
        if (_wasInGame && !inGame)
        {
            Engine_UiHudOverrides.Clear();
        }
        _wasInGame = inGame;
        // Outside the game the mod screen's bit is released, so wantUp below can only be true
        // while in game.
        if (ModScreen.Owned && !inGame)
        {
            ModScreen.Release();
        }
        bool wantUp = ModScreen.Owned && inGame;
        // Layer visibility changes only when wantUp flips, so a layer shown or hidden elsewhere is
        // left alone between flips.
        if (wantUp == _modScreenUp)
        {
            return;
        }
        _modScreenUp = wantUp;
        foreach (CanvasItem? layer in new CanvasItem?[] { _hud, _statedScreen })
        {
            // Layers that were never created or have since been freed are skipped instead of
            // touched.
            if (layer is not null && GodotObject.IsInstanceValid(layer))
            {
                layer.Visible = !wantUp;
            }
        }
    }

    private bool _modScreenUp;
    private bool _wasInGame;
    private int _morphRegistry = -1;
    private int _morphsPublished;
    /// <summary>Ability declaration poll clock, milliseconds.</summary>
    private ulong _lastAbilityCheck;
    private CanvasItem? _hud;
    private CanvasItem? _statedScreen;

    public override (string Normal, string VertexShader)? PackedShaderBanks =>
        ("shaders/shaders.sbk", "shaders/shadersrelease.sbk");

    public override void OnAssetsMounted(BnkFileSystem mounted) => Fable3CoreLua.Attach(mounted);

    public override Node CreateUi()
    {
        Fable3UiSource.Install();
        // The ui sits on canvas layer 5. The loading screen's nested layer uses LoadingLayer (8),
        // so it draws above the ui even though it is added as a child of this layer.
        var layer = new CanvasLayer { Name = "Fable3Ui", Layer = 5 };
        layer.AddChild(new Fable3Strings { Name = "Strings" });
        layer.AddChild(new Fable3MapTable { Name = "MapTable" });
        var hud = new Fable3Hud { Name = "Hud" };
        // The hud and stated screen nodes are kept so DriveModScreen can hide them while the mod
        // screen is up.
        _hud = hud;
        layer.AddChild(hud);
        var gui = new Fable3GuiNatives { Name = "GuiNatives" };
        layer.AddChild(gui);
        layer.AddChild(new Fable3WorldIcons { Name = "WorldIcons" });
        layer.AddChild(new Fable3Options { Name = "Options" });
        layer.AddChild(new Fable3HostOptions { Name = "HostOptions" });
        var statedScreen = new Fable3StatedScreen { Name = "StatedScreen" };
        _statedScreen = statedScreen;
        layer.AddChild(statedScreen);
        // The boxes node receives the gui natives node created above, which is why that node is
        // built first.
        layer.AddChild(new Fable3Boxes(gui) { Name = "Boxes" });
        layer.AddChild(new Fable3Keyboard { Name = "Keyboard" });
        layer.AddChild(new Fable3Achievements { Name = "Achievements" });
        layer.AddChild(new Fable3Notices { Name = "Notices" });
        layer.AddChild(new Fable3CoopChannel { Name = "CoopChannel" });
        // The splash is kept so HandleBusLine can pass splash state lines to it.
        _splash = new Fable3Splash { Name = "Splash" };
        layer.AddChild(_splash);
        layer.AddChild(new Fable3Culture { Name = "Culture" });
        layer.AddChild(new Fable3PointerLeftovers { Name = "PointerLeftovers" });

        // The loading screen gets its own layer above the ui.
        var loading = new CanvasLayer { Name = "Fable3Loading", Layer = LoadingLayer };
        loading.AddChild(new Fable3LoadingScreen { Name = "LoadingScreen" });
        layer.AddChild(loading);
        return layer;
    }

    public override Engine_BabelDatabase? Strings => Fable3Strings.Current;
    public override GameTitleInput Input => Fable3Input.Instance;
    public override bool HandleBusLine(int kind, string fields)
    {
        // Only the splash state kind is claimed; returning false leaves every other bus line to
        // other handlers.
        if (kind != Fable3Splash.StateKind)
        {
            return false;
        }
        // The pattern check covers both a null field and a freed node. The line is still reported
        // as handled when the splash is gone, so it is dropped rather than passed on.
        if (_splash is GodotObject alive && GodotObject.IsInstanceValid(alive))
        {
            _splash.Stated(fields);
        }
        return true;
    }
    public override System.Nullable<Engine_UiKeyGlyphs.GlyphArt> GlyphArtFor(string path) => Fable3Glyphs.ArtFor(path);

    [DllImport("peldelix_hostbridge", EntryPoint = "PeldelixHostGetHeroDogs")]
    private static extern uint PeldelixHostGetHeroDogs(out uint one, out uint two);

    /// <summary>The first hero dog, or 0 when the host reports none or lacks the entry point.</summary>
    public override uint CompanionEntityAddress
    {
        get
        {
            // A zero return means the host reports no dog, and the second dog is ignored. A host
            // library without this export gives 0 instead of an exception.
            try { return PeldelixHostGetHeroDogs(out uint one, out _) == 0u ? 0u : one; }
            catch (EntryPointNotFoundException) { return 0u; }
        }
    }

    /// <summary>What each pad button does in fable 3, null for buttons without a role.</summary>
    public override string? PadButtonRole(PadInput button) => button switch
    {
        PadInput.A => "Interact, run, accept, choice 1",
        PadInput.B => "Magic, back",
        PadInput.X => "Melee, block, choice 2",
        PadInput.Y => "Ranged, aim, choice 3",
        PadInput.LB => "First person, choice 5",
        PadInput.RB => "Quick menu, choice 4",
        PadInput.LT => "Target lock, zoom aim",
        PadInput.RT => "Look at (hold)",
        PadInput.L3 => "Photo mode (with R3)",
        PadInput.R3 => "Camera mode",
        PadInput.Start => "The Sanctuary",
        PadInput.Back => "Nickname",
        PadInput.DpadUp => "Shortcut up",
        PadInput.DpadDown => "Shortcut down",
        PadInput.DpadLeft => "Shortcut left",
        PadInput.DpadRight => "Shortcut right",
        _ => null,
    };

    /// <summary>The host options cursor, read and moved through the fable 3 host options screen.</summary>
    public override void EnterHostOptions(Engine_UiHostOptionsPage page) =>
        Fable3HostOptions.Enter(page);
    public override void SetOptionsCursorIndex(int row, int index) =>
        Fable3HostOptions.SetIndex(row, index);
    public override int OptionsCursorRow => Fable3HostOptions.Cursor;
    public override int OptionsCursorIndex(int row) => Fable3HostOptions.IndexOf(row);

    /// <summary>Debug op "f3ui": describes the live hud documents, filtered by document and match.</summary>
    public override Dictionary<string, object?>? DebugRequest(string op, System.Text.Json.JsonElement request)
    {
        if (op != "f3ui")
        {
            return null;
        }
        // When a property is absent, match and doc default to empty and limit defaults to 60; a
        // null string value also becomes empty.
        string match = request.TryGetProperty("match", out var m) ? m.GetString() ?? "" : "";
        string doc = request.TryGetProperty("doc", out var d) ? d.GetString() ?? "" : "";
        int limit = request.TryGetProperty("limit", out var l) ? l.GetInt32() : 60;
        var documents = new List<Dictionary<string, object?>>();
        foreach (Fable3HudDocument document in Fable3HudDocument.Live)
        {
            // An empty doc keeps every live document; otherwise only documents whose name equals
            // doc exactly are described.
            if (doc.Length == 0 || document.Document == doc)
            {
                documents.Add(document.Describe(match, limit));
            }
        }
        return new Dictionary<string, object?>
        {
            ["ok"] = true,
            ["documents"] = documents,
        };
    }

    public override IReadOnlyList<string> DebugOps => new[] { "f3ui" };

    public override Engine_TitleRig Rig => Rigs;
    public override IReadOnlyCollection<string> HudOwnedSubtrees => Fable3Hud.Owned;
    /// <summary>
    /// Weather for every level follows the theme rule, with a reason noting that fable 3 states
    /// precipitation in its theme block.
    /// </summary>
    public override DynamicWeatherRule? WeatherRule(LevelEntry level) => DynamicWeatherRule.Theme with { Reason = "fable 3 states precipitation in its theme block" };
    private static readonly Fable3Rig Rigs = new();
    /// <summary>
    /// The loading screen's layer number; it must stay above the ui layer's 5 for the loading
    /// screen to cover the ui.
    /// </summary>
    private const int LoadingLayer = 8;
    private Fable3Splash? _splash;
}
