using Godot;

namespace Peldelix.Lighting
{
    /// <summary>
    /// The one honest way a linear lighting quantity becomes an authored
    /// <see cref="Color"/>.
    /// </summary>
    public static class Engine_LightColour
    {
        // WHY: Fable authored lighting in sRGB. Godot stores a Color in
        // linear components, and the authored RGB of a pre-linearised light
        // lands on a darker encoding. Worlds without a skyline look dim.
        // A node cannot say it another way: every node's `light_color`,
        // `ambient_light_color`, and fog colour is a stored linear Color.

        private const float Encode_Threshold = 0.0031308f;
        private const float Encode_Toe = 12.92f;
        private const float Encode_Knee = 1.055f;
        private const float Encode_Power = 0.41666666f;
        private const float Encode_Offset = 0.055f;

        /// <summary>
        /// The encoded Color carrying this LINEAR authored colour. The
        /// inverse of Color.SrgbToLinear.
        /// </summary>
        public static Color ForGodot(Color linear)
        {
            // Alpha is passed through as-is; only the three colour channels take the sRGB encoding
            // curve.
            return new Color(Encode(linear.R), Encode(linear.G), Encode(linear.B), linear.A);
        }

        /// <summary>
        /// Give a light its authored colour together with its truth: the
        /// encoded <see cref="Color"/> the node stores and shades with, and
        /// the linear value every resource mirror reports, so that a second
        /// apply from a resource cannot read the stored value and encode it
        /// for the second time.
        /// </summary>
        public static void Apply(Light3D light, Color linear)
        {
            // The node stores the encoded colour it shades with. The linear original goes into
            // meta so Linear() can return it without decoding.
            light.LightColor = ForGodot(linear);
            light.SetMeta(LinearMeta, linear);
        }

        /// <summary>
        /// The authored linear colour of a light.
        /// </summary>
        public static Color Linear(Light3D light)
        {
            // A light never given a colour through Apply has no meta, so its stored LightColor is
            // returned as it stands.
            return light.HasMeta(LinearMeta) ? light.GetMeta(LinearMeta).AsColor() : light.LightColor;
        }

        /// <summary>
        /// The sRGB encoding curve, with 1/2.4 as the power. For example, linear 0.5 gives about
        /// 0.735 and linear 0.002 gives about 0.026.
        /// </summary>
        private static float Encode(float linear)
        {
            // Zero and negative inputs also take this linear toe, so they never reach Pow.
            if (linear <= Encode_Threshold)
            {
                return linear * Encode_Toe;
            }

            return Encode_Knee * Mathf.Pow(linear, Encode_Power) - Encode_Offset;
        }

        private static readonly StringName LinearMeta = "peldelix_linear_colour";
    }
}
