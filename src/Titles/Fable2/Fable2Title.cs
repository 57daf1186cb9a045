/*
 * Plugs the game into the engine's title hooks. A module initializer registers one instance,
 * Install registers its menus and UI verbs, and AddSessionNodes adds the interaction nodes for
 * each session. Most other members forward to static state in those interaction types, the co-op
 * session, the bridges and the UI sources, so their answers follow whatever is live when they are
 * read. When assets are mounted, the Lua and text hooks attach first and then each runtime
 * attaches on its own. Level dressing and placement capture use the same placement resource paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Godot;
using Peldelix.Animations;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Mods;
using Peldelix.Text;
using Peldelix.Titles.Fable2.PubGames;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

// The Fable 2 title: its session nodes, menus, HUD, mod hooks, level
// placements and pub-game assets.
public sealed class Fable2Title : Engine_TitleGame
{
    /// <summary>
    /// Runs once when the module loads and registers the single title instance.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTitle() => Register(new Fable2Title());

    /// <summary>
    /// One mod manager serves the whole process, and ExternalMods always hands back this same
    /// object.
    /// </summary>
    static readonly ArchonModManager Archon = new();
    public override Engine_Title Title => Engine_Title.Fable2;
    public override bool FiltersSaveRecords => true;
    public override bool AsksHostQuestions => true;
    public override bool PresentsHostBoxes => true;
    public override Engine_ExternalModManager ExternalMods => Archon;
    public override IReadOnlyList<ModGuideCard> ModGuideCards(string page, bool closing) => Fable2ModGuideCards.For(page, closing);

    // The files that make up a Fable 2 save folder.
    static readonly string[] GuestSaveFiles =
        ["mainsave.bin", "herosave.bin", "chaptersave.bin", "saveuid.bin", "texturemorphs.bin", "failquestsave.bin", "Fable2PubInfo.xml"];

    /// <summary>
    /// Registers page providers and menu sources, adds the title's UI verbs, and binds two host
    /// options pages. Each page callback ignores its argument and returns the same shared page.
    /// </summary>
    protected override void Install()
    {
        Fable2PageProviders.Register();
        Fable2MenuSources.Register();
        Engine_UiVerbs.AddTitleVerbs(Fable2UiVerbs.All);
        Engine_UiHostOptionsPage.Register("options:vibration", _ => Engine_UiVibrationOptions.Page);
        Engine_UiHostOptionsPage.Register(Engine_UiCharacterOptions.OpenCommand, _ => Engine_UiCharacterOptions.Page);
    }

    public override void RegisterUiVerbs(Engine_UiCommandSet set) => Fable2UiVerbs.RegisterHandlers(set);
    public override Godot.Node CreateUi() => new GameUi { Name = nameof(GameUi) };
    public override void ApplyUiTemplates(Engine_UiTemplateSet set) => Fable2UiTemplates.Apply(set);

    /// <summary>
    /// Each child is added with internal mode disabled, as an ordinary child of the session node.
    /// Only the golden cock node receives holdGuest.
    /// </summary>
    public override void AddSessionNodes(Godot.Node session, Action<bool> holdGuest = null)
    {
        // The host UI source is installed before any node is added.
        HostUiSource.Install();
        GD.Print("[game] the UI reads the live guest now (Engine_UiSource -> HostUiSource)");
        session.AddChild(
            new GameDecorate { Name = "DecorateMode" },
            @internal: Node.InternalMode.Disabled);
        session.AddChild(
            new GameCharacterMorphs { Name = "CharacterMorphs" },
            @internal: Node.InternalMode.Disabled);
        session.AddChild(
            new GameMorphMirror { Name = "MorphMirrorInteraction" },
            @internal: Node.InternalMode.Disabled);
        session.AddChild(
            new GameGoldenCock { Name = "GoldenCockInteraction", HoldGuest = holdGuest },
            @internal: Node.InternalMode.Disabled);
        session.AddChild(
            new GameGoldenCockCollision { Name = "GoldenCockCollision" },
            @internal: Node.InternalMode.Disabled);
        // The pub-games node is kept so Step can poll it each time the host steps.
        _pubGames = new GamePubGames { Name = nameof(GamePubGames) };
        session.AddChild(_pubGames, @internal: Node.InternalMode.Disabled);
    }

    GamePubGames _pubGames;
    /// <summary>
    /// Before the first session the field is null, and Step does nothing.
    /// </summary>
    public override void Step() => _pubGames?.Poll();

    public override Dictionary<string, object> DebugRequest(string op, JsonElement request) => Fable2Debug.Request(op, request);

    public override IReadOnlyList<string> DebugOps => Fable2Debug.Ops;

    public override bool? GuestVibrationEnabled => Engine_UiVibrationOptions.GuestEnabled();

    public override bool LocalCoop => CoopSession.LocalCoop;

    public override bool OnlineClient => CoopSession.IsClient;

    public override bool PeerJoined => CoopSession.PeerStanding;

    // A handoff the player asked for takes the guest's pad.
    public override bool InteractionOwnsPad
        => GameGoldenCock.OwnsInput || GameMorphMirror.OwnsInput || GameDecorate.Active;

    /// <summary>
    /// Unlike the pad check above, the golden cock interaction does not claim the other devices;
    /// only the mirror and decoration do.
    /// </summary>
    public override bool InteractionOwnsDevices
        => GameMorphMirror.OwnsInput || GameDecorate.Active;

    /// <summary>
    /// Decoration labels win while it is active; otherwise the mirror supplies the label.
    /// </summary>
    public override string KeyLabel(string button)
        => GameDecorate.Active ? GameDecorate.KeyLabel(button) : GameMorphMirror.KeyLabel(button);

    /// <summary>
    /// World interaction needs the UI to allow it, none of the three surfaces to hold input, and
    /// the golden cock rule to accept the current co-op phase, side and local flag.
    /// </summary>
    public override bool WorldInteractionAllowed =>
        GameUi.WorldInteractionAllowed
        && !GameGoldenCock.OwnsInput
        && !GameMorphMirror.OwnsInput
        && !GameDecorate.Active
        && GameGoldenCock.SessionAllowsInteraction(CoopSession.State, CoopSession.Side, CoopSession.LocalCoop);

    /// <summary>
    /// The mirror is asked first and may apply the camera. If it returns false, the answer is true
    /// only while decoration is active.
    /// </summary>
    public override bool ApplyCamera(Godot.Camera3D camera)
        => GameMorphMirror.ApplyCamera(camera) || GameDecorate.Active;

    /// <summary>
    /// True whenever at least one pub game board is showing.
    /// </summary>
    public override bool InteractionBoardUp => GamePubGames.Showing.Length > 0;

    /// <summary>
    /// Record 42, for example, becomes the action string Inventory:use:42.
    /// </summary>
    public override string UseItemAction(uint record)
        => $"Inventory:use:{record}";

    public override string FindSaveDirectory(string saveRoot, string save)
        => Engine_SaveHero.FindSaveDirectory(saveRoot, save);

    public override IReadOnlyList<string> SaveGuestFiles => GuestSaveFiles;

    public override Engine_BabelDatabase Strings => Engine_UiInventorySource.Strings;
    public override bool InteractionDialogUp => GamePubGames.DialogUp;

    // Back, lowered by whichever surface is up.
    public override void RequestBack()
    {
        // Decoration takes back first and stops there; only when it is inactive does the mirror
        // get the request.
        if (GameDecorate.Active) { GameDecorate.RequestBack(); return; }
        GameMorphMirror.RequestBack();
    }

    public override HostBridge.GuestEntity Appearance(HostBridge.GuestEntity entity) => GameDecorate.Appearance(entity);
    public override bool RestatesEntities => GameDecorate.RestatesEntities;
    public override bool WantsOwnNode(HostBridge.GuestEntity entity) => GameDecorate.Targeted(entity.UniqueId);

    /// <summary>
    /// The companion is the dog address read from the live minimap data.
    /// </summary>
    public override uint CompanionEntityAddress => Fable2Bridge.GetMinimapLive().Dog;

    public override Godot.Collections.Dictionary ModMinimap(uint hero) => Engine_UiMinimapMod.State(hero);

    public override Vector2? ModMinimapPoint(Vector3 world) => Engine_UiMinimapMod.Point(world);

    public override Godot.Collections.Array ModInventoryItems(int player) => Engine_UiInventorySource.ModItems(player);

    public override string ModInventoryAction(string operation, uint record, int category, int player)
        => Engine_UiInventorySource.ModAction(operation, record, category, player);

    public override int HeroMorphPreviewGeneration => GameCharacterMorphs.PreviewGeneration;
    public override bool HeroMorphPreviewHeld => GameMorphMirror.OwnsInput;
    public override int HeroMorphPreviewPlayer => GameCharacterMorphs.PreviewPlayer;
    public override float ManualTan(int player) => GameCharacterMorphs.ManualTanOf(player);

    /// <summary>
    /// The || short-circuits: when the golden cock claims an entity, the mirror never sees it.
    /// </summary>
    public override bool ObserveEntity(in HostBridge.GuestEntity entity)
        => GameGoldenCock.ObserveGuest(entity) || GameMorphMirror.ObserveGuest(entity);

    public override void ObserveHero(HostBridge.GuestEntity hero, uint frame)
        => GameGoldenCockCollision.ObserveHero(hero, frame);

    /// <summary>
    /// The spell wheel claims the face buttons only while a secondary spell assignment exists.
    /// </summary>
    public override bool WheelClaimsFaceButtons => Engine_UiSpellAssign.Secondary != null;

    /// <summary>
    /// Posts WorldHold:on or WorldHold:off to the front end and reports true whatever the value of
    /// held.
    /// </summary>
    public override bool HoldWorld(bool held)
    {
        HostBridge.PostFrontEndAction(held ? "WorldHold:on" : "WorldHold:off");
        return true;
    }

    /// <summary>
    /// Abilities are pumped before spell picks on each call.
    /// </summary>
    public override void PumpMods(bool guestUp)
    {
        Engine_UiModAbilities.Pump(guestUp);
        Engine_UiSpellPicks.Pump(guestUp);
    }

    /// <summary>
    /// The Lua and text hooks attach without a guard, so a failure there stops the method. Each
    /// runtime after them sits in its own try, so if one fails it only pushes an error and the rest
    /// still attach.
    /// </summary>
    public override void OnAssetsMounted(BnkFileSystem mounted)
    {
        CoopHeroLua.Attach(mounted);
        Engine_SaveCompatLua.Attach(mounted, "peldelix/core_init.lua");
        CoopText.Attach(mounted);

        try
        {
            Engine_GoldenCockRuntime.Attach(
                mounted,
                Engine_GoldenCockPlacements.Load("res://peldelix/golden_cock/placement.tres"));
        }
        catch (Exception ex)
        {
            GD.PushError("[golden-cock] " + ex.Message);
        }

        try
        {
            Engine_MorphMirrorRuntime.Attach(
                mounted,
                Engine_MorphMirrorPlacements.Load("res://peldelix/morph_mirror/placement.tres"));
        }
        catch (Exception ex)
        {
            GD.PushError("[morph-mirror] " + ex.Message);
        }

        try { Engine_DecorateCatalog.Attach(mounted); } catch (Exception ex) { GD.PushError("[decorate] " + ex.Message); }
        try { Engine_NewGameRuntime.Attach(mounted); } catch (Exception ex) { GD.PushError("[new-game] " + ex.Message); }
    }

    public override void DressLevel(Godot.Node3D root, LevelEntry level)
    {
        // Golden cock placements are read from the same resource path that capture writes below.
        Engine_GoldenCockPlacements.AddToLevel(
            root,
            level,
            "res://peldelix/golden_cock/placement.tres");
        Engine_MorphMirrorPlacements.AddToLevel(root, level);
    }

    public override void CaptureLevelPlacements(Godot.Node3D levelRoot)
    {
        // Each capture returns whether it saved a placement, and a line is printed only then. The
        // two captures run independently.
        if (Engine_GoldenCockPlacements.Capture(
                levelRoot,
                "res://peldelix/golden_cock/placement.tres"))
        {
            GD.Print("[golden-cock] Saved level placement for the installed game.");
        }

        if (Engine_MorphMirrorPlacements.Capture(
                levelRoot,
                "res://peldelix/morph_mirror/placement.tres"))
        {
            GD.Print("[morph-mirror] Saved the marked mirror and its set for the installed game.");
        }
    }

    static readonly Fable2Rig Rigs = new();
    public override Engine_TitleRig Rig => Rigs;

    static readonly Fable2Props Buildings = new();
    public override Engine_TitleProps Props => Buildings;

    /// <summary>
    /// Only the mirror runtime's record counts as a title record.
    /// </summary>
    public override bool IsTitleRecord(uint record) => record == Engine_MorphMirrorRuntime.Record;

    public override bool? AllowsVistaOcean(LevelEntry level) => Fable2LevelRules.AllowsVistaOcean(level);

    public override DynamicWeatherRule? WeatherRule(LevelEntry level) => Fable2LevelRules.WeatherRule(level);

    public override string CuratedModelForParent(uint parentHash) => Engine_GdbModelHashlist.LookupParentHash(parentHash);

    public override string CuratedModelForKey(string key) => Engine_GdbModelHashlist.LookupEntityKey(key);

    // Co-op's bus lines of kind 1005 carry a hero pick.
    public override bool HandleBusLine(int kind, string fields)
    {
        // Any other kind returns false without being touched; kind 1005 goes to the hero kit and
        // is reported handled.
        if (kind != 1005) return false;
        CoopHeroKit.HandlePick(fields);
        return true;
    }

    public override Engine_UiPopulationTable PopulationTable(string script)
        => Engine_UiMenuPopulation.For(script);

    /// <summary>
    /// An active dye flow wins and pins DyeMenu; otherwise the augment flow's held script is used,
    /// which may be null.
    /// </summary>
    public override string HeldMenuScript
        => Engine_UiDyeFlow.Active ? "DyeMenu" : Engine_UiAugmentFlow.HeldScript;

    /// <summary>
    /// With no held script nothing is overridden. Screen 15 gets the held script, and any other
    /// non-zero screen ends both flows and gets null. Screen 0 returns null and leaves the flows
    /// running.
    /// </summary>
    public override string OverrideMenuScript(uint screenId)
    {
        string held = HeldMenuScript;
        if (held == null) return null;
        if (screenId == 15) return held;
        if (screenId != 0) { Engine_UiDyeFlow.End(); Engine_UiAugmentFlow.End(); }
        return null;
    }

    /// <summary>
    /// Rows whose command starts with Mod:buy:, compared ordinally and case-sensitively, are mod
    /// ability rows.
    /// </summary>
    public override bool IsModAbilityRow(string command) => command.StartsWith("Mod:buy:", StringComparison.Ordinal);

    /// <summary>
    /// These two subtree names are matched ordinally, and the set is built once per title instance.
    /// </summary>
    public override IReadOnlyCollection<string> HudOwnedSubtrees { get; }
        = new HashSet<string>(StringComparer.Ordinal) { "SpellAssigning", "SpellAssigning2" };

    public override Engine_HudTitleLayout HudLayout => Fable2HudLayout.Instance;

    public override Engine_UiStatedBoxes StatedBoxes => Engine_UiDisplayBoxes.Statements;

    /// <summary>
    /// The pip bindings list is shared and fixed at three names.
    /// </summary>
    static readonly string[] Pips = ["HeroPip", "HenchmanPip", "BothPip"];

    public override IReadOnlyList<string> HudPipBindings => Pips;

    public override bool IsFrontEndPresentation(string presentation) => Engine_UiFrontEndScreens.Is(presentation);

    public override (bool Yield, string? Reason) FrontEndOpenGuard(Engine_FrontEndMenu menu, Engine_UiExpandableMenu.Item item)
        => Fable2FrontEndRoot.OpenGuard(menu, item);

    /// <summary>
    /// Only screens whose template provider is abilities get a movie. A screen without a template,
    /// or with another provider, gets an empty string.
    /// </summary>
    public override string ScreenMovie(uint screenId, Engine_UiExpandableMenu.Item row, HostBridge.HeroVitals vitals)
        => Engine_UiTemplates.Screen(screenId)?.Provider == "abilities"
            ? Engine_UiAbilityPage.MovieFor(row, vitals.AbilityLevels)
            : string.Empty;

    public override int MenuPlayer => Engine_UiPropertySource.MenuPlayer();
    public override int OptionsCursorRow => Engine_UiOptionsPending.Row;
    public override int OptionsCursorIndex(int row) => Engine_UiOptionsPending.IndexOf(row);
    public override void SetOptionsCursorIndex(int row, int index) => Engine_UiOptionsPending.SetIndex(row, index);

    // What each controller button does in the game.
    public override string PadButtonRole(PadInput button) => button switch
    {
        PadInput.A      => "Interact, sprint, accept",
        PadInput.B      => "Magic, back",
        PadInput.X      => "Melee, block, flourish",
        PadInput.Y      => "Ranged, aim",
        PadInput.LB     => "First person, tab left",
        PadInput.RB     => "Tab right",
        PadInput.LT     => "Target lock",
        PadInput.RT     => "Spells",
        PadInput.L3     => "Photo mode (with R3)",
        PadInput.R3     => "Camera mode",
        PadInput.Start  => "Pause",
        PadInput.Back   => "Expressions",
        PadInput.DpadUp => "Item up",
        PadInput.DpadDown=> "Item down",
        PadInput.DpadLeft=> "Item left",
        PadInput.DpadRight=> "Item right",
        _ => null,
    };

    public override void EnterHostOptions(Engine_UiHostOptionsPage page) => Engine_UiOptionsPending.EnterHost(page);

    /// <summary>
    /// Secondary spell assignments reload before mod abilities.
    /// </summary>
    public override void ReloadModData()
    {
        Engine_UiSpellAssign.ReloadSecondary();
        Engine_UiModAbilities.Reload();
    }

    public override Peldelix.Game.GameTitleInput Input => Fable2Input.Instance;

    /// <summary>
    /// Yields exactly one tab, the guest tab, created fresh on each enumeration.
    /// </summary>
    public override IEnumerable<GameDevTab> GuestDevTabs()
    {
        yield return new GameDevTabGuest();
    }

    /// <summary>
    /// Player 2 reads the second player's building; every other value, including 1, reads the
    /// hero's.
    /// </summary>
    public override uint? PlayerBuilding(int player)
        => player == 2 ? Fable2Bridge.PlayerTwoBuilding() : Fable2Bridge.HeroBuilding();

    public override int HighlightWidthTexels => Fable2Bridge.HighlightWidthTexels();

    public override void IndexLooseData(BnkFileSystem filesystem, string gameDirectory)
        => Engine_SwfAssets.Index(filesystem, gameDirectory);

    public override void AddResourceLoaders() => Engine_SwfAssets.EnsureLoaders();

    public override void RemoveResourceLoaders() => Engine_SwfAssets.RemoveLoaders();

    /// <summary>
    /// A failure here only pushes a warning, so the editor carries on without the pub-game assets.
    /// </summary>
    public override void PrepareEditor()
    {
        try { Engine_SwfAssets.EnsureLoaders(); Engine_SwfAssets.EnsureIndexed(); }
        catch (Exception ex) { GD.PushWarning("[swf] pub games not indexed: " + ex.Message); }
    }

    /// <summary>
    /// Checks run in the order texture, mesh, font, so a path recognised as more than one kind
    /// takes the first match. An unrecognised path is None.
    /// </summary>
    public override TitleAssetKind AssetKind(string virtualPath)
        => Engine_SwfAssets.RecognisesTexture(virtualPath) ? TitleAssetKind.Texture
         : Engine_SwfAssets.RecognisesMesh(virtualPath) ? TitleAssetKind.Mesh
         : Engine_SwfAssets.RecognisesFont(virtualPath) ? TitleAssetKind.Font
         : TitleAssetKind.None;

    public override Godot.Image AssetImage(string virtualPath) => Engine_SwfAssets.TryGetImage(virtualPath);
}
