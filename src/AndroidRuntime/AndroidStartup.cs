using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Models;
using Peldelix.Video;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Carries the intro videos on Android. Movies recorded on an earlier run are
/// played by the host ahead of the guest, and what the guest asks for is
/// recorded for the next run.
/// </summary>
public partial class AndroidStartup : Node
{
    private const int VideoLayer = 146;

    /// <summary>Set in peldelix.cfg to keep every intro movie from playing.</summary>
    public const string SkipVideosKey = "android_skip_intro_videos";

    public static bool SkipsVideos(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, SkipVideosKey);

    /// <summary>Names recorded on an earlier run, in the order the title asked for them.</summary>
    public const string LearnedFile = "startup-videos.txt";

    /// <summary>
    /// True while the loading screen must stay up: this renderer is playing a
    /// video, or no more than one frame has been drawn since the screen came up.
    /// </summary>
    public bool HoldsFrontEnd
    {
        get
        {
            if (_done) return false;
            if (_video.IsPlaying) return true;
            // A negative mark means the screen has not been marked since the last video, so the
            // hold lasts through the marked frame and one more.
            return _screenUpAt < 0 || Engine.GetFramesDrawn() <= _screenUpAt + 1;
        }
    }
    private bool _skip;
    private AndroidNativeSession? _guest;
    private GameVideo _video = null!;
    private bool _done;
    private long _screenUpAt = -1;

    /// <summary>True once startup is over and the loading screen may go.</summary>
    public Func<bool> Finished { get; set; } = static () => false;

    /// <summary>
    /// Whether input now reaches the world; only then is the clear colour
    /// restored and this node freed.
    /// </summary>
    public Func<bool> InWorld { get; set; } = static () => false;

    /// <summary>
    /// Whether the title has started loading things the loading screen exists
    /// for. Movies played ahead wait while it has.
    /// </summary>
    public Func<bool> FrontEndPending { get; set; } = static () => false;

    private readonly Queue<byte[]> _queue = [];
    private readonly HashSet<uint> _aheadSizes = [];
    private Task<Videos>? _loading;
    private Dictionary<long, string> _names = [];
    private readonly List<string> _asked = [];
    private List<string> _previous = [];
    private string _learned = string.Empty;

    /// <summary>Everything the background load hands back, built off the main thread.</summary>
    private sealed record Videos(List<string> Learned, List<byte[]> Ahead, Dictionary<long, string> Names);
    private int _guestBus = -1;
    private bool _guestMuted;

    public override void _Ready()
    {
        // Processed after nodes at the default priority 0 each frame.
        ProcessPriority = 1;
        RenderingServer.SetDefaultClearColor(Colors.Black);
        _video = new GameVideo { Name = "GameVideo" };
        AddChild(_video);
        _video.GetNode<CanvasLayer>("VideoLayer").Layer = VideoLayer;
        _video.GetNode<CanvasItem>("VideoLayer/VideoBackdrop").Visible = false;
        _video.GuestRequested = Asked;

        // Reading the movie folder and the record happens off the main thread.
        _skip = SkipsVideos(Engine_PeldelixConfig.Read(out _));
        if (_skip)
        {
            _video.SetProcess(false);
            return;
        }
        _learned = Path.Combine(AndroidRuntimeOptions.TitleDirectory(OS.GetUserDataDir()), LearnedFile);
        // Copies go to the worker, so the task reads no fields of this node.
        var learned = _learned;
        string root = Engine_GameData.Resolve();
        _loading = Task.Run(() => Load(root, learned));
    }

    private static Videos Load(string root, string learned)
    {
        var learnedTo = new List<string>();
        var ahead = new List<byte[]>();
        var names = new Dictionary<long, string>();

        Engine_VideoLibrary library = Engine_VideoLibrary.Load(root);
        string videoDir = Path.Combine(library.Directory, "art", "videos");
        if (library.Directory.Length == 0 || !Directory.Exists(videoDir))
            return new Videos(learnedTo, ahead, names);
        foreach (string movie in Directory.EnumerateFiles(videoDir, "*.bik"))
            // A duplicate size cannot be told apart later, so only the first name is kept.
            names.TryAdd(new FileInfo(movie).Length, Path.GetFileName(movie));

        // No record on a first run; the record remembers the movies for the next.
        if (!File.Exists(learned)) return new Videos(learnedTo, ahead, names);
        foreach (var name in File.ReadAllLines(learned).Select(static line => line.Trim()).Where(static line => line.Length > 0))
        {
            learnedTo.Add(name);
            // Only the file name part is used, so the path stays inside the video folder. Names
            // whose movie is gone stay in the record but are not played.
            var movie = Path.Combine(videoDir, Path.GetFileName(name));
            if (File.Exists(movie)) ahead.Add(File.ReadAllBytes(movie));
        }
        return new Videos(learnedTo, ahead, names);
    }

    /// <summary>
    /// Called when the guest requests a movie, so only the name is recorded here
    /// and the work happens in <see cref="Learn"/>.
    /// </summary>
    private void Asked(byte[] bytes)
    {
        // Movies are matched by byte length alone, so a request whose size equals no movie file
        // goes unrecorded, and a name is recorded only the first time it is asked.
        if (_names.TryGetValue(bytes.Length, out string? name) && !_asked.Contains(name))
            _asked.Add(name);
    }

    /// <summary>Called once the guest is up; decides who shows the movies.</summary>
    internal void PlayVideos(AndroidNativeSession guest)
    {
        if (_done) return;
        _guest = guest;
        // With skipping on, the host plays nothing and the guest retires every movie.
        guest.HostPlaysMovies = !_skip;
        guest.AheadSizes = _aheadSizes;
        // With the videos skipped the guest's waits have to end too.
        guest.RetireEveryMovie = _skip;
    }

    public override void _Process(double delta)
    {
        if (_done)
        {
            // The project's clear colour comes back once input reaches the world.
            if (!InWorld()) return;
            RenderingServer.SetDefaultClearColor(
                (Color)ProjectSettings.GetSetting("rendering/environment/defaults/default_clear_color"));
            QueueFree();
            return;
        }
        TakeLoaded();
        // At most one movie starts per frame, and only while nothing plays and the title is not
        // loading for the front end.
        if (!_video.IsPlaying && _queue.Count > 0 && !FrontEndPending()) _video.PlayAhead(_queue.Dequeue());
        bool playing = _video.IsPlaying;
        bool ahead = _video.PlayingAhead;
        if (_guest != null)
        {
            // The host shows only movies the guest asked for, not those it plays ahead.
            _guest.HostShowsMovie = playing && !ahead;
        }
        // Called every frame, so the guest is unmuted as soon as an ahead movie stops.
        MuteGuest(ahead);

        if (playing || !Finished())
        {
            // The loading screen stays up between movies and until startup is over.
            Engine_ShaderWarmup.ShowStartupScreen(true, !playing && _queue.Count == 0);
            if (playing)
            {
                // Cleared while a movie plays, so the one-frame hold counts from after the last
                // movie.
                _screenUpAt = -1;
                return;
            }
            if (_screenUpAt < 0) _screenUpAt = Engine.GetFramesDrawn();
            return;
        }
        // From here on, frames only wait for InWorld before this node is freed.
        _done = true;

        Engine_ShaderWarmup.ReleaseScreen();
        MuteGuest(false);
        if (_guest != null)
        {
            // All host flags are cleared, so the guest stops deferring movies to the host.
            _guest.HostShowsMovie = _guest.HostPlaysMovies = _guest.RetireEveryMovie = false;
            _guest.AheadSizes = null;
        }
        GD.Print($"[android] startup over at {Time.GetTicksMsec()} ms: {_video.MoviesRequested} video(s), {_video.MoviesSkipped} skipped; the guest asked for [{string.Join(", ", _asked)}]");
        if (!_skip) Learn();
        // Only the player goes now; this node stays until InWorld restores the clear colour.
        _video.QueueFree();
    }

    /// <summary>Picks up the background load once it has handed over its result.</summary>
    private void TakeLoaded()
    {
        Task<Videos>? loading = _loading;
        if (loading == null || !loading.IsCompleted) return;
        // Cleared before it is read, so the result is taken only once. After a fault the names
        // stay empty and nothing is learned.
        _loading = null;
        if (loading.IsFaulted)
        {
            GD.PushWarning($"[android] startup videos not read: {loading.Exception?.GetBaseException().Message}");
            return;
        }
        Videos loaded = loading.Result;
        _names = loaded.Names;
        _previous = loaded.Learned;
        foreach (byte[] movie in loaded.Ahead)
        {
            _video.ExpectAhead(movie);
            _queue.Enqueue(movie);
            // These sizes can arrive after PlayVideos has handed the set to the guest.
            _aheadSizes.Add((uint)movie.Length);
        }
        if (loaded.Ahead.Count > 0)
            GD.Print($"[android] playing {loaded.Ahead.Count} startup video(s) ahead of the guest");
    }

    /// <summary>
    /// Records every movie asked for, merged with the old record, and writes it
    /// only when it changed.
    /// </summary>
    private void Learn()
    {
        var learned = Merge(_previous, _asked);
        if (learned.SequenceEqual(_previous)) return;
        try
        {
            File.WriteAllLines(_learned, learned);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"[android] startup videos not recorded: {error.Message}");
        }
    }

    /// <summary>
    /// Asked names go at the point they were asked; unasked names stay where they
    /// fell in the previous record.
    /// </summary>
    public static List<string> Merge(IReadOnlyList<string> previous, IReadOnlyList<string> asked)
    {
        // For example, previous [a, b, c] and asked [x, c] give [x, a, b, c]; previous [a, b, c]
        // and asked [c, a] keep [a, b, c], because a was already placed.
        var addressed = new List<string>();
        int next = 0;
        foreach (string name in asked)
        {
            // Matching ignores case; a name missing from the old record gives -1, so no earlier
            // names are placed before it.
            int found = previous.ToList().FindIndex(known => known.Equals(name, StringComparison.OrdinalIgnoreCase));
            for (; next < found; next++)
                if (!addressed.Contains(previous[next])) addressed.Add(previous[next]);
            // Max stops next from moving back when a name is asked out of its old order.
            next = Math.Max(next, found + 1);
            if (!addressed.Contains(name, StringComparer.OrdinalIgnoreCase)) addressed.Add(name);
        }
        // Names not asked for this run keep their old order at the end.
        for (; next < previous.Count; next++)
            if (!addressed.Contains(previous[next])) addressed.Add(previous[next]);
        return addressed;
    }

    /// <summary>Mutes the game's mixer while a video plays ahead of it.</summary>
    private void MuteGuest(bool mute)
    {
        // The mixer is touched only when the state changes.
        if (mute == _guestMuted) return;
        // The bus index is looked up once found; -1 means the bus is missing.
        if (_guestBus < 0) _guestBus = AudioServer.GetBusIndex("GuestAudio");
        // The bus may not exist yet; a later call tries again.
        if (_guestBus < 0) return;
        AudioServer.SetBusMute(_guestBus, mute);
        _guestMuted = mute;
    }
}
