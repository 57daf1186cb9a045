/*
 * Decides, for up to two player cameras, which placed lights are lit and which of them cast
 * shadows, and feeds the chosen lights to the volumetric shaft renderer. _Process refreshes the
 * light table and steps the fades every frame. It re-ranks only when a camera moves or turns past
 * a threshold, when the view count changes, or when Interval has elapsed. A re-rank runs
 * SnapshotLights, then SyncFixtures, Rank and Apply in that order: SyncFixtures clears the
 * per-view bitmasks, Rank fills them, and Apply turns them into Visible, LightEnergy and
 * ShadowEnabled changes. Apply also sets fade targets that Fade eases over later frames. All state
 * is static and carries over between frames and between views.
 */
using System.Collections.Generic;
using System;
using Godot;
using Peldelix.Models;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Level;

namespace Peldelix.Lighting;

/// <summary>
/// Owns which of the placed lights are lit this frame, and how many of them may cast.
///
/// Placed lights are spread across a whole map and are almost never near
/// anything, so nothing distance-culls them. Distance chooses the visible
/// lights for each player camera, and a scored ration of those may cast
/// shadows. Lower-ranked lights stay visible unshadowed.
///
/// Candidates come from Engine_LevelLights's group.
/// </summary>
public partial class Engine_LightShadowBudget : Node
{
    /// <summary>Scene node name. The level swapper copies known framework services by this name.</summary>
    public const string NodeName = "LightShadowBudget";

    /// <summary>
    /// 0 means no module-side total budget. Placed-light visibility and shadow
    /// counts are controlled separately by the dedicated controls below.
    /// </summary>
    public static int Budget = 0;

    /// <summary>
    /// Total lights lit at once for each player camera. Re-read on every
    /// ReloadConfig: visible lights are enabled/disabled without touching
    /// shader specialisation or shadow-map validity.
    /// </summary>
    public static int LightBudget = ConfiguredLightBudget();

    /// <summary>Placed shadows at once when the config does not set placed_shadow_limit.</summary>
    public const int DefaultShadowLimit = 2;

    public static int MaxStaticWorldShadowLights = 0;
    /// <summary>
    /// Number of fixtures with a nonzero WantedBy at the end of the last Apply, meaning lights that
    /// at least one view wants casting.
    /// </summary>
    public static int Casting;
    /// <summary>
    /// Number of fixtures that passed shadow scoring for at least one view in the last Rank,
    /// counted before the shadow ration is applied.
    /// </summary>
    public static int Eligible;

    /// <summary>
    /// Render-distance gate for placed shadow casters. Re-read on every
    /// ReloadConfig.
    /// </summary>
    public static float MaxShadowDistance = Engine_LevelLights.PlacedShadowRange();

    /// <summary>
    /// Cull range for visible placed lights that have no authored distance fade.
    /// </summary>
    public static float MaxLightDistance = Engine_LevelLights.PlacedLightRange();

    /// <summary>
    /// Per-view placed-shadow ration, read from config and clamped to 1..16 by ParseShadowLimit.
    /// Rank uses it only while Budget is 0 or less.
    /// </summary>
    public static int MaxDynamicEntityShadowLights = ConfiguredShadowLimit();

    /// <summary>
    /// When false, ChooseVisible still marks lights as in frustum but offers no candidates, so
    /// Apply fades every in-frustum light out and the shaft volume is hidden.
    /// </summary>
    public static bool LightsEnabled = true;

    public const ulong LightHoldMs = 0;
    public const ulong ShadowHoldMs = 0;

    /// <summary>
    /// Visible/shadowed hysteresis: a light keeps its pair through a camera
    /// turn, but a light that walks away is displaced by one that became
    /// nearer.
    /// </summary>
    public const int Slack = 4;
    /// <summary>
    /// How far past LightBudget the sorted visible list is searched for lights that are already
    /// shown. With LightBudget 8, the first 20 nearest candidates are checked.
    /// </summary>
    public const int LightSlack = 12;
    /// <summary>
    /// NearEligible passes any light within this many metres of the eye, whatever its range.
    /// </summary>
    public const float NearEligibleMetres = 12.0f;
    public const float NearEligibleBeyondRange = 4.0f;
    /// <summary>
    /// ShadowNearEligible passes a light when the player is within its range plus this margin. The
    /// eye uses the smaller margin on the next line.
    /// </summary>
    public const float ShadowNearPlayerBeyondRange = 10.0f;
    public const float ShadowNearEyeBeyondRange = 6.0f;

    /// <summary>
    /// Added to a light's range for the shaft frustum test. At zero, the sphere tested is exactly
    /// the light's range.
    /// </summary>
    const float LightFrustumMargin = 0.0f;
    const float ShadowFrustumMargin = 0.0f;
    /// <summary>
    /// Seconds between forced re-ranks while the cameras stay still. The ranking and Apply steps
    /// are skipped on frames in between.
    /// </summary>
    const double Interval = 0.15;
    /// <summary>
    /// Seconds for a full fade-out of visibility or shadow opacity. It is also the exponent of pull
    /// in ScoreDynamicEntityShadowLight, so changing it changes shadow ranking too.
    /// </summary>
    const float FadeSeconds = 0.25f;
    /// <summary>
    /// Seconds for a full visibility fade-in. Lights therefore appear about three times faster than
    /// they disappear.
    /// </summary>
    const float FadeInSeconds = 0.08f;

    /// <summary>Camera turns and moves below these thresholds do not force a re-rank before Interval.</summary>
    const float CameraTurnCosineThreshold = 0.9998f;
    /// <summary>
    /// Squared metres, so a camera that moves more than 0.1 m since the last rank forces a new one.
    /// </summary>
    const float CameraMoveDistanceSqThreshold = 0.01f;

    /// <summary>
    /// Metadata key on a light. When it is true, the light may cast even with placed shadows turned
    /// off, and it adds the authored bit to its caster mask.
    /// </summary>
    const string AuthoredShadowName = "authored_shadow";
    /// <summary>
    /// Metadata key holding a light's full energy. It is needed because Apply and Fade overwrite
    /// LightEnergy with the faded value.
    /// </summary>
    const string BaseEnergyName = "base_energy";
    const string VolumetricFogScaleName = "volumetric_fog_scale";

    /// <summary>
    /// Filled by SnapshotLights on each re-rank. Its order defines fixture indices, and any reorder
    /// forces a rebuild in SyncFixtures.
    /// </summary>
    static readonly List<Light3D> _lights = [];
    /// <summary>
    /// Per-light cache, index-aligned with _lights. Only the first _count entries are meaningful.
    /// </summary>
    static Fixture[] _fixtures = new Fixture[64];
    /// <summary>
    /// Second buffer swapped with _fixtures on rebuild, so the old entries are still readable while
    /// per-light state is carried over.
    /// </summary>
    static Fixture[] _spare = new Fixture[64];
    /// <summary>
    /// Maps each light to its slot in _fixtures. It is rebuilt whenever _fixtures is, and
    /// BaseEnergyOf uses it to reach the cached energy.
    /// </summary>
    static readonly Dictionary<Light3D, int> _index = [];
    static int _count;
    /// <summary>
    /// Scratch list shared by ChooseVisible and ChooseShadowed, each overwriting it from index 0.
    /// Rebuild grows it to at least the fixture array length, so every fixture fits.
    /// </summary>
    static Candidate[] _candidates = new Candidate[64];
    /// <summary>
    /// Fixed capacity. Shaft candidates beyond 256 are dropped in scan order, before any sorting.
    /// </summary>
    static readonly Candidate[] _shaftCandidates = new Candidate[256];
    /// <summary>
    /// Sized to 64 to match the clamp on shaftLightLimit, so the selection loop cannot overrun it.
    /// </summary>
    static readonly Engine_VolumetricLightShafts.ShaftLightInput[] _shaftInputs =
        new Engine_VolumetricLightShafts.ShaftLightInput[64];
    /// <summary>
    /// Destination buffers that the mist and caster snapshot calls fill. Each call returns how many
    /// entries it wrote.
    /// </summary>
    static readonly Engine_VolumetricLightShafts.MistVolumeSnapshot[] _mistInputs =
        new Engine_VolumetricLightShafts.MistVolumeSnapshot[16];
    static readonly Engine_VolumetricLightShafts.VolumetricCapsule[] _capsuleInputs =
        new Engine_VolumetricLightShafts.VolumetricCapsule[32];
    /// <summary>
    /// Start at -1 so the first SyncFixtures sees a generation change and builds the cache.
    /// </summary>
    static int _metaGeneration = -1;
    static int _zoneGeneration = -1;
    static int _shaftMediumGen = -1;
    static int _shaftAtlasGen = -1;
    /// <summary>
    /// Process frame of the last light-table refresh. MaxValue means none has happened yet.
    /// </summary>
    static ulong _tableFrame = ulong.MaxValue;
    /// <summary>
    /// View count at the last re-rank. A different count this frame forces a re-rank.
    /// </summary>
    static int _viewsLast;
    static int _wantedCount;
    /// <summary>
    /// Process frame of the last full pass, used to stop a second _Process call in the same frame
    /// from running again.
    /// </summary>
    static ulong _passFrame = ulong.MaxValue;

    /// <summary>
    /// Casters fading toward 0/1. Tracked rather than swept: only the lights whose
    /// state just changed need the eased value, and this keeps the per-frame
    /// dictionary churn out of the rank (measured at ~0.15 ms on Android).
    /// </summary>
    static readonly Dictionary<Light3D, float> _fading = [];

    /// <summary>
    /// Light visibility targets. Like ShadowOpacity this is a display-only
    /// channel. Tracked rather than swept, like _fading.
    /// </summary>
    static readonly Dictionary<Light3D, float> _visibilityTarget = [];

    /// <summary>
    /// A light's last-tweened visibility (0..1). Cleared when its fade settles
    /// or the light is no longer valid.
    /// </summary>
    static readonly Dictionary<Light3D, float> VisibilityLevel = [];

    /// <summary>
    /// Scratch list for keys to remove after enumeration, because a Dictionary cannot be changed
    /// while it is being enumerated.
    /// </summary>
    static readonly List<Light3D> _settled = [];

    /// <summary>
    /// At most two player cameras are tracked. Any further cameras from Engine_Views.Cameras are
    /// ignored.
    /// </summary>
    static readonly Camera3D[] _views = new Camera3D[2];
    /// <summary>
    /// Starts at MaxValue so the first frame passes the Interval check and ranks at once.
    /// </summary>
    static double _since = double.MaxValue;
    /// <summary>
    /// MaxValue positions make the first distance comparison exceed the move threshold, so a newly
    /// bound view counts as moved.
    /// </summary>
    static readonly Vector3[] _lastCameraPos =
        [new(float.MaxValue, float.MaxValue, float.MaxValue),
         new(float.MaxValue, float.MaxValue, float.MaxValue)];
    static readonly Vector3[] _lastCameraDir = new Vector3[2];
    /// <summary>
    /// Per-view world-space frustum planes. Slot 0 is also overwritten by the shaft update with the
    /// primary camera's planes.
    /// </summary>
    static readonly Plane[][] _frustumPlanes =
        [new Plane[6], new Plane[6]];

    /// <summary>Orders candidates by ascending key.</summary>
    sealed class CandidateOrder : IComparer<Candidate>
    {
        /// <summary>
        /// Shared stateless comparer, so sorting does not allocate.
        /// </summary>
        public static readonly CandidateOrder Instance = new();
        /// <summary>
        /// Plain float comparison. Shaft candidates store negated scores, so the highest score
        /// sorts first.
        /// </summary>
        public int Compare(Candidate a, Candidate b) => a.Key.CompareTo(b.Key);
    }

    /// <summary>
    /// Reads placed_light_limit, where 0 (the default) means no limit. Negative values are raised
    /// to 0 and so also mean no limit.
    /// </summary>
    static int ConfiguredLightBudget()
    {
        // Discarded out value from Read.
        string _;
        IReadOnlyDictionary<string, string> values = Peldelix.Core.Engine_PeldelixConfig.Read(out _);
        return Math.Max(0, Peldelix.Core.Engine_PeldelixConfig.Int(values, "placed_light_limit", 0));
    }

    /// <summary>Parses the placed-shadow ration without exposing file I/O.</summary>
    public static int ParseShadowLimit(IReadOnlyDictionary<string, string> values) =>
        Math.Clamp(Peldelix.Core.Engine_PeldelixConfig.Int(values, "placed_shadow_limit", DefaultShadowLimit), 1, 16);

    /// <summary>
    /// Reads the config the same way as ConfiguredLightBudget, then applies the default and
    /// clamping in ParseShadowLimit.
    /// </summary>
    static int ConfiguredShadowLimit()
    {
        string _;
        IReadOnlyDictionary<string, string> values = Peldelix.Core.Engine_PeldelixConfig.Read(out _);
        return ParseShadowLimit(values);
    }

    /// <summary>
    /// Re-reads the ranges and limits. The new values take effect at the next re-rank and do not
    /// force one.
    /// </summary>
    public static void ReloadConfig()
    {
        MaxShadowDistance = Engine_LevelLights.PlacedShadowRange();
        MaxLightDistance = Engine_LevelLights.PlacedLightRange();
        LightBudget = ConfiguredLightBudget();
        MaxDynamicEntityShadowLights = ConfiguredShadowLimit();
    }

    /// <summary>
    /// The 0..1 emission scale a placed light is showing, for surfaces that want
    /// the light's emissive glow without casting its light. Lights that are not
    /// fading report 1 when visible and 0 otherwise.
    /// </summary>
    public static float VisibilityFactorOf(Light3D light) =>
        VisibilityLevel.TryGetValue(light, out float level)
            ? level
            : light.Visible ? 1.0f : 0.0f;

    /// <summary>
    /// Uses the cached fixture energy when the light is indexed, and reads metadata otherwise.
    /// Either way the value does not depend on the current faded LightEnergy.
    /// </summary>
    static float BaseEnergyOf(Light3D light) =>
        _index.TryGetValue(light, out int index)
            ? _fixtures[index].BaseEnergy
            : ReadBaseEnergy(light);

    /// <summary>
    /// Falls back to LightEnergy when there is no base_energy metadata. If the light is mid-fade,
    /// that is the faded energy.
    /// </summary>
    static float ReadBaseEnergy(Light3D light) =>
        light.HasMeta(BaseEnergyName)
            ? (float)light.GetMeta(BaseEnergyName).AsDouble()
            : light.LightEnergy;

    /// <summary>
    /// Per-frame driver. The table refresh and fade run every frame, the shafts update on every
    /// frame that has a camera, and ranking runs only when the camera-change or Interval test
    /// passes.
    /// </summary>
    public override void _Process(double delta)
    {
        using Engine_FramePhases.Scope _ = Engine_FramePhases.Measure("lightshadowbudget");

        // Rank and apply run at most once per process frame.
        ulong processFrame = Engine.GetProcessFrames();
        // A second call in the same process frame does nothing, including no fade step, so fades
        // are not advanced twice.
        if (_passFrame == processFrame)
            return;
        _passFrame = processFrame;

        // The light table is refreshed once per process frame, even when the
        // placed-light table is empty.
        if (_tableFrame != processFrame)
        {
            _tableFrame = processFrame;
            using (Engine_FramePhases.Scope _table = Engine_FramePhases.Measure("budget.table"))
                Engine_LightTable.Refresh();
        }
        using (Engine_FramePhases.Scope _fade = Engine_FramePhases.Measure("budget.fade"))
            Fade((float)delta);

        // Resolves the primary camera from the viewport camera. Without one, only the table
        // refresh and fade have run.
        Camera3D camera = Engine_Views.Primary(GetViewport()?.GetCamera3D());
        // Accumulated before the null check, so time without a camera still counts toward
        // Interval.
        _since += delta;
        if (camera is null)
        {
            return;
        }
        // Collects at most two cameras into _views, in the order Engine_Views.Cameras yields them.
        int views = 0;
        foreach (Camera3D view in Engine_Views.Cameras(camera))
            if (views < _views.Length)
                _views[views++] = view;
        // A change in view count forces a re-rank, because the per-view caches no longer line up.
        bool cameraChanged = views != _viewsLast;
        if (!cameraChanged)
        {
            for (int i = 0; i < views; i++)
            {
                // Compares each view with the position and forward direction stored at the last
                // rank. Either moving more than 0.1 m or turning past the cosine threshold counts
                // as a change.
                Vector3 worldPos = _views[i].GlobalPosition;
                Vector3 worldDir = -_views[i].GlobalBasis.Z;
                if (worldPos.DistanceSquaredTo(_lastCameraPos[i]) > CameraMoveDistanceSqThreshold
                    || worldDir.Dot(_lastCameraDir[i]) < CameraTurnCosineThreshold)
                {
                    cameraChanged = true;
                    break;
                }
            }
        }
        // Nothing changed and Interval has not elapsed: the previous ranking stands, but shafts
        // are still updated for the current eye.
        if (!cameraChanged && _since < Interval)
        {
            UpdateVolumetricLightShafts(camera);
            return;
        }
        // Resetting here means Interval is measured from the last rank, not from the last frame.
        _since = 0.0;
        // Invalidate the per-view camera dedupe cache for slots beyond this
        // frame's count so the next frame's count==_viewsLast path treats them
        // as new and recomputes instead of comparing against stale data.
        for (int i = views; i < _views.Length; i++)
            _lastCameraPos[i] = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        // Per-view seen stamps only mean "when" within one view; leaving them when
        // a view is unbound would let a later rebind inherit the previous
        // occupant's verdicts.
        if (views < _viewsLast)
            for (int i = 0; i < _count; i++)
                _fixtures[i].LightSeen1 = _fixtures[i].ShadowSeen1 = 0;
        // Stored only after the stale slots above are handled, so those checks can compare against
        // the previous count.
        _viewsLast = views;
        _shaftMediumGen = Engine_VolumetricLightShafts.MediumGeneration;
        _shaftAtlasGen = Engine_LevelShadowMaps.AtlasGeneration;
        // Records the poses this rank uses as the baseline for the next change test.
        for (int i = 0; i < views; i++)
        {
            _lastCameraPos[i] = _views[i].GlobalPosition;
            _lastCameraDir[i] = -_views[i].GlobalBasis.Z;
        }

        using (Engine_FramePhases.Scope _rank = Engine_FramePhases.Measure("budget.rank"))
        {
            // Fills _lights from the level's placed-light group.
            Engine_LevelLights.SnapshotLights(_lights);
            if (_lights.Count == 0)
            {
                // With no placed lights the cache is emptied and Apply is skipped, so no light
                // properties are changed this frame.
                _count = 0;
                _index.Clear();
                Engine_VolumetricLightShafts.HideVolume();
                return;
            }

            // SyncFixtures must run before Rank: it refreshes positions and flags and clears the
            // per-view bitmasks that Rank fills.
            SyncFixtures();
            Rank(views);
        }
        using (Engine_FramePhases.Scope _apply = Engine_FramePhases.Measure("budget.apply"))
        {
            // Apply reads the bitmasks Rank just filled. The shaft update then reads the Shown
            // flags Apply just changed.
            Apply();
            UpdateVolumetricLightShafts(camera);
        }
    }

    /// <summary>
    /// Chooses up to MaxActiveShaftLights fixtures (at most 64) to draw volumetric shafts, using
    /// only the primary camera. Candidates are scored, sorted with the best first, then filtered
    /// again against live energy and shaft geometry.
    /// </summary>
    void UpdateVolumetricLightShafts(Camera3D camera)
    {
        // Mist vapour keeps the volume alive even without an active shaft medium.
        bool vapourWants = (Engine_ModernMist.Instance?.Drawn ?? 0) > 0;
        if (!Engine_VolumetricLightShafts.HasActiveMedium && !vapourWants)
        {
            Engine_VolumetricLightShafts.HideVolume();
            return;
        }

        // Classic material mode, disabled lights or an empty cache all hide the volume.
        if (Engine_ClassicMaterial.Active
            || !LightsEnabled
            || _count == 0)
        {
            Engine_VolumetricLightShafts.HideVolume();
            return;
        }

        Vector3 eye = camera.GlobalPosition;
        // Reuses view 0's plane array. Rank recomputes it before using it, so overwriting it here
        // is harmless to ranking.
        Plane[] frustum = _frustumPlanes[0];
        FrustumOf(camera, frustum);

        uint viewZone = ZoneOfView(0);
        bool isInteriorLevel = Engine_LightingFrame.CurrentInterior;
        bool viewerIndoors = isInteriorLevel || Engine_LightZones.IsIndoors(viewZone);
        // Clamped to 64 because _shaftInputs holds 64 entries.
        int shaftLightLimit = Math.Clamp(
            Engine_VolumetricLightShafts.MaxActiveShaftLights,
            0,
            64);
        if (shaftLightLimit <= 0)
        {
            Engine_VolumetricLightShafts.HideVolume();
            return;
        }

        int candidateCount = 0;
        for (int i = 0; i < _count; i++)
        {
            ref Fixture f = ref _fixtures[i];
            // The previous selection is passed to the scorer as wasRetained, and the flag is then
            // cleared so only this call's picks are marked.
            bool wasRetained = f.ShaftActive;
            f.ShaftActive = false;

            // Hidden lights, lights out of the tree and lights with near-zero base energy are
            // skipped.
            if (!f.InTree || !f.Shown || f.BaseEnergy <= 0.0001f)
                continue;

            bool isIndoorLight = f.IndoorBit;
            if (ShouldCullForBuildingZone(viewerIndoors, isInteriorLevel, isIndoorLight, f.Zone, viewZone))
                continue;

            float distance = eye.DistanceTo(f.At);
            // Shafts reach 80 m beyond a light's range. For range 10, a light is dropped past 90
            // m.
            float hardDistance = 80.0f + f.Range;
            // Passes when the light is close, or when its range sphere touches the view frustum.
            bool near = NearEligible(distance, f.Range)
                || SphereInView(frustum, frustum.Length, f.At, f.Range + LightFrustumMargin);
            if (distance > hardDistance
                || !near)
                continue;

            // Linear fade over the last 8 m. With range 10 at distance 86, the fade is (90 - 86) /
            // 8 = 0.5.
            float distanceFade = Mathf.Clamp((hardDistance - distance) / 8.0f, 0.0f, 1.0f);
            float score = Engine_VolumetricLightShafts.ScoreCandidateLight(
                eye,
                f.At,
                f.Range,
                f.LinearColor,
                f.BaseEnergy * distanceFade,
                f.VolumetricFogScale,
                wasRetained);
            // Non-positive scores are dropped, as are candidates once the 256-entry buffer is
            // full.
            if (score <= 0.0f || candidateCount >= _shaftCandidates.Length)
                continue;

            // The score is negated so the ascending CandidateOrder sort puts the highest score
            // first.
            _shaftCandidates[candidateCount++] = new Candidate { Fixture = i, Key = -score };
        }

        if (candidateCount == 0)
        {
            Engine_VolumetricLightShafts.HideVolume();
            return;
        }

        if (candidateCount > 1)
            Array.Sort(_shaftCandidates, 0, candidateCount, CandidateOrder.Instance);

        // Zero when there is no mist instance.
        int mistCount = Engine_ModernMist.Instance?.SnapshotVolumes(_mistInputs) ?? 0;
        // Gathers volumetric casters within 80 m of the eye into _capsuleInputs. The returned
        // count limits the span.
        int capsuleCount = GameEntities.SnapshotVolumetricCasters(
            eye,
            80.0f,
            _capsuleInputs);
        ReadOnlySpan<Engine_VolumetricLightShafts.VolumetricCapsule> capsules =
            _capsuleInputs.AsSpan(0, capsuleCount);
        int selected = 0;
        // Walks candidates best first until the shaft limit is filled. Rejected candidates do not
        // use up a slot.
        for (int candidate = 0; candidate < candidateCount && selected < shaftLightLimit; candidate++)
        {
            ref Fixture f = ref _fixtures[_shaftCandidates[candidate].Fixture];
            // The node may have been freed since the fixture was cached.
            if (!GodotObject.IsInstanceValid(f.Node))
                continue;

            float distance = eye.DistanceTo(f.At);
            // Uses live LightEnergy, which already includes the visibility fade, so a light fading
            // out also thins its shaft.
            float fade = Mathf.Clamp((80.0f + f.Range - distance) / 8.0f, 0.0f, 1.0f);
            float energy = f.Node.LightEnergy * fade;
            if (energy <= 0.0001f)
                continue;

            float spotHalf;
            Vector4 geometry;
            // The return value is ignored, so spotHalf and geometry are taken as the call leaves
            // them.
            Engine_LightTable.TryGetLightShaftData(f.Node, f.Range, out spotHalf, out geometry);

            // An indoor light seen from outdoors on a mixed map needs indoor volume geometry.
            // Without it (geometry.Z <= 0) the light is skipped.
            bool needsIndoorVolume = !isInteriorLevel
                && !viewerIndoors
                && f.IndoorBit;
            if (needsIndoorVolume && geometry.Z <= 0.0f)
                continue;

            // Zero mask when there are no casters, so the mask computation is skipped.
            uint capsuleMask = capsuleCount > 0
                ? Engine_VolumetricLightShafts.ComputeLightCapsuleMask(f.At, spotHalf, capsules)
                : 0u;
            // Marks the light so the next call scores it as retained.
            f.ShaftActive = true;
            _shaftInputs[selected++] = new Engine_VolumetricLightShafts.ShaftLightInput(
                f.At,
                spotHalf,
                f.Range,
                f.LinearColor,
                energy,
                f.VolumetricFogScale,
                geometry,
                needsIndoorVolume,
                f.SpotDir,
                f.SpotCosHalfAngle,
                capsuleMask);
        }

        if (selected == 0)
        {
            Engine_VolumetricLightShafts.HideVolume();
            return;
        }

        // Passes only the filled prefixes of the input arrays.
        Engine_VolumetricLightShafts.Update(
            eye,
            _shaftInputs.AsSpan(0, selected),
            _mistInputs.AsSpan(0, mistCount),
            capsules);
    }

    /// <summary>
    /// Keeps _fixtures aligned with _lights. A full rebuild re-reads static light data, and a
    /// per-frame pass refreshes position, visibility and casting and clears the per-view bitmasks.
    /// </summary>
    static void SyncFixtures()
    {
        int metaGeneration = Engine_LevelLights.LightMetaGeneration;
        int zoneGeneration = Engine_LightZones.Generation;
        // Rebuild when the light count changes, when light metadata or zone assignments have a new
        // generation, or, checked next, when any slot holds a different node.
        bool rebuild = _count != _lights.Count
            || _metaGeneration != metaGeneration
            || _zoneGeneration != zoneGeneration;
        if (!rebuild)
        {
            for (int i = 0; i < _count; i++)
            {
                if (!ReferenceEquals(_fixtures[i].Node, _lights[i]))
                {
                    rebuild = true;
                    break;
                }
            }
        }
        if (rebuild)
        {
            _metaGeneration = metaGeneration;
            _zoneGeneration = zoneGeneration;
            Fixture[] old = _fixtures;
            // Reuses _spare if it is large enough. Otherwise it allocates the larger of the light
            // count and double the old size: for example 64 slots and 70 lights gives 128.
            Fixture[] next = _spare.Length >= _lights.Count ? _spare : new Fixture[Math.Max(_lights.Count, old.Length * 2)];
            // Keeps the candidate scratch at least as long as the fixture array, so every fixture
            // can become a candidate.
            if (_candidates.Length < next.Length)
                _candidates = new Candidate[next.Length];
            for (int i = 0; i < _lights.Count; i++)
            {
                Light3D light = _lights[i];
                Fixture f = new()
                {
                    Node = light,
                };
                // A light that survives the rebuild keeps its seen stamps and shaft flag. The
                // bounds and reference checks guard against a stale _index entry.
                if (_index.TryGetValue(light, out int oldIndex)
                    && oldIndex < _count
                    && ReferenceEquals(old[oldIndex].Node, light))
                {
                    f.LightSeen0 = old[oldIndex].LightSeen0;
                    f.LightSeen1 = old[oldIndex].LightSeen1;
                    f.ShadowSeen0 = old[oldIndex].ShadowSeen0;
                    f.ShadowSeen1 = old[oldIndex].ShadowSeen1;
                    f.ShaftActive = old[oldIndex].ShaftActive;
                }
                f.Omni = light is OmniLight3D;
                f.Range = RangeOf(light);
                // Lights without an authored distance fade get MaxValue, which makes ChooseVisible
                // use MaxLightDistance plus range instead.
                f.FadeEnd = light.DistanceFadeEnabled
                    ? light.DistanceFadeBegin + light.DistanceFadeLength
                    : float.MaxValue;
                f.BaseEnergy = light.HasMeta(BaseEnergyName)
                    ? (float)light.GetMeta(BaseEnergyName).AsDouble()
                    : light.LightEnergy;
                // The metadata value is cast straight to bool.
                f.Authored = light.HasMeta(AuthoredShadowName)
                    && (bool)light.GetMeta(AuthoredShadowName);
                f.Zone = Engine_LightZones.ZoneOf(light);
                // Classify by the camera cull mask rather than the shadow
                // caster mask.
                f.IndoorBit = (light.LightCullMask & 1u) == 0;
                f.OutdoorBit = !f.IndoorBit
                    && (light.LightCullMask & 8192u) == 0;
                // Cached so Apply writes ShadowCasterMask only when the computed mask differs.
                f.ShadowMask = light.ShadowCasterMask;
                // Tint only, not energy.
                Color c = Engine_LightColour.Linear(light);
                f.LinearColor = new Vector3(c.R, c.G, c.B);
                // Lights without volumetric_fog_scale metadata default to 5.
                f.VolumetricFogScale = light.HasMeta(VolumetricFogScaleName)
                    ? (float)light.GetMeta(VolumetricFogScaleName).AsDouble()
                    : 5.0f;
                if (light is SpotLight3D spot)
                {
                    // The spot angle is clamped to 1..89 degrees before taking the cosine. A
                    // SpotAngle of 45 gives about 0.707.
                    f.SpotCosHalfAngle = MathF.Cos(Mathf.DegToRad(Math.Clamp(spot.SpotAngle, 1.0f, 89.0f)));
                    // Outside the tree there is no global basis, so the local transform is used.
                    f.SpotDir = light.IsInsideTree()
                        ? (-light.GlobalBasis.Z).Normalized()
                        : (-light.Transform.Basis.Z).Normalized();
                }
                else
                {
                    // Non-spot lights get -2, which lies below any cosine, and a zero direction.
                    f.SpotCosHalfAngle = -2.0f;
                    f.SpotDir = Vector3.Zero;
                }
                next[i] = f;
            }
            // The old array becomes the spare and is cleared, releasing its node references.
            _fixtures = next;
            _spare = old;
            Array.Clear(_spare);
            _count = _lights.Count;
            _index.Clear();
            // The index is rebuilt from scratch so that no removed light keeps an entry.
            for (int i = 0; i < _count; i++)
                _index[_fixtures[i].Node] = i;
        }

        // Runs every rank, rebuilt or not. Fixtures out of the tree keep their last position and
        // flags but are skipped by later checks.
        for (int i = 0; i < _count; i++)
        {
            ref Fixture f = ref _fixtures[i];
            f.InTree = f.Node.IsInsideTree();
            if (f.InTree)
            {
                f.At = f.Node.GlobalPosition;
                // A light with a pending zero visibility target counts as not shown, even while it
                // is still visible during its fade-out.
                f.Shown = f.Node.Visible
                    && (!_visibilityTarget.TryGetValue(f.Node, out float target) || target > 0f);
                // Casting mirrors the node's live ShadowEnabled, which Fade may have cleared since
                // the last Apply.
                f.Casting = f.Node.ShadowEnabled;
                // Non-omni fixtures with no usable direction, such as those given a zero vector at
                // rebuild, take the current global forward.
                if (!f.Omni && f.SpotDir.LengthSquared() < 0.5f)
                    f.SpotDir = (-f.Node.GlobalBasis.Z).Normalized();
            }
            // Clears the per-view results that ChooseVisible and ChooseShadowed set again.
            f.InFrustumBy = 0;
            f.VisibleBy = 0;
            f.WantedBy = 0;
            f.ScoredBy = 0;
        }
    }

    /// <summary>
    /// Computes each view's frustum, chooses visible lights for every view, then chooses shadow
    /// casters from those, and finally counts the lights that scored for any view.
    /// </summary>
    static void Rank(int views)
    {
        bool classic = Engine_ClassicMaterial.Active;
        ulong nowMs = Time.GetTicksMsec();
        // Three passes rather than one: a light's right to cast depends on its
        // distance to every view, so deciding the two visible lists first keeps
        // a light from betting a shadow slot on a view that will not draw it.
        for (int v = 0; v < views; v++)
            FrustumOf(_views[v], _frustumPlanes[v]);
        for (int v = 0; v < views; v++)
            ChooseVisible(v, _views[v].GlobalPosition, _frustumPlanes[v], Engine_LightingFrame.CurrentInterior || Engine_LightZones.IsIndoors(ZoneOfView(v)), ZoneOfView(v), classic, nowMs);
        // Budget wins when set; otherwise the configured shadow limit applies.
        int maxShadows = Budget > 0
            ? Budget
            : MaxDynamicEntityShadowLights > 0
                ? MaxDynamicEntityShadowLights
                : int.MaxValue;
        // Shadow scoring measures from each view's player position, falling back to that view's
        // camera when there is no player position.
        for (int v = 0; v < views; v++)
            ChooseShadowed(v, _views[v].GlobalPosition, (v == 0 ? GameEntities.HeroPosition : GameEntities.PlayerTwoPosition) ?? _views[v].GlobalPosition, _frustumPlanes[v], Engine_LightingFrame.CurrentInterior || Engine_LightZones.IsIndoors(ZoneOfView(v)), ZoneOfView(v), classic, nowMs, maxShadows);
        // A light that scored in both views is counted once.
        int eligible = 0;
        for (int i = 0; i < _count; i++)
            if (_fixtures[i].ScoredBy != 0)
                eligible++;
        Eligible = eligible;
    }

    /// <summary>
    /// Applies the ranking to the nodes. Lights outside every frustum are cut at once, visible
    /// lights fade in, lights that dropped out fade out, and wanted lights get shadows enabled and
    /// a fade target of 1.
    /// </summary>
    static void Apply()
    {
        bool classic = Engine_ClassicMaterial.Active;
        int casting = 0;
        int wantedCount = 0;
        for (int i = 0; i < _count; i++)
        {
            ref Fixture f = ref _fixtures[i];
            Light3D light = f.Node;
            bool vis = f.VisibleBy != 0;

            // In classic mode the light is hidden at once and its visibility fade state is
            // dropped. The shadow block below still runs.
            if (classic)
            {
                // Classic: placed lights stay hidden.
                if (f.Shown || light.Visible)
                {
                    light.Visible = false;
                    f.Shown = false;
                }
                _visibilityTarget.Remove(light);
                VisibilityLevel.Remove(light);
            }
            else
            {
                // Outside every view's frustum: energy, visibility and shadow are cut immediately
                // with no fade, because the light is off-screen.
                if (f.InFrustumBy == 0)
                {
                    if (f.Shown || light.Visible)
                    {
                        light.LightEnergy = 0;
                        light.Visible = false;
                        f.Shown = false;
                    }
                    _visibilityTarget.Remove(light);
                    VisibilityLevel.Remove(light);
                    if (f.Casting || light.ShadowEnabled)
                    {
                        light.ShadowOpacity = 0;
                        light.ShadowEnabled = false;
                        f.Casting = false;
                    }
                    _fading.Remove(light);
                    continue;
                }

                if (vis)
                {
                    if (!f.Shown)
                    {
                        // Resumes from the current level if the light is still visible mid-fade.
                        // Otherwise it starts from 0 so Fade can raise it.
                        float visCur = light.Visible && VisibilityLevel.TryGetValue(light, out float curVis)
                            ? curVis : 0f;
                        VisibilityLevel[light] = visCur;
                        light.LightEnergy = f.BaseEnergy * visCur;
                        if (!light.Visible)
                            light.Visible = true;
                        f.Shown = true;
                        // Fade raises VisibilityLevel toward this target and scales LightEnergy to
                        // match.
                        _visibilityTarget[light] = 1.0f;
                    }
                    else if (VisibilityLevel.TryGetValue(light, out float curVis))
                    {
                        if (curVis < 1.0f)
                            _visibilityTarget[light] = 1.0f;
                    }
                }
                else if (f.Shown)
                {
                    // A light shown without a tracked level is treated as fully visible, then
                    // faded toward 0.
                    if (!VisibilityLevel.ContainsKey(light))
                        VisibilityLevel[light] = 1.0f;
                    _visibilityTarget[light] = 0.0f;
                }
            }

            // Wanted by any view. Because the check is per light, casting and wantedCount rise
            // together.
            if (f.WantedBy != 0)
            {
                casting++;
                wantedCount++;
                // The mask combines the indoor, authored and outdoor flags. In classic mode,
                // indoor and outdoor are off and authored is forced on.
                uint casterMask = Engine_LevelLights.CasterMaskOf(
                    true,
                    !classic && f.IndoorBit,
                    classic || (!f.Omni && f.Authored),
                    !classic && f.OutdoorBit);
                if (f.ShadowMask != casterMask)
                {
                    light.ShadowCasterMask = casterMask;
                    f.ShadowMask = casterMask;
                }
                // Shadows are turned on only if ShadowCast allows it. Opacity starts at 0 so Fade
                // can raise it, instead of letting the shadow pop in.
                if (!f.Casting && Engine_ShaderSpecialisation.ShadowCast("a placed light"))
                {
                    light.ShadowOpacity = 0.0f;
                    light.ShadowEnabled = true;
                    f.Casting = true;
                }
                ApplyMode(light, f.Omni);
                // Set on every rank for wanted lights. Fade removes the entry once opacity reaches
                // 1.
                _fading[light] = 1.0f;
            }
            else if (f.Casting)
            {
                // The shadow fades out, and Fade clears ShadowEnabled when opacity reaches 0.
                _fading[light] = 0.0f;
            }
        }
        Casting = casting;
        _wantedCount = wantedCount;
        // At least one caster needs a positional shadow atlas on the root and on both player
        // viewports.
        if (casting > 0)
        {
            SceneTree tree = Engine.GetMainLoop() as SceneTree;
            EnsurePositionalAtlasAllocated(tree?.Root);
            EnsurePositionalAtlasAllocated(Engine_Views.FirstViewport);
            EnsurePositionalAtlasAllocated(Engine_Views.SecondViewport);
        }
    }

    /// <summary>
    /// Gives a viewport a 4096 positional shadow atlas only when it has none, so a size set
    /// elsewhere is kept.
    /// </summary>
    static void EnsurePositionalAtlasAllocated(Viewport vp)
    {
        if (vp is not null
            && GodotObject.IsInstanceValid(vp)
            && vp.PositionalShadowAtlasSize == 0)
        {
            vp.PositionalShadowAtlasSize = 4096;
        }
    }

    /// <summary>
    /// View 0 uses the hero's zone, and any other view uses the second view's zone.
    /// </summary>
    static uint ZoneOfView(int view) =>
        view == 0 ? Engine_LightZones.HeroZone : GameEntities.SecondViewZone;

    /// <summary>
    /// Marks the lights this view may draw. Range and frustum checks set InFrustumBy, then enabled
    /// lights are ranked by distance and the nearest LightBudget are picked, with lights already
    /// shown kept first.
    /// </summary>
    static void ChooseVisible(
        int view,
        Vector3 eye,
        Plane[] frustum,
        bool viewerIndoors,
        uint heroZone,
        bool classic,
        ulong nowMs)
    {
        // One bit per view: view 0 is 1 and view 1 is 2.
        byte bit = (byte)(1 << view);
        bool isInteriorLevel = Engine_LightingFrame.CurrentInterior;
        int candidates = 0;
        for (int i = 0; i < _count; i++)
        {
            ref Fixture f = ref _fixtures[i];
            if (!f.InTree)
                continue;

            // Indoor lights cull against the viewer's camera zone.
            bool isIndoorLight = !classic && f.IndoorBit;
            if (ShouldCullForBuildingZone(viewerIndoors, isInteriorLevel, isIndoorLight, f.Zone, heroZone))
                continue;

            float distance = eye.DistanceTo(f.At);
            // Past the authored fade end a light is already hidden.
            float hardDistance = f.FadeEnd < float.MaxValue
                ? f.FadeEnd
                : MaxLightDistance + f.Range;
            if (distance > hardDistance
                || !IsPlacedLightEligibleForView(frustum, frustum.Length, f.At, f.Range))
            {
                continue;
            }

            // Set before the enabled and energy checks, so lights that cannot be shown still take
            // the fade-out path in Apply instead of the hard cut.
            f.InFrustumBy |= bit;
            LightSeenOf(ref f, view) = nowMs;
            if (!LightsEnabled || classic || f.BaseEnergy <= 0.0001f)
                continue;

            // AndroidNoSpotLights may filter out lights based on the Omni flag while its mode is
            // active.
            if (!AndroidNoSpotLights.Shown(f.Omni, AndroidNoSpotLights.Active))
                continue;
            _candidates[candidates++] = new Candidate { Fixture = i, Key = distance };
        }

        // With no budget, or when the candidates fit, every candidate is visible and no sort is
        // needed.
        if (LightBudget <= 0 || candidates <= LightBudget)
        {
            for (int i = 0; i < candidates; i++)
                _fixtures[_candidates[i].Fixture].VisibleBy |= bit;
            return;
        }

        Array.Sort(_candidates, 0, candidates, CandidateOrder.Instance);
        int selected = 0;
        // Lights already shown near the front keep their place first; the
        // nearest remaining candidates fill the rest of the budget.
        int sortedCap = Math.Min(candidates, LightBudget + LightSlack);
        for (int i = 0; i < sortedCap && selected < LightBudget; i++)
        {
            ref Fixture f = ref _fixtures[_candidates[i].Fixture];
            // Skips lights that are not already shown, and lights this view has already selected.
            if (!f.Shown || (f.VisibleBy & bit) != 0)
                continue;
            f.VisibleBy |= bit;
            selected++;
        }
        // Fills the rest of the budget from the nearest unselected candidates.
        for (int i = 0; i < candidates && selected < LightBudget; i++)
        {
            ref Fixture f = ref _fixtures[_candidates[i].Fixture];
            if ((f.VisibleBy & bit) != 0)
                continue;
            f.VisibleBy |= bit;
            selected++;
        }
    }

    /// <summary>
    /// A negative range is treated as 0, so the test becomes whether the point lies inside the
    /// frustum.
    /// </summary>
    public static bool IsPlacedLightEligibleForView(
        Plane[] frustum,
        int planeCount,
        Vector3 position,
        float range) =>
        SphereInView(frustum, planeCount, position, MathF.Max(0.0f, range));

    /// <summary>
    /// Ranks this view's visible, in-frustum lights for shadow slots. Lights are filtered by
    /// authored state, zone, shadow distance and nearby dynamic casters, scored, and the lowest
    /// keys are wanted up to maxShadows, with current casters kept first.
    /// </summary>
    static void ChooseShadowed(
        int view,
        Vector3 eye,
        Vector3 refPos,
        Plane[] frustum,
        bool viewerIndoors,
        uint heroZone,
        bool classic,
        ulong nowMs,
        int maxShadows)
    {
        byte bit = (byte)(1 << view);
        // When placed shadows are off, only lights with authored_shadow metadata may cast.
        bool keepAuthored = Engine_LevelLights.PlacedShadowsEnabled;
        bool isInteriorLevel = Engine_LightingFrame.CurrentInterior;
        int candidates = 0;
        for (int i = 0; i < _count; i++)
        {
            ref Fixture f = ref _fixtures[i];
            if (!f.InTree || (f.VisibleBy & bit) == 0 || (f.InFrustumBy & bit) == 0)
                continue;
            if (!keepAuthored && !f.Authored)
                continue;
            bool isIndoorLight = !classic && f.IndoorBit;
            if (ShouldCullForBuildingZone(viewerIndoors, isInteriorLevel, isIndoorLight, f.Zone, heroZone))
                continue;

            float distance = eye.DistanceTo(f.At);
            if (distance > MaxShadowDistance)
                continue;

            ShadowSeenOf(ref f, view) = nowMs;

            // Lights that already cast get a little extra reach, so a caster at
            // the edge of the range does not make the shadow pop.
            bool keepNear = f.Casting;
            // A light with no dynamic caster near its range is skipped, except in classic mode.
            // Current casters get 1.5 m of extra reach.
            if (!classic && !GameEntities.HasDynamicCasterNear(
                    f.At,
                    f.Range + (keepNear ? 1.5f : 0.0f)))
            {
                continue;
            }

            float key = ScoreDynamicEntityShadowLight(
                f.At, refPos, f.Range, f.BaseEnergy, viewerIndoors, isInteriorLevel, isIndoorLight, f.Zone, heroZone, f.Casting);
            // The scorer returns MaxValue for lights this view may not own.
            if (key >= float.MaxValue)
                continue;

            // Set before the ration is applied, so Eligible counts every light that scored, not
            // only the winners.
            f.ScoredBy |= bit;
            _candidates[candidates++] = new Candidate { Fixture = i, Key = key };
        }
        if (candidates == 0)
            return;

        Array.Sort(_candidates, 0, candidates, CandidateOrder.Instance);
        int wanted = 0;
        // With maxShadows 2 and Slack 4, the first six sorted candidates are searched for current
        // casters. SaturatingAdd keeps an unlimited maxShadows from overflowing.
        int sortedCap = Math.Min(candidates, SaturatingAdd(maxShadows, Slack));
        for (int i = 0; i < sortedCap && wanted < maxShadows; i++)
        {
            ref Fixture f = ref _fixtures[_candidates[i].Fixture];
            // Keeps only current casters that are not fading out (fade target above 0.5).
            if (!f.Casting || TargetOf(f.Node) <= 0.5f || (f.WantedBy & bit) != 0)
                continue;
            f.WantedBy |= bit;
            wanted++;
        }
        for (int i = 0; i < candidates && wanted < maxShadows; i++)
        {
            ref Fixture f = ref _fixtures[_candidates[i].Fixture];
            if ((f.WantedBy & bit) != 0)
                continue;
            f.WantedBy |= bit;
            wanted++;
        }
    }

    /// <summary>
    /// Steps every tracked visibility and shadow fade by one frame and removes entries that reach
    /// their target or whose node has been freed.
    /// </summary>
    static void Fade(float delta)
    {
        // Visibility first and always, independent of shadow casting.
        float viewRate = delta / FadeSeconds;
        if (_visibilityTarget.Count != 0)
        {
            // At 60 fps a fade-in step is about 0.208, so a full fade-in takes about 5 frames.
            float addRate = delta / FadeInSeconds;
            _settled.Clear();
            foreach (KeyValuePair<Light3D, float> pair in _visibilityTarget)
            {
                Light3D light = pair.Key;
                // Freed lights are removed from both visibility dictionaries.
                if (!GodotObject.IsInstanceValid(light))
                {
                    _settled.Add(light);
                    VisibilityLevel.Remove(light);
                    continue;
                }
                // With no tracked level, the light's Visible flag gives the starting point.
                float visibility = VisibilityLevel.TryGetValue(light, out float vis)
                    ? vis : light.Visible ? 1f : 0f;
                float next = Mathf.MoveToward(visibility, pair.Value,
                    pair.Value > visibility ? addRate : viewRate);
                VisibilityLevel[light] = next;
                // LightEnergy is always derived from base energy, so repeated fades do not
                // compound.
                light.LightEnergy = BaseEnergyOf(light) * next;
                if (next == pair.Value)
                {
                    // A light turned off settles hidden, so bookkeeping that
                    // keys on visibility sees it as gone rather than merely
                    // faded to nothing.
                    if (pair.Value <= 0f)
                        light.Visible = false;
                    VisibilityLevel.Remove(light);
                    _settled.Add(light);
                }
            }
            foreach (Light3D light in _settled)
                _visibilityTarget.Remove(light);
        }

        // Visibility has been handled above, so the return here skips only shadow fades.
        if (_fading.Count == 0)
            return;

        // Step the few moving lights toward their targets and retire the settled
        // ones. Walking the whole placed-light table ran a dictionary lookup per
        // light per frame on nearly a thousand lights and showed up at ~0.15 ms
        // on Android.
        float rate = delta / FadeSeconds;
        _settled.Clear();
        foreach (KeyValuePair<Light3D, float> pair in _fading)
        {
            Light3D light = pair.Key;
            if (!GodotObject.IsInstanceValid(light))
            {
                _settled.Add(light);
                continue;
            }
            // ShadowOpacity itself holds the fade state, so no separate level is stored.
            float current = light.ShadowOpacity;
            float next = Mathf.MoveToward(current, pair.Value, rate);
            if (next != current)
                light.ShadowOpacity = next;
            if (next == pair.Value)
            {
                // A fully faded-out shadow is disabled, so SyncFixtures later reads Casting as
                // false.
                if (pair.Value <= 0 && light.ShadowEnabled)
                    light.ShadowEnabled = false;
                _settled.Add(light);
            }
        }
        foreach (Light3D light in _settled)
            _fading.Remove(light);
    }

    /// <summary>
    /// A light with no pending fade is treated as fully on (1).
    /// </summary>
    static float TargetOf(Light3D light) =>
        _fading.TryGetValue(light, out float target) ? target : 1.0f;

    /// <summary>
    /// Sets the shadow fade distance for a caster and, for omni lights, forces cube shadow mode.
    /// </summary>
    static void ApplyMode(Light3D light, bool omni)
    {
        // Pinned to the shadow cull distance for each light that casts.
        if (light.DistanceFadeShadow <= 0 || light.DistanceFadeShadow > MaxShadowDistance)
        {
            light.DistanceFadeShadow = MaxShadowDistance;
        }

        if (!omni)
        {
            return;
        }
        // Only assign when it differs, so the shadow mode is not reset for
        // nothing.
        var omniLight = (OmniLight3D)light;
        if (omniLight.OmniShadowMode != OmniLight3D.ShadowMode.Cube)
            omniLight.OmniShadowMode = OmniLight3D.ShadowMode.Cube;
    }

    /// <summary>
    /// Light types other than omni and spot get range 0.
    /// </summary>
    static float RangeOf(Light3D light) => light switch
    {
        OmniLight3D omni => omni.OmniRange,
        SpotLight3D spot => spot.SpotRange,
        _ => 0.0f,
    };

    /// <summary>
    /// Returns a reference to the per-view stamp. Any view other than 0 maps to slot 1.
    /// </summary>
    static ref ulong LightSeenOf(ref Fixture f, int view)
    {
        if (view == 0)
            return ref f.LightSeen0;
        return ref f.LightSeen1;
    }

    static ref ulong ShadowSeenOf(ref Fixture f, int view)
    {
        if (view == 0)
            return ref f.ShadowSeen0;
        return ref f.ShadowSeen1;
    }

    /// <summary>
    /// Caps at int.MaxValue. This assumes b is not negative, which holds for the slack constants
    /// passed in.
    /// </summary>
    static int SaturatingAdd(int a, int b) => a <= int.MaxValue - b ? a + b : int.MaxValue;

    /// <summary>
    /// Builds world-space frustum planes in the order near, far, left, top, right, bottom.
    /// SphereInView treats each plane's positive side as outside.
    /// </summary>
    static void FrustumOf(Camera3D camera, Plane[] planes)
    {
        Projection projection = camera.GetCameraProjection();
        Transform3D transform = camera.GetCameraTransform();
        planes[0] = transform * projection.GetProjectionPlane(Projection.Planes.Near);
        planes[1] = transform * projection.GetProjectionPlane(Projection.Planes.Far);
        planes[2] = transform * projection.GetProjectionPlane(Projection.Planes.Left);
        planes[3] = transform * projection.GetProjectionPlane(Projection.Planes.Top);
        planes[4] = transform * projection.GetProjectionPlane(Projection.Planes.Right);
        planes[5] = transform * projection.GetProjectionPlane(Projection.Planes.Bottom);
    }

    /// <summary>
    /// A light is near enough when it is within NearEligibleMetres, or within
    /// NearEligibleBeyondRange of its own range.
    /// </summary>
    public static bool NearEligible(float distance, float range) =>
        distance <= NearEligibleMetres || distance <= range + NearEligibleBeyondRange;

    // Near the player, or near the eye, measured past the light's own range.
    public static bool ShadowNearEligible(float playerDistance, float eyeDistance, float range) =>
        playerDistance <= range + ShadowNearPlayerBeyondRange
        || eyeDistance <= range + ShadowNearEyeBeyondRange;

    /// <summary>
    /// A stamp of 0 means never seen. The unchecked subtraction wraps if nowMs is below seenMs,
    /// producing a large value that fails the hold test.
    /// </summary>
    public static bool Held(ulong seenMs, ulong nowMs, ulong holdMs) =>
        seenMs != 0 && unchecked(nowMs - seenMs) <= holdMs;

    /// <summary>
    /// Pure selection over a sorted candidate list: first the held candidates
    /// within budget + slack, then the rest in order until the budget is full.
    /// Returns the selected count.
    /// </summary>
    public static int SelectSticky(ReadOnlySpan<bool> holding, int budget, int slack, Span<bool> chosen)
    {
        // Same two-pass selection as ChooseVisible and ChooseShadowed, over flags. With holding
        // [F,T,F,T,T], budget 2 and slack 1, the cap is 3: index 1 is taken first, then index 0,
        // and the call returns 2.
        int count = holding.Length;
        // Only the first holding.Length entries of chosen are reset or written.
        chosen.Slice(0, count).Clear();
        int wanted = 0;
        int sortedCap = Math.Min(count, SaturatingAdd(budget, slack));
        for (int i = 0; i < sortedCap && wanted < budget; i++)
        {
            if (!holding[i]) continue;
            chosen[i] = true;
            wanted++;
        }
        for (int i = 0; i < count && wanted < budget; i++)
        {
            if (chosen[i]) continue;
            chosen[i] = true;
            wanted++;
        }
        return wanted;
    }

    /// <summary>
    /// Culls only on a mixed map, when the viewer is indoors, the light is indoor, and both zones
    /// are outside 0 and 1 but differ. For example, light zone 5 with hero zone 7 is culled, while
    /// zone 1 never triggers culling.
    /// </summary>
    public static bool ShouldCullForBuildingZone(bool viewerIndoors, bool isInteriorLevel, bool isIndoorLight, uint lightZone, uint heroZone)
    {
        if (isInteriorLevel || !viewerIndoors || !isIndoorLight)
            return false;
        if (lightZone != 0u && lightZone != 1u
            && heroZone != 0u && heroZone != 1u
            && lightZone != heroZone)
            return true;
        return false;
    }

    /// <summary>
    /// Ranks a candidate for limited entity shadow slots by distance, height
    /// difference and energy; lower keys rank first.
    /// </summary>
    public static float ScoreDynamicEntityShadowLight(
        Vector3 lightPosition,
        Vector3 referencePosition,
        float range,
        float baseEnergy,
        bool viewerIndoors,
        bool isInteriorLevel,
        bool isIndoorLight,
        uint lightZone,
        uint heroZone,
        bool alreadyDynamic = false)
    {
        // Outdoor views cannot own indoor-only lights in mixed maps; indoor
        // views cannot promote outdoor-only lights.
        if (!isInteriorLevel)
        {
            // On a mixed map, an indoor viewer rejects outdoor lights in zone 1, an outdoor viewer
            // rejects indoor lights, and an indoor viewer rejects lights in a different specific
            // zone.
            if (viewerIndoors && !isIndoorLight && lightZone == 1u)
                return float.MaxValue;
            if (!viewerIndoors && isIndoorLight)
                return float.MaxValue;
            if (viewerIndoors
                && lightZone != 0u && lightZone != 1u
                && heroZone != 0u && heroZone != 1u
                && lightZone != heroZone)
                return float.MaxValue;
        }

        // At distance 10 with range 6, the distance exceeds 7.5, so coverage becomes 10 + 4 × 6 =
        // 34.
        float distance = referencePosition.DistanceTo(lightPosition);
        float coverage = distance;
        if (distance > range + 1.5f)
            coverage += (distance - range) * 6f;

        // Heights from 0.5 m below to 4.2 m above the reference cost nothing. A light 6 m above
        // adds (6 - 4.2) × 25 = 45.
        float heightDelta = lightPosition.Y - referencePosition.Y;
        if (heightDelta < -0.5f)
            coverage += (-0.5f - heightDelta) * 25f;
        else if (heightDelta > 4.2f)
            coverage += (heightDelta - 4.2f) * 25f;

        float energy = Mathf.Clamp(baseEnergy, 0.5f, 3.0f);
        float coveredRange = Mathf.Clamp(range, 2.0f, 8.0f);
        // A fourth root while FadeSeconds is 0.25. Energy 1 and range 6 give 6^0.25 ≈ 1.565, so
        // the key above is about 34 / 1.565 ≈ 21.7.
        float pull = Mathf.Pow(energy * coveredRange, FadeSeconds);

        float key = coverage / pull;
        // Current casters get 0.75 off their key, such as about 20.97 in the example above, so
        // they hold their slot against near-equal rivals.
        if (alreadyDynamic)
            key -= 0.75f;
        return key;
    }

    /// <summary>
    /// A sphere counts as in view unless its centre lies more than the radius outside some plane.
    /// This is conservative and can accept spheres just beyond a corner.
    /// </summary>
    public static bool SphereInView(Plane[] frustum, int planeCount, Vector3 centre, float radius)
    {
        for (int p = 0; p < planeCount; p++)
        {
            if (frustum[p].DistanceTo(centre) > radius)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Tests against all planes in the array.
    /// </summary>
    public static bool SphereInView(Plane[] frustum, Vector3 centre, float radius) =>
        SphereInView(frustum, frustum.Length, centre, radius);

    /// <summary>
    /// A fixture index into _fixtures with its sort key: distance for visibility, shadow score for
    /// shadows, or negated score for shafts.
    /// </summary>
    struct Candidate
    {
        public int Fixture;
        public float Key;
    }

    /// <summary>
    /// Cached per-light data. Static fields are filled on rebuild, live fields are refreshed on
    /// each rank, and the byte masks hold one bit per view.
    /// </summary>
    struct Fixture
    {
        public Light3D Node;
        public bool Omni;
        public float Range;
        /// <summary>
        /// MaxValue when the light has no authored distance fade.
        /// </summary>
        public float FadeEnd;
        public float BaseEnergy;
        public bool Authored;
        public uint Zone;
        public bool IndoorBit;
        public bool OutdoorBit;
        public uint ShadowMask;
        public Vector3 LinearColor;
        public float VolumetricFogScale;
        public Vector3 SpotDir;
        public float SpotCosHalfAngle;
        /// <summary>
        /// Refreshed on each rank. The live fields below are refreshed only when this is true.
        /// </summary>
        public bool InTree;
        public Vector3 At;
        /// <summary>
        /// Whether the light is visible and not fading toward zero. Apply also updates it when it
        /// shows or hides the light.
        /// </summary>
        public bool Shown;
        /// <summary>
        /// Mirrors ShadowEnabled at the last sync, and is updated by Apply when it enables or cuts
        /// a shadow.
        /// </summary>
        public bool Casting;
        public bool ShaftActive;
        /// <summary>
        /// The four masks are cleared by SyncFixtures and set by Rank: in range and frustum, chosen
        /// visible, chosen to cast, and scored for shadows.
        /// </summary>
        public byte InFrustumBy;
        public byte VisibleBy;
        public byte WantedBy;
        public byte ScoredBy;
        /// <summary>
        /// Stamps from Time.GetTicksMsec at the last rank that found the light in range for that
        /// view. 0 means not seen, and slot 1 is cleared when the view count drops.
        /// </summary>
        public ulong LightSeen0;
        public ulong LightSeen1;
        public ulong ShadowSeen0;
        public ulong ShadowSeen1;
    }
}
