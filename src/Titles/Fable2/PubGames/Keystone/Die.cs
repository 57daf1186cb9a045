/*
 * Manages one animated die made of a clip attached under a parent clip and a matching shadow clip,
 * both at depth _id. SetRoll throws away the current clips and attaches a randomly chosen die
 * symbol, copying the old clip's position and scale onto it. It then calls SetFrame, which steps
 * both clips and uses the Sides row for Roll to set each face child. The position and scale
 * setters keep the die and shadow in step.
 */
using Peldelix.Titles.Fable2.PubGames.Framework;

namespace Peldelix.Titles.Fable2.PubGames.Keystone;

public sealed class Die : IAnimPos, IAnimScale, IAnimFrame
{
	private readonly IPubClip? _parent;
	private readonly IPubClip? _shadows;
	private readonly IPubRandom _random;
	private readonly int _id;
	private readonly float _x;
	private readonly float _y;
	private readonly float _xscale;
	private readonly float _yscale;
	private IPubClip? _die;
	private IPubClip? _shadow;

	public Die(int id, IPubClip? parent, IPubClip? shadows, float x, float y, float xscale, float yscale, IPubRandom random)
	{
		_id = id;
		_parent = parent;
		_shadows = shadows;
		_x = x;
		_y = y;
		_xscale = xscale;
		_yscale = yscale;
		_random = random;
		// SetRoll attaches the first clips here; until then _die and _shadow are null.
		SetRoll(random.Range(6) + 1);
	}

	/// <summary>
	/// Row Roll-1 gives the frame that SetFrame stops each child side0..side5 on; GetPreCheatRoll
	/// searches the last column.
	/// </summary>
	public static readonly int[][] Sides =
	[
		[
			5,
			4,
			1,
			6,
			3,
			2
		],
		[
			4,
			6,
			2,
			5,
			1,
			3
		],
		[
			1,
			2,
			3,
			4,
			5,
			6
		],
		[
			6,
			2,
			4,
			3,
			5,
			1
		],
		[
			3,
			6,
			5,
			2,
			1,
			4
		],
		[
			2,
			4,
			6,
			1,
			3,
			5
		]
	];

	public static readonly string[] DieNames = ["die1", "die2", "die3", "die4", "die5"];
	public static readonly string[] CheatNames = ["cheat0"];

	public int Roll { get; private set; }
	public IPubClip? Clip => _die;

	/// <summary>
	/// Returns the 1-based row whose last entry equals finalRoll; for finalRoll 5 only row index 5
	/// matches, so it returns 6. If no row matches, it returns 1.
	/// </summary>
	public static int GetPreCheatRoll(int finalRoll)
	{
		for (int i = 0; i < Sides.Length; i++)
		{
			if (Sides[i][5] == finalRoll)
			{
				return i + 1;
			}
		}

		return 1;
	}

	public void SetRoll(int roll, bool cheat = false, int frame = 0)
	{
		float x = _x;
		float y = _y;
		float xscale = _xscale;
		float yscale = _yscale;

		// A replacement clip takes the current clip's position and scale, not the constructor's
		// values.
		if (_die is not null)
		{
			x = _die.X;
			y = _die.Y;
			xscale = _die.XScale;
			yscale = _die.YScale;
			_die.RemoveMovieClip();
			_die = null;
		}

		if (_shadow is not null)
		{
			_shadow.RemoveMovieClip();
			_shadow = null;
		}

		// Cheat dice get no shadow, so _shadow stays null and the shadow setters skip it.
		if (cheat)
		{
			string dieName = CheatNames[_random.Range(CheatNames.Length)];
			_die = _parent.AttachMovie(dieName, "die" + _id, _id);
		}
		else
		{
			string dieName = DieNames[_random.Range(DieNames.Length)];
			_die = _parent.AttachMovie(dieName, "die" + _id, _id);
			_shadow = _shadows.AttachMovie(dieName + "shadow", "die" + _id, _id);
		}

		if (_die is not null)
		{
			_die.X = x;
			_die.Y = y;
			_die.XScale = xscale;
			_die.YScale = yscale;
		}

		if (_shadow is not null)
		{
			_shadow.X = x;
			_shadow.Y = y;
			_shadow.XScale = xscale;
			_shadow.YScale = yscale;
		}

		Roll = roll;
		// A frame below 1 means the die clip's last frame, or 1 when no clip was attached.
		if (frame < 1)
		{
			frame = _die?.TotalFrames ?? 1;
		}

		SetFrame(frame);

		IPubClip? center = _die?.GetChild("center");
		if (center is not null)
		{
			center.Visible = false;
		}
	}

	public void SetFrame(int frame)
	{
		_die?.GotoAndStop(frame);
		_shadow?.GotoAndStop(frame);

		// Faces are only set for a Roll that indexes a Sides row.
		if (_die is null || Roll < 1 || Roll > Sides.Length)
			return;

		int[] sides = Sides[Roll - 1];
		for (int i = 0; i < 6; i++)
			_die.GetChild("side" + i)?.GotoAndStop(sides[i]);
	}

	public int TotalFrames => _die?.TotalFrames ?? 0;

	/// <summary>
	/// Start position minus the center child's offset; with no clip or no center child, this is
	/// just _x.
	/// </summary>
	public float BaseX => _x - (_die?.GetChild("center")?.X ?? 0);

	public float BaseY => _y - (_die?.GetChild("center")?.Y ?? 0);

	public float X
	{
		get => _die?.X ?? _x;
		set => SetX(value);
	}

	public float Y
	{
		get => _die?.Y ?? _y;
		set => SetY(value);
	}

	public void SetX(float value)
	{
		if (_die is not null)
			_die.X = value;

		if (_shadow is not null)
			_shadow.X = value;
	}

	public void SetY(float value)
	{
		if (_die is not null)
			_die.Y = value;

		if (_shadow is not null)
			_shadow.Y = value;
	}

	public void SetXScale(float value)
	{
		if (_die is not null)
			_die.XScale = value;

		if (_shadow is not null)
			_shadow.XScale = value;
	}

	public void SetYScale(float value)
	{
		if (_die is not null)
			_die.YScale = value;

		if (_shadow is not null)
			_shadow.YScale = value;
	}

	public float Scale
	{
		// Reads only the horizontal scale, and 100 when no clip is attached.
		get => _die?.XScale ?? 100;
		set
		{
			SetXScale(value);
			SetYScale(value);
		}
	}
}
