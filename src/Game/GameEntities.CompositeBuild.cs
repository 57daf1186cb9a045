/*
 * Builds composite meshes for GameEntities and applies the results back to the node's state.
 * BuildCompositeMesh preloads the parts, assembles them with Engine_MdlComposite.Build, optionally
 * applies texture morphs and records load and build timings. It then queues a closure onto
 * _completions through _retirementWorkers. When that closure runs, it updates _compositeJobs,
 * _inFlight, the failure counts and _composed. The static Instance and Current are cleared on exit
 * only if they still point at this node.
 */
using Godot;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using Peldelix.Entities;
using Peldelix.Models;
using Math = System.Math;
using Peldelix.Host;
using Peldelix.Assets;

namespace Peldelix.Game
{
	public partial class GameEntities : Node3D
	{
		public static GameEntities Instance { get; private set; }

		public static GameEntities Current { get; private set; }

		bool _shuttingDown;
		int _ticks = 0;
		int _reports = 0;
		int _inFlight = 0,
			_lastUnknown = 0,
			_postLoadScreenWalks = 0;
		public double LastLoopMs { get; private set; }
		int _costReports = 0;
		bool _timeSections;
		long _rowOpenFrom = 0;
		public int _rigPropsHeld = 0;
		public int _buildingsHeld = 0;
		public int _reparked = 0;
		/// <summary>
		/// With 13 table floats, a169FirstFloat is 16 and a169LastFloat is 16 + 13 - 1 = 28.
		/// </summary>
		public const int a169TableFloats = 13,
			a169FirstFloat = a169TableFloats + 3,
			a169LastFloat = a169FirstFloat + a169TableFloats - 1;
		const float PoseCycleSeconds = 1.0f;
		Camera3D _closeupCamera;
		public override void _ExitTree()
		{
			_shuttingDown = true;
			// The identity checks keep a newer node that has already taken these statics from
			// being cleared.
			if (Current == this) Current = null;
			if (Instance == this) Instance = null;
		}
		const int GuestBoneFloat0 = 237;
		bool _heroTraceLogged = false;
		double _guestWalkElapsed = 0;
		long _createFrom = 0;
		long _createTicksThisFrame = 0;
		Dictionary<string, ArrayMesh> _composites = new();

		// Loads and assembles one composite off the main thread; the result is handed
		// back through the retirement workers and applied on the main thread.
		void BuildCompositeMesh(string key, List<string> paths, List<long> hashes,
			Dictionary<uint, List<(string, float)>> targets, float tan,
			Peldelix.Host.HostBridge.GuestTextureComposite[] layers)
		{
			// The hash is read at the same index as the path, so hashes must stay parallel to
			// paths. A duplicate path always maps to its first index. It returns null when targets
			// is null or the path is not listed.
			List<(string, float)> TargetsOf(string path)
			{
				int index = paths.IndexOf(path);
				List<(string, float)> found = null;
				if (targets != null && index >= 0)
				{
					targets.TryGetValue((uint)hashes[index], out found);
				}
				return found;
			}

			ArrayMesh assembled = null;
			int resolved = 0, missing = 0;
			string error = null;
			try
			{
				long loadStart = Stopwatch.GetTimestamp();
				Dictionary<string, PreloadedPart> preloaded = PreloadParts(paths, TargetsOf);
				assembled = Engine_MdlComposite.Build(paths, delegate (string path)
				{
					// Removing the entry means each preloaded part is used at most once. Any
					// repeat request, or a path that was not preloaded, goes to LoadPart. A
					// failure captured during preloading is rethrown here.
					if (preloaded.Remove(path, out PreloadedPart part))
					{
						part.Error?.Throw();
						return part.Mesh;
					}
					return LoadPart(path, TargetsOf(path));
				}, out resolved, out missing);
				long built = Stopwatch.GetTimestamp();
				// A tan of 0.5 with no layers skips the morph. Null layers are passed on as an
				// empty array.
				if (assembled != null && (tan != 0.5f || layers != null && layers.Length > 0))
				{
					Peldelix.Hero.Engine_HeroTextureMorph.ApplyTo(assembled,
						layers ?? Array.Empty<Peldelix.Host.HostBridge.GuestTextureComposite>(), tan);
				}
				// For example, the paths "x/body.mdl" plus two others give the label "body+2".
				Engine_LoadEntityBuilds.NoteComposite(
					System.IO.Path.GetFileNameWithoutExtension(paths[0]) + "+" + (paths.Count - 1).ToString(),
					built - loadStart, Stopwatch.GetTimestamp() - built);
			}
			catch (Exception ex)
			{
				string[] stack = (ex.StackTrace ?? string.Empty).Split('\n', StringSplitOptions.RemoveEmptyEntries);
				// Only the first stack frame is kept in the message.
				error = ex.GetType().Name + ": " + ex.Message + (stack.Length != 0 ? " " + stack[0].Trim() : string.Empty);
			}
			_retirementWorkers.TryPublish(() => _completions.Enqueue(() =>
			{
				_compositeJobs.Remove(key);
				_inFlight--;
				// The job entry and _inFlight are released whatever the outcome. Failures 1 and 2
				// for a key return without storing anything. The third failure stores whatever
				// assembled holds, which may be null.
				if (error != null)
				{
					GD.PushWarning("[game-entities] composite build failed (" + error + "): " + key);
					int failures = _compositeFailures.GetValueOrDefault(key) + 1;
					_compositeFailures[key] = failures;
					if (failures < 3)
					{
						return;
					}
				}
				assembled?.SetMeta("mdl_part_hashes", hashes.ToArray());
				_composed[key] = assembled;
				if (targets != null)
				{
					_compositesMorphed++;
				}
				_compositePartsDrawn += resolved;
				_compositePartsMissing += missing;
			}));
		}

		static Transform3D PlacementOf(Peldelix.Host.HostBridge.GuestEntity e) => ToGodot(e.Position, e.Rotation);

		static string UnknownPlacementKey(Peldelix.Host.HostBridge.UnknownPlacement v) => $"0x{v.Vtable:X8}x{v.Entities}";

		uint _morphPreviewHero;
		int _morphPreviewGeneration;
		int _morphPreviewUntilTick;

	}
}
