using Godot;

namespace Peldelix.Animations;

/// <summary>
/// A shape of the control and velocity spaces: a magnitude interval and an angle interval in degrees.
/// </summary>
public readonly record struct LocomotionArea(LocomotionRange Magnitude, LocomotionRange Angle)
{
    /// <summary>
    /// The area that marks a field as not set; see <see cref="IsPresent"/>.
    /// </summary>
    public static readonly LocomotionArea Disabled = new(new LocomotionRange(-1f, -1f), new LocomotionRange(-181f, 181f));

    /// <summary>Whether a state set this field; <see cref="Disabled"/> means it did not.</summary>
    public bool IsPresent => !Equals(Disabled);

    /// <summary>
    /// Magnitude gate then angular gate. The angle is in radians and is compared strictly against the
    /// angle bounds converted from degrees.
    /// </summary>
    public bool Contains(float magnitude, float angleRadians)
    {
        // A magnitude range with both bounds negative does not limit the magnitude.
        if (Magnitude.Min >= 0f || Magnitude.Max >= 0f)
        {
            if (!Magnitude.Contains(magnitude))
            {
                return false;
            }
        }

        // The bounds are strict. The Disabled bounds of -181 and 181 degrees admit every angle
        // from -180 to 180 degrees, so an unset area, whose magnitude is not limited, accepts such
        // input.
        return angleRadians > Mathf.DegToRad(Angle.Min) && angleRadians < Mathf.DegToRad(Angle.Max);
    }
}
