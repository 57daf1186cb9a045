/*
 * Builds a Godot PackedScene from an already parsed SwfDocument. Build makes a root Node2D that
 * carries stage metadata, hands the root frames to a private Builder, and then fills a hidden
 * library node with characters. Builder.Timeline picks one of two layouts: static children driven
 * by an AnimationPlayer (Animate), or a per-frame display list encoded as meta (Swap). Character
 * calls back into Timeline for sprites, so nested sprites build nested trees, while Shape and Text
 * produce meshes and labels. Swap records each character it encodes in Referenced, and Build reads
 * that set afterward, so the library pass must run after the root timeline is built.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

// Turns a parsed Flash document into a packed scene.
//
// The reader already flattened the tag soup into a timeline, so there is less work left here
// than in a normal loader: shapes become meshes, sprites become nodes, text becomes labels.
//
//   * When every occupant of a timeline lives for the whole timeline, occupants become static
//     children and an AnimationPlayer named "timeline" carries their motion.
//   * Objects carrying position, rotation, scale, skew, or tint motion carry animated tracks of
//     those values.
//   * Frame labels become markers, and a method track calls pause at the frames that stop.
//   * Timelines whose occupants come and go are encoded as one display list per frame instead.
//   * Every tracked node carries a "swf_depth" meta.
public static class Engine_SwfScene
{
	/// <summary>
	/// Node name of the AnimationPlayer and of its single animation; the pause method track
	/// addresses the player by this name.
	/// </summary>
	public const string TimelineName = "timeline";
	public const string LibraryName = "library";
	public const string TextName = "text";
	/// <summary>
	/// Both Animate and Swap write FrameCountMeta and StopFramesMeta, but only Swap writes
	/// LabelsMeta, since Animate turns labels into animation markers instead.
	/// </summary>
	public const string FrameCountMeta = "swf_frames";
	public const string StopFramesMeta = "swf_stops";
	public const string LabelsMeta = "swf_labels";

	// One encoded display list per authored frame for a timeline whose occupants change.
	public const string TimelineMeta = "swf_timeline";

	// Wire names for TimelineMeta entries: { d, c, n, m, t, b }.
	public const string PlaceDepth = "d";
	public const string PlaceCharacter = "c";
	public const string PlaceName = "n";
	public const string PlaceMatrix = "m";
	public const string PlaceTint = "t";
	public const string PlaceBlend = "b";
	/// <summary>
	/// CharacterMeta holds the character id of each built node, and the root uses -1; DepthMeta
	/// holds the depth of each timeline child.
	/// </summary>
	public const string CharacterMeta = "swf_character";
	public const string DepthMeta = "swf_depth";
	public const string StageWidthMeta = "swf_stage_width";
	public const string StageHeightMeta = "swf_stage_height";
	public const string FrameRateMeta = "swf_frame_rate";
	public const string BuildMeta = "swf_build";

	public const int FormatVersion = 2;

	private const float DefaultFrameRate = 24f;

	public static PackedScene Build(
		SwfDocument document,
		float frameRate,
		Vector2 stageSize,
		string name,
		string key,
		IEnumerable<(int Id, string Name)> library,
		Func<int, IReadOnlyList<SwfVectorPart>> partsFor,
		Func<int, (Font Font, SwfFont Glyphs)> fontFor)
	{
		// A zero or negative rate falls back to 24, which keeps the animation step of 1/fps finite
		// and positive.
		var fps = frameRate > 0 ? frameRate : DefaultFrameRate;
		var builder = new Builder(document, fps, partsFor, fontFor);

		var root = new Node2D { Name = SafeName(name) };
		// -1 marks the root as not being a library character.
		root.SetMeta(CharacterMeta, -1);
		// The stage rect and frame rate ride with the scene.
		root.SetMeta(StageWidthMeta, stageSize.X);
		root.SetMeta(StageHeightMeta, stageSize.Y);
		root.SetMeta(FrameRateMeta, fps);
		root.SetMeta(BuildMeta, key);
		// Building the root timeline first is what fills builder.Referenced for the library passes
		// below.
		builder.Timeline(root, document.RootFrames);

		// The library children travel with the scene but never show. Ids that only reach the
		// display list through a per-frame timeline are added on demand until no new ones appear.
		var libraryNode = new Node2D { Name = LibraryName, Visible = false };
		root.AddChild(libraryNode);
		// built stops an id from being built twice, whether it repeats in the library list or
		// later shows up in Referenced; taken keeps sibling names distinct.
		var built = new HashSet<int>();
		var taken = new HashSet<string>(StringComparer.Ordinal);
		foreach (var (id, assetName) in library)
		{
			// Ids with no sprite, shape or edit text entry are skipped, as are ids already built.
			if (!builder.IsCharacter(id) || !built.Add(id))
			{
				continue;
			}

			var childName = SafeName(assetName);
			if (!taken.Add(childName))
			{
				// On a name clash the id is appended, so two assets both named "ball" become
				// "ball" and, for id 12, "ball_12".
				childName = (childName + "_" + id);
				taken.Add(childName);
			}

			libraryNode.AddChild(builder.Character(id, childName));
		}

		// Building a character can run Swap on a sprite's timeline and add more ids to Referenced,
		// so the set is scanned again until a pass adds nothing. Copying it into a new List keeps
		// the enumeration valid while Referenced grows.
		bool grew;
		do
		{
			grew = false;
			foreach (var id in new List<int>(builder.Referenced))
			{
				if (!builder.IsCharacter(id) || !built.Add(id))
				{
					continue;
				}

				grew = true;
				// Characters reached only this way are named "c" plus their id.
				libraryNode.AddChild(builder.Character(id, "c" + id));
			}
		} while (grew);

		// PackedScene.Pack only stores nodes whose Owner is the packed root, so every descendant
		// is owned by the root first.
		Own(root, root);
		var packed = new PackedScene();
		var status = packed.Pack(root);
		// After packing, the live tree is no longer needed and is freed; a failed pack returns
		// null.
		root.Free();
		return status == Error.Ok ? packed : null;
	}

	/// <summary>
	/// Sets owner on every descendant of node, recursing depth first.
	/// </summary>
	private static void Own(Node node, Node owner)
	{
		foreach (var child in node.GetChildren())
		{
			child.Owner = owner;
			Own(child, owner);
		}
	}

	/// <summary>
	/// Returns "node" for an empty string. Otherwise it replaces each slash, colon, at sign,
	/// percent sign, dot and double quote with an underscore, so "a/b.c" becomes "a_b_c"; length
	/// and all other characters are kept.
	/// </summary>
	public static string SafeName(string name)
	{
		if (name.Length == 0)
		{
			return "node";
		}

		var characters = name.ToCharArray();
		for (var i = 0; i < characters.Length; i++)
		{
			// NodePath separators and reserved characters would misname the node outright.
			if (characters[i] is '/' or ':' or '@' or '%' or '.' or '"')
			{
				characters[i] = '_';
			}
		}

		return new string(characters);
	}

	/// <summary>
	/// Holds the document and callbacks for one Build call. _fonts caches fontFor results by font
	/// id, and Referenced collects character ids seen while encoding per-frame timelines.
	/// </summary>
	private sealed class Builder
	{
		private readonly SwfDocument _document;
		private readonly float _frameRate;
		private readonly Func<int, IReadOnlyList<SwfVectorPart>> _partsFor;
		private readonly Func<int, (Font Font, SwfFont Glyphs)> _fontFor;
		/// <summary>
		/// Blend mode numbers as stored on placements; MaterialFor maps them to canvas item blend
		/// modes.
		/// </summary>
		private const int BlendMultiply = 3;
		private const int BlendScreen = 4;
		private const int BlendLighten = 5;
		private const int BlendAdd = 8;
		private const int BlendSubtract = 9;
		private readonly Dictionary<int, (Font Font, SwfFont Glyphs)> _fonts = [];

		public HashSet<int> Referenced { get; } = [];

		public Builder(SwfDocument document, float frameRate, Func<int, IReadOnlyList<SwfVectorPart>> partsFor, Func<int, (Font Font, SwfFont Glyphs)> fontFor)
		{
			_document = document;
			_frameRate = frameRate;
			_partsFor = partsFor;
			_fontFor = fontFor;
		}

		public bool IsCharacter(int id)
		{
			return _document.Sprites.ContainsKey(id) || _document.Shapes.ContainsKey(id) || _document.EditTexts.ContainsKey(id);
		}

		/// <summary>
		/// Checks shapes first, then edit texts, then sprites. A shape is only built when Geometry
		/// also holds its id, and an id found in none of the tables yields an empty node that
		/// carries only its id meta.
		/// </summary>
		public Node2D Character(int characterId, string name)
		{
			var node = new Node2D { Name = SafeName(name) };
			node.SetMeta(CharacterMeta, characterId);
			if (_document.Shapes.TryGetValue(characterId, out var shape) && _document.Geometry.TryGetValue(characterId, out var geometry))
			{
				Shape(node, shape, geometry);
			}
			else if (_document.EditTexts.TryGetValue(characterId, out var text))
			{
				Text(node, text);
			}
			else if (_document.Sprites.TryGetValue(characterId, out var sprite))
			{
				Timeline(node, sprite.Frames);
			}

			return node;
		}

		// Lays a timeline's frames out as children: when every occupant lives for the whole
		// timeline they stay static children animated by one player; otherwise the timeline
		// is encoded frame by frame.
		public void Timeline(Node2D node, List<SwfFrame> frames)
		{
			// Runs returns one entry per continuous stay of one character at one depth; an empty
			// list means nothing was placed, and the node stays empty.
			var runs = Runs(frames);
			if (runs.Count == 0)
			{
				return;
			}

			// Naming happens before sorting, so duplicate suffixes follow the order in which the
			// runs were opened.
			NameRuns(runs);

			// Back-to-front so later children draw above earlier ones.
			runs.Sort((a, b) => a.Depth == b.Depth ? a.FirstFrame.CompareTo(b.FirstFrame) : a.Depth.CompareTo(b.Depth));

			// always stays true only when every run spans frame 0 through the last frame. With 10
			// frames, a run over 0..9 qualifies but one over 2..9 does not.
			var lastFrame = frames.Count - 1;
			var always = true;
			foreach (var run in runs)
			{
				if (run.FirstFrame != 0 || run.LastFrame != lastFrame)
				{
					always = false;
					break;
				}
			}

			// A single-frame timeline always takes the static path, since nothing can change after
			// frame 0.
			if (frames.Count > 1 && !always)
			{
				Swap(node, frames, runs);
				return;
			}

			// The map lets Animate find each run's node and read its final, sanitized name for
			// track paths.
			var nodes = new Dictionary<Run, Node2D>();
			foreach (var run in runs)
			{
				var child = Character(run.CharacterId, run.Name);
				child.SetMeta(DepthMeta, run.Depth);
				// The run's first recorded state gives the starting transform, tint and blend
				// material.
				Apply(child, run.States[0].Place);
				node.AddChild(child);
				nodes[run] = child;
			}

			// Animated state belongs with the timeline even when no marker or stop exists.
			if (frames.Count > 1)
			{
				Animate(node, frames, runs, nodes);
			}
		}

		// Encodes a timeline whose occupants come and go as one display list per authored
		// frame, each entry { d, c, n, m, t, b }. Occupants present on the first frame are
		// built as children up front.
		private void Swap(Node2D node, List<SwfFrame> frames, List<Run> runs)
		{
			// Only runs that start on frame 0 become children; later arrivals exist only in the
			// encoded lists.
			foreach (var run in runs)
			{
				if (run.FirstFrame != 0)
				{
					continue;
				}

				var child = Character(run.CharacterId, run.Name);
				child.SetMeta(DepthMeta, run.Depth);
				Apply(child, run.States[0].Place);
				node.AddChild(child);
			}

			var timeline = new Godot.Collections.Array();
			var labels = new Godot.Collections.Dictionary();
			var stops = new List<int>();
			// FrameStates gives a full depth-sorted snapshot for each frame, so each encoded list
			// describes the whole display list rather than a change from the previous frame.
			var states = FrameStates(frames);
			for (var frame = 0; frame < states.Count; frame++)
			{
				var observed = new Godot.Collections.Array();
				foreach (var (depth, place) in states[frame])
				{
					if (place.CharacterId < 0)
					{
						continue;
					}

					// Characters only seen here still need a library entry.
					Referenced.Add(place.CharacterId);

					var encoded = new Godot.Collections.Dictionary
					{
						[PlaceDepth] = depth,
						[PlaceCharacter] = place.CharacterId,
					};
					if (place.Name.Length > 0)
					{
						encoded[PlaceName] = place.Name;
					}

					if (place.HasMatrix)
					{
						var m = place.Matrix;
						// The matrix is sent as six numbers: the four linear terms unchanged, then
						// the translation converted from twips to pixels, matching ToTransform.
						encoded[PlaceMatrix] = new[] { m.ScaleX, m.RotateSkew0, m.RotateSkew1, m.ScaleY, m.TranslateX / SwfShapeGeometry.TwipsPerPixel, m.TranslateY / SwfShapeGeometry.TwipsPerPixel };
					}

					if (place.HasColorTransform)
					{
						var color = Tint(place.ColorTransform);
						encoded[PlaceTint] = new[] { color.R, color.G, color.B, color.A };
					}

					// Blend values of 0 and 1 are left out of the entry.
					if (place.BlendMode > 1)
					{
						encoded[PlaceBlend] = place.BlendMode;
					}

					observed.Add(encoded);
					encoded.Dispose();
				}

				timeline.Add(observed);
				observed.Dispose();
				if (frames[frame].Label.Length > 0)
				{
					// Labels and stops use one-based frame numbers, so a label on frame index 0 is
					// stored as 1.
					labels[frames[frame].Label] = frame + 1;
				}

				if (frames[frame].Stops)
				{
					stops.Add(frame + 1);
				}
			}

			node.SetMeta(TimelineMeta, timeline);
			timeline.Dispose();
			node.SetMeta(FrameCountMeta, frames.Count);
			if (labels.Count != 0)
			{
				node.SetMeta(LabelsMeta, labels);
			}

			labels.Dispose();

			if (stops.Count != 0)
			{
				node.SetMeta(StopFramesMeta, stops.ToArray());
			}
		}

		/// <summary>
		/// Walks the frames while keeping, for each depth, the open run and the merged placement. A
		/// removal closes the run at the previous frame. Placing the same character at an open
		/// depth adds a state, while a different character closes the old run and opens a new one.
		/// For example, character 5 placed at depth 1 on frame 0 and replaced by character 7 on
		/// frame 3 gives run 5 over 0..2 and run 7 over 3..end.
		/// </summary>
		private static List<Run> Runs(List<SwfFrame> frames)
		{
			var runs = new List<Run>();
			var open = new Dictionary<int, Run>();
			var stateAtDepth = new Dictionary<int, SwfPlaceObject>();
			for (var i = 0; i < frames.Count; i++)
			{
				var frame = frames[i];
				foreach (var depth in frame.Removes)
				{
					stateAtDepth.Remove(depth);
					if (open.Remove(depth, out var run))
					{
						run.LastFrame = i - 1;
					}
				}

				foreach (var place in frame.Places)
				{
					var observed = place;
					// A move without a character id is merged onto the stored placement so the
					// state keeps its character; a move with no earlier placement at that depth is
					// dropped.
					if (place.IsMove && place.CharacterId < 0)
					{
						// Move with no content: modifies whatever sits at that depth.
						if (!stateAtDepth.TryGetValue(place.Depth, out var previous))
						{
							continue;
						}

						observed = Merge(previous, place);
					}
					else if (place.CharacterId < 0)
					{
						// A plain placement without a character id has nothing to show and is
						// skipped.
						continue;
					}

					stateAtDepth[place.Depth] = observed;
					// A merged move keeps the stored character id, so it continues the run open at
					// that depth.
					if (open.TryGetValue(place.Depth, out var current) && current.CharacterId == observed.CharacterId)
					{
						current.States.Add((i, observed));
					}
					else
					{
						// A new occupant (depth collision or content swap) closes the old run.
						if (current != null)
						{
							current.LastFrame = i - 1;
						}

						var run = new Run
						{
							Depth = place.Depth,
							CharacterId = observed.CharacterId,
							FirstFrame = i,
							LastFrame = frames.Count - 1,
							Name = observed.Name,
						};
						run.States.Add((i, observed));
						open[place.Depth] = run;
						runs.Add(run);
					}
				}
			}

			return runs;
		}

		/// <summary>
		/// Produces one snapshot per frame of the full depth-to-placement table, applying removals
		/// before placements as Runs does. Each snapshot is a copy, so later frames leave earlier
		/// ones unchanged.
		/// </summary>
		private static List<SortedDictionary<int, SwfPlaceObject>> FrameStates(List<SwfFrame> frames)
		{
			var states = new List<SortedDictionary<int, SwfPlaceObject>>(frames.Count);
			var current = new SortedDictionary<int, SwfPlaceObject>();
			foreach (var frame in frames)
			{
				foreach (var depth in frame.Removes)
				{
					current.Remove(depth);
				}

				foreach (var place in frame.Places)
				{
					if (place.IsMove && place.CharacterId < 0)
					{
						if (current.TryGetValue(place.Depth, out var previous))
						{
							current[place.Depth] = Merge(previous, place);
						}
					}
					else if (place.CharacterId >= 0)
					{
						current[place.Depth] = place;
					}
				}

				states.Add(new SortedDictionary<int, SwfPlaceObject>(current));
			}

			return states;
		}

		// Named placements keep their name, the rest fall back to their depth; a taken name
		// gets a numeric suffix.
		private static void NameRuns(List<Run> runs)
		{
			var taken = new HashSet<string>(StringComparer.Ordinal);
			foreach (var run in runs)
			{
				// Three unnamed runs at depth 4 become "d4", "d4_2" and "d4_3"; two runs named
				// "hat" become "hat" and "hat_2".
				var name = run.Name.Length > 0 ? run.Name : "d" + run.Depth;
				if (!taken.Add(name))
				{
					var suffix = 2;
					while (!taken.Add(name + "_" + suffix))
					{
						suffix++;
					}

					name = name + "_" + suffix;
				}

				run.Name = name;
			}
		}

		/// <summary>
		/// Builds one looping animation covering all frames, one step per frame. It adds markers at
		/// labelled frames, a pause method track at stopping frames, a discrete visible track for
		/// each run, and transform and modulate tracks for runs with more than one state.
		/// </summary>
		private void Animate(Node2D node, List<SwfFrame> frames, List<Run> runs, Dictionary<Run, Node2D> nodes)
		{
			// At 24 fps the step is about 0.0417 s, so a 48-frame timeline lasts 2 s and frame
			// index 10 starts at about 0.417 s.
			var step = 1f / _frameRate;
			var animation = new Animation
			{
				Length = frames.Count * step,
				Step = step,
				LoopMode = Animation.LoopModeEnum.Linear,
			};

			var stops = new List<int>();
			for (var frame = 0; frame < frames.Count; frame++)
			{
				if (frames[frame].Label.Length > 0)
				{
					animation.AddMarker(frames[frame].Label, frame * step);
				}

				if (frames[frame].Stops)
				{
					stops.Add(frame + 1);
				}
			}

			if (stops.Count != 0)
			{
				// Stopping frames pause the player at their start.
				var pause = animation.AddTrack(Animation.TrackType.Method);
				animation.TrackSetPath(pause, TimelineName);
				foreach (var frame in stops)
				{
					var call = new Godot.Collections.Dictionary
					{
						["method"] = "pause",
						["args"] = new Godot.Collections.Array(),
					};

					// A stop on one-based frame n keys a pause call at (n - 1) steps, which is the
					// start of that frame.
					animation.TrackInsertKey(pause, (frame - 1) * step, call);
				}
			}

			foreach (var run in runs)
			{
				var name = (string)nodes[run].Name;
				var track = animation.AddTrack(Animation.TrackType.Value);
				animation.TrackSetPath(track, name + ":visible");
				animation.TrackSetInterpolationType(track, Animation.InterpolationType.Nearest);
				animation.ValueTrackSetUpdateMode(track, Animation.UpdateMode.Discrete);

				// Visibility is keyed false at time 0 before a late first frame, true at the first
				// frame, and false from the frame after the last one.
				if (run.FirstFrame > 0)
				{
					animation.TrackInsertKey(track, 0, false);
				}

				animation.TrackInsertKey(track, run.FirstFrame * step, true);
				if (run.LastFrame < frames.Count - 1)
				{
					animation.TrackInsertKey(track, (run.LastFrame + 1) * step, false);
				}

				// A single state matches the starting values Apply already set, so no motion
				// tracks are needed.
				if (run.States.Count <= 1)
				{
					continue;
				}

				// Transform tracks are made only if some state carries a matrix, and a modulate
				// track only if some state carries a colour transform; states lacking one add no
				// key to that track.
				var moves = false;
				var recolours = false;
				foreach (var (frameIndex, observed) in run.States)
				{
					moves |= observed.HasMatrix;
					recolours |= observed.HasColorTransform;
				}

				if (moves)
				{
					var position = ValueTrack(animation, name + ":position");
					var rotation = ValueTrack(animation, name + ":rotation");
					var scale = ValueTrack(animation, name + ":scale");
					var skew = ValueTrack(animation, name + ":skew");
					foreach (var (frameIndex, observed) in run.States)
					{
						if (!observed.HasMatrix)
						{
							continue;
						}

						// The matrix is split into position, rotation, scale and skew so that each
						// node property gets its own discrete track.
						var transform = ToTransform(observed.Matrix);
						var time = frameIndex * step;
						animation.TrackInsertKey(position, time, transform.Origin);
						animation.TrackInsertKey(rotation, time, transform.Rotation);
						animation.TrackInsertKey(scale, time, transform.Scale);
						animation.TrackInsertKey(skew, time, transform.Skew);
					}
				}

				if (recolours)
				{
					var colour = ValueTrack(animation, name + ":modulate");
					foreach (var (frameIndex, observed) in run.States)
					{
						if (observed.HasColorTransform)
						{
							animation.TrackInsertKey(colour, frameIndex * step, Tint(observed.ColorTransform));
						}
					}
				}
			}

			var library = new AnimationLibrary();
			library.AddAnimation(TimelineName, animation);
			var player = new AnimationPlayer { Name = TimelineName };
			// The library has an empty name, so the animation is addressed simply by TimelineName.
			player.AddAnimationLibrary(string.Empty, library);

			// A timeline that stops on its first frame waits to be started.
			if (!stops.Contains(1))
			{
				player.Autoplay = TimelineName;
			}

			node.AddChild(player);
			node.SetMeta(FrameCountMeta, frames.Count);
			if (stops.Count != 0)
			{
				node.SetMeta(StopFramesMeta, stops.ToArray());
			}
		}

		/// <summary>
		/// Adds a value track at path with nearest interpolation and discrete updates, so values
		/// jump on their keyed frame instead of blending between frames. Returns the track index.
		/// </summary>
		private static int ValueTrack(Animation animation, string path)
		{
			var track = animation.AddTrack(Animation.TrackType.Value);
			animation.TrackSetPath(track, path);
			animation.TrackSetInterpolationType(track, Animation.InterpolationType.Nearest);
			animation.ValueTrackSetUpdateMode(track, Animation.UpdateMode.Discrete);
			return track;
		}

		/// <summary>
		/// Only the fields the placement carries are written, so a missing matrix or tint leaves
		/// the node's defaults, and a blend mode that maps to Mix leaves Material untouched.
		/// </summary>
		private static void Apply(Node2D node, SwfPlaceObject place)
		{
			if (place.HasMatrix)
			{
				node.Transform = ToTransform(place.Matrix);
			}

			if (place.HasColorTransform)
			{
				node.Modulate = Tint(place.ColorTransform);
			}

			var material = MaterialFor(place.BlendMode);
			if (material != null)
			{
				node.Material = material;
			}
		}

		/// <summary>
		/// Uses only the multiply terms of the transform, each clamped to 0..1, so a red multiply
		/// of 1.5 becomes 1; the add terms play no part.
		/// </summary>
		private static Color Tint(SwfColorTransform t)
		{
			return new Color(Mathf.Clamp(t.RedMultiply, 0, 1), Mathf.Clamp(t.GreenMultiply, 0, 1), Mathf.Clamp(t.BlueMultiply, 0, 1), Mathf.Clamp(t.AlphaMultiply, 0, 1));
		}

		/// <summary>
		/// Layers a move over the previous placement at the same depth. Depth and character always
		/// come from previous. Each optional field takes the move's value when the move sets it:
		/// the matrix and colour flags, a ratio or clip depth of 0 or more, a non-empty name, or a
		/// blend mode above 0.
		/// </summary>
		private static SwfPlaceObject Merge(SwfPlaceObject previous, SwfPlaceObject move)
		{
			return new SwfPlaceObject
			{
				Depth = previous.Depth,
				CharacterId = previous.CharacterId,
				IsMove = true,
				HasMatrix = move.HasMatrix || previous.HasMatrix,
				Matrix = move.HasMatrix ? move.Matrix : previous.Matrix,
				HasColorTransform = move.HasColorTransform || previous.HasColorTransform,
				ColorTransform = move.HasColorTransform ? move.ColorTransform : previous.ColorTransform,
				Ratio = move.Ratio >= 0 ? move.Ratio : previous.Ratio,
				Name = move.Name.Length != 0 ? move.Name : previous.Name,
				ClipDepth = move.ClipDepth >= 0 ? move.ClipDepth : previous.ClipDepth,
				BlendMode = move.BlendMode > 0 ? move.BlendMode : previous.BlendMode,
			};
		}

		private void Shape(Node2D node, SwfShape shape, SwfGeometry geometry)
		{
			// Adds one MeshInstance2D per part returned by partsFor, each named "f" plus the
			// part's first fill index.
			var parts = _partsFor(shape.Id);
			for (var part = 0; part < parts.Count; part++)
			{
				var fill = parts[part];
				var instance = new MeshInstance2D
				{
					Name = "f" + fill.FirstFill,
					Mesh = fill.Mesh,
					Texture = fill.Texture,
					TextureRepeat = fill.Repeat ? CanvasItem.TextureRepeatEnum.Enabled : CanvasItem.TextureRepeatEnum.Disabled,
					// The blend material sits on the character's node; the part draws with it.
					UseParentMaterial = true,
				};
				node.AddChild(instance);
			}
		}

		private void Text(Node2D node, SwfEditText text)
		{
			// Edit text bounds, margins and font height are in twips and are divided by this
			// factor to get pixels.
			const float twipsPerPixel = SwfShapeGeometry.TwipsPerPixel;
			var label = new Label
			{
				Name = TextName,
				AutowrapMode = text.WordWrap ? TextServer.AutowrapMode.Word : TextServer.AutowrapMode.Off,
				ClipText = false,
				UseParentMaterial = true,
			};
			label.HorizontalAlignment = text.Align switch
			{
				SwfTextAlign.Right => HorizontalAlignment.Right,
				SwfTextAlign.Center => HorizontalAlignment.Center,
				SwfTextAlign.Justify => HorizontalAlignment.Fill,
				_ => HorizontalAlignment.Left,
			};
			label.Text = SwfTextRenderer.PlainText(text.InitialText, text.Html);
			// The label starts at the top-left of the bounds, shifted right by the left margin.
			label.Position = new Vector2(text.Bounds.XMin + text.LeftMargin, text.Bounds.YMin) / twipsPerPixel;

			if (text.FontHeight > 0)
			{
				// Font size is the font height in pixels, rounded and never below 1.
				label.AddThemeFontSizeOverride("font_size", Math.Max(1, Mathf.RoundToInt(text.FontHeight / twipsPerPixel)));
			}

			label.AddThemeColorOverride("font_color", ToColor(text.Color));

			// Font lookups are cached per font id for this build, so texts that share a font reuse
			// one result, even one whose Font is null.
			if (!_fonts.TryGetValue(text.FontId, out var resolved))
			{
				resolved = _fontFor(text.FontId);
				_fonts[text.FontId] = resolved;
			}

			if (resolved.Font != null)
			{
				label.AddThemeFontOverride("font", resolved.Font);
			}

			// The embedded font's leading sets the line spacing.
			if (resolved.Glyphs != null && text.FontHeight > 0)
			{
				var leadingTwips = Engine_SwfFont.LeadingFor(resolved.Glyphs, text.FontHeight, text.Leading);
				if (leadingTwips > 0)
				{
					label.AddThemeConstantOverride("line_spacing", Mathf.RoundToInt(leadingTwips));
				}
			}

			// Width is the bounds width minus both margins, clamped at zero before conversion to
			// pixels.
			label.Size = new Vector2(Math.Max(text.Bounds.Width - text.LeftMargin - text.RightMargin, 0), text.Bounds.Height) / twipsPerPixel;
			node.AddChild(label);
		}

		/// <summary>
		/// Maps multiply to Mul; screen, lighten and add to Add; and subtract to Sub. Any other
		/// value maps to Mix and returns null, so no material is created.
		/// </summary>
		private static CanvasItemMaterial MaterialFor(int blendMode)
		{
			var mode = blendMode switch
			{
				BlendMultiply => CanvasItemMaterial.BlendModeEnum.Mul,
				BlendScreen => CanvasItemMaterial.BlendModeEnum.Add,
				BlendLighten => CanvasItemMaterial.BlendModeEnum.Add,
				BlendAdd => CanvasItemMaterial.BlendModeEnum.Add,
				BlendSubtract => CanvasItemMaterial.BlendModeEnum.Sub,
				_ => CanvasItemMaterial.BlendModeEnum.Mix,
			};
			return mode == CanvasItemMaterial.BlendModeEnum.Mix ? null : new CanvasItemMaterial { BlendMode = mode };
		}

		/// <summary>
		/// The matrix columns become the x and y basis vectors, and the translation converts twips
		/// to pixels; with a factor of 20, a TranslateX of 400 twips is 20 px.
		/// </summary>
		private static Transform2D ToTransform(SwfMatrix m)
		{
			return new Transform2D(new Vector2(m.ScaleX, m.RotateSkew0), new Vector2(m.RotateSkew1, m.ScaleY), new Vector2(m.TranslateX, m.TranslateY) / SwfShapeGeometry.TwipsPerPixel);
		}

		/// <summary>
		/// Byte channels in 0..255 scale to 0..1, so 128 gives about 0.502.
		/// </summary>
		private static Color ToColor(SwfColor colour) => new(colour.R / 255f, colour.G / 255f, colour.B / 255f, colour.A / 255f);

		/// <summary>
		/// One uninterrupted stay of one character at one depth, over frames FirstFrame..LastFrame
		/// inclusive. States holds each frame on which the character was placed or moved, paired
		/// with its merged placement.
		/// </summary>
		private sealed class Run
		{
			public required int Depth { get; init; }
			public required int CharacterId { get; init; }
			public required int FirstFrame { get; init; }
			public int LastFrame { get; set; }
			public string Name { get; set; } = string.Empty;
			public readonly List<(int Frame, SwfPlaceObject Place)> States = [];
		}
	}
}
