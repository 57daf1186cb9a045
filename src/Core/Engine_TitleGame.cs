namespace Peldelix.Core;

using Godot;

using Peldelix.Animations;

using Peldelix.Game;

using Peldelix.Host;

using Peldelix.Level;

using Peldelix.Ui;

/// <summary>
/// The title's code, as the engine sees it: the one place the engine no longer
/// reaches across into a particular game.
///
/// Engine_Title is data; this is that data's behavior. Every game-specific
/// capability the engine asks about is a virtual here, so adding a title means
/// overriding, not tracing. Resolved from Engine_Title.Active; a title nothing
/// registered gets a bare game with every default.
/// </summary>
public abstract class Engine_TitleGame
{
    /// <summary>
    /// A title registers the game that serves it, before Active is first read.
    /// </summary>
    public static void Register(Engine_TitleGame game)
    {
        // A second registration for the same title replaces the first. The lock keeps For from
        // reading mid-write.
        lock (Registered)
            Registered[game.Title] = game;
    }

    /// <summary>
    /// Keyed by Engine_Title instance. Engine_Title does not override Equals, so lookups depend on
    /// its single static instances.
    /// </summary>
    private static readonly Dictionary<Engine_Title, Engine_TitleGame> Registered = [];

    /// <summary>The game serving Engine_Title.Active.</summary>
    public static Engine_TitleGame Active => For(Engine_Title.Active);

    /// <summary>
    /// The game a title names — the same lookup Active does, without
    /// reading Engine_Title.Active. A title nothing registered gets a bare game.
    /// </summary>
    public static Engine_TitleGame For(Engine_Title title)
    {
        // An unregistered title gets a new Bare on every call, so two lookups of it never return
        // the same object.
        lock (Registered)
            return Registered.TryGetValue(title, out Engine_TitleGame? game) ? game : new Bare(title);
    }

    /// <summary>The title this game serves.</summary>
    public abstract Engine_Title Title { get; }

    private static readonly object InstallLock = new();
    private static Engine_Title? _installed;

    /// <summary>
    /// Installs the active title's code. Idempotent: it reruns only when
    /// Engine_Title.Active has changed since the last install.
    /// </summary>
    public static void EnsureInstalled()
    {
        lock (InstallLock)
        {
            // Compared by reference. Only the static Engine_Title instances exist, so switching
            // Active to another title and back reinstalls.
            if (ReferenceEquals(_installed, Engine_Title.Active))
                return;
            // The title is recorded before Install runs, so an Install that throws is not retried
            // until Active changes. Install also runs under the lock, so concurrent callers wait
            // for it.
            _installed = Engine_Title.Active;
            // Goes through For. If a title is registered after this point, its Install never runs
            // for the current Active, so registration has to come first.
            Active.Install();
        }
    }

    /// <summary>
    /// The capability answers below are what a bare title gives. Of these flags, only this one,
    /// StatesEntities and WorldInteractionAllowed default to true.
    /// </summary>
    public virtual bool GuestStatesLevelEffects => true;

    public virtual bool MorphedModelsKeepCloth => false;

    public virtual bool FiltersSaveRecords => false;

    public virtual bool AsksHostQuestions => false;

    public virtual bool PresentsHostBoxes => false;

    public virtual bool PricesAbilitiesInSeals => false;

    /// <summary>
    /// This title's presentation node. Null when the title presents no guest UI at all.
    /// </summary>
    public virtual Node? CreateUi() => null;

    /// <summary>
    /// Adds this title's session nodes under the given session node. A title
    /// with no guest session adds nothing.
    /// </summary>
    public virtual void AddSessionNodes(Node session, Action<bool>? holdGuest = null) { }

    /// <summary>
    /// Installs this title's UI templates into the engine's library. A title
    /// with no guest UI installs nothing.
    /// </summary>
    public virtual void ApplyUiTemplates(Engine_UiTemplateSet set) { }

    /// <summary>Installs this title's UI verbs.</summary>
    public virtual void RegisterUiVerbs(Engine_UiCommandSet set) { }

    /// <summary>
    /// One named debug request, or null when this title does not serve it.
    /// </summary>
    public virtual System.Collections.Generic.Dictionary<string, object?>?
        DebugRequest(string op, System.Text.Json.JsonElement request) => null;

    /// <summary>The debug op names this title adds.</summary>
    public virtual IReadOnlyList<string> DebugOps => [];

    /// <summary>How the host collapses this title's control sources.</summary>
    public virtual Peldelix.Game.GameTitleInput Input => Peldelix.Game.GameTitleInput.Raw;

    /// <summary>Extra developer tabs this title's guest can serve. A title with
    /// no such surface adds none.</summary>
    public virtual IEnumerable<Peldelix.Game.GameDevTab> GuestDevTabs() => [];

    /// <summary>
    /// The guest's vibration switch, for a title that owns one. Null is "not mine".
    /// </summary>
    public virtual bool? GuestVibrationEnabled => null;

    public virtual bool LocalCoop => false;

    public virtual bool StatesEntities => true;

    public virtual bool OnlineClient => false;

    public virtual bool PeerJoined => false;

    public virtual bool InteractionOwnsPad => false;

    public virtual bool InteractionOwnsDevices => false;

    /// <summary>
    /// A button's prompt label in this title's dialect, or null for a button
    /// this title does not translate.
    /// </summary>
    public virtual string? KeyLabel(string button) => null;

    /// <summary>The same dialect's sprite for a device path, or null.</summary>
    public virtual Engine_UiKeyGlyphs.GlyphArt? GlyphArtFor(string path) => null;

    /// <summary>The guest's role word for a pad button on this title, or null
    /// when the guest names no role for the button.</summary>
    public virtual string? PadButtonRole(PadInput button) => null;

    public virtual bool WorldInteractionAllowed => true;

    // True when the title owns this camera pose and the engine's free camera
    // must stand aside.
    public virtual bool ApplyCamera(Camera3D camera) => false;

    // Whether the title's own board (a list of things you can pick from) is open.
    public virtual bool InteractionBoardUp => false;

    // Same, for an overlay dialog rather than a board.
    public virtual bool InteractionDialogUp => false;

    // Asks the title to go back. Default does nothing.
    public virtual void RequestBack() { }

    // The character's presentation rig.
    public virtual Engine_TitleRig Rig => Engine_TitleRig.None;

    public virtual int HeroMorphPreviewGeneration => 0;
    public virtual bool HeroMorphPreviewHeld => false;
    public virtual int HeroMorphPreviewPlayer => 0;

    // The physical input's own contribution to an entity's follow weight;
    // 0.5 is neutral.
    public virtual float ManualTan(int player) => 0.5f;

    // The guest address of the companion to animate; 0 names none.
    public virtual uint CompanionEntityAddress => 0;

    /// <summary>
    /// Collection answers default to empty rather than null, so callers can enumerate them without
    /// a null check. Single-value answers default to null.
    /// </summary>
    public virtual Godot.Collections.Dictionary ModMinimap(uint hero) => [];
    public virtual Vector2? ModMinimapPoint(Vector3 world) => null;
    public virtual Godot.Collections.Array ModInventoryItems(int player) => [];
    public virtual string? ModInventoryAction(string operation, uint record, int category, int player) => null;

    public virtual uint? PlayerBuilding(int player) => null;

    public virtual int HighlightWidthTexels => 0;

    /// <summary>
    /// Adopts a guest entity as this title's. The default returns it unchanged.
    /// </summary>
    public virtual HostBridge.GuestEntity Appearance(HostBridge.GuestEntity entity) => entity;

    public virtual bool RestatesEntities => false;

    /// <summary>Receives every complete state observation.</summary>
    public virtual bool ObserveEntity(in HostBridge.GuestEntity entity) => false;

    /// <summary>Whether this title owns the scene node of the given entity.</summary>
    public virtual bool WantsOwnNode(HostBridge.GuestEntity entity) => false;

    /// <summary>Presentation boundary for title-owned entity nodes.</summary>
    public virtual void ObserveHero(HostBridge.GuestEntity hero, uint frame) { }

    public virtual bool WheelClaimsFaceButtons => false;

    public virtual bool HoldWorld(bool held) => false;
    public virtual void PumpMods(bool guestUp) { }

    /// <summary>
    /// These hooks do nothing by default, so the mounted and indexed data stay exactly as the
    /// engine built them.
    /// </summary>
    public virtual void OnAssetsMounted(Peldelix.Bnk.BnkFileSystem mounted) { }

    public virtual void ReloadModData() { }

    public virtual void IndexLooseData(Peldelix.Bnk.BnkFileSystem filesystem, string gameDirectory) { }

    /// <summary>A title's two packed shader banks; null means no second bank.</summary>
    public virtual (string Normal, string VertexShader)? PackedShaderBanks => null;

    /// <summary>Registers this title's loose-byte resource loaders.</summary>
    public virtual void AddResourceLoaders() { }

    /// <summary>Unregisters the loaders AddResourceLoaders installed.</summary>
    public virtual void RemoveResourceLoaders() { }

    /// <summary>Opts this title's formats into editor import.</summary>
    public virtual void PrepareEditor() { }

    /// <summary>Which loose-asset shape a virtual path wants. None: not this
    /// title's asset, and the engine's built-in mapping stands.</summary>
    public virtual TitleAssetKind AssetKind(string virtualPath) => TitleAssetKind.None;

    /// <summary>An image for a virtual path, or null when the title has none.</summary>
    public virtual Image? AssetImage(string virtualPath) => null;

    /// <summary>Final placement on a loaded level's subtree.</summary>
    public virtual void DressLevel(Node3D root, LevelEntry level) { }

    /// <summary>Snapshots a level's placements into this title's records.</summary>
    public virtual void CaptureLevelPlacements(Node3D levelRoot) { }

    /// <summary>True, false, or null: whether this title's level carries an
    /// ocean. Null leaves the decision to the engine.</summary>
    public virtual bool? AllowsVistaOcean(LevelEntry level) => null;

    /// <summary>The dynamic weather rule a level uses, or null.</summary>
    public virtual DynamicWeatherRule? WeatherRule(LevelEntry level) => null;

    /// <summary>This title's prop facts, or None.</summary>
    public virtual Engine_TitleProps Props => Engine_TitleProps.None;

    /// <summary>Whether this record number names one of this title's own records.</summary>
    public virtual bool IsTitleRecord(uint record) => false;

    /// <summary>Curated prop alternate for a source parent, or null.</summary>
    public virtual string? CuratedModelForParent(uint parentHash) => null;

    /// <summary>Curated explicit prop by source key, or null.</summary>
    public virtual string? CuratedModelForKey(string key) => null;

    /// <summary>Applies one marker message the shared HUD cache does not model;
    /// false when the title does not handle it.</summary>
    public virtual bool HandleBusLine(int kind, string fields) => false;

    /// <summary>A title's own population table for one script, or null.</summary>
    public virtual Engine_UiPopulationTable? PopulationTable(string script) => null;

    /// <summary>A title's own held menu script, or null.</summary>
    public virtual string? HeldMenuScript => null;

    /// <summary>A title's own menu script for a screen, or null.</summary>
    public virtual string? OverrideMenuScript(uint screenId) => null;

    /// <summary>Whether a command names one of this title's mod abilities.</summary>
    public virtual bool IsModAbilityRow(string command) => false;

    /// <summary>HUD subtrees this title owns itself.</summary>
    public virtual IReadOnlyCollection<string> HudOwnedSubtrees => [];

    /// <summary>A title's HUD placement grammar, or None when the title has no HUD.</summary>
    public virtual Engine_HudTitleLayout HudLayout => Engine_HudTitleLayout.None;

    /// <summary>A title's own stated boxes, or None.</summary>
    public virtual Engine_UiStatedBoxes StatedBoxes => Engine_UiStatedBoxes.None;

    /// <summary>The HUD bindings that draw this title's own pip strip, or none.</summary>
    public virtual System.Collections.Generic.IReadOnlyList<string> HudPipBindings => [];

    /// <summary>Whether a front-end row yields to this title's guard, and the
    /// reason shown for it.</summary>
    public virtual (bool Yield, string? Reason) FrontEndOpenGuard(Engine_FrontEndMenu menu, Engine_UiExpandableMenu.Item item) => (false, null);

    // Whether a presentation is one of this title's front-end presentations.
    public virtual bool IsFrontEndPresentation(string presentation) => false;

    // The movie a screen row names on this title; empty when it names none.
    public virtual string ScreenMovie(uint screenId, Engine_UiExpandableMenu.Item row, HostBridge.HeroVitals vitals) => string.Empty;

    // The action statement that uses an item record on this title, or null.
    public virtual string? UseItemAction(uint record) => null;

    /// <summary>Which save directory under the save root a save is named for,
    /// or null when this title does not key its saves by name.</summary>
    public virtual string? FindSaveDirectory(string saveRoot, string save) => null;

    /// <summary>Extra guest files a save carries. Empty means the save's
    /// top-level contents are the whole baseline.</summary>
    public virtual IReadOnlyList<string> SaveGuestFiles => [];

    /// <summary>
    /// Display text to guest HUD marker icon aliases, or null.
    /// </summary>
    public virtual IReadOnlyDictionary<string, string>? MarkerIconAliases => null;

    // The title's own string table, or null for none.
    public virtual Text.Engine_BabelDatabase? Strings => null;

    /// <summary>Which side of the focused row a menu opens on.</summary>
    public virtual int MenuPlayer => 0;

    /// <summary>The Options screen's live cursor row.</summary>
    public virtual int OptionsCursorRow => 0;

    /// <summary>The live cursor value of an options row.</summary>
    public virtual int OptionsCursorIndex(int row) => 0;

    /// <summary>
    /// The default ignores the write, so OptionsCursorIndex keeps answering 0 unless a title
    /// overrides both members of the pair.
    /// </summary>
    public virtual void SetOptionsCursorIndex(int row, int index) { }

    /// <summary>Called when the host options page is entered.</summary>
    public virtual void EnterHostOptions(Engine_UiHostOptionsPage page) { }

    // Steps the title's pump; default is a no-op.
    public virtual void Step() { }

    /// <summary>
    /// This title's Mods guide cards for the page named `page`.
    /// </summary>
    public virtual IReadOnlyList<Mods.ModGuideCard> ModGuideCards(string page, bool closing) => [];

    /// <summary>The title's external-tool mod manager, or null when this title
    /// has none.</summary>
    public virtual Mods.Engine_ExternalModManager? ExternalMods => null;

    /// <summary>Installs everything this title needs where the engine looks
    /// for it. Runs through EnsureInstalled.</summary>
    protected virtual void Install() { }

    /// <summary>
    /// None is first, so default(TitleAssetKind) means "not this title's asset" and the engine's
    /// own mapping stands.
    /// </summary>
    public enum TitleAssetKind
    {
        None,
        /// <summary>.tga -> ImageTexture</summary>
        Texture,
        /// <summary>.msh -> ArrayMesh</summary>
        Mesh,
        /// <summary>Font bytes -> font</summary>
        Font,
    }

    /// <summary>Stands in for a title nothing registered.</summary>
    private sealed class Bare(Engine_Title title) : Engine_TitleGame
    {
        /// <summary>
        /// Bare overrides nothing else, so every answer it gives is the base default above and its
        /// Install does nothing.
        /// </summary>
        public override Engine_Title Title { get; } = title;
    }
}
