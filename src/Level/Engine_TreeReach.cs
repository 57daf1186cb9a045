using Godot;
using System;
using System.Linq;
using Peldelix.Core;
using Peldelix.Models;
using Peldelix.AndroidRuntime;

namespace Peldelix.Level
{
	/// <summary>
	/// Settings for placed trees' far models: how far the far-model reach goes,
	/// the LOD bias applied to far models, and the handover scale.
	/// </summary>
	public static class Engine_TreeReach
	{
		public const string TreeFarReachKey = "tree_far_reach";
		public const string TreeFarModelMeta = "tree_far_model";
		public const string TreeLodBiasKey = "tree_lod_bias";
		public const string TreeHandoverKey = "tree_handover_scale";

		/// <summary>
		/// Lowest distance, in metres, the handover may be scaled down to.
		/// </summary>
		public const float HandoverFloorMetres = 40f;

		/// <summary>True when something is drawing the billboards: the classic
		/// ladder, or the card impostors standing in for it.</summary>
		public static bool BillboardsDrawn => Engine_ClassicBillboards.Available || AndroidTreeCards.On;

		/// <summary>True when placed trees borrow the far model for the current
		/// billboard and card settings.</summary>
		public static bool PlacedTreeBorrowsFarModel => PlacedTreeBorrows(Engine_ClassicBillboards.Available, AndroidTreeCards.On, AndroidTreeCards.StartScaleChosen);

		public static bool PlacedTreeBorrows(bool classic, bool cards, float startScale)
		{
			return !classic && (!cards || AndroidTreeCardMaths.StartScale(startScale) > 1f);
		}

		/// <summary>Re-reads the reach, the bias and the handover scale when
		/// one of their keys changes; any other key is ignored and nothing is
		/// written.</summary>
		internal static bool RefreshLive(string name)
		{
			if (!name.Equals(TreeFarReachKey, System.StringComparison.OrdinalIgnoreCase)
				&& !name.Equals(TreeLodBiasKey, System.StringComparison.OrdinalIgnoreCase)
				&& !name.Equals(TreeHandoverKey, System.StringComparison.OrdinalIgnoreCase)) return false;
			// All three settings are re-read whichever key changed. Key matching ignores case.
			TreeFarReach = ReadTreeFarReach();
			TreeLodBias = ReadTreeLodBias();
			TreeHandover = ReadTreeHandover();
			return true;
		}

		/// <summary>
		/// The tree reach in metres; 0 when the configured value is not a
		/// positive finite number.
		/// </summary>
		public static float TreeFarReach { get; private set; } = ReadTreeFarReach();

		/// <summary>
		/// The LOD bias for far models, from 0.1 to 4.0.
		/// </summary>
		public static float TreeLodBias { get; private set; } = ReadTreeLodBias();

		/// <summary>
		/// The placed-tree handover scale, from 0.25 to 1.
		/// </summary>
		public static float TreeHandover { get; private set; } = ReadTreeHandover();

		/// <summary>
		/// Mark a placed-tree instance as far-model.
		/// </summary>
		internal static void StampFarModel(GeometryInstance3D node, PropRole role, bool hasLod)
		{
			if (role == PropRole.Lod || !hasLod) node.SetMeta(TreeFarModelMeta, true);
		}

		/// <summary>
		/// Applies <see cref="TreeLodBias"/> to an instance marked as far model.
		/// </summary>
		internal static void ApplyLodBias(GeometryInstance3D instance)
		{
			// Writes only when the bias differs, skipping redundant writes.
			if (instance.HasMeta(TreeFarModelMeta) && instance.LodBias != TreeLodBias) instance.LodBias = TreeLodBias;
		}

		static float ReadTreeLodBias()
		{
			try
			{
				float value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), TreeLodBiasKey, 0.65f);
				// NaN or non-positive values fall back to 0.65. Anything else is clamped.
				return float.IsFinite(value) && value > 0f ? Mathf.Clamp(value, 0.1f, 4f) : 0.65f;
			}
			catch (Exception) { return 0.65f; }
		}

		static float ReadTreeFarReach()
		{
			try
			{
				float value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), TreeFarReachKey, 400f);
				// A non-positive or non-finite value gives 0, which CapTreeReach treats as no cap.
				// A failed read falls back to 400.
				return value > 0f && float.IsFinite(value) ? value : 0f;
			}
			catch (Exception) { return 400f; }
		}

		/// <summary>
		/// Scales the handover by <paramref name="scale"/>, floored so the
		/// handover distance does not drop below <see cref="HandoverFloorMetres"/>.
		/// </summary>
		internal static (float[] band, float[] stated) ScaleHandover(float[] band, float[] stated, float scale)
		{
			// Negated comparisons also reject NaN. A scale of 1 or more, or arrays shorter than
			// six and three entries, leave the inputs unchanged.
			if (!(scale > 0f) || !(scale < 1f) || band.Length < 6 || stated.Length < 3) return (band, stated);

			// The handover start is band[0]/0.875 when band[1] is positive, or band[3] for the
			// two-phase form (band[5] == 2). Otherwise it is 0, and nothing is scaled.
			float start = band[1] > 0f ? band[0] / 0.875f
				: band[5] == 2f ? band[3] : 0f;
			if (!(start > 0f)) return (band, stated);
			// Raises the scale so start*scale stays at or above the floor. Example: start 100 and
			// scale 0.25 give max(0.25, 40/100) = 0.4, so the start becomes 40 m. A start under 40
			// m pushes the scale to 1.
			scale = Mathf.Max(scale, Mathf.Min(1f, HandoverFloorMetres / start));
			// At or above the floor the scale changes nothing: return the bands
			// untouched, without cloning.
			if (!(scale < 1f)) return (band, stated);

			// Clones before writing, so the caller's arrays are never modified.
			band = (float[])band.Clone();
			stated = (float[])stated.Clone();

			if (band[1] > 0f)
			{
				float fadeStart = Mathf.Max(band[0] - stated[0], 0f);
				// Multiplying band[0] and dividing band[1] by the same scale scales band[0] +
				// 1/band[1] by that scale.
				band[0] = band[0] * scale;
				band[1] = band[1] / scale;
				stated[0] = Mathf.Max(0f, band[0] - fadeStart);
			}
			else if (band[5] == 2f && band[3] > 0f)
			{
				// Two-phase: the same handover applied to the bound's distance.
				float fadeStart = Mathf.Max(stated[2] - band[3], 0f);
				band[3] = band[3] * scale;
				band[4] = band[4] / scale;
				stated[2] = band[3] + fadeStart;
			}

			return (band, stated);
		}

		internal static (float[] band, float[] stated) CapTreeReach(float[] band, float[] stated, float reach)
		{
				if (!(reach > 0f) || !float.IsFinite(reach) || band.Length < 6 || stated.Length < 3 || !(band[3] > reach))
				return (band, stated);
			// This is the end of the near fade, band[0] + 1/band[1], taken after any handover
			// scaling. That is why Cap scales first.
			float floorDistance = band[1] > 0f ? band[0] + 1f / band[1] : 0f;
			// The cap never pulls band[3] below reach or below the near-fade end divided by 0.875.
			float floor = Mathf.Max(reach, floorDistance / 0.875f);
			if (!(floor < band[3])) return (band, stated);
			float fadeStart = Mathf.Max(stated[2] - band[3], 0f);
			band = (float[])band.Clone();
			band[3] = floor;
			// Sets the fade width to 12.5% of the cap. Example: reach 400 and band[3] 600 give
			// band[4] = 0.02, so the fade ends at 450.
			band[4] = 1f / (0.125f * floor);
			stated = (float[])stated.Clone();
			// Keeps the existing offset of stated[2] above band[3].
			stated[2] = floor + fadeStart;
			return (band, stated);
		}

		static float ReadTreeHandover()
		{
			try
			{
				float value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), TreeHandoverKey, 1f);
				// At 1, ScaleHandover returns the bands untouched.
				return float.IsFinite(value) ? Mathf.Clamp(value, 0.25f, 1f) : 1f;
			}
			catch (Exception) { return 1f; }
		}

		internal static (float[] band, float[] stated) Cap(float[] band, float[] stated)
		{
			return Cap(band, stated, TreeHandover, TreeFarReach);
		}

		internal static (float[] band, float[] stated) Cap(float[] band, float[] stated, float scale, float reach)
		{
			var scaled = ScaleHandover(band, stated, scale);
			band = scaled.band;
			stated = scaled.stated;
			return CapTreeReach(band, stated, reach);
		}
	}

	/// <summary>
	/// Writes the far-sway distance for trees to the shader global
	/// <c>fable_tree_sway_far</c>.
	/// </summary>
	public static class Engine_TreeSwayFar
	{
		/// <summary>0 is the default and what an invalid write restores; positive
		/// metres is the reach.</summary>
		public const string Key = "prop_sway_far_metres";

		public static float Reach(float metres)
		{
			if (!(metres > 0f) || !float.IsFinite(metres)) return 0f;
			return metres;
		}

		public static void Apply()
		{
			float value = 0f;
			try { value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), Key, 0f); } catch (Exception) { }
			RenderingServer.GlobalShaderParameterSet(Global, Engine_TreeSwayFar.Reach(value));

			// Subscribes only once. The handler calls Apply again, which rewrites the global
			// without adding another subscription.
			if (_hooked) return;
			_hooked = true;
			Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
			{
				if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase)) Apply();
			};
		}

		static readonly StringName Global = "fable_tree_sway_far";
		static bool _hooked;
	}
}
