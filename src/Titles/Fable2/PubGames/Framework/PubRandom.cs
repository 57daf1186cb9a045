namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// The real generator, not a stub: an xorshift sequence from the given seed,
/// with a fixed non-zero state substituted for a zero seed.
/// </summary>
public sealed class PubRandom : IPubRandom
{
    private ulong _state;

    /// <summary>
    /// An all-zero xorshift state stays zero forever, so a zero seed is replaced.
    /// </summary>
    public PubRandom(ulong seed) => _state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

    public double NextDouble()
    {
        _state ^= _state << 13;
        _state ^= _state >> 7;
        _state ^= _state << 17;
        // The top 53 bits scaled by 2^-53 give a value in [0, 1) that never reaches 1.0.
        return (_state >> 11) * (1.0 / (1UL << 53));
    }
}

/// <summary>
/// Replays a recorded draw sequence, wrapping around at its end.
/// </summary>
public sealed class PubScriptedRandom : IPubRandom
{
    private readonly double[] _values;
    private int _index;

    public PubScriptedRandom(params double[] values)
    {
        // An empty list replays 0.0 on every draw.
        _values = values.Length == 0 ? new[] { 0.0 } : values;
    }

    public double NextDouble()
    {
        double value = _values[_index % _values.Length];
        _index++;
        return value;
    }
}
