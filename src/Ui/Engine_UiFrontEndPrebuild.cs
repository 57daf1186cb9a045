using System;
using System.Diagnostics;
using System.Collections.Generic;

namespace Peldelix.Ui;

/// <summary>
/// Owns the main menu's long first-use preparation as explicit, inspectable stages.
/// </summary>
/// <remarks>
/// The scrolling background document is opened before the main menu. Warming the first
/// frame's textures and then building both pattern books makes the following ownership
/// decision use only cached BGF residency instead of opening, inflating, and resizing
/// images on the first visible frame.
/// </remarks>
public sealed class Engine_UiFrontEndPrebuild
{
    /// <summary>
    /// Default time budget for texture warming per call. The caller may lower the budget
    /// when already close to the global frame deadline; at least one texture is always
    /// started when work remains.
    /// </summary>
    public const double DefaultTextureBudgetMs = 1.5;

    /// <summary>
    /// Upper bound on texture warm attempts per call.
    /// </summary>
    public const int MaxTextureProbesPerFrame = 8;

    /// <summary>
    /// Queue order is first-seen document order. The background's textures come first because its
    /// document is collected first.
    /// </summary>
    private readonly List<string> _textureQueue = new();
    /// <summary>
    /// Ignores case, and with the slash normalisation "UI\Btn.png" and "ui/btn.png" share one
    /// entry.
    /// </summary>
    private readonly HashSet<string> _seenTextures = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Current stage. Completion is terminal until <see cref="Reset"/>.</summary>
    public Stage CurrentStage { get; private set; } = Stage.Idle;

    /// <summary>Number of unique first-frame BGF textures queued for warming.</summary>
    public int TotalQueuedTextures => _textureQueue.Count;

    /// <summary>Next queue index to send to the warming callback.</summary>
    public int NextTextureIndex { get; private set; }

    /// <summary>
    /// Number of failed attempts to prebuild the main menu's owned book.
    /// </summary>
    public int OwnedBookRetries { get; private set; }

    /// <summary>Clears queued work so a new session repeats the preparation in full.</summary>
    public void Reset()
    {
        // Also restarts the retry count, so a new session gets the full retry allowance.
        CurrentStage = Stage.Idle;
        _textureQueue.Clear();
        _seenTextures.Clear();
        NextTextureIndex = 0;
        OwnedBookRetries = 0;
    }

    /// <summary>
    /// Collects every unique texture path in document order.
    /// </summary>
    /// <remarks>
    /// BGF quads resolve images by path, so equal paths are the same image.
    /// </remarks>
    public static void CollectUniqueTextures(
        Engine_UiScreen? screen,
        List<string> destination,
        HashSet<string> seen)
    {
        // A document that failed to load adds no textures; preparation carries on.
        if (screen is null)
        {
            return;
        }

        foreach (var node in screen.Nodes)
        {
            string? texture = node.Quad?.TexturePath;
            if (!string.IsNullOrEmpty(texture))
            {
                // Normalised to forward slashes, so "menu\bg.png" is queued as "menu/bg.png".
                string key = texture.Replace('\\', '/');
                if (seen.Add(key))
                {
                    destination.Add(key);
                }
            }
        }
    }

    /// <summary>
    /// Advances one stage for the current render frame.
    /// </summary>
    /// <remarks>
    /// Unique first-frame textures are warmed across calls, no more than
    /// <see cref="MaxTextureProbesPerFrame"/> per call, stopping early when the callback
    /// reports a resource load or the time budget is spent.
    /// </remarks>
    /// <returns><see langword="true"/> while another prebuild step remains to run.</returns>
    public bool Step(
        bool canRun,
        Func<string, Engine_UiScreen?> loadDocument,
        Func<string, bool> warmOneTexture,
        Action<string> buildPatternBook,
        Func<string, bool> prebuildOwnedBook,
        double textureBudgetMs = DefaultTextureBudgetMs,
        int maxRetries = 240)
    {
        // Neither path advances anything. Complete returns false on every later call until Reset.
        if (!canRun || CurrentStage is Stage.Complete)
        {
            return false;
        }

        switch (CurrentStage)
        {
            case Stage.Idle:
                // Set before the load, so if loadDocument throws, the next call resumes at
                // LoadBackgroundDocument and retries it.
                CurrentStage = Stage.LoadBackgroundDocument;
                CollectUniqueTextures(
                    loadDocument("scrollingbackground"),
                    _textureQueue,
                    _seenTextures);
                CurrentStage = Stage.LoadMainMenuDocument;
                return true;

            case Stage.LoadBackgroundDocument:
                CollectUniqueTextures(
                    loadDocument("scrollingbackground"),
                    _textureQueue,
                    _seenTextures);
                CurrentStage = Stage.LoadMainMenuDocument;
                return true;

            case Stage.LoadMainMenuDocument:
                CollectUniqueTextures(
                    loadDocument("frontendmainmenu"),
                    _textureQueue,
                    _seenTextures);
                // An empty queue skips warming entirely.
                CurrentStage = _textureQueue.Count > 0
                    ? Stage.WarmTextures
                    : Stage.BuildBackgroundPatternBook;
                return true;

            case Stage.WarmTextures:
                long start = Stopwatch.GetTimestamp();
                double msPerTick = 1000.0 / Stopwatch.Frequency;
                int probed = 0;
                // The budget is checked only after a warm, so every call starts at least one
                // texture. For example, with a 1.5 ms budget and 0.4 ms per texture, the fourth
                // warm brings elapsed time to 1.6 ms and the call stops there.
                while (NextTextureIndex < _textureQueue.Count
                    && probed < MaxTextureProbesPerFrame)
                {
                    // Advanced before the callback runs, so a texture whose warm throws is not
                    // retried on the next call.
                    string path = _textureQueue[NextTextureIndex++];
                    bool probedResource = warmOneTexture(path);
                    probed++;
                    double elapsed = (Stopwatch.GetTimestamp() - start) * msPerTick;
                    if (probedResource || elapsed >= textureBudgetMs)
                    {
                        break;
                    }
                }
                // Moves on only once the whole queue has been handed to the callback.
                if (NextTextureIndex >= _textureQueue.Count)
                {
                    CurrentStage = Stage.BuildBackgroundPatternBook;
                }
                return true;

            case Stage.BuildBackgroundPatternBook:
                buildPatternBook("scrollingbackground");
                CurrentStage = Stage.BuildMainMenuPatternBook;
                return true;

            case Stage.BuildMainMenuPatternBook:
                buildPatternBook("frontendmainmenu");
                CurrentStage = Stage.PrebuildMainMenuOwnedBook;
                return true;

            case Stage.PrebuildMainMenuOwnedBook:
                // The counter rises only on failure. With maxRetries at 240, the stage makes at
                // most 241 attempts, one per call, before completing anyway.
                if (!prebuildOwnedBook("frontendmainmenu")
                    && ++OwnedBookRetries <= maxRetries)
                {
                    return true;
                }

                // Done, or bounded for a menu singleton that never becomes available.
                CurrentStage = Stage.Complete;
                // Returns true on the completing call; the next call returns false.
                return true;

            default:
                // Any stage value outside the listed cases ends preparation.
                CurrentStage = Stage.Complete;
                return false;
        }
    }

    /// <summary>Ordered stages for the one-time first-use preparation.</summary>
    public enum Stage
    {
        /// <summary>No session preparation has run.</summary>
        Idle,

        /// <summary>Load the authored scrolling background document.</summary>
        LoadBackgroundDocument,

        /// <summary>Load the authored main menu document.</summary>
        LoadMainMenuDocument,

        /// <summary>Warm every unique first-frame BGF texture.</summary>
        WarmTextures,

        /// <summary>Build the background pattern book.</summary>
        BuildBackgroundPatternBook,

        /// <summary>Build the main menu pattern book.</summary>
        BuildMainMenuPatternBook,

        /// <summary>
        /// Attempt the main menu's owned book, retrying on later calls up to the retry cap.
        /// </summary>
        PrebuildMainMenuOwnedBook,

        /// <summary>All startup preparation has finished for this session.</summary>
        Complete,
    }
}
