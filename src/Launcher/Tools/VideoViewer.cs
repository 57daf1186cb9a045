/*
 * Runs a standalone Bink movie viewer as a Godot node. _Ready finds the game data, loads the video
 * library, gives it to the loader and registers that loader with ResourceLoader. It then builds a
 * shader-backed TextureRect with a caption and calls Show for the chosen movie. Show replaces the
 * decoder and calls Allocate, which sizes the Y, U and V byte buffers and their R8 textures and
 * binds them to the shader. _Process fills those same buffers from the decoder once per
 * movie-frame interval and re-uploads them. Keys either switch movies through Show or rewind the
 * decoder.
 */
using Godot;
using System;
using System.Collections.Generic;
using Peldelix.Core;
using Peldelix.Textures;
using Peldelix.Video;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Plays one shipped Bink movie on screen: the smoke test for the whole Bik1
/// decode path, and a demo of Godot presenting video frames rather than only
/// baking them.
///
/// The movie plays at its own frame rate in real time. Each <c>_Process</c> tick
/// pushes a wall clock; when a movie-frame interval has elapsed we decode one
/// frame and upload the three planes. The shader does the YUV->RGB.
///
/// It deliberately has no transport controls of its own. <c>N</c> and <c>P</c>
/// cycle movies, <c>Space</c> rewinds, <c>Esc</c> quits.
///
/// <para>Pick the movie with <c>PELDELIX_VIDEO</c> (a path fragment or file
/// name). <c>PELDELIX_VIDEO_VIEW_SHOT</c> writes a screenshot once a few frames
/// are up, for headless verification.</para>
/// </summary>
public partial class VideoViewer : Node
{
    /// <summary>
    /// Used only when PELDELIX_VIDEO is unset or empty.
    /// </summary>
    [Export] public string VideoPath { get; set; } = string.Empty;

    /// <summary>
    /// Movie names copied from the library. Show indexes this list, and _Ready quits before it can
    /// be empty.
    /// </summary>
    private readonly List<string> _catalogue = new();
    private int _index;

    private TextureRect? _view;
    private Label? _caption;
    private ShaderMaterial? _material;

    private Engine_BinkVideo? _video;
    private Engine_BinkDecoder? _decoder;
    /// <summary>
    /// Seconds built up since the last decoded frame. The remainder is kept, so the pace does not
    /// drift.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Frames shown since the last load or end-of-stream rewind. Used only to trigger the
    /// screenshot.
    /// </summary>
    private int _frame;

    private ImageTexture? _luma;
    private ImageTexture? _chromaU;
    private ImageTexture? _chromaV;
    /// <summary>
    /// Reused every tick as the decoder's output buffers. Allocate replaces them only when a movie
    /// is set up.
    /// </summary>
    private byte[] _y = Array.Empty<byte>();
    private byte[] _u = Array.Empty<byte>();
    private byte[] _v = Array.Empty<byte>();
    private string _shot = string.Empty;

    private Peldelix.Video.Engine_BnkVideoLoader? _loader;
    /// <summary>
    /// Starts as an empty instance, so the field is non-null even before _Ready replaces it.
    /// </summary>
    private Peldelix.Video.Engine_VideoLibrary _library = new();

    /// <inheritdoc />
    public override void _Ready()
    {
        _shot = OS.GetEnvironment("PELDELIX_VIDEO_VIEW_SHOT");

        string root = Engine_GameData.Resolve();
        if (root.Length == 0)
        {
            GD.Print("no game data; set PELDELIX_GAME_DATA.");
            GetTree().Quit(1);
            return;
        }

        _library = Peldelix.Video.Engine_VideoLibrary.Load(root);

        // Runs before the loader is registered and before the first Show, so loads can resolve
        // names against this library.
        Peldelix.Video.Engine_BnkVideoLoader.SetLibrary(_library);
        GD.Print($"[video-viewer] {_library.Count} movies in " +
                 $"{(_library.Directory.Length == 0 ? "(no videos folder)" : _library.Directory)}");
        if (_library.Count == 0)
        {
            GD.Print("no .bik files found.");
            GetTree().Quit(1);
            return;
        }

        _catalogue.AddRange(_library.Names);

        // The guard registers the format loader at most once per node.
        if (_loader == null)
        {
            _loader = new Peldelix.Video.Engine_BnkVideoLoader();
            ResourceLoader.AddResourceFormatLoader(_loader);
        }

        BuildScene();

        string wanted = OS.GetEnvironment("PELDELIX_VIDEO");
        if (wanted.Length == 0)
        {
            wanted = VideoPath;
        }

        if (wanted.Length != 0)
        {
            // The first case-insensitive substring match wins. With no match the viewer falls back
            // to the first movie.
            int found = _catalogue.FindIndex(p =>
                p.Contains(wanted, StringComparison.OrdinalIgnoreCase));
            _index = found >= 0 ? found : 0;
        }

        Show(_index);
    }

    private void BuildScene()
    {
        _material = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://src/Engine/video/bink_yuv.gdshader")
        };

        _view = new TextureRect
        {
            Name = "Video",
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Material = _material
        };
        _view.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_view);

        _caption = new Label { Position = new Vector2(12f, 8f) };
        _caption.AddThemeColorOverride("font_color", new Color(0.95f, 0.95f, 0.98f, 1f));
        _caption.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 1f));
        _caption.AddThemeConstantOverride("outline_size", 4);
        AddChild(_caption);
    }

    private void Show(int index)
    {
        // Wraps in both directions. With 5 movies, index -1 gives ((-1 % 5) + 5) % 5 = 4, and
        // index 5 gives 0.
        _index = ((index % _catalogue.Count) + _catalogue.Count) % _catalogue.Count;
        string name = _catalogue[_index];

        // The previous movie's decoder is released before a new one is made. A failed load leaves
        // _decoder null, which stops _Process.
        _decoder?.Dispose();
        _decoder = null;

        _video = ResourceLoader.Load<Engine_BinkVideo>(
            "game://art/videos/" + name + ".bik",
            null,
            ResourceLoader.CacheMode.Reuse);

        if (_video == null)
        {
            _caption!.Text = $"[{_index + 1}/{_catalogue.Count}] {name}\nFAILED to load";
            GD.Print($"[video-viewer] {name}: load failed");
            return;
        }

        _decoder = _video.CreateDecoder(out string reason);
        if (_decoder == null)
        {
            _caption!.Text = $"[{_index + 1}/{_catalogue.Count}] {name}\n{reason}";
            return;
        }

        Allocate(_decoder);
        _clock = 0;
        _frame = 0;

        _caption!.Text = $"[{_index + 1}/{_catalogue.Count}] {name}\n" +
                         $"{_video.Width}x{_video.Height}  {_video.FrameCount} frames  " +
                         $"{1.0 / _video.FrameSeconds:F2} fps  {_video.Duration:F1}s";

        GD.Print($"[video-viewer] {name}: {_video.Width}x{_video.Height}, " +
                 $"{_video.FrameCount} frames @ {1.0 / _video.FrameSeconds:F2} fps");
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        if (_decoder == null || _video == null)
        {
            return;
        }

        _clock += delta;
        if (_clock < _video.FrameSeconds)
        {
            return;
        }

        // At most one frame is decoded per tick. At 30 fps (about 0.0333 s) and a 0.016 s tick, a
        // frame is decoded about every second tick.
        _clock -= _video.FrameSeconds;

        // At end of stream the decoder rewinds. No frame is uploaded this tick, so the last
        // picture stays up.
        if (!_decoder.NextFrame(_y, _u, _v, out int cw, out int ch))
        {
            _decoder.Rewind();
            _frame = 0;
            return;
        }

        if (_luma != null && _chromaU != null && _chromaV != null)
        {
            Engine_TextureUpload.UpdateFromData(_luma, _video.Width, _video.Height, false,
                Godot.Image.Format.R8, _y);
            Engine_TextureUpload.UpdateFromData(_chromaU, cw, ch, false, Godot.Image.Format.R8, _u);
            Engine_TextureUpload.UpdateFromData(_chromaV, cw, ch, false, Godot.Image.Format.R8, _v);
        }

        _frame++;
        if (_frame == 30 && _shot.Length != 0)
        {
            // The deferred call runs after this tick's processing. The capture then reads the
            // viewport after frame 30 has been uploaded.
            CallDeferred(nameof(SaveShot));
        }
    }

    private void SaveShot()
    {
        Godot.Image image = GetViewport().GetTexture().GetImage();
        string? folder = System.IO.Path.GetDirectoryName(_shot);
        if (!string.IsNullOrEmpty(folder))
        {
            System.IO.Directory.CreateDirectory(folder);
        }
        // Prints the Error result of SavePng, then exits with code 0 whatever that result is.
        GD.Print($"[video-viewer] shot -> {_shot} ({image.SavePng(_shot)})");
        GetTree().Quit(0);
    }

    /// <summary>
    /// Sizes the three planes and wires their textures into the shader. Only
    /// called when the movie (and so its chroma size) changes.
    /// </summary>
    private void Allocate(Engine_BinkDecoder decoder)
    {
        if (decoder.Width <= 0 || decoder.Height <= 0)
        {
            return;
        }

        // Chroma is half size, rounded up. A 641x481 movie gets 321x241 U and V planes.
        int cw = (decoder.Width + 1) / 2;
        int ch = (decoder.Height + 1) / 2;

        _y = new byte[decoder.Width * decoder.Height];
        _u = new byte[cw * ch];
        _v = new byte[cw * ch];

        Godot.Image l = Godot.Image.CreateEmpty(decoder.Width, decoder.Height, false,
            Godot.Image.Format.R8);
        Godot.Image u = Godot.Image.CreateEmpty(cw, ch, false, Godot.Image.Format.R8);
        Godot.Image v = Godot.Image.CreateEmpty(cw, ch, false, Godot.Image.Format.R8);

        _luma = Engine_TextureUpload.CreateTexture(l, false);
        _chromaU = Engine_TextureUpload.CreateTexture(u, false);
        _chromaV = Engine_TextureUpload.CreateTexture(v, false);

        // The TextureRect needs a texture for its size and aspect. The shader does the colour by
        // sampling all three bound planes.
        _view!.Texture = _luma;
        _material!.SetShaderParameter("luma", _luma);
        // The V plane feeds chroma_r and the U plane feeds chroma_b, matching the usual Cr/Cb
        // roles.
        _material.SetShaderParameter("chroma_r", _chromaV);
        _material.SetShaderParameter("chroma_b", _chromaU);
    }

    /// <inheritdoc />
    public override void _UnhandledInput(InputEvent @event)
    {
        // Only key presses pass this check, so releases are ignored.
        if (@event is not InputEventKey key || !key.Pressed)
        {
            return;
        }

        switch (key.Keycode)
        {
            case Key.N:      Show(_index + 1); break;
            case Key.P:      Show(_index - 1); break;
            // Rewinds in place, leaving _clock and _frame as they are.
            case Key.Space:  _decoder?.Rewind(); break;
            case Key.Escape: GetTree().Quit(0); break;
        }
    }

    /// <inheritdoc />
    public override void _ExitTree()
    {
        // Releases the last decoder when the node leaves the tree.
        _decoder?.Dispose();
    }
}
