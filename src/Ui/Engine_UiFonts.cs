using Godot;

namespace Peldelix.Ui;

/// <summary>
/// The dialog's text: the game's own bitmap fonts (language/&lt;culture&gt;/fonts/
/// gui_small|normal|large.bft).  Engine_BitmapFont decodes them; this turns each
/// atlas into one Godot texture and picks a bucket per point size.
/// </summary>
public sealed class UiFont
{
    public readonly Engine_BitmapFont Font;
    public readonly Texture2D Atlas;
    public UiFont(Engine_BitmapFont font, Texture2D atlas) { Font = font; Atlas = atlas; }
}

public sealed class Engine_UiFontLibrary
{
    /// <summary>The culture used when the caller names none.</summary>
    public const string DefaultCulture = "en-uk";

    /// <summary>The three atlas files, by the bucket each one fills.</summary>
    private static readonly (UiFontBucket Bucket, string File)[] FileNames =
    [
        (UiFontBucket.Small, "gui_small.bft"),
        (UiFontBucket.Normal, "gui_normal.bft"),
        (UiFontBucket.Large, "gui_large.bft"),
    ];

    /// <summary>The bucket and native draw ratio a point size selects under the
    /// active text contract.</summary>
    public static (UiFontBucket Bucket, float Ratio) SelectFor(int pointSize) =>
        Engine_UiTextContract.Active.SelectFor(pointSize);

    /// <summary>The directory the fonts were read from, and the culture that
    /// resolved to it.  Empty when no language data reached us.</summary>
    public string Directory { get; private set; } = string.Empty;

    /// <summary>Why the buckets are missing, for the debug overlay and the log.</summary>
    public readonly System.Collections.Generic.List<string> Failures = [];

    private readonly System.Collections.Generic.Dictionary<UiFontBucket, UiFont> _fonts = [];

    /// <summary>The contract the selections run against: the shipped anchor
    /// until a session attaches the data's own tables (Engine_UiTextContract).</summary>
    public Engine_UiTextContract Contract { get; set; } = Engine_UiTextContract.Active;
    /// <summary>
    /// This can be true while Directory is set, when every atlas in that directory failed.
    /// </summary>
    public bool IsEmpty => _fonts.Count == 0;

    /// <summary>Decode the three atlases and build their textures for <paramref name="culture"/>,
    /// from the first culture in its search order that has a fonts directory.</summary>
    public static Engine_UiFontLibrary Load(string gameDataRoot, string culture = DefaultCulture)
    {
        var library = new Engine_UiFontLibrary();
        // DirectoryFor returns an empty string rather than null when no culture in the search
        // order has a fonts directory.
        string directory = DirectoryFor(gameDataRoot, culture);
        if (directory.Length == 0)
        {
            library.Failures.Add("no fonts directory under " + gameDataRoot + "/language");
            return library;
        }
        library.LoadFrom(directory);
        return library;
    }

    /// <summary>
    /// The <paramref name="leaf"/> directory of <paramref name="culture"/>'s language
    /// tree, under the root itself or under its data folder, or null when neither exists.
    /// </summary>
    public static string LanguageSubdirectory(string root, string culture, string leaf)
    {
        // An installation bundle's data lives under data/; resolving its
        // language tree needs the tops of whichever layout the path names.
        foreach (string top in new[] { root, System.IO.Path.Combine(root, "data") })
        {
            // The root's own language tree is tried before root/data, and the first that exists
            // wins.
            string candidate = System.IO.Path.Combine(top, "language", culture, leaf);
            if (System.IO.Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    private static string FontDirectory(string gameDataRoot, string culture) =>
        LanguageSubdirectory(gameDataRoot, culture, "fonts");

    /// <summary>Re-resolve the fonts for <paramref name="culture"/>.  Returns whether
    /// the resolved directory changed and the atlases were loaded again.</summary>
    public bool Reload(string gameDataRoot, string culture)
    {
        string directory = DirectoryFor(gameDataRoot, culture);
        // An unresolvable culture keeps the current fonts. The same directory is not loaded again,
        // so its Failures stay as they were.
        if (directory.Length == 0 || string.Equals(directory, Directory, System.StringComparison.Ordinal))
        {
            return false;
        }
        // Both are cleared first so buckets and failures from the previous directory do not mix
        // with the new ones.
        _fonts.Clear();
        Failures.Clear();
        LoadFrom(directory);
        return true;
    }

    private static string DirectoryFor(string gameDataRoot, string culture)
    {
        // The first culture in the search order that has a fonts directory decides; later ones are
        // never looked at.
        foreach (string candidate in Peldelix.Text.Engine_GameCulture.SearchOrder(culture))
        {
            string directory = FontDirectory(gameDataRoot, candidate);
            if (directory is not null)
            {
                return directory;
            }
        }
        return string.Empty;
    }

    private void LoadFrom(string directory)
    {
        // Directory is set before listing, so a listing failure still reports which directory was
        // tried.
        Directory = directory;
        string[] files;
        try
        {
            files = System.IO.Directory.GetFiles(directory);
        }
        catch (System.Exception failure)
        {
            Failures.Add(directory + ": " + failure.Message);
            return;
        }
        // Parse in parallel (the three load is CPU), then create GPU textures on the main thread.
        var pending = new System.Collections.Generic.List<(UiFontBucket bucket, string name, System.Threading.Tasks.Task<(Engine_BitmapFont font, Image image, int columns)> work)>();
        foreach (var (bucket, name) in FileNames)
        {
            // Names match case-insensitively. An absent file still gets its expected path, so
            // Load's failure lands in Failures under that name.
            string path = System.Array.Find(files, file =>
                string.Equals(System.IO.Path.GetFileName(file), name, System.StringComparison.OrdinalIgnoreCase))
                ?? System.IO.Path.Combine(directory, name);
            // Only decoding and the atlas image run on the pool. Exceptions stay in the task until
            // GetResult.
            pending.Add((bucket, name, System.Threading.Tasks.Task.Run(() =>
            {
                Engine_BitmapFont font = Engine_BitmapFont.Load(path);
                Image image = Engine_BitmapFontTexture.CreateAtlasImage(font, out int columns);
                return (font, image, columns);
            })));
        }
        // Textures are built on the calling thread, in FileNames order. One bucket's failure is
        // recorded and does not stop the others.
        foreach (var (bucket, name, work) in pending)
        {
            try
            {
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so Failures carry its message.
                var (font, image, columns) = work.GetAwaiter().GetResult();
                _fonts[bucket] = new UiFont(font, Engine_BitmapFontTexture.CreateAtlasTexture(font, image, columns));
            }
            catch (System.Exception failure)
            {
                Failures.Add(name + ": " + failure.Message);
            }
        }
    }

    /// <summary>The bucket a point size selects.</summary>
    public static UiFontBucket BucketFor(int pointSize) => SelectFor(pointSize).Bucket;

    public UiFont Get(UiFontBucket bucket) => _fonts.TryGetValue(bucket, out var font) ? font : null;

    /// <summary>The bucket and native draw ratio for a point size, or null when no font loaded at all.</summary>
    public (UiFont Font, float Ratio)? For(int pointSize)
    {
        // This uses this library's Contract, while the static SelectFor and BucketFor use
        // Engine_UiTextContract.Active.
        var (bucket, ratio) = Contract.SelectFor(pointSize);
        if (_fonts.TryGetValue(bucket, out var font))
        {
            return (font, ratio);
        }
        // When the chosen bucket is missing, the fallback order is Normal, Small, Large. The ratio
        // stays the one chosen for the requested point size.
        foreach (var fallback in new[] { UiFontBucket.Normal, UiFontBucket.Small, UiFontBucket.Large })
        {
            if (_fonts.TryGetValue(fallback, out var loaded))
            {
                return (loaded, ratio);
            }
        }
        return null;
    }
}
