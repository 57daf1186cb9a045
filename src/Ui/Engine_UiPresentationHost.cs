using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Text;
using Peldelix.Textures;

namespace Peldelix.Ui;

/// <summary>
/// Holds one game's presentations (the .bgf screens with their .fac and .bsg companions) and
/// what they draw with: the texture names and cache, the bitmap fonts and the string database.
/// Shows one screen at a time, built as the file places it (the mirror tree), and hands out
/// each presentation's document and pattern book (its art catalogued by name) to the views that
/// clone from them. Subclasses are told when the data is read (<see cref="OnLoaded"/>) and when
/// a screen is up (<see cref="OnScreenShown"/>).
/// </summary>
public partial class Engine_UiPresentationHost : Node3D
{
    /// <summary>Every live host, for the heap census.</summary>
    static readonly List<Engine_UiPresentationHost> Live = new();

    /// <summary>
    /// Where the game's data lives. When this folder does not exist,
    /// <c>Engine_GameData.Resolve()</c> decides.
    /// </summary>
    [Export(PropertyHint.GlobalDir)] public string GameDataRoot { get; set; } = string.Empty;

    /// <summary>The presentation shown once the data is read; empty shows nothing.</summary>
    [Export] public string StartScreen { get; set; } = string.Empty;

    /// <summary>Frames a shown screen with the camera it authors rather than the canvas camera.</summary>
    [Export] public bool UseFramingCamera { get; set; } = true;

    /// <summary>Puts the shown screen's built tree in the scene; otherwise it is only catalogued.</summary>
    [Export] public bool MountMirrorTree { get; set; } = true;

    /// <summary>The slide a shown screen starts on; zero keeps the document's own.</summary>
    [Export] public int SceneSlide { get; set; }

    /// <summary>True once the game data has been read.</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Reads the game data on a worker thread instead of in <c>_Ready</c>; <see cref="OnLoaded"/>
    /// still runs on the main thread, once the data is in.
    /// </summary>
    public bool LoadsInBackground { get; set; }

    /// <summary>The shown screen's art, catalogued by name.</summary>
    public Engine_UiTheme? Theme { get; private set; }

    /// <summary>The start screen's pattern book: the untouched art the menus clone their rows from.</summary>
    public Engine_UiTheme? Templates => StartScreen.Length == 0 ? null : PatternBookFor(StartScreen);

    /// <summary>The string database of the current culture.</summary>
    public Engine_BabelDatabase? Strings { get; private set; }

    /// <summary>The game's bitmap fonts.</summary>
    public Engine_UiFontLibrary? Fonts { get; private set; }

    /// <summary>Texture hashes to paths, from every .tex the banks hold.</summary>
    public Engine_TextureNameTable? TextureNames { get; private set; }

    /// <summary>The textures read so far, and the ones that would not read.</summary>
    public Engine_UiTextureCache? Textures { get; private set; }

    /// <summary>Every presentation's name, in name order.</summary>
    public IReadOnlyList<string> ScreenNames => _screenNames;

    /// <summary>The index in <see cref="ScreenNames"/> of the shown screen, or -1.</summary>
    public int CurrentIndex { get; private set; } = -1;

    /// <summary>The shown screen's document, or null when none is shown.</summary>
    public Engine_UiScreen? CurrentScreen { get; private set; }

    /// <summary>The shown screen's built tree, mounted or not.</summary>
    public Node3D? Built { get; private set; }

    /// <summary>The shown screen's built tree when it is mounted in the scene.</summary>
    public Node3D? MirrorTree => MountMirrorTree && Built != null && GodotObject.IsInstanceValid(Built) ? Built : null;

    /// <summary>Where menus and owned books are placed, in front of the mirror tree.</summary>
    public Node3D MenuLayer { get; } = new() { Name = "MenuLayer" };

    /// <summary>Element names hidden in every screen this host shows.</summary>
    public HashSet<string> SuppressedElementNames { get; } = new(StringComparer.Ordinal);

    /// <summary>Raised when the string database is replaced.</summary>
    public event Action<Engine_BabelDatabase?>? StringsChanged;

    /// <summary>Raised with the presentations whose pattern books were let go.</summary>
    public event Action<IReadOnlyList<string>>? PatternBooksRetired;

    private BnkFileSystem? _banks;
    private bool _ownBanks;
    private string _dataRoot = string.Empty;
    private List<string> _screenNames = new();
    private readonly Dictionary<string, string> _pathByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Engine_UiScreen Screen, long Bytes)> _documents = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Engine_UiTheme Book, Node3D Tree)> _books = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _generations = new(StringComparer.OrdinalIgnoreCase);
    private Camera3D? _camera;

    /// <summary>
    /// Pattern books held, documents held, and the bytes of the files those documents were
    /// read from, across every live host.
    /// </summary>
    public static (int Systems, int FrameHandles, long ResidentBytes) GetHeapCensus()
    {
        int systems = 0, handles = 0;
        long bytes = 0;
        lock (Live)
        {
            foreach (Engine_UiPresentationHost host in Live)
            {
                systems += host._books.Count;
                handles += host._documents.Count;
                foreach (var (_, held) in host._documents)
                {
                    bytes += held.Bytes;
                }
            }
        }
        return (systems, handles, bytes);
    }

    /// <summary>
    /// The string database (language/&lt;culture&gt;/text/book.babel) of the current culture, from
    /// the mounted banks or else the data folder; with <paramref name="fallbackToEnglish"/>, the
    /// cultures the current one falls back on are tried after it. Null when none reads;
    /// <paramref name="source"/> says where the strings came from or why there are none.
    /// </summary>
    public static Engine_BabelDatabase? ReadStrings(string gameDataRoot, bool fallbackToEnglish, out string source)
    {
        string culture = Engine_GameCulture.Current;
        IEnumerable<string> cultures = fallbackToEnglish
            ? Engine_GameCulture.SearchOrder(culture)
            : new[] { culture };
        Engine_GameAssets? assets = Engine_GameAssets.Instance;
        foreach (string tried in cultures)
        {
            string virtualPath = "language/" + tried + "/text/book.babel";
            if (assets?.IsMounted == true && assets.ReadAllBytes(virtualPath) is { } mounted)
            {
                try
                {
                    Engine_BabelDatabase strings = Engine_BabelDatabase.Parse(mounted);
                    source = "from the mounted banks (" + virtualPath + ")";
                    return strings;
                }
                catch (Exception error)
                {
                    GD.PushWarning($"[ui-host] {virtualPath}: {error.Message}");
                }
            }
            if (gameDataRoot.Length == 0)
            {
                continue;
            }
            string? directory = Engine_UiFontLibrary.LanguageSubdirectory(gameDataRoot, tried, "text");
            string path = directory == null ? string.Empty : Path.Combine(directory, "book.babel");
            if (path.Length == 0 || !File.Exists(path))
            {
                continue;
            }
            try
            {
                Engine_BabelDatabase strings = Engine_BabelDatabase.Load(path);
                source = "from " + path;
                return strings;
            }
            catch (Exception error)
            {
                GD.PushWarning($"[ui-host] {path}: {error.Message}");
            }
        }
        source = $"none: no book.babel for {culture} under '{gameDataRoot}' or the mounted banks";
        return null;
    }

    public override void _Ready()
    {
        lock (Live)
        {
            Live.Add(this);
        }
        if (MenuLayer.GetParent() == null)
        {
            MenuLayer.AddToGroup(Engine_UiSeats.MenuLayerGroup);
            AddChild(MenuLayer);
        }
        if (LoadsInBackground)
            System.Threading.Tasks.Task.Run(() =>
            {
                if (Read())
                    Callable.From(Loaded).CallDeferred();
            });
        else if (Read())
            Loaded();
    }

    public override void _ExitTree()
    {
        lock (Live)
        {
            Live.Remove(this);
        }
        if (_ownBanks)
        {
            _banks?.Dispose();
            _banks = null;
        }
    }

    /// <summary>Reads the data's presentations, names, textures, fonts and strings; false when they are not there.</summary>
    private bool Read()
    {
        _dataRoot = Directory.Exists(GameDataRoot) ? GameDataRoot : Engine_GameData.Resolve();
        Engine_GameAssets? assets = Engine_GameAssets.Instance;
        if (assets?.IsMounted == true && assets.Archives is { } mounted)
        {
            _banks = mounted;
        }
        else if (Directory.Exists(_dataRoot))
        {
            try
            {
                _banks = BnkFileSystem.Mount(_dataRoot, true);
                _ownBanks = true;
            }
            catch (Exception error)
            {
                Report($"[ui-host] the banks under '{_dataRoot}' would not mount: {error.Message}");
                return false;
            }
        }
        else
        {
            Report($"[ui-host] game data root not found: '{_dataRoot}'");
            return false;
        }

        List<string> paths = _banks.EnumerateAllFiles().Select(file => file.VirtualPath).ToList();
        TextureNames = Engine_TextureNameTable.FromPaths(paths, new[] { ".tex" });
        Textures = new Engine_UiTextureCache(_banks);
        foreach (string path in paths)
        {
            if (path.EndsWith(".bgf", StringComparison.OrdinalIgnoreCase))
            {
                _pathByName[Path.GetFileNameWithoutExtension(path.Replace('\\', '/'))] = path;
            }
        }
        _screenNames = _pathByName.Keys.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
        Fonts = Engine_UiFontLibrary.Load(_dataRoot, Engine_GameCulture.Current);
        Strings = ReadStrings(_dataRoot, true, out string source);
        GD.Print($"[ui-host] {_screenNames.Count} presentation(s), {TextureNames.Count} texture name(s), strings {source}");
        return true;
    }

    /// <summary>The data is in: marks the host loaded and calls <see cref="OnLoaded"/>.</summary>
    private void Loaded()
    {
        IsLoaded = true;
        OnLoaded();
    }

    /// <summary>The data is read: shows the start screen. Subclasses that override call this to show it.</summary>
    protected virtual void OnLoaded()
    {
        if (StartScreen.Length > 0 && !ShowByName(StartScreen, SceneSlide))
        {
            Report($"[ui-host] no presentation named '{StartScreen}'");
        }
    }

    /// <summary>A screen is up, built by <paramref name="builder"/> and seen through <paramref name="camera"/>.</summary>
    protected virtual void OnScreenShown(Engine_UiScreen screen, Engine_UiSceneBuilder builder, Camera3D camera)
    {
    }

    /// <summary>Where the host says what it did.</summary>
    protected virtual void Report(string message) => GD.Print(message);

    /// <summary>Shows the presentation at <paramref name="index"/> in <see cref="ScreenNames"/>.</summary>
    public void Show(int index)
    {
        if (index >= 0 && index < _screenNames.Count)
        {
            ShowByName(_screenNames[index], SceneSlide);
        }
    }

    /// <summary>Shows a presentation by name; false when no presentation has that name.</summary>
    public bool ShowByName(string name, int sceneSlide = 0)
    {
        Engine_UiScreen? screen = sceneSlide > 0 ? ReadDocument(name, sceneSlide) : DocumentFor(name);
        if (screen == null)
        {
            return false;
        }
        ClearScreen();
        Engine_UiSceneBuilder builder = NewBuilder();
        Node3D root = builder.Build(screen);
        foreach (string hidden in SuppressedElementNames)
        {
            foreach (Node found in root.FindChildren(hidden, owned: false))
            {
                if (found is Node3D node)
                {
                    node.Visible = false;
                }
            }
        }
        Theme = new Engine_UiTheme { Fonts = Fonts, Strings = Strings, Textures = LoadTexture };
        Theme.Catalogue(root, name);
        Built = root;
        Camera3D? camera;
        if (MountMirrorTree)
        {
            AddChild(root);
            MoveChild(MenuLayer, -1);
            Engine_UiSceneBuilder.ApplyCameraAiming(root);
            camera = Engine_UiSceneBuilder.ActivateCamera(root, UseFramingCamera);
        }
        else
        {
            camera = GetViewport()?.GetCamera3D();
            if (camera == null)
            {
                _camera ??= Engine_UiSceneBuilder.ActivateCamera(this, false);
                camera = _camera;
            }
        }
        CurrentScreen = screen;
        CurrentIndex = _screenNames.FindIndex(known => string.Equals(known, name, StringComparison.OrdinalIgnoreCase));
        OnScreenShown(screen, builder, camera);
        return true;
    }

    /// <summary>Takes the shown screen down.</summary>
    public void ClearScreen()
    {
        if (Built != null && GodotObject.IsInstanceValid(Built))
        {
            Built.GetParent()?.RemoveChild(Built);
            Built.QueueFree();
        }
        Built = null;
        CurrentScreen = null;
        CurrentIndex = -1;
    }

    /// <summary>A presentation's document, read once; null when there is no such presentation.</summary>
    public Engine_UiScreen? DocumentFor(string presentation)
    {
        if (_documents.TryGetValue(presentation, out var held))
        {
            return held.Screen;
        }
        return ReadDocument(presentation, 0);
    }

    private Engine_UiScreen? ReadDocument(string presentation, int sceneSlide)
    {
        if (_banks == null || !_pathByName.TryGetValue(presentation, out string? path))
        {
            return null;
        }
        byte[]? bgf = Read(path);
        if (bgf == null)
        {
            return null;
        }
        byte[]? fac = Read(Path.ChangeExtension(path, ".fac"));
        byte[]? bsg = Read(Path.ChangeExtension(path, ".bsg"));
        Engine_UiScreen screen;
        try
        {
            screen = Engine_UiScreen.Parse(presentation, bgf, fac, bsg, TextureNames, Strings, sceneSlide);
        }
        catch (Exception error)
        {
            Report($"[ui-host] '{presentation}' would not read: {error.Message}");
            return null;
        }
        if (sceneSlide <= 0)
        {
            _documents[presentation] = (screen, bgf.LongLength + (fac?.LongLength ?? 0) + (bsg?.LongLength ?? 0));
        }
        return screen;
    }

    private byte[]? Read(string virtualPath)
        => _banks != null && _banks.TryGetFile(virtualPath, out BnkFile file) ? file.ReadAllBytes() : null;

    private Engine_UiSceneBuilder NewBuilder() => new()
    {
        TextureResolver = LoadTexture,
        FontResolver = size => Fonts?.For(size),
    };

    /// <summary>
    /// A presentation's art, built once and catalogued by name, for views to clone from; null
    /// when there is no such presentation.
    /// </summary>
    public Engine_UiTheme? PatternBookFor(string presentation)
    {
        if (_books.TryGetValue(presentation, out var held))
        {
            return held.Book;
        }
        if (DocumentFor(presentation) is not { } screen)
        {
            return null;
        }
        Engine_UiSceneBuilder builder = NewBuilder();
        builder.KeepInactiveForCatalogue = true;
        Node3D tree = builder.Build(screen);
        Engine_UiTheme book = new() { Fonts = Fonts, Strings = Strings, Textures = LoadTexture };
        book.Catalogue(tree, presentation);
        _books[presentation] = (book, tree);
        return book;
    }

    /// <summary>A fresh build of a presentation's tree, not placed anywhere; null when there is no such presentation.</summary>
    public Node3D? CloneTemplateTree(string presentation)
        => DocumentFor(presentation) is { } screen ? NewBuilder().Build(screen) : null;

    /// <summary>Counts how often a presentation's pattern book was let go, so views built from an older one rebuild.</summary>
    public int BookGeneration(string presentation)
        => _generations.TryGetValue(presentation, out int generation) ? generation : 0;

    /// <summary>Lets go of the pattern books (and documents) of the named presentations.</summary>
    public void ReleasePatternBooks(params string[] presentations)
    {
        List<string> released = new();
        foreach (string name in presentations)
        {
            bool had = _documents.Remove(name);
            if (_books.Remove(name, out var held))
            {
                had = true;
                if (GodotObject.IsInstanceValid(held.Tree))
                {
                    held.Tree.QueueFree();
                }
            }
            if (had)
            {
                _generations[name] = BookGeneration(name) + 1;
                released.Add(name);
            }
        }
        if (released.Count > 0)
        {
            PatternBooksRetired?.Invoke(released);
        }
    }

    /// <summary>Loads one texture by its path in the banks; null when it does not read.</summary>
    public Texture2D? LoadTexture(string path) => Textures?.Load(path);

    /// <summary>Reads one texture ahead of its use; false when there was nothing to read.</summary>
    public bool TryWarmTexture(string path) => Textures?.TryWarmOne(path) ?? false;

    /// <summary>Scales the menu layer by <paramref name="scale"/> about <paramref name="centre"/>.</summary>
    public void SeatMenus(float scale, Vector2 centre)
    {
        MenuLayer.Scale = new Vector3(scale, scale, 1f);
        MenuLayer.Position = new Vector3(centre.X * (1f - scale), centre.Y * (1f - scale), MenuLayer.Position.Z);
    }

    /// <summary>
    /// Reads the strings and fonts of <paramref name="culture"/>, and lets go of every pattern
    /// book so the text drawn into them is drawn again.
    /// </summary>
    public void ReloadForCulture(string culture)
    {
        if (!IsLoaded)
        {
            return;
        }
        Fonts?.Reload(_dataRoot, culture);
        Strings = ReadStrings(_dataRoot, true, out string source);
        GD.Print($"[ui-host] strings for {culture} {source}");
        StringsChanged?.Invoke(Strings);
        ReleasePatternBooks(_documents.Keys.Union(_books.Keys, StringComparer.OrdinalIgnoreCase).ToArray());
    }
}
