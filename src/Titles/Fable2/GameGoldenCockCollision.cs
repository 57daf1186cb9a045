/*
 * Keeps a guest game's hero out of host-side prop colliders. ObserveHero stores the latest hero
 * sample, and _Process replays it into ApplySample each frame. ApplySample keeps a last safe
 * position and sweeps a capsule body from it toward the reported position with ResolveMovement.
 * When the swept result differs, it posts a guest script from CorrectionAction that moves the hero
 * there. A single static instance, set in _Ready and cleared in _ExitTree, is shared with
 * ObserveHero and Diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Godot.Vector3;
using Peldelix.Game;
using Peldelix.Host;

namespace Peldelix.Titles.Fable2;

public partial class GameGoldenCockCollision : CharacterBody3D
{
    public const uint PropLayer = 1 << 20;
    public const float Radius = 0.25f;
    public const float Height = 1.2f;
    /// <summary>
    /// Squared against distances: a reported jump beyond 2 units resets the baseline instead of
    /// being swept, and larger corrections produce no script.
    /// </summary>
    public const float TeleportDistance = 2f;

    /// <summary>
    /// Last instance to run _Ready; the static entry points act only on it.
    /// </summary>
    static GameGoldenCockCollision _current;
    (HostBridge.GuestEntity Entity,uint Frame)? _observed;
    /// <summary>
    /// Last resolved position in Godot axes; null means no baseline, so the next sample is accepted
    /// as is.
    /// </summary>
    Vector3? _safe;
    ulong _hero;
    uint _frame;
    /// <summary>
    /// Together with _frame and _hero, makes a repeated sample of the same frame and hero a no-op.
    /// </summary>
    bool _consumed;
    string _level = string.Empty;
    ulong _corrections;
    uint _queued;

    static bool Enabled => GameGoldenCock.GuestRuns && HostBridge.IsInGame &&
        GameUi.WorldInteractionAllowed && !GameGoldenCock.OwnsInput &&
        GameGoldenCock.SessionAllowsInteraction(CoopSession.State,CoopSession.Side,
            CoopSession.LocalCoop);

    public static Dictionary<string, object> Diagnostics()
    {
        var c = _current;
        var hero = c?._observed is {} h ? (Vector3?)ToGodot(h.Entity.Position) : null;
        return new(){["active"] = c != null,["enabled"] = c != null && Enabled,
            ["session"] = CoopSession.State.ToString(),
            ["role"] = CoopSession.Side.ToString(),
            ["worldInteraction"] = GameUi.WorldInteractionAllowed,
            ["paused"] = GameSession.Current?.Paused,
            ["hero"] = Components(hero),
            ["resolved"] = Components(c?._safe),
            ["nearCollider"] = hero is {} p && GameGoldenCock.HasColliderNear(p),
            ["corrections"] = c?._corrections ?? 0,["lastQueueDepth"] = c?._queued ?? 0,
            ["frame"] = c?._frame ?? 0,["level"] = c?._level};
    }

    public override void _Ready()
    {
        // Godot processes higher priorities later, so this runs after nodes with lower priority.
        ProcessPriority = int.MaxValue - 2;
        // Layer 0 means nothing collides with this body, and the mask limits sweeps to props.
        CollisionLayer = 0;
        CollisionMask = PropLayer;
        // Lifting the capsule by half its height puts its bottom at the body origin.
        AddChild(new CollisionShape3D { Name = "HeroCapsule",
            Position = Up * Height * .5f,
            Shape = new CapsuleShape3D { Radius = Radius, Height = Height } });
        // An empty level name makes CorrectionAction return an empty string, so no correction is
        // posted.
        _level = Engine_GoldenCockPlacements.Load(
            "res://peldelix/golden_cock/placement.tres")?.LevelName ?? string.Empty;
        _current = this;
    }

    public static void ObserveHero(HostBridge.GuestEntity entity, uint frame)
    {
        if (_current is { } c) c._observed = (entity, frame);
    }
    public override void _Process(double delta)
    {
        if (_observed is not { } observed) return;
        ApplySample(observed.Entity, observed.Frame, Enabled, HostBridge.PostFrontEndAction);
    }

    public void ApplySample(HostBridge.GuestEntity entity, uint frame, bool enabled,
        Func<string, uint> post)
    {
        if (!enabled) { _safe = null; _consumed = false; return; }
        if (_consumed && _frame == frame && _hero == entity.UniqueId) return;
        _consumed = true; _frame = frame;
        var expected = ToGodot(entity.Position);
        if (!expected.IsFinite()) { _safe = null; return; }
        // A new hero, a missing baseline, a jump over 2 units or no collider nearby all accept the
        // reported position as the new baseline.
        if (_hero != entity.UniqueId || _safe is not { } from ||
            from.DistanceSquaredTo(expected) > TeleportDistance * TeleportDistance ||
            !GameGoldenCock.HasColliderNear(expected))
        {
            _hero = entity.UniqueId; _safe = expected; return;
        }
        var desired = ResolveMovement(from, expected);
        _safe = desired;
        // 4e-6 squared is a 0.002 offset, matching the sweep margin; smaller gaps need no
        // correction.
        if (desired.DistanceSquaredTo(expected) < 4e-6f) return;
        var action = CorrectionAction(entity.Position, ToGuest(desired), _level);
        _queued = action.Length == 0 ? 0 : post(action);
        // If nothing was queued, the reported position is adopted so later frames sweep from where
        // the hero really is.
        if (_queued == 0) _safe = expected; else _corrections++;
    }

    public Vector3 ResolveMovement(Vector3 from, Vector3 desired)
    {
        GlobalPosition = from;
        var motion = desired - from;
        // At most four passes; each slides the leftover motion along the hit surface.
        for(int i=0;i<4;i++)
        {
            using var collision = MoveAndCollide(motion, false, .002f, true);
            if (collision is null) break;
            motion = collision.GetRemainder().Slide(collision.GetNormal());
            if (motion.LengthSquared() < 1e-6f) break;
        }
        return GlobalPosition;
    }

    public static Vector3 ToGodot(Vector3 guest) => new(-guest.X,guest.Z,guest.Y);
    public static Vector3 ToGuest(Vector3 position) => new(-position.X,position.Z,position.Y);
    static float[] Components(Vector3? point) => point is { } p ? new[] { p.X, p.Y, p.Z } : null;
    static string F(float value) => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    static string V3(Vector3 value) => $"CVector3({F(value.X)},{F(value.Y)},{F(value.Z)})";

    public static string CorrectionAction(Vector3 expected, Vector3 target, string level)
    {
        if (!expected.IsFinite() || !target.IsFinite() ||
            expected.DistanceSquaredTo(target) > TeleportDistance * TeleportDistance ||
            level.Length == 0 || !level.All(c => char.IsAsciiLetterOrDigit(c) || c == '_'))
            return string.Empty;
        // The script checks that the hero is still within 0.75 (the square root of 0.5625) of the
        // sampled position before moving it.
        var code = $"local h=QuestManager and QuestManager.HeroEntity "+
            $"if h and h:IsAlive() and IsLevelLoaded('{level}') then "+
            $"local p=h:GetPosition() local d=p-{V3(expected)} "+
            $"if d:GetSquaredLength()<0.5625 then h:SetPosition({V3(target)}) end end";
        return code.Length < 944 ? "debug-gamelua:" + code : string.Empty;
    }

    public override void _ExitTree()
    {
        // Clears the static only if it still points here, so a newer instance stays registered.
        if (ReferenceEquals(_current,this)) _current = null;
    }
}
