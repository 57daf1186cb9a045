using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Launcher.Core;

namespace Peldelix.Launcher;

/// <summary>
/// 1:1 port of <c>launcher-scene.cpp</c>
/// <c>initializeBackgrounds</c> / the selection loop in
/// <c>updateBackgroundSelection</c> (original lines 1009-1075 and 1129-1213).
///
/// Images come from the bundled Godot resources; when that directory
/// yields nothing, image files in an external directory (read from disk,
/// so no editor import is needed) are used instead.
/// </summary>
public sealed class BackgroundManager
{
	private readonly List<Texture2D> _textures = new();
	private readonly List<string> _credits = new();
	private readonly LauncherBackgrounds? _source;
	private readonly TextureRect _current;
	private readonly TextureRect _next;
	private readonly RandomNumberGenerator _random = new();

	private float _timer;
	private int _currentIndex;
	private int _nextIndex;
	private float _transitionDuration;

	/// <summary>The credit of the image on screen, empty when none applies
	/// (original lines 976-989).</summary>
	public string CurrentCredit { get; private set; } = string.Empty;

	/// <summary>The credit overlay's alpha (original lines 995-1007).</summary>
	public float CurrentCreditAlpha { get; private set; }

	private readonly float _minimumDuration;
	private readonly float _maximumDuration;
	private readonly float _fadeDuration;

	/// <param name="source">the directories and the credit dictionary
	/// (original lines 1009-1075); <c>null</c> selects the neutral fallback</param>
	public BackgroundManager(TextureRect current, TextureRect next, LauncherBackgrounds? source)
	{
		_source = source;
		_current = current;
		_next = next;
		_minimumDuration = LauncherTheme.BackgroundMinimumDuration;
		_maximumDuration = LauncherTheme.BackgroundMaximumDuration;
		_fadeDuration = LauncherTheme.BackgroundFadeDuration;
		_random.Randomize();
		_transitionDuration = NextDuration();
	}

	/// <summary>Whether at least one image was loaded
	/// (original <c>bg_current != nullptr</c>, line 1129).</summary>
	public bool HasBackgrounds => _textures.Count > 0;

	/// <summary>The randomised dwell time, drawn when the selection starts
	/// and again at every crossfade (original <c>getRandomFloat</c>,
	/// lines 1139-1141 and 1150-1152).</summary>
	private float NextDuration() =>
		_maximumDuration > _minimumDuration
			? _random.RandfRange(_minimumDuration, _maximumDuration)
			: _minimumDuration;

	private string CreditFor(string path)
	{
		string file = System.IO.Path.GetFileNameWithoutExtension(path);
		// Credits are keyed by file name without extension. For example, "dawn.png" looks up
		// "dawn".
		return _source != null && _source.Credits.TryGetValue(file, out string? credit)
			? credit
			: string.Empty;
	}

	/// <summary>
	/// Load the images and start the first selection; mirrors
	/// <c>initializeBackgrounds</c> plus the first part of
	/// <c>updateBackgroundSelection</c> (original lines 1129-1147).
	/// </summary>
	public void Initialize()
	{
		if (_source != null)
		{
			LoadBundled(_source.BundledDirectory);
			if (_textures.Count == 0)
			{
				LoadExternal(_source.ExternalDirectory);
			}
		}

		_timer = 0f;
		// The first picture is chosen at random, and the ones after it follow in name order. With
		// a single image, the next index stays equal to the current one.
		_currentIndex = _textures.Count > 0 ? _random.RandiRange(0, _textures.Count - 1) : 0;
		_nextIndex = _textures.Count > 1 ? (_currentIndex + 1) % _textures.Count : _currentIndex;

		// Always opaque over the oak stage: the main menu paints its tiling
		// background to the left, right and bottom of the art area, so the
		// canvas fading to transparent left the window borders showing
		// through (the original painted these sprites from a generated tick
		// texture, which was always opaque).
		_current.Texture = _textures.Count > 0 ? _textures[_currentIndex] : NeutralBackground();
		_current.Modulate = Colors.White;
		// With one image or none there is nothing to fade to, so the upper rect gets no texture.
		// Update never runs its fade in that case.
		_next.Texture = _textures.Count > 1 ? _textures[_nextIndex] : null;
		_next.Modulate = new Color(1f, 1f, 1f, 0f);

		// Original update_background_canvas followed by start_background_fade
		// (lines 976-1007): the first credit shows at once, at full strength.
		CurrentCredit = _credits.Count > 0 ? _credits[_currentIndex] : string.Empty;
		// An empty credit hides the overlay completely instead of drawing an empty label.
		CurrentCreditAlpha = CurrentCredit.Length == 0 ? 0f : 1f;
	}

	/// <summary>Cool grey vertical gradient of fixed height; its width
	/// stretches over the box it is given (original lines 1083-1111).</summary>
	private static Texture2D NeutralBackground()
	{
		var gradient = new Gradient();
		gradient.SetColor(0, LauncherTokens.OakRaised);
		gradient.SetColor(1, new Color(LauncherTokens.Oak, 1f).Darkened(0.35f));
		return new GradientTexture2D
		{
			Gradient = gradient,
			Width = 4,
			Height = 256,
			FillFrom = new Vector2(0.5f, 0f),
			FillTo = new Vector2(0.5f, 1f),
		};
	}

	private void LoadBundled(string directory)
	{
		if (directory.Length == 0)
		{
			return;
		}

		using var dir = DirAccess.Open(directory);
		if (dir == null)
		{
			return;
		}

		var found = new List<string>();
		dir.ListDirBegin();
		for (string entry = dir.GetNext(); entry.Length > 0; entry = dir.GetNext())
		{
			if (dir.CurrentIsDir())
			{
				continue;
			}

			string file = entry;
			if (file.EndsWith(".import", System.StringComparison.OrdinalIgnoreCase))
			{
				// Exported projects list imported images under their .import or .remap names. The
				// suffix is stripped so the resource loader gets the path it expects.
				file = file[..^".import".Length];
			}
			else if (file.EndsWith(".remap", System.StringComparison.OrdinalIgnoreCase))
			{
				file = file[..^".remap".Length];
			}

			// After stripping, the same picture can appear both by its own name and by its sidecar
			// name, so names are deduplicated regardless of case.
			if (IsImage(file) && !found.Contains(file, System.StringComparer.OrdinalIgnoreCase))
			{
				found.Add(file);
			}
		}

		dir.ListDirEnd();
		// Sorting gives a fixed cycling order. Listing order is not guaranteed.
		found.Sort(System.StringComparer.OrdinalIgnoreCase);
		foreach (string file in found)
		{
			string path = directory.TrimEnd('/') + "/" + file;
			var texture = ResourceLoader.Load<Texture2D>(
				path, cacheMode: ResourceLoader.CacheMode.Reuse);
			if (texture != null)
			{
				// A texture and its credit are added together, so the same index always refers to
				// both. A file that fails to load adds neither.
				_textures.Add(texture);
				_credits.Add(CreditFor(file));
			}
		}
	}

	private void LoadExternal(string root)
	{
		if (root.Length == 0 || !System.IO.Directory.Exists(root))
		{
			return;
		}

		string[] files = System.IO.Directory.GetFiles(root);
		System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
		foreach (string file in files)
		{
			if (!IsImage(file))
			{
				continue;
			}

			var image = Image.LoadFromFile(file);
			if (image != null)
			{
				_textures.Add(ImageTexture.CreateFromImage(image));
				_credits.Add(CreditFor(file));
			}
		}
	}

	private static bool IsImage(string path)
	{
		string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
		if (ext.EndsWith(".import", System.StringComparison.Ordinal))
		{
			return false;
		}

		return ext is ".png" or ".jpg" or ".jpeg" or ".bmp";
	}

	/// <summary>
	/// One frame of the selection loop (original lines 1158-1213): crossfade
	/// to the next image on the randomised interval, and derive both color
	/// alphas from how far the dwell has run out.  With one image or fewer
	/// nothing moves, as in the original.
	/// </summary>
	public void Update(float delta)
	{
		// Fewer than two images leaves the alphas exactly as Initialize set them.
		if (_textures.Count <= 1)
		{
			return;
		}

		_timer += delta;
		if (_timer >= _transitionDuration)
		{
			// The overshoot is carried over rather than reset to zero. For example, with a
			// duration of 8 and a timer of 8.03, the new dwell starts at 0.03. The next duration
			// is drawn only afterwards.
			_timer -= _transitionDuration;
			_transitionDuration = NextDuration();
			_currentIndex = _nextIndex;
			_nextIndex = (_nextIndex + 1) % _textures.Count;
			_current.Texture = _textures[_currentIndex];
			_next.Texture = _textures[_nextIndex];
		}

		// The fade takes up the last _fadeDuration seconds of each dwell. For example, with a
		// duration of 10, a fade of 2 and a timer of 9, fadeStart is 1, fadeIn is 0.5, and both
		// images show at half strength.
		float fadeStart = _timer - (_transitionDuration - _fadeDuration);
		float fadeIn = 1f;
		bool fading = false;
		// A zero fade skips the division, and the switch becomes a hard cut at the swap.
		if (fadeStart > 0f && _fadeDuration > 0f)
		{
			fadeIn = Mathf.Clamp(1f - fadeStart / _fadeDuration, 0f, 1f);
			fading = true;
		}

		float currentAlpha = fading ? fadeIn : 1f;
		float nextAlpha = fading ? 1f - fadeIn : 0f;
		_current.Modulate = new Color(1f, 1f, 1f, currentAlpha);
		_next.Modulate = new Color(1f, 1f, 1f, nextAlpha);

		// Original update_background_canvas + the fade update (lines 979-1007):
		// the credit follows whichever image is the more visible of the two.
		string currentCredit = _credits[_currentIndex];
		string nextCredit = _credits[_nextIndex];
		if (currentCredit.Length == 0 && nextCredit.Length == 0)
		{
			CurrentCredit = string.Empty;
			CurrentCreditAlpha = 0f;
		}
		else if (nextCredit.Length == 0)
		{
			CurrentCredit = currentCredit;
			CurrentCreditAlpha = currentAlpha;
		}
		else if (currentCredit.Length == 0)
		{
			CurrentCredit = nextCredit;
			CurrentCreditAlpha = nextAlpha;
		}
		else
		{
			// On a tie the current image keeps its credit, because the comparison is strict.
			bool nextWins = nextAlpha > currentAlpha;
			CurrentCredit = nextWins ? nextCredit : currentCredit;
			CurrentCreditAlpha = nextWins ? nextAlpha : currentAlpha;
		}
	}

	/// <summary>
	/// Release every image and credit while a full-screen game is mounted, so
	/// the stage paints nothing; <see cref="Resume"/> reloads them on return.
	/// </summary>
	public void Suspend()
	{
		_current.Texture = null;
		_next.Texture = null;
		_textures.Clear();
		_credits.Clear();
		CurrentCredit = string.Empty;
		CurrentCreditAlpha = 0f;
	}

	/// <summary>Reload and restart the selection loop once nothing has
	/// occupied the stage, as <see cref="Initialize"/> does at boot.</summary>
	public void Resume()
	{
		// Only a suspended manager, whose textures are empty, reloads here. If no images exist at
		// all, every call rebuilds the neutral gradient.
		if (_textures.Count == 0)
		{
			Initialize();
		}
	}
}
