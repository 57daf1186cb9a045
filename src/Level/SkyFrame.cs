using Peldelix.Core;
using Peldelix.Lighting;

namespace Peldelix.Level;

/// <summary>
/// One platform-neutral evaluation of the sky and light axes. All directions
/// point toward their emitting body; the scene boundary owns the Godot and
/// skydome conversions.
/// </summary>
public sealed class SkyFrame
{
    public float TimeOfDay { get; set; }
    public int Revision { get; set; }
    public float[] SunDirection { get; } = new float[3];
    public float[] MainLightDirection { get; } = new float[3];
    public float[] MoonDirection { get; } = new float[3];
    /// <summary>
    /// These defaults match the fallbacks CopyClamped uses for non-finite theme colours.
    /// </summary>
    public float[] SkyTop { get; } = [0.42f, 0.56f, 0.76f];
    public float[] SkyBottom { get; } = [0.55f, 0.60f, 0.65f];
    public float[] SkySunset { get; } = [1.00f, 0.47f, 0.22f];
    /// <summary>
    /// Filled as sun intensity, complementary bias, Rayleigh and Mie, in that order.
    /// </summary>
    public float[] SkyParams { get; } = new float[4];
    public float[] MainLightColour { get; } = [1f, 1f, 1f];
}

/// <summary>
/// Engine-independent time to sky/light transform.
/// </summary>
public static class Engine_SkyFrame
{
    /// <summary>
    /// Mirrors X only; Y and Z pass through.
    /// </summary>
    public static Godot.Vector3 ToGodot(float[] d) => new(-d[0], d[1], d[2]);

    /// <summary>
    /// Skydome basis: the Godot direction with its Y and Z components swapped.
    /// </summary>
    public static Godot.Vector3 ToDome(float[] d)
    {
        Godot.Vector3 godot = ToGodot(d);
        return new Godot.Vector3(godot.X, godot.Z, godot.Y);
    }

    public static Godot.Vector3 ToRegionLocal(float[] d)
    {
        return new Godot.Vector3(d[0], d[1], d[2]);
    }

    /// <summary>Allocate a fresh frame when no runtime frame is available.</summary>
    public static SkyFrame Evaluate(SkyTheme theme, float timeOfDay) =>
        EvaluateInto(theme, timeOfDay, new SkyFrame());

    /// <summary>
    /// Reusable allocation-free form. Frames retain the same arrays
    /// instead of constructing new vectors and colour lists.
    /// </summary>
    public static SkyFrame EvaluateInto(SkyTheme theme, float timeOfDay, SkyFrame frame)
    {
        frame.Revision++;
        // Non-finite time falls back to 0.5, and the floor subtraction then wraps the time into
        // [0,1), so 1.25 becomes 0.25 and -0.25 becomes 0.75.
        float time = float.IsFinite(timeOfDay) ? timeOfDay : 0.5f;
        time -= MathF.Floor(time);
        frame.TimeOfDay = time;

        CopyClamped(theme.SkyColour, frame.SkyTop, 0.42f, 0.56f, 0.76f);
        CopyClamped(theme.ComplementaryColour, frame.SkyBottom, 0.55f, 0.60f, 0.65f);
        CopyClamped(theme.SunsetColour, frame.SkySunset, 1.00f, 0.47f, 0.22f);
        // Unlike the sky colours, the main light colour is copied without finiteness or sign
        // checks.
        Array.Copy(theme.MainLightColour, frame.MainLightColour, 3);
        frame.SkyParams[0] = MathF.Max(theme.SunIntensity, 0f);
        frame.SkyParams[1] = Math.Clamp(theme.ComplementaryBias, 0f, 1.0f);
        frame.SkyParams[2] = MathF.Max(theme.Rayleigh, 0.05f);
        frame.SkyParams[3] = MathF.Max(theme.Mie, 0.05f);

        // The time factor applies only with a sun axis and a positive finite value. With factor 2,
        // time 0.25 gives a rigFraction of 0.5, which is a half turn of the rig.
        float factor = theme.HasSunAxis && float.IsFinite(theme.MainLightTimeFactor)
                       && theme.MainLightTimeFactor > 0f
            ? theme.MainLightTimeFactor
            : 1f;
        float rigFraction = time * factor;
        if (Engine_Title.Active == Engine_Title.Fable3)
        {
            EvaluateFable3Rig(theme, rigFraction, frame);
            return frame;
        }
        float fraction = rigFraction * MathF.PI * 2f;
        float sunElevation = (theme.HasSunAxis ? theme.SunAxisElevation : 26f) *
            (MathF.PI / 180f);
        float xyRotation = theme.LightRigXyRotation * (MathF.PI / 180f);
        float cycle = MathF.Cos(fraction), sine = MathF.Sin(fraction);
        float cosElevation = MathF.Cos(sunElevation), sinElevation = MathF.Sin(sunElevation);
        float cosRotation = MathF.Cos(xyRotation), sinRotation = MathF.Sin(xyRotation);

        if (!Engine_LightingFrame.ModernModel)
        {
            // The main light uses a blended degree elevation and the rig yaw.
            float mainElevationRadians = BlendElevation(theme, rigFraction) * (MathF.PI / 180f);
            // The day angle and rig yaw give the horizontal heading, while the vertical component
            // comes from the blended main elevation rather than the sun axis. The vertical
            // component is the second value passed to Normalise.
            float mainX = cycle * cosElevation * cosRotation - sine * sinRotation;
            float mainY = cycle * cosElevation * sinRotation + sine * cosRotation;
            float mainZ = MathF.Sin(mainElevationRadians);
            float mainScale = MathF.Cos(mainElevationRadians);
            Normalise(mainScale * mainX, mainZ, mainScale * mainY, frame.MainLightDirection);
        }
        else
            frame.MainLightDirection[0] = frame.MainLightDirection[1] = frame.MainLightDirection[2] = 0f;

        float sunYawRadians = xyRotation + theme.SunAxisXyRotation * (MathF.PI / 180f);
        float sunCos = MathF.Cos(sunYawRadians), sunSin = MathF.Sin(sunYawRadians);
        // The sun follows the day circle tilted by the axis elevation and yawed by the rig
        // rotation plus the sun-axis rotation. SunAxisZOffset is added to the vertical component
        // before normalising.
        Normalise(cycle * cosElevation * sunCos - sine * sunSin,
                  -cycle * sinElevation + theme.SunAxisZOffset,
                  cycle * cosElevation * sunSin + sine * sunCos,
                  frame.SunDirection);

        if (theme.HasMoonAxis)
        {
            // Negating the elevation flips the sign of the vertical term relative to the sun's
            // formula at the same angle.
            float moonElevation = -theme.MoonAxisElevation * (MathF.PI / 180f);
            float combinedYaw = (theme.MoonAxisXyRotation + theme.LightRigXyRotation) * (MathF.PI / 180f);
            float moonCos = MathF.Cos(moonElevation), moonSin = MathF.Sin(moonElevation);
            float moonDirCos = MathF.Cos(combinedYaw), moonDirSin = MathF.Sin(combinedYaw);
            Normalise(cycle * moonCos * moonDirCos - sine * moonDirSin,
                      -cycle * moonSin + theme.MoonAxisZOffset,
                      cycle * moonCos * moonDirSin + sine * moonDirCos,
                      frame.MoonDirection);
        }
        else
        {
            // Without a moon axis, the moon sits exactly opposite the sun.
            frame.MoonDirection[0] = -frame.SunDirection[0];
            frame.MoonDirection[1] = -frame.SunDirection[1];
            frame.MoonDirection[2] = -frame.SunDirection[2];
        }
        return frame;
    }

    private static void CopyClamped(float[] source, float[] target, float r, float g, float b)
    {
        // Non-finite channels take the given fallback, and finite negatives clamp to zero.
        target[0] = Finite(source[0], r);
        target[1] = Finite(source[1], g);
        target[2] = Finite(source[2], b);
    }

    private static float Finite(float value, float fallback) =>
        float.IsFinite(value) ? MathF.Max(value, 0f) : fallback;

    private static float BlendElevation(SkyTheme theme, float f)
    {
        // The float-to-int conversion truncates time-factor * 4 before
        // selecting the next sample.
        float normalised = f - MathF.Floor(f);
        // f is wrapped to [0,1) and split into four quarter segments, and the clamp guards against
        // a product that rounds up to 4. Segment 3 blends towards sample 0, so the elevation curve
        // loops over the day.
        int segment = (int)(normalised * 4f);
        segment = Math.Clamp(segment, 0, 3);
        float current = theme.MainLightElevation[segment];
        float next = theme.MainLightElevation[(segment + 1) % 4];
        float local = normalised - segment * 0.25f;
        // Cosine easing returns current at local 0 and next at local 0.25. With samples 10 and 30
        // and f of 0.125, cos(π/2) is 0 and the result is 20.
        return ((MathF.Cos(local * 4f * MathF.PI) * (current - next)) + (next + current)) * 0.5f;
    }

    private static void EvaluateFable3Rig(SkyTheme theme, float f, SkyFrame frame)
    {
        // Plain spherical directions: the heading comes from the day angle plus a yaw offset, the
        // pitch is the elevation, and vertical is the second component. The Z offsets are not
        // applied on this path.
        float angle = f * MathF.PI * 2f;
        float mainAngle = angle + theme.LightRigXyRotation * (MathF.PI / 180f);
        float mainPitch = BlendElevation(theme, f) * (MathF.PI / 180f);
        if (!Engine_LightingFrame.ModernModel)
        {
            Normalise(MathF.Cos(mainPitch) * MathF.Cos(mainAngle), MathF.Sin(mainPitch),
                      MathF.Cos(mainPitch) * MathF.Sin(mainAngle), frame.MainLightDirection);
        }
        else
            frame.MainLightDirection[0] = frame.MainLightDirection[1] = frame.MainLightDirection[2] = 0f;

        float sunAngle = angle + theme.SunAxisXyRotation * (MathF.PI / 180f);
        // The sun elevation defaults to 70 degrees here, against 26 on the other path.
        float sunPitch = (theme.HasSunAxis ? theme.SunAxisElevation : 70f) * (MathF.PI / 180f);
        Normalise(MathF.Cos(sunPitch) * MathF.Cos(sunAngle), MathF.Sin(sunPitch),
                  MathF.Cos(sunPitch) * MathF.Sin(sunAngle), frame.SunDirection);
        if (theme.HasMoonAxis)
        {
            float pitch = angle + theme.MoonAxisXyRotation * (MathF.PI / 180f);
            float elevation = theme.MoonAxisElevation * (MathF.PI / 180f);
            Normalise(MathF.Cos(elevation) * MathF.Cos(pitch), MathF.Sin(elevation),
                      MathF.Cos(elevation) * MathF.Sin(pitch), frame.MoonDirection);
        }
        else
        {
            frame.MoonDirection[0] = -frame.SunDirection[0];
            frame.MoonDirection[1] = -frame.SunDirection[1];
            frame.MoonDirection[2] = -frame.SunDirection[2];
        }
    }

    private static void Normalise(float x, float y, float z, float[] target)
    {
        float length = MathF.Sqrt(x * x + y * y + z * z);
        // A near-zero vector is stored unscaled, so a zero input yields zeros instead of NaN.
        if (length > 1e-6f)
        {
            x /= length; y /= length; z /= length;
        }
        target[0] = x; target[1] = y; target[2] = z;
    }
}
