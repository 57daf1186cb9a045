using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Peldelix.Level;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools;

public partial class LevelViewer : Node3D
{
	/// <summary>Reads the screen shadow mask and cascade 0 back from the GPU and writes both next to the shot. It also
	/// reports the cascade's coverage, what it draws, and the shadow test at a few points in front of the camera.</summary>
	private void ShadowProbe()
	{
		var mrid = Engine_ClassicScreenShadow.Mask.TextureRdRid;
		if (mrid.IsValid)
		{
			var ms = Engine_ClassicScreenShadow.Size;
			if (ms.X > 0)
			{
				var mrd = RenderingServer.GetRenderingDevice();
				if (mrd != null)
				{
					byte[] mb = mrd.TextureGetData(mrid, 0);
					// Image.CreateFromData needs exactly w*h bytes for L8, so any extra bytes in
					// the readback are cut off.
					if (mb.Length >= ms.X * ms.Y)
					{
						var mimg = Image.CreateFromData(ms.X, ms.Y, false, Image.Format.L8,
							mb[..(ms.X * ms.Y)]);
						var mout = _shotPath.Replace(".png", "_mask.png");
						mimg.SavePng(mout);
						GD.Print($"[level-viewer] shadow probe: screen mask {ms.X}x{ms.Y} written to {mout}");
					}
				}
			}
		}
		var csm = Engine_ClassicShadows.Instance;
		if (csm == null)
		{
			GD.Print("[level-viewer] shadow probe: no cascades");
			return;
		}
		var ctex = csm.CascadeTexture(0) as Texture2Drd;
		var crd = ctex != null ? RenderingServer.GetRenderingDevice() : null;
		if (ctex == null || crd == null)
		{
			GD.Print("[level-viewer] shadow probe: cascade 0 is not a device texture");
			return;
		}
		byte[] craw = crd.TextureGetData(ctex.TextureRdRid, 0);
		// Cascade 0 is read as 1024 square at 4 bytes per texel. A shorter readback stops here
		// rather than reading out of range.
		int cw = 1024, ch = cw;
		if (craw.Length < cw * ch * 4)
		{
			GD.Print($"[level-viewer] shadow probe: cascade 0 returned {craw.Length} bytes");
			return;
		}
		double mean = 0; float max = 0; int covered = 0;
		// Statistics use every 4th texel on both axes, giving 256 x 256 = 65,536 samples; n below
		// is that count.
		for (int y = 0; y < ch; y += 4)
		{
			for (int x = 0; x < cw; x += 4)
			{
				float v = SampleFloat(x, y, craw, cw);
				mean += v; max = MathF.Max(max, v);
				if (v > 0) covered++;
			}
		}
		int n = (cw / 4) * (ch / 4);
		GD.Print($"[level-viewer] shadow probe: cascade 0 {cw}x{ch}, mean {mean / n:0.0000}, max {max:0.0000}, covered {100.0 * covered / n:0.0}%");
		var cimg = Image.CreateEmpty(cw, ch, false, Image.Format.L8);
		for (int y = 0; y < ch; y++)
		{
			for (int x = 0; x < cw; x++)
			{
				// Each texel is divided by the max so the image spans the full grey range. A max
				// of 0 writes an all-black image instead of dividing by zero.
				float v = max > 0f ? SampleFloat(x, y, craw, cw) / max : 0f;
				cimg.SetPixel(x, y, new Color(v, v, v));
			}
		}
		var cout = _shotPath.Replace(".png", "_cascade0.png");
		cimg.SavePng(cout);
		GD.Print("[level-viewer] shadow probe: cascade 0 written to " + cout);
		uint cullMask = csm.CascadeCamera(0).CullMask;
		var casters = new Dictionary<string, int>();
		foreach (Node node in GetTree().Root.FindChildren("*", "VisualInstance3D", true, false))
		{
			if (node is VisualInstance3D vi && vi.IsVisibleInTree() && (vi.Layers & cullMask) != 0
				&& vi is GeometryInstance3D gi && gi.CastShadow != GeometryInstance3D.ShadowCastingSetting.ShadowsOnly)
			{
				Node wname = vi;
				// The walk climbs to the ancestor directly under the region or the scene root, so
				// casters are grouped per top-level object.
				while (wname.GetParent() != null && wname.GetParent() != _region && wname.GetParent() != GetTree().Root)
				{
					wname = wname.GetParent();
				}
				var wkey = wname.Name + " (" + vi.GetClass() + ")";
				casters[wkey] = casters.GetValueOrDefault(wkey) + 1;
			}
		}
		foreach (var top in casters.OrderByDescending(p => p.Value).Take(25))
		{
			GD.Print($"[level-viewer] shadow probe: cascade draws {top.Value} x {top.Key}");
		}
		// Five points around a spot 12 m in front of the camera, projected into cascade 0 with the classic
		// constants 36 to 39.
		var rows = Engine_ClassicConstants.ReadFrame(true, 36, 4);
		var pcam = _camera.GlobalPosition + -_camera.GlobalBasis.Z * 12f;
		Vector3[] wps = { Vector3.Zero, new Vector3(0, -2, 0), new Vector3(3, -2, 0),
			new Vector3(0, -2, 3), new Vector3(-3, -2, -3) };
		foreach (var wp in wps)
		{
			var wcu = pcam + wp;
			// Godot world to classic axes: x is negated and y and z swap, so Godot (1, 2, 3)
			// becomes classic (-1, 3, 2, 1).
			var wcg = new Vector4(-wcu.X, wcu.Z, wcu.Y, 1f);
			float wcx = RowDot(0, rows, wcg), wcy = RowDot(1, rows, wcg), wcw = RowDot(2, rows, wcg), wcz = RowDot(3, rows, wcg);
			// Row 3 is the divisor, and rows 0 and 1 give the cascade uv. Row 2 gives the depth
			// that is compared against the stored map value.
			float bu = wcx / wcz, bv = wcy / wcz, bz = wcw / wcz;
			int su = (int)(bu * cw), sv = (int)(bv * ch);
			float mapped = su >= 0 && sv >= 0 && su < cw && sv < ch ? SampleFloat(su, sv, craw, cw) : float.NaN;
			// Godot's own projection is divided by the cascade width for comparison with bu and
			// bv.
			var puv = csm.CascadeCamera(0).UnprojectPosition(wcu) / cw;
			var rel = csm.CascadeCamera(0).GlobalTransform.AffineInverse() * wcu;
			// The camera looks down -Z, so a point in front has positive depth.
			float vdepth = -rel.Z;
			var mask = "";
			var maskRid = Engine_ClassicScreenShadow.Mask.TextureRdRid;
			if (maskRid.IsValid)
			{
				var maskSize = Engine_ClassicScreenShadow.Size;
				if (maskSize.X > 0)
				{
					// The mask is read back once and reused for every later point and call.
					if (_maskBytes == null) _maskBytes = crd.TextureGetData(maskRid, 0);
					var fu = _camera.UnprojectPosition(wcu);
					float vpw = GetViewport().GetVisibleRect().Size.X;
					// Viewport pixels are scaled to mask pixels by the width ratio, then clamped
					// to the edge. A 1920 px viewport and a 960 px mask give 0.5, so x 1000 maps
					// to 500.
					var sp = fu * (maskSize.X / vpw);
					int sx = Math.Clamp((int)sp.X, 0, maskSize.X - 1);
					int sy = Math.Clamp((int)sp.Y, 0, maskSize.Y - 1);
					if (_maskBytes.Length >= maskSize.X * maskSize.Y)
						mask = $" mask {_maskBytes[sy * maskSize.X + sx] / 255f:0.00} at ({sx}, {sy})";
				}
			}
			GD.Print($"[level-viewer] shadow probe at godot {wcu}: uv ({bu:0.000}, {bv:0.000}) godot cam uv ({puv.X:0.000}, {puv.Y:0.000}) " +
				$"view depth {vdepth:0.00} 1-z {1f - bz:0.0000} map {mapped:0.0000} -> {(1f - bz > mapped ? "lit" : "SHADOWED")}" + mask);
		}
	}

	// `off` disables a knob; any other value (or unset) keeps the default on, so an unset or
	// typo'd knob does not silently turn a feature off.
	private static bool Off(string name) => OS.GetEnvironment(name).Equals("off", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Reads the lab knobs from the environment: field of view, sky, billboards, fog, classic terms and mist.
	/// </summary>
	private void LabReady()
	{
		// Invariant culture makes "75.5" parse the same in every locale. Values outside the open
		// range 1 to 179, or unparsable ones, leave the camera FOV untouched.
		if (float.TryParse(OS.GetEnvironment("PELDELIX_LEVEL_FOV"),
			System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
			out var fov) && fov > 1f && fov < 179f)
		{
			_camera.Fov = fov;
			GD.Print($"[level-viewer] lab: fov {fov:0.##} deg");
		}
		_labSkyOff = Off("PELDELIX_LEVEL_SKY");
		_labBillboardsOff = Off("PELDELIX_LEVEL_BILLBOARDS");
		_labFogOff = Off("PELDELIX_LEVEL_FOG");
		// Individually zero classic constant terms; LabPump forces the registers every frame after the
		// material's own write.
		foreach (var name in OS.GetEnvironment("PELDELIX_CLASSIC_TERMS").Split(',', StringSplitOptions.RemoveEmptyEntries))
		{
			switch (name.Trim().ToLowerInvariant())
			{
				case "ambient":
					// NaN leaves the fourth component at the material's value, so only xyz are
					// zeroed.
					_labRegisters.Add((true, Engine_ClassicRegisters.Ps.GlobalAmbientAndBrightness, new[] { 0f, 0f, 0f, float.NaN }));
					_labRegisters.Add((false, Engine_ClassicRegisters.Vs.GlobalAmbientAndBrightness, new[] { 0f, 0f, 0f, float.NaN }));
					break;
				case "lightmap":
					_labRegisters.Add((true, Engine_ClassicRegisters.Ps.LightmapFactorAndGamma, new[] { 0f, 0f, 0f, float.NaN }));
					_labRegisters.Add((false, Engine_ClassicRegisters.Vs.LightmapFactorAndGamma, new[] { 0f, 0f, 0f, float.NaN }));
					break;
				case "darkening":
					_labRegisters.Add((true, Engine_ClassicRegisters.Ps.AmbientNormalMapDarkeningColour, new[] { 0f, 0f, 0f, float.NaN }));
					break;
				default:
					GD.Print($"[level-viewer] lab: unknown classic term '{name.Trim()}'");
					// `continue` skips the "term off" message for unknown names.
					continue;
			}
			GD.Print($"[level-viewer] lab: classic term off: {name.Trim()}");
		}
		if (Engine_ClassicMaterial.Active && Off("PELDELIX_LEVEL_MIST"))
		{
			// Renders without the level's authored mist.
			Engine_ClassicMist.Replay = Array.Empty<float>();
			GD.Print("[level-viewer] lab: classic mist list emptied");
		}
	}

	/// <summary>
	/// Applies the lab knobs that need the loaded region: a recorded classic frame, the light filter, and hiding the
	/// water and the celestial containers.
	/// </summary>
	private void LabApply()
	{
		if (_region == null) return;
		// A frame recorded by PELDELIX_CLASSIC_FRAME loads only together with PELDELIX_CLASSIC_THEME_TOD.
		string framePath = OS.GetEnvironment("PELDELIX_CLASSIC_FRAME");
		// This string is both the flag for the theme knob and the suffix of the log line.
		string? stateTheme = OS.GetEnvironment("PELDELIX_CLASSIC_THEME_TOD").Length > 0 ? "; theme from the hour" : null;
		if (framePath.Length > 0 && stateTheme != null && Engine_ClassicMaterial.Active)
		{
			bool replayOk = Engine_ClassicPath.LoadReplay(framePath, out var replayError);
			// The level's fixtures are dropped whether or not the replay loaded.
			Engine_ClassicPlacedLights.Level = null;
			GD.Print(replayOk
				? $"[level-viewer] lab: frame, lights and mists from {framePath}{stateTheme}"
				: $"[level-viewer] lab: recorded frame NOT loaded from {framePath}: {replayError}");
			// Mist is emptied again here because the replay just loaded carries its own mists.
			if (Off("PELDELIX_LEVEL_MIST"))
			{
				Engine_ClassicMist.Replay = Array.Empty<float>();
			}
		}
		// PELDELIX_CLASSIC_LIGHTS=main keeps only the main light; `placed` keeps the other lights; `none` neither.
		string lits = OS.GetEnvironment("PELDELIX_CLASSIC_LIGHTS").ToLowerInvariant();
		if (lits is "main" or "placed" or "none" && Engine_ClassicMaterial.Active)
		{
			// Each light record is 20 floats, and slot 11 holds 10 for the main light. A trailing
			// partial record is skipped, so 61 floats give 3 records.
			int rec = 20;
			var rows = Engine_ClassicLights.Replay ?? Array.Empty<float>();
			var keep = new List<float>();
			for (int o = 0; o + rec <= rows.Length; o += rec)
			{
				bool isMain = (int)rows[o + 11] == 10;
				// The ternary binds first, so `main` keeps main lights only and `placed` keeps the
				// rest. `none` keeps nothing.
				if (lits == "main" ? isMain : lits == "placed" && !isMain)
				{
					keep.AddRange(rows.AsSpan(o, rec).ToArray());
				}
			}
			Engine_ClassicLights.Replay = keep.ToArray();
			// Only `placed` keeps the level's own fixtures.
			if (lits != "placed") Engine_ClassicPlacedLights.Level = null;
			GD.Print($"[level-viewer] lab: classic lights '{lits}': {keep.Count / rec} of {rows.Length / rec} stated kept{(lits == "placed" ? ", the level's fixtures kept" : ", the level's fixtures dropped")}");
		}
		if (Off("PELDELIX_LEVEL_WATER"))
		{
			foreach (var wname in new[] { "Water", "VistaOcean" })
			{
				foreach (Node node in GetTree().Root.FindChildren(wname, "", true, false))
				{
					if (node is Node3D n3)
					{
						_labHidden.Add(n3);
					}
				}
			}
			GD.Print($"[level-viewer] lab: water off ({_labHidden.Count} node(s))");
		}
		if (_labSkyOff)
		{
			// The count starts here so the log shows only celestial containers, not water nodes.
			int start = _labHidden.Count;
			// The sky dome is hidden per frame in LabPump, the Celestial containers here.
			foreach (Node node in GetTree().Root.FindChildren("Celestial", "", true, false))
			{
				if (node is Node3D n3)
				{
					_labHidden.Add(n3);
				}
			}
			GD.Print($"[level-viewer] lab: sky off (dome, {_labHidden.Count - start} celestial container(s))");
		}
		LabUniforms();
	}

	/// <summary>
	/// `spec` is x,y,z[,radius]: lists the mesh and MultiMesh instances within radius (30 m by default) of the point
	/// whose up axis leans more than ten degrees off Godot up, nearest first.
	/// </summary>
	private void TiltReport(string spec)
	{
		var d = spec.Split(',');
		// Throws on fewer than three parts or on a non-numeric part.
		var centre = new Vector3(float.Parse(d[0], CultureInfo.InvariantCulture), float.Parse(d[1], CultureInfo.InvariantCulture), float.Parse(d[2], CultureInfo.InvariantCulture));
		float radius = d.Length > 3 ? float.Parse(d[3], CultureInfo.InvariantCulture) : 30f;
		var hits = new List<(float Dist, string Line)>();
		void Visit(Node node)
		{
			if (node is MultiMeshInstance3D mmi && mmi.Multimesh is { } mm)
			{
				for (int i = 0; i < mm.InstanceCount; i++)
				{
					// Instance transforms are local to the MultiMesh node, so they are composed
					// with its global transform.
					Consider(mmi.GlobalTransform * mm.GetInstanceTransform(i), $"{mmi.GetPath()}[{i}]");
				}
			}
			else if (node is MeshInstance3D mi && mi.Visible)
			{
				Consider(mi.GlobalTransform, $"{mi.GetPath()}");
			}
			foreach (var child in node.GetChildren(includeInternal: false))
			{
				Visit(child);
			}
		}
		void Consider(Transform3D t, string name)
		{
			float dist = t.Origin.DistanceTo(centre);
			var up = t.Basis.Y.Normalized();
			// The clamp keeps Acos defined when rounding pushes the dot product just past ±1.
			float lean = Mathf.RadToDeg(Mathf.Acos(Mathf.Clamp(up.Dot(Vector3.Up), -1f, 1f)));
			if (dist <= radius && lean > 10f)
			{
				hits.Add((dist, $"{dist,6:0.0} m lean {lean,5:0.0} up ({up.X:0.00},{up.Y:0.00},{up.Z:0.00}) " +
					$"scale ({t.Basis.Scale.X:0.00},{t.Basis.Scale.Y:0.00},{t.Basis.Scale.Z:0.00}) at {t.Origin} {name}"));
			}
		}
		if (_region != null) Visit(_region);
		// Hits are sorted nearest first. The count covers all hits, but at most 80 lines are
		// printed.
		hits.Sort((a, b) => a.Dist.CompareTo(b.Dist));
		GD.Print($"[tilt] {hits.Count} leaning instance(s) within {radius} m of {centre}");
		foreach (var h in hits.Take(80))
		{
			GD.Print("[tilt] " + h.Line);
		}
	}

	private void LabPump()
	{
		foreach (var n in _labHidden)
		{
			// Nodes freed since they were collected are skipped.
			if (GodotObject.IsInstanceValid(n))
			{
				n.Visible = false;
			}
		}
		// The sky domes are hidden every frame here rather than by a fixed list.
		if (_labSkyOff)
		{
			var dome = Peldelix.Level.Engine_ClassicSkyDome.Instance;
			if (dome != null) dome.Visible = false;
			var secondDome = Peldelix.Level.Engine_ClassicSkyDome.Second;
			if (secondDome != null) secondDome.Visible = false;
		}
		// The whole billboard set off together.
		if (_labBillboardsOff)
		{
			var bb = Engine_ClassicBillboards.Instance;
			if (bb != null)
			{
				foreach (Node child in bb.GetChildren(includeInternal: false))
				{
					if (child is GeometryInstance3D gi) gi.Visible = false;
				}
			}
		}
		// Force the lab's shader-constant registers each frame, after the material's own write, so a term
		// can be zeroed. NaN components keep the material's value.
		if (_labRegisters.Count > 0 && Engine_ClassicMaterial.Active)
		{
			Span<float> forced = stackalloc float[4];
			foreach (var (vs, b, values) in _labRegisters)
			{
				var current = Engine_ClassicConstants.ReadFrame(vs, b, 1);
				for (int i = 0; i < 4; i++)
				{
					forced[i] = float.IsNaN(values[i]) ? current[i] : values[i];
				}
				Engine_ClassicConstants.SetFrame(vs, b, forced);
			}
			// Published once, after all forced registers have been written.
			Engine_ClassicConstants.Publish();
		}
		// Fires once, 30 frames before the shot, so materials created after LabApply also get the
		// fog term zeroed.
		if (_shotPath.Length > 0 && _framesRendered > 0 &&
			_framesRendered == ShotWarmupFrames - 30)
		{
			LabUniforms();
		}
	}

	/// <summary>
	/// Zeroes the classic atmospheric factors on every material when the lab turns the fog off.
	/// </summary>
	private void LabUniforms()
	{
		if (_labFogOff && Engine_ClassicMaterial.Active)
		{
			int n = LabSetUniform("ps_g_AtmosphericFactors", new Vector4(0f, 0f, 0f, 0f));
			GD.Print($"[level-viewer] lab: classic atmosphere off on {n} material(s)");
		}
	}

	/// <summary>
	/// Sets the uniform on every distinct material in the scene: overrides, overlays, mesh surfaces and surface
	/// overrides. Returns how many materials took it.
	/// </summary>
	private int LabSetUniform(string uniform, Variant value)
	{
		var seen = new HashSet<ulong>();
		var declares = new Dictionary<ulong, bool>();
		int set = 0;
		void Set(Material? m) => SetUniform(m, ref seen, ref declares, uniform, value, ref set);
		foreach (Node node in GetTree().Root.FindChildren("*", "GeometryInstance3D", true, false))
		{
			if (node is not GeometryInstance3D g)
			{
				continue;
			}
			Set(g.MaterialOverride);
			Set(g.MaterialOverlay);
			// A MultiMeshInstance3D draws its MultiMesh's mesh. Other geometry types contribute
			// only their override and overlay.
			Mesh? mesh = node is MeshInstance3D mi ? mi.Mesh : (node as MultiMeshInstance3D)?.Multimesh?.Mesh;
			for (int s = 0; s < (mesh?.GetSurfaceCount() ?? 0); s++)
			{
				Set(mesh!.SurfaceGetMaterial(s));
				if (node is MeshInstance3D smi)
				{
					// Surface override materials exist only on MeshInstance3D.
					Set(smi.GetSurfaceOverrideMaterial(s));
				}
			}
		}
		return set;
	}

	/// <summary>Saves every live mirror target next to the shot with its mean linear colour, and prints the constants of
	/// each water material pass.</summary>
	private void LabWaterDump(string shotPath)
	{
		int pass = 0;
		// Mirror viewports: a SubViewport whose first child is a camera on the mirror cull mask.
		foreach (Node node in GetTree().Root.FindChildren("*", "SubViewport", true, false))
		{
			if (node is not SubViewport vp || vp.GetChildCount() == 0 || vp.GetChild(0) is not Camera3D cam ||
				cam.CullMask != Engine_ReflectionLayer.MirrorCullMask)
			{
				continue;
			}
			var img = vp.GetTexture().GetImage();
			// Pixels are converted to float so the sums are taken on linear values before the sRGB
			// encode overwrites them.
			img.Convert(Image.Format.Rgbaf);
			double r = 0, g = 0, b = 0;
			int w = img.GetWidth(), h = img.GetHeight();
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					var c = img.GetPixel(x, y);
					r += c.R;
					g += c.G;
					b += c.B;
					img.SetPixel(x, y, new Color(LinearToSrgb(c.R), LinearToSrgb(c.G), LinearToSrgb(c.B), 1f));
				}
			}
			img.Convert(Image.Format.Rgb8);
			// "shot.png" becomes "shot.mirror0.png".
			string path = Path.ChangeExtension(shotPath, $".mirror{pass}.png");
			img.SavePng(path);
			// Max(1, ...) keeps a zero-sized target from dividing by zero.
			double pixelCount = Math.Max(1, w * h);
			GD.Print($"[level-viewer] lab: mirror {pass} {vp.GetParent()?.Name}/{vp.Name} at {cam.GlobalPosition} " +
				$"far {cam.Far:0} mean linear ({r / pixelCount:0.0000}, {g / pixelCount:0.0000}, {b / pixelCount:0.0000}) -> {path}");
			pass++;
		}
		var shown = new HashSet<ulong>();
		foreach (Node node in GetTree().Root.FindChildren("*", "MeshInstance3D", true, false))
		{
			// A water material shared by several meshes is printed only once, keyed by instance
			// id.
			if (node is not MeshInstance3D mi || mi.MaterialOverride is not ShaderMaterial m || !m.HasMeta(Engine_ClassicWater.Meta) || !shown.Add(m.GetInstanceId()))
			{
				continue;
			}
			// The walk follows NextPass until it reaches null or a material that is not a
			// ShaderMaterial.
			for (Material? pm = m; pm is ShaderMaterial sm; pm = pm.NextPass)
			{
				// A constants array shorter than the index prints "-" rather than throwing.
				static string Row(Vector4[] rows, int i) => i < rows.Length ? $"c{i}={rows[i]}" : $"c{i}=-";
				var rows = sm.GetShaderParameter("ps_g_WaterConstants").AsVector4Array();
				GD.Print($"[level-viewer] lab: water {mi.Name} pass {pm.RenderPriority} visible {mi.IsVisibleInTree()} " +
					$"mirror {sm.GetShaderParameter("ps_g_ReflectionSampler").Obj != null} " +
					$"{Row(rows, 0)} {Row(rows, 1)} {Row(rows, 10)} {Row(rows, 11)} {Row(rows, 12)} {Row(rows, 13)} {Row(rows, 14)} {Row(rows, 15)} {Row(rows, 24)} {Row(rows, 25)}");
			}
		}
	}

	// Writes the lab knobs and the camera the shot was taken with to a JSON file next to the PNG, so the two
	// travel together.
	private void LabSidecar(string shotPath, Vector2I size)
	{
		// Sorted keys keep the knob order stable between runs.
		var knobs = new SortedDictionary<string, string>();
		foreach (DictionaryEntry entry in System.Environment.GetEnvironmentVariables())
		{
			string key = (string)entry.Key;
			if (key.StartsWith("PELDELIX_LEVEL", StringComparison.Ordinal) || key.StartsWith("PELDELIX_CLASSIC", StringComparison.Ordinal) ||
				key == "PELDELIX_LIGHTING_MODEL")
			{
				knobs[key] = (string?)entry.Value ?? string.Empty;
			}
		}
		var pos = _camera.GlobalPosition;
		var fwd = -_camera.GlobalBasis.Z;
		// The sampled time of day, so a screenshot says which hour it was taken in.
		float? capturedTod = _region?.GetNodeOrNull<Engine_SkyEnvironmentNode>("SkyEnvironment")?.TimeOfDay;
		// "shot.png" becomes "shot.json".
		string path = Path.ChangeExtension(shotPath, ".json");
		using (var stream = File.Create(path))
		using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
		{
			void Triple(string name, Vector3 v)
			{
				json.WriteStartArray(name);
				json.WriteNumberValue(v.X);
				json.WriteNumberValue(v.Y);
				json.WriteNumberValue(v.Z);
				json.WriteEndArray();
			}
			json.WriteStartObject();
			json.WriteString("shot", shotPath);
			json.WriteString("level", LevelName);
			// Whether the classic material pipeline was active in this run.
			json.WriteBoolean("classic", Engine_ClassicMaterial.Active);
			Triple("eye", pos);
			Triple("forward", fwd);
			json.WriteNumber("fov", _camera.Fov);
			json.WriteStartArray("size");
			json.WriteNumberValue(size.X);
			json.WriteNumberValue(size.Y);
			json.WriteEndArray();
			if (capturedTod is { } sampledTod)
			{
				json.WriteNumber("tod", sampledTod);
			}
			json.WriteStartObject("knobs");
			foreach (var kv in knobs)
			{
				json.WriteString(kv.Key, kv.Value);
			}
			json.WriteEndObject();
			json.WriteEndObject();
		}
		GD.Print($"[level-viewer] wrote {path}");
	}
}
