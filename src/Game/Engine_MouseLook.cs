using Godot;

namespace Peldelix.Game
{
    /// <summary>
    /// Mouse Look between the host and the guest: the host posts look in degrees, the guest takes it
    /// and absorbs it into its camera pose a few ticks later. What is posted and not yet absorbed is
    /// still owed to the look, and the drawn camera is turned by it about the look's pivot, so the
    /// screen answers the mouse at once.
    /// Yaw is positive to the right, pitch positive downwards (as mouse motion posts them). Mode 0
    /// is no look, mode 3 the look that also pitches.
    /// </summary>
    public sealed class Engine_MouseLook
    {
        /// <summary>Degrees of look for one pixel of mouse motion at sensitivity 1.</summary>
        public const float DegreesPerPixel = 0.1f;

        public double Posted { get; private set; }
        public double Taken { get; private set; }
        public double Absorbed { get; private set; }
        public double PostedPitch { get; private set; }
        public double TakenPitch { get; private set; }
        public double AbsorbedPitch { get; private set; }
        public float Factor { get; private set; } = 1f;
        /// <summary>The look's pivot: X is how far ahead of the camera, in metres.</summary>
        public Vector3 PivotOffsets { get; private set; }
        public int Mode { get; private set; }
        public float PitchLimit { get; private set; }
        /// <summary>The manipulated hero, or 0 for an ordinary look.</summary>
        public uint Aim { get; private set; }

        /// <summary>The turn still owed to the look, in degrees.</summary>
        public double Outstanding => (Posted - Absorbed) * Factor;

        public double OutstandingPitch => (PostedPitch - AbsorbedPitch) * Factor;

        /// <summary>Mouse motion in pixels as look degrees (x yaw, y pitch).</summary>
        public static Vector2 Degrees(Vector2 relative, float sensitivity, bool invertX)
        {
            Vector2 degrees = relative * DegreesPerPixel * sensitivity;
            if (invertX)
            {
                degrees.X = -degrees.X;
            }
            return degrees;
        }

        /// <summary>Refreshes only the amounts posted so far.</summary>
        public void ObservePosted(double posted, double postedPitch)
        {
            Posted = posted;
            PostedPitch = postedPitch;
        }

        /// <summary>
        /// Takes a whole posted look. Returns the yaw (about) and pitch (adopted) the guest absorbed
        /// since the last observation: the pose on screen already showed them as outstanding, so the
        /// caller turns its older poses by them.
        /// </summary>
        public (double About, double Adopted) Observe(double posted, double taken, double absorbed,
            double postedPitch, double takenPitch, double absorbedPitch,
            float factor, Vector3 pivot, int mode, float pitchLimit, uint aim)
        {
            // A new mode starts its own count: nothing absorbed under another mode turns the line.
            double about = mode == Mode ? (absorbed - Absorbed) * factor : 0.0;
            double adopted = mode == Mode && mode == 3 ? (absorbedPitch - AbsorbedPitch) * factor : 0.0;
            Posted = posted;
            Taken = taken;
            Absorbed = absorbed;
            PostedPitch = postedPitch;
            TakenPitch = takenPitch;
            AbsorbedPitch = absorbedPitch;
            Factor = factor;
            PivotOffsets = pivot;
            Mode = mode;
            PitchLimit = pitchLimit;
            Aim = aim;
            return (about, adopted);
        }

        /// <summary>The point a pose turns about under a mode: its pivot ahead of the camera.</summary>
        public static Vector3 PivotFor(Transform3D anchor, int mode, Vector3 pivotOffsets)
            => mode == 0 ? anchor.Origin : anchor.Origin - anchor.Basis.Z.Normalized() * pivotOffsets.X;

        /// <summary>The turn for a yaw to the right and, in mode 3, a pitch downwards.</summary>
        public static Basis Rotation(Transform3D anchor, int mode, double yawDegrees, double pitchDegrees)
        {
            if (mode == 0)
            {
                return Basis.Identity;
            }
            Basis turn = new Basis(Vector3.Up, -Mathf.DegToRad((float)yawDegrees));
            if (mode == 3 && pitchDegrees != 0.0)
            {
                Vector3 right = (turn * anchor.Basis.X).Normalized();
                turn = new Basis(right, -Mathf.DegToRad((float)pitchDegrees)) * turn;
            }
            return turn;
        }

        /// <summary>
        /// The outstanding pitch held so the drawn pose plus it stays within the pitch limit
        /// (degrees either side of level); a limit of 0 holds nothing.
        /// </summary>
        public static double BoundPitch(Transform3D drawn, double outstandingPitch, float pitchLimit)
        {
            if (pitchLimit <= 0f)
            {
                return outstandingPitch;
            }
            Vector3 forward = -drawn.Basis.Z.Normalized();
            double down = -Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(forward.Y, -1f, 1f)));
            return System.Math.Clamp(outstandingPitch, -pitchLimit - down, pitchLimit - down);
        }

        /// <summary>The pivot and turn the outstanding look gives a drawn pose.</summary>
        public (Vector3 Point, Basis Turn) Ahead(Transform3D drawn)
        {
            double pitch = Mode == 3 ? BoundPitch(drawn, OutstandingPitch, PitchLimit) : 0.0;
            return (PivotFor(drawn, Mode, PivotOffsets), Rotation(drawn, Mode, Outstanding, pitch));
        }

        /// <summary>The drawn pose turned by the outstanding look about its pivot.</summary>
        public Transform3D DrawAhead(Transform3D drawn)
        {
            var (point, turn) = Ahead(drawn);
            return new Transform3D(turn * drawn.Basis, point + turn * (drawn.Origin - point));
        }
    }
}
