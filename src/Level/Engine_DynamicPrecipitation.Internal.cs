/*
 * Holds the current look and the last counts, brightness and shelter version pushed to the
 * shaders; -1 marks a value as not yet sent.
 */
using Godot;
using Peldelix.Core;

namespace Peldelix.Level;

public partial class Engine_DynamicPrecipitation : Node3D
{
        public DynamicPrecipitationLook Look
        {
		get => _look;
		set
		{
			_look = value;
			ApplyLook();
			_rainCount = _snowCount = -1; // force per-layer retune
		}
	}


        private int _rainCount = -1;
        private int _snowCount = -1;
        private float _brightness = -1f;
        private DynamicPrecipitationLook _look = DynamicPrecipitationLook.Default;
        private int _shelterVersion = -1;
}
