// One player's screen toward black and back over a span of time. Player 1 or player 2
// covers that player's screen; player 0 is the same state written to both.
namespace Peldelix.Ui;

public static class Engine_UiModFade
{
    public sealed class Fade
    {
        /// <summary>Where the screen is right now, 0 clear to 1 black.</summary>
        public float Alpha;

        /// <summary>Where the record says it is going.</summary>
        public float Target;

        /// <summary>The per-second rate: the distance left divided by the span. Zero: take
        /// the target at once.</summary>
        public float Rate;

        /// <summary>The span as it was asked, kept for the projection.</summary>
        public float Seconds;
    }

    /// <summary>Players 1 and 2; player 0 in a request is the same state written to both.</summary>
    private static readonly Fade[] _fades = [new(), new()];

    /// <summary>A fade request, player 0 standing for both screens. False only for a player
    /// that isn't a screen at all. The span is capped at 600 seconds; a zero, negative or
    /// non-finite span takes the target at once.</summary>
    public static bool Request(int player, bool toBlack, float seconds)
    {
        // Player 0 writes both slots.
        if (player is not (0 or 1 or 2)) return false;

        // For example, 2 stays 2, 1000 becomes 600, and NaN, -1 or 0 become 0.
        float span = float.IsFinite(seconds) && seconds > 0 ? MathF.Min(seconds, 600f) : 0f;
        for (int slot = 1; slot <= 2; slot++)
        {
            if (player != 0 && player != slot) continue;
            var fade = _fades[slot - 1];
            fade.Target = toBlack ? 1f : 0f;
            fade.Seconds = span;
            // The rate comes from the distance left. From 0.5 toward 1 over 2 seconds it is 0.25
            // per second, so reversing partway still takes the full span.
            float left = MathF.Abs(fade.Target - fade.Alpha);
            // A gap under 0.0001, or a span of 0, snaps to the target.
            fade.Rate = span > 0 && left > 0.0001f ? left / span : 0f;
            if (fade.Rate == 0f) fade.Alpha = fade.Target;
        }

        return true;
    }

    /// <summary>Takes each screen toward its target, rate per second times the time passed.</summary>
    public static void Advance(double delta)
    {
        // A negative delta moves nothing.
        float step = (float)Math.Max(0, delta);
        foreach (var fade in _fades)
        {
            if (fade.Alpha == fade.Target) continue;
            // A zero rate with a gap left snaps to the target. Min and Max keep the fade from
            // passing the target.
            float travel = fade.Rate > 0 ? fade.Rate * step : float.PositiveInfinity;
            fade.Alpha = fade.Target > fade.Alpha
                ? Math.Min(fade.Target, fade.Alpha + travel)
                : Math.Max(fade.Target, fade.Alpha - travel);
        }
    }

    /// <summary>Where this player's screen is, 0 clear to 1 black; any other player reads 0.</summary>
    public static float AlphaFor(int player)
    {
        return player is 1 or 2 ? _fades[player - 1].Alpha : 0f;
    }

    /// <summary>The fade's state for one player's screen — position, destination, span —
    /// as the projection records it; player 0 and anything off the rule read all-clear.</summary>
    public static (float Alpha, float Target, float Seconds) Describe(int player)
        => player is 1 or 2 ? (_fades[player - 1].Alpha, _fades[player - 1].Target, _fades[player - 1].Seconds)
        : (0f, 0f, 0f);

    /// <summary>Whether either screen is covered at all.</summary>
    public static bool Covers => _fades[0].Alpha > 0.002f || _fades[1].Alpha > 0.002f;

    public static void Clear()
    {
        // The screens turn clear at once, with no fade.
        foreach (var fade in _fades) { fade.Alpha = fade.Target = 0f; fade.Rate = 0f; fade.Seconds = 0f; }
    }

    /// <summary>A direction word: "1" and the black words are true, "0" and the clear words
    /// false, anything else null.</summary>
    public static bool? ToBlack(string direction) => direction.Trim().ToLowerInvariant() switch
    {
        "to_black" or "to black" or "out" or "black" or "true" or "1" => true,
        "clear" or "false" or "from_black" or "from black" or "in" or "0" => false,
        _ => null
    };
}
