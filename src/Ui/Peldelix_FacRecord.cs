/*
 * Plain data holders: a FacRecord keeps its source lines plus at most one optional UV, text and
 * light sub-record each, and is marked closed unless set otherwise; the UV record derives its
 * bounds from an origin and an extent.
 */
namespace Peldelix.Ui;


public sealed class FacUvRecord
{
        public int StableId;

        public uint TextureHash;

        public float Du;

        public float Dv;

        public float U0;

        public float V0;


        public int DetailMapMode;

        public int SecondaryTexture;

        public float VertexLane3;

        public string[] Extra = new string[] { "0", "0", "0" };


        public string Field12 = "0.0";


        public float R,G,B;


        public float UMin => this.U0;


        public float UMax => this.U0 + this.Du;


        /// <summary>
        /// The V bounds are flipped against 1: with V0 = 0.25 and Dv = 0.5, VMin is 0.25 and VMax
        /// is 0.75.
        /// </summary>
        public float VMin => 1.0f - this.V0 - this.Dv;


        public float VMax => 1.0f - this.V0;

}

public sealed class FacTextRecord
{
        public int StableId;

        public string Text = string.Empty;


        public int WrapMode;

        public int Size;

        public float BoxWidth;

        public float BoxHeight;

        public int HorzAlign;

        public int VertAlign;

        public int Style;


        public float R,G,B;


        /// <summary>
        /// Only the exact string "-" counts as empty; the default empty Text does not.
        /// </summary>
        public bool IsEmpty => this.Text == "-";

}

public sealed class FacLightRecord
{
        public int StableId;

        public float R,G,B;

}

public sealed class FacRecord
{
        public string[] Lines = null!;

        public FacUvRecord? Uv;

        public FacTextRecord? Text;

        public FacLightRecord? Light;
        public bool Closed = true;
}
