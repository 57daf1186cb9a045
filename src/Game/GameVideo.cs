using Godot;
using System;
using System.Collections.Generic;

namespace Peldelix.Game;
using Peldelix.Core;
using Peldelix.Audio;
using Peldelix.Host;
using Peldelix.Textures;
using Peldelix.Video;

/// <summary>
/// Plays the guest's Bink movies: full screen on a <c>CanvasLayer</c> above the
/// game, or inside a <c>SubViewport</c> whose texture the game image shows when
/// the guest plays the movie in an element of its own.
/// </summary>
public partial class GameVideo : Node
{
    [Signal] public delegate void MovieStartedEventHandler(int frames);
    [Signal] public delegate void MovieFinishedEventHandler();

    /// <summary>
    /// Raised with the requested bytes whenever the guest asks for a movie.
    /// </summary>
    public Action<byte[]> GuestRequested { get; set; }

    bool _startingAhead;
    bool _playingAhead;
    readonly List<byte[]> _ahead = new();

    /// <summary>
    /// A movie started through <see cref="PlayAhead"/> is still playing.
    /// </summary>
    public bool PlayingAhead => _playingAhead && _decoder != null;
    static ulong _lastPlayingFrame;

    static readonly bool FollowGuestSkip;
    static readonly bool VideoSkip;
    static readonly float VideoSkipAfter;

    /// <summary>Remembers bytes that are played ahead, so the guest asking for
    /// them later does not show them again.</summary>
    public void ExpectAhead(byte[] bik) => _ahead.Add(bik);

    /// <summary>
    /// Plays a movie before the guest asks for it, with its first audio track.
    /// </summary>
    public void PlayAhead(byte[] bik)
    {
        // While this flag is up, TakenAhead neither raises GuestRequested nor matches the bytes
        // against the ahead list, so the movie played ahead is not refused as already shown.
        _startingAhead = true;
        StartVideo(bik);
        _startingAhead = false;
        _playingAhead = _decoder != null;
        // StartSound may already have opened sound from the guest's stated tracks. Only when it
        // did not does this fall back to one selected entry, 0.
        if (_decoder == null || _soundPlayback != null || _decoder.AudioTrackCount == 0) return;

        _trackSelect[0] = 0;
        if (_decoder.SelectAudio(_trackSelect, 1) == 0 || _decoder.AudioRate == 0) return;
        _sound.Stream = new AudioStreamGenerator { MixRate = _decoder.AudioRate, BufferLength = SoundBufferSeconds };
        _sound.Play();
        _soundPlayback = _sound.GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    /// <summary>
    /// True when the guest asks for a movie that was already played ahead.
    /// </summary>
    bool TakenAhead(byte[] requested)
    {
        // A null request is never matched, and it still reaches StartVideo, which then stops the
        // current movie.
        if (_startingAhead || requested == null) return false;
        // This is raised for every guest request, including one that is then found among the
        // movies played ahead.
        GuestRequested?.Invoke(requested);
        foreach (var expected in _ahead)
            if (expected.AsSpan().SequenceEqual(requested))
            {
                GD.Print($"[game-video] the guest asked for a video played ahead ({requested.Length} bytes); not shown again");
                return true;
            }
        // A request not played ahead will replace the decoder, so the movie started ahead is no
        // longer the one playing.
        _playingAhead = false;
        return false;
    }

    public bool IsPlaying => _decoder != null;

    /// <summary>
    /// A movie played within the last <paramref name="frames"/> Engine frames.
    /// </summary>
    public static bool PlayedWithin(ulong frames)
    {
        // Zero means no movie has played yet. Example: last played at frame 1000, now 1003, frames
        // 5 gives 3 < 5, so true.
        return _lastPlayingFrame != 0 && Engine.GetProcessFrames() - _lastPlayingFrame < frames;
    }

    public int MoviesFinished { get; private set; }
    public int MoviesRequested { get; private set; }
    public int MoviesSkipped { get; private set; }
    public int EmbedOrdinal { get; set; } = -1;

    static GameVideo()
    {
        // An unset variable reads as empty, so following the guest's skip is on unless the value
        // is exactly "0".
        FollowGuestSkip = OS.GetEnvironment("PELDELIX_VIDEO_FOLLOW_SKIP") != "0";
        var config = Engine_PeldelixConfig.Read(out _);
        VideoSkip = Engine_PeldelixConfig.Bool(config, "video_skip", true);
        // Skipping is armed only after the movie has played this long.
        VideoSkipAfter = Engine_PeldelixConfig.Float(config, "video_skip_after", 0.35f);
    }

    public bool Skip(string reason)
    {
        if (_decoder == null) return false;
        _decoder.Dispose();
        _decoder = null;
        _view.Visible = false;
        _backdrop.Visible = false;
        StopSound();
        MoviesSkipped++;
        // Zero means the guest had no live player left to release.
        uint releasedPlayer = HostBridge.FinishMovie();
        GD.Print($"[game-video] skipped ({reason})" + (releasedPlayer != 0
            ? $"; retired the guest's player 0x{releasedPlayer:X8}"
            : "; NO LIVE GUEST PLAYER — the guest had already retired it"));
        EmitSignal(SignalName.MovieFinished);
        return true;
    }

    public override void _Ready()
    {
        // Layer 10 draws above canvas layers with lower numbers, including the default layer 0.
        var layer = new CanvasLayer { Name = "VideoLayer", Layer = 10 };
        AddChild(layer);

        // Solid black under the frame.
        var backdrop = new ColorRect
        {
            Name = "VideoBackdrop",
            Color = Colors.Black,
        };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(backdrop);
        _backdrop = backdrop;

        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://src/Engine/video/bink_yuv.gdshader") };
        _view = new TextureRect
        {
            Name = "VideoView",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Material = _material,
            Visible = false,
        };
        _view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_view);

        _sound = new AudioStreamPlayer { Name = "VideoSound" };
        AddChild(_sound);

        // Rendering stays disabled until a movie plays embedded; _Process switches the mode.
        _embedded = new SubViewport
        {
            Name = "VideoEmbed",
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            RenderTargetClearMode = SubViewport.ClearMode.Always,
            TransparentBg = false,
            Disable3D = true,
            // Sized at the first frame, when the dimensions are real.
            Size = new Vector2I(2, 2),
        };
        AddChild(_embedded);
        _embeddedView = new TextureRect
        {
            Name = "EmbedView",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Material = _material,
        };
        _embeddedView.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _embedded.AddChild(_embeddedView);
    }

    /// <summary>
    /// The embedded movie's texture while a movie plays inside a guest element,
    /// otherwise null.
    /// </summary>
    public Texture2D FrameTexture => (_decoder != null && EmbedOrdinal >= 0) ? _embedded.GetTexture() : null;

    public override void _Process(double delta)
    {
        using (Engine_FramePhases.Measure("gamevideo"))
        {
            if (_decoder != null) _lastPlayingFrame = Engine.GetProcessFrames();

            // The backdrop copies the view's visibility from the previous tick, so it can lag by
            // one frame.
            _backdrop.Visible = _view.Visible;
            var subviewportMode = _decoder != null && EmbedOrdinal >= 0
                ? SubViewport.UpdateMode.Always : SubViewport.UpdateMode.Disabled;
            if (_embedded.RenderTargetUpdateMode != subviewportMode)
                _embedded.RenderTargetUpdateMode = subviewportMode;

            // Without a host ABI nothing below runs: no new requests, no frame advance, no skip.
            if (!HostBridge.TryGetAbiVersion().HasValue) return;

            byte[] requested = HostBridge.GetRequestedVideo(out uint requestSerial, _lastRequest);
            // A changed serial is a new open, even when the bytes match the last ones.
            if (requestSerial != _lastRequest)
            {
                _lastRequest = requestSerial;
                string guestPath = HostBridge.GetRequestedVideoName(out _);
                if (guestPath.Length != 0)
                    // Bytes resolved from the guest's own file name take precedence.
                    if (ResolveMovie(guestPath) is { } asked)
                        requested = asked;

                if (_decoderIsHost && HasHostMovie)
                    // The host's embedded movie is playing; the guest's open waits
                    // until the guest states where it wants its movie.
                    _heldGuestOpen = requested;
                else StartVideo(requested);
            }

            // The held open waits until the guest's answer is known. Then it plays if full screen
            // or once the host movie is gone, and is dropped otherwise.
            if (_heldGuestOpen is { } held && StatedFullscreenIfKnown() is { } stated)
            {
                _heldGuestOpen = null;
                if (stated || !HasHostMovie) StartVideo(held);
                else GD.Print("[game-video] the guest's own preview open is dropped — the host names the card's movie");
            }

            AdvanceVideo(delta);

            // Player skip, polled: a mouse click or the A button, each only after
            // it was seen released during this movie and after VideoSkipAfter.
            if (VideoSkip && _decoder != null && !HasHostMovie && OnVideoLayer())
            {
                // The clock only runs while the movie is skippable on the full-screen layer.
                _skipPlayClock += delta;
                bool mouse = Input.IsMouseButtonPressed(MouseButton.Left);
                bool accept = GameInput.AHeld;
                // Unfocused, the press belongs to another application.
                if (!GetWindow().HasFocus()) { _skipMouseArmed = false; _skipAArmed = false; }
                else
                {
                    // A button held from before the movie started cannot skip it until it has been
                    // released once.
                    if (!mouse) _skipMouseArmed = true;
                    if (!accept) _skipAArmed = true;
                    if (_skipPlayClock >= VideoSkipAfter)
                    {
                        if ((_skipMouseArmed && mouse) || (_skipAArmed && accept))
                            Skip(_skipMouseArmed && mouse ? "player: mouse" : "player: A");
                    }
                }
            }

            // The element hosting the movie went away: stop the movie with it.
            bool wasEmbedded = EmbedOrdinal >= 0;
            // The host's movie stops once it is detached. A guest movie stops when it was embedded
            // last tick, no longer is, and is not full screen.
            if (_decoder != null &&
                ((_decoderIsHost && !HasHostMovie) ||
                 (_wasEmbedded && !wasEmbedded && !_decoderIsHost && !StatedFullscreen())))
            {
                GD.Print("[game-video] the element hosting the movie is gone — stopped");
                StopVideo();
            }
            // This is stored after the test, so the comparison above always sees the previous
            // tick's value.
            _wasEmbedded = wasEmbedded;
        }
    }

    /// <summary>
    /// Whether the guest's movie is full screen; true when nothing is known.
    /// </summary>
    public bool StatedFullscreen() => StatedFullscreenIfKnown() ?? true;

    /// <summary>
    /// What the guest has stated (<see cref="Peldelix.Host.HostBridge.GetMovieRect"/>):
    /// true when its movie rect is at least three quarters of the guest screen
    /// wide, false when it is smaller, true with no rect while the movie state
    /// is idle, and no answer otherwise.
    /// </summary>
    public bool? StatedFullscreenIfKnown()
    {
        // The threshold is 1280 × 0.75 = 960: a width of 960 counts as full screen and 959 does
        // not. Abs lets a negative width count by its size.
        if (HostBridge.GetMovieRect() is { } rect) return Math.Abs(rect.Size.X) >= GuestScreenWidth * 0.75f;
        return HostBridge.MovieState() == 0 ? true : null;
    }

    /// <summary>The same test, false when the guest has stated no rect.</summary>
    bool GuestStatesFullscreen()
        => HostBridge.GetMovieRect() is { } rect && Math.Abs(rect.Size.X) >= GuestScreenWidth * 0.75f;

    /// <summary>
    /// Whether the full-screen layer may show the movie: never for the host's
    /// embedded movie, and for an embedded guest movie only when the guest
    /// states a full-screen rect.
    /// </summary>
    bool OnVideoLayer() => !_decoderIsHost && (EmbedOrdinal >= 0
        ? GuestStatesFullscreen() : StatedFullscreen());

    /// <summary>
    /// Plays the named movie inside the guest element <paramref name="ordinal"/>.
    /// A movie the library does not hold leaves the embedding off.
    /// </summary>
    public void PlayEmbedded(string path, int ordinal)
    {
        // Empty means the caller has not learned what the element holds yet.
        if (path.Length == 0) return;
        // The comparison ignores case, so a path differing only in case does not restart the
        // movie.
        if (string.Equals(path, _hostMovie, StringComparison.OrdinalIgnoreCase))
        {
            // The same file keeps playing; only the element changes.
            EmbedOrdinal = ordinal;
            return;
        }
        // The path is recorded even when the file is missing, so a repeat call with it takes the
        // branch above instead of reading the library again.
        if (ResolveMovie(path) is not { } bytes)
        {
            _hostMovie = path;
            return;
        }
        // This is set before StartVideo so StartSound sees HasHostMovie and leaves the embedded
        // movie silent.
        _hostMovie = path;
        EmbedOrdinal = ordinal;
        StartVideo(bytes);
        // StartVideo may decline the request.
        _decoderIsHost = _decoder != null;
        // The host's embedded movie never shows on the full-screen layer.
        _view.Visible = false;
    }

    /// <summary>Stops the embedded movie.</summary>
    public void StopEmbedded()
    {
        // With nothing embedded, no stop and no MovieFinished signal happen.
        if (_hostMovie.Length == 0) return;
        _hostMovie = string.Empty;
        EmbedOrdinal = -1;
        StopVideo();
    }

    /// <summary>
    /// Forgets the embedded movie without stopping the decoder.
    /// </summary>
    public void DetachHostMovie()
    {
        _hostMovie = string.Empty;
        EmbedOrdinal = -1;
    }

    public bool HasHostMovie => _hostMovie.Length != 0;

    /// <summary>
    /// The bytes of the movie the guest names. Null when the library has no such file.
    /// </summary>
    byte[] ResolveMovie(string guestPath)
    {
        // The library is loaded on the first lookup and kept afterwards.
        _library ??= Engine_VideoLibrary.Load(Engine_GameData.Resolve());
        var bytes = _library.Read(guestPath);
        if (bytes == null) GD.PushWarning($"[game-video] the guest asked for '{guestPath}', " +
                                          $"which is not in {_library.Directory}");
        else GD.Print($"[game-video] guest asked for '{guestPath}'");
        return bytes;
    }

    void StartVideo(byte[] requested)
    {
        // This test comes first so a movie already played ahead keeps playing instead of being
        // disposed.
        if (TakenAhead(requested)) return;
        if (_decoder != null)
            GD.Print($"[game-video] movie {MoviesRequested} was cut short — the guest opened " +
                     "another before this one reached its last frame");
        _decoder?.Dispose();
        _decoder = null;
        _decoderIsHost = false;
        _view.Visible = false;
        StopSound();
        // A null or empty request only stops the current movie.
        if (requested == null || requested.Length == 0) return;

        _decoder = Engine_BinkDecoder.Open(requested, out string error);
        if (_decoder == null)
        {
            GD.PushWarning($"[game-video] could not decode the guest's movie: {error}");
            return;
        }
        // If allocation fails the textures stay null. The movie then still advances and sounds,
        // but AdvanceVideo uploads no picture.
        Allocate(_decoder);
        StartSound();
        _frameClock = 0;
        // Both skip inputs must be seen released again within this movie.
        _skipMouseArmed = false;
        _skipAArmed = false;
        _skipPlayClock = 0;
        MoviesRequested++;
        // For example, FrameSeconds of 1/30 logs 30.00 fps.
        GD.Print($"[game-video] playing {_decoder.Width}x{_decoder.Height}, {_decoder.FrameCount} frames @ {1d / _decoder.FrameSeconds:F2} fps");
        EmitSignal(SignalName.MovieStarted, _decoder.FrameCount);
    }

    void StopVideo()
    {
        _decoder?.Dispose();
        _decoder = null;
        _decoderIsHost = false;
        _view.Visible = false;
        StopSound();
        EmitSignal(SignalName.MovieFinished);
    }

    TextureRect _view;
    ShaderMaterial _material;
    Engine_BinkDecoder _decoder;
    uint _lastRequest;
    double _frameClock;
    bool _skipMouseArmed;
    bool _skipAArmed;
    double _skipPlayClock;

    /// <summary>
    /// Visual frames pushed so far.
    /// </summary>
    int _shownFrames;
    byte[] _y = Array.Empty<byte>();
    byte[] _u = Array.Empty<byte>();
    byte[] _v = Array.Empty<byte>();
    int _allocatedWidth;
    int _allocatedHeight;
    bool _reportedInvalidTextures;

    /// <summary>
    /// The most frames one late tick decodes to catch up.
    /// </summary>
    const int MaxCatchUpFrames = 4;

    ImageTexture _luma;
    ImageTexture _chromaU;
    ImageTexture _chromaV;
    SubViewport _embedded;
    TextureRect _embeddedView;
    ColorRect _backdrop;
    const float GuestScreenWidth = 1280f;
    /// <summary>The playing movie is the host's embedded movie.</summary>
    bool _decoderIsHost;
    /// <summary>
    /// A guest open held while the host's embedded movie plays.
    /// </summary>
    byte[] _heldGuestOpen;

    /// <summary>
    /// The path of the embedded movie, empty when there is none.
    /// </summary>
    string _hostMovie = string.Empty;
    bool _wasEmbedded;

    Engine_VideoLibrary _library;

    AudioStreamPlayer _sound;
    AudioStreamGeneratorPlayback _soundPlayback;
    const float SoundBufferSeconds = 0.5f;
    Vector2[] _soundPush = Array.Empty<Vector2>();
    /// <summary>
    /// The buffer holds interleaved stereo, two floats per frame, so at most 8192 frames.
    /// </summary>
    readonly float[] _soundPcm = new float[16384];
    readonly uint[] _trackIds = new uint[8];
    readonly int[] _trackSelect = new int[8];
    readonly float[] _trackVolumes = new float[8];

    /// <summary>
    /// Pushes the decoder's audio into the playback's free room, with the
    /// guest's per-track volumes applied.
    /// </summary>
    void PumpSound()
    {
        if (_decoder == null || _soundPlayback == null) return;
        // The front gain for the active output channel count scales every track's guest volume.
        float gain = HostBridge.AudioFrontGain((uint)Engine_AudioOutput.ActiveOutputChannels);
        // Re-read per frame: the guest changes the volume mid-play.
        HostBridge.GetMovieSound(_trackIds, _trackVolumes, out int tracks);
        for (int i = 0; i < tracks; i++)
            _decoder.SetAudioVolume((int)_trackIds[i], _trackVolumes[i] * gain);
        // The loop ends once the playback has no room or the decoder has no audio ready.
        while (true)
        {
            // Pull only as much as the playback has room for.
            int room = _soundPlayback.GetFramesAvailable();
            int frames = room > 0 ? _decoder.TakeAudio(_soundPcm, room) : 0;
            if (frames <= 0) return;
            // PushBuffer sends the whole array, so its length must equal the frames taken.
            if (_soundPush.Length != frames) _soundPush = new Vector2[frames];
            for (int i = 0; i < frames; i++) _soundPush[i] = new Vector2(_soundPcm[i * 2], _soundPcm[i * 2 + 1]);
            _soundPlayback.PushBuffer(_soundPush);
        }
    }

    /// <summary>
    /// Selects the tracks the guest states for this movie and starts the playback.
    /// </summary>
    void StartSound()
    {
        // Any stream left from the previous movie is stopped first.
        StopSound();
        if (_decoder == null || HasHostMovie || _decoder.AudioTrackCount == 0) return;

        // No answer or zero tracks is the game asking for silence.
        if (!HostBridge.GetMovieSound(_trackIds, _trackVolumes, out int tracks) || tracks == 0)
        {
            GD.Print("[game-video] sound: the guest opened this movie silent");
            return;
        }
        // SelectAudio takes int ids, so the guest's uint ids are copied over.
        for (int i = 0; i < tracks; i++) _trackSelect[i] = (int)_trackIds[i];
        int selected = _decoder.SelectAudio(_trackSelect, tracks);
        string ids = string.Join(",", _trackIds[..tracks]);
        if (selected == 0 || _decoder.AudioRate == 0)
        {
            GD.PushWarning($"[game-video] sound: the guest stated track ids {ids} and the " +
                           $"file carries none of them ({_decoder.AudioTrackCount} tracks)");
            return;
        }
        _sound.Stream = new AudioStreamGenerator { MixRate = _decoder.AudioRate, BufferLength = SoundBufferSeconds };
        _sound.Play();
        _soundPlayback = _sound.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        GD.Print($"[game-video] sound: track ids {ids} stated, {selected} of {tracks} in the " +
                 $"file ({_decoder.AudioTrackCount} tracks), {_decoder.AudioRate} Hz");
    }

    void StopSound()
    {
        _soundPlayback = null;
        _sound.Stop();
    }

    /// <summary>
    /// Decodes the frames due since the last tick, up to <see cref="MaxCatchUpFrames"/>,
    /// and uploads the last one.
    /// </summary>
    void AdvanceVideo(double delta)
    {
        if (_decoder == null) return;
        _frameClock += delta;
        // Before a frame is due, only sound is fed.
        if (_frameClock < _decoder.FrameSeconds) { PumpSound(); return; }

        int w = 0, h = 0, frames = 0;
        bool ended = false;
        // The guest's skip is checked only on ticks where a frame is due.
        if (FollowGuestSkip && HostBridge.MovieState() == HostBridge.MoviePlayback.EndedByGuest)
        {
            Skip("the guest skipped it");
            return;
        }
        // Example at 30 fps with a 0.2 s tick: six frames are due, four are decoded, and 0.067 s
        // is left over.
        while (_frameClock >= _decoder.FrameSeconds && frames < MaxCatchUpFrames)
        {
            _frameClock -= _decoder.FrameSeconds;
            if (!_decoder.NextFrame(_y, _u, _v, out w, out h)) { ended = true; break; }
            frames++;
        }
        PumpSound();
        // A backlog still left after the catch-up cap is dropped rather than chased on later
        // ticks.
        if (_frameClock >= _decoder.FrameSeconds) _frameClock = 0;

        // The host's movie ends without FinishMovie, MovieFinished or a finished count.
        if (ended && (HasHostMovie || _decoderIsHost))
        {
            // The host's embedded movie ended: the element's still stands again.
            _decoder.Dispose();
            _decoder = null;
            _decoderIsHost = false;
            _view.Visible = false;
            GD.Print("[game-video] embedded preview finished — the still stands");
            return;
        }
        // An embedded guest movie that is not full screen loops.
        if (ended && EmbedOrdinal >= 0 && !GuestStatesFullscreen()) { ReportLoop(); _decoder.Rewind(); _frameClock = 0; return; }
        if (ended)
        {
            _decoder.Dispose(); _decoder = null; _view.Visible = _backdrop.Visible = false;
            MoviesFinished++;
            // Only a guest movie ending on its own releases the guest's player.
            uint releasedPlayer = HostBridge.FinishMovie();
            GD.Print("[game-video] finished" + (releasedPlayer != 0
                ? $"; retired the guest's player 0x{releasedPlayer:X8}" : string.Empty));
            EmitSignal(SignalName.MovieFinished);
            return;
        }
        // With no new frame decoded, the last uploaded frame stays on screen.
        if (frames == 0) return;

        if (_luma == null || _chromaU == null || _chromaV == null) return;
        if (Engine_RdHealth.IsDeviceLost ||
            !IsTextureReady(_luma, "GameVideo.AdvanceVideo.luma") ||
            !IsTextureReady(_chromaU, "GameVideo.AdvanceVideo.chromaU") ||
            !IsTextureReady(_chromaV, "GameVideo.AdvanceVideo.chromaV"))
        {
            if (!_reportedInvalidTextures)
            {
                _reportedInvalidTextures = true;
                GD.PushWarning("[game-video] video GPU texture RD handle is invalid; stopping movie playback");
            }
            Skip("video GPU texture unavailable");
            return;
        }
        // Luma is uploaded at the movie's full size, and chroma at the w × h the decoder returned.
        Engine_TextureUpload.UpdateFromData(_luma, _decoder.Width, _decoder.Height, false, Godot.Image.Format.R8, _y);
        Engine_TextureUpload.UpdateFromData(_chromaU, w, h, false, Godot.Image.Format.R8, _u);
        Engine_TextureUpload.UpdateFromData(_chromaV, w, h, false, Godot.Image.Format.R8, _v);
        // One frame, two places: the embedded view and, when allowed, the
        // full-screen layer.
        _embeddedView.Texture = _luma;
        // This is re-evaluated every frame, so the layer follows changes in the guest's stated
        // rect.
        _view.Visible = OnVideoLayer();

        _shownFrames++;

        // Diagnostics: the env var names a file the 40th shown frame is saved to.
        string shotPath = OS.GetEnvironment("PELDELIX_VIDEO_FRAME_SHOT");
        // _shownFrames is never reset, so only the 40th frame since this node started is saved.
        if (shotPath.Length != 0 && _shownFrames == 40)
            CallDeferred(MethodName.SaveShot, shotPath);
    }

    /// <summary>
    /// Logs, once per started movie, why a movie looped.
    /// </summary>
    int _reportedLoop = -1;
    void ReportLoop()
    {
        // The log appears once for each started movie, keyed by the request count.
        if (_reportedLoop == MoviesRequested) return;
        _reportedLoop = MoviesRequested;
        var rect = HostBridge.GetMovieRect();
        string size = rect is { } r
            ? $"stated rect {r.Position.X},{r.Position.Y} {r.Size.X}x{r.Size.Y} (fullscreen needs width >= {GuestScreenWidth * 0.75f})"
            : "NO STATED RECT (no live guest player)";
        GD.Print($"[game-video] movie {MoviesRequested} reached its last frame and LOOPED — " +
                 $"embedOrdinal {EmbedOrdinal}, {size}, guest says {HostBridge.MovieState()}");
    }

    void SaveShot(string path)
    {
        var image = GetViewport().GetTexture().GetImage();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        GD.Print($"[game-video] frame shot -> {path} ({image.SavePng(path)})");
    }

    /// <summary>
    /// Validates a video output texture before use.
    /// </summary>
    static bool IsTextureReady(ImageTexture tex, string context = "GameVideo.IsTextureReady")
    {
        // A lost device counts as not ready without checking the handle.
        if (tex == null || Engine_RdHealth.IsDeviceLost) return false;
        return Engine_RdHealth.CheckTextureValid(tex.GetRid(), context, true);
    }

    /// <summary>
    /// (Re)allocates the upload textures to the movie's real size, reusing them
    /// when the size is unchanged and they are still valid.
    /// </summary>
    void Allocate(Engine_BinkDecoder decoder)
    {
        // A zero size keeps the current textures.
        if (decoder.Width <= 0 || decoder.Height <= 0) return;
        if (Engine_RdHealth.IsDeviceLost) return;

        // Chroma planes are half size, rounded up: 641×361 gives 321×181.
        int halfW = (decoder.Width + 1) / 2;
        int halfH = (decoder.Height + 1) / 2;

        // The reuse path still resizes the embed and rebinds the view, because a new movie starts
        // here.
        if (decoder.Width == _allocatedWidth && decoder.Height == _allocatedHeight &&
            _luma != null && _chromaU != null && _chromaV != null &&
            IsTextureReady(_luma, "GameVideo.Allocate.reuseLuma") &&
            IsTextureReady(_chromaU, "GameVideo.Allocate.reuseChromaU") &&
            IsTextureReady(_chromaV, "GameVideo.Allocate.reuseChromaV") &&
            _y != null && _u != null && _v != null)
        {
            _embedded.Size = new Vector2I(decoder.Width, decoder.Height);
            _view.Texture = _luma;
            _reportedInvalidTextures = false;
            return;
        }

        _y = new byte[decoder.Width * decoder.Height];
        _u = new byte[halfW * halfH];
        _v = new byte[halfW * halfH];

        var lumaImage = Godot.Image.CreateEmpty(decoder.Width, decoder.Height, false, Godot.Image.Format.R8);
        var chromaUImage = Godot.Image.CreateEmpty(halfW, halfH, false, Godot.Image.Format.R8);
        var chromaVImage = Godot.Image.CreateEmpty(halfW, halfH, false, Godot.Image.Format.R8);
        _luma = Engine_TextureUpload.CreateTexture(lumaImage, false);
        _chromaU = Engine_TextureUpload.CreateTexture(chromaUImage, false);
        _chromaV = Engine_TextureUpload.CreateTexture(chromaVImage, false);
        if (!IsTextureReady(_luma, "GameVideo.Allocate.luma") ||
            !IsTextureReady(_chromaU, "GameVideo.Allocate.chromaU") ||
            !IsTextureReady(_chromaV, "GameVideo.Allocate.chromaV"))
        {
            if (!_reportedInvalidTextures)
            {
                _reportedInvalidTextures = true;
                GD.PushWarning("[game-video] GPU texture allocation failed (device lost or out of memory); skipping video playback");
            }
            // Null textures make AdvanceVideo skip uploads, and zeroed sizes force a fresh
            // allocation next time.
            _luma = _chromaU = _chromaV = null;
            _allocatedWidth = _allocatedHeight = 0;
            return;
        }

        _allocatedWidth = decoder.Width;
        _allocatedHeight = decoder.Height;
        _reportedInvalidTextures = false;
        _embedded.Size = new Vector2I(decoder.Width, decoder.Height);
        _view.Texture = _luma;
        _material.SetShaderParameter("luma", _luma);
        // The V plane feeds chroma_r and the U plane feeds chroma_b, following the Cr/Cb pairing
        // of YUV.
        _material.SetShaderParameter("chroma_r", _chromaV);
        _material.SetShaderParameter("chroma_b", _chromaU);
    }

    public override void _ExitTree()
    {
        // The decoder is disposed when the node leaves the tree.
        _decoder?.Dispose();
    }
}
