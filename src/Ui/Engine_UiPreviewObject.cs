using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;
using Peldelix.Hero;
namespace Peldelix.Ui;

/// A model shown on a page: the mesh placed where the page says, with a figure stage drawn under it.
public partial class Engine_UiPreviewObject : Node3D
{
   /// Canvas units per world unit.
   public const float CanvasUnitsPerWorldUnit = 1f;

   MeshInstance3D? _mesh;

   public const string MeshName = "PreviewModel";
   uint _liveKey = 0;
   /// What the drawn object was dyed with.
   ulong _dyeSignature;
   /// The figure stage drawn under the object.
   Engine_UiFigureStage? _stage;

   /// Depth between the page and the stage.
   const float PageClearance = 400f;

   /// The box the model is fitted into, in canvas units: a model larger than this at its requested scale is shrunk
   /// to fit. 0 means no limit.
   public float PanelSize { get; set; }

   public uint ModelHash { get; private set; }

   /// What the last show did, or why it showed nothing.
   public string LastReport { get; private set; } = string.Empty;

   /// How the model was scaled on the last placement.
   public string Measurement { get; private set; } = string.Empty;

   /// Show a model from the model index where the placement puts it, optionally dyed. A model that does not resolve
   /// or load shows nothing and says why in <see cref="LastReport"/>.
   public bool Show(uint modelHash, Placement placement, IReadOnlyList<HostBridge.GuestTextureComposite>? dye = null)
   {
      var signature = DyeSignature(dye);
      // The same model with the same dye only gets placed again. A model that failed before is not
      // retried here and stays hidden.
      if (modelHash == ModelHash && signature == _dyeSignature && _liveKey == 0)
      {
         Apply(placement);
         Visible = _mesh == null ? false : true;
         return _mesh != null;
      }

      ModelHash = modelHash;
      _dyeSignature = signature;
      // Dropping the live key means a later ShowLive with the old key builds a new body instead of
      // redressing this catalogue mesh.
      _liveKey = 0;
      _mesh?.QueueFree();
      _mesh = null;
      if (modelHash == 0)
      {
         LastReport = "the guest names no model";
         Visible = false;
         return false;
      }

      var path = Level.Engine_PropModelIndex.Resolve(modelHash);
      if (path == null)
      {
         LastReport = $"0x{modelHash:X8} is not in the model index";
         Visible = false;
         return false;
      }

      Mesh mesh;
      try { mesh = ResourceLoader.Load<Mesh>("game://" + path, null, ResourceLoader.CacheMode.Reuse); }
      catch (Exception e)
      {
         LastReport = path + ": " + e.Message;
         Visible = false;
         return false;
      }
      if (mesh == null)
      {
         LastReport = path + " loaded no mesh";
         Visible = false;
         return false;
      }

      // Dye a copy of the mesh so the loaded resource stays as it is.
      var dyed = string.Empty;
      if (dye != null && dye.Count > 0 && mesh is ArrayMesh source)
      {
         var copy = (ArrayMesh)source.Duplicate(false);
         Engine_HeroTextureMorph.ApplyTo(copy, dye);
         mesh = copy;
         dyed = $", dyed ({dye.Count} composite(s))";
      }

      _mesh = new()
      {
         Name = MeshName,
         Mesh = mesh,
         Visible = false
      };
      AddChild(_mesh);

      Apply(placement);
      LastReport = path + dyed + ": " + (Draw() ?? "on the stage");
      Visible = true;
      return true;
   }

   /// Show the runtime body as given. Its mesh is already skinned, so the catalogue rotation is not applied to it.
   public bool ShowLive(Mesh mesh, uint key, Placement placement, Skeleton3D? skeleton = null, Skin? skin = null)
   {
      // Both nodes must be in the tree for GetPathTo, so the skeleton is only rebound once they
      // are.
      if (skeleton != null && _mesh != null && GodotObject.IsInstanceValid(skeleton) && skeleton.IsInsideTree() && _mesh.IsInsideTree())
      {
         var skeletonPath = _mesh.GetPathTo(skeleton);
         if (_mesh.Skeleton != skeletonPath)
            _mesh.Skeleton = skeletonPath;
      }
      // Key zero never redresses, because a zero live key means no live body is shown.
      if (key != 0 && key == _liveKey && _mesh != null)
      {
         // Same body: swap skin and mesh in place. A null mesh keeps the one already shown.
         if (skin != null && _mesh.Skin != skin)
            _mesh.Skin = skin;
         if (mesh != null && _mesh.Mesh != mesh)
            _mesh.Mesh = mesh;
         Apply(placement);
         var report = Draw();
         if (report != null)
            LastReport = $"live entity 0x{key:X8} redressed: {report}";
         Visible = true;
         return true;
      }
      if (mesh == null || key == 0)
      {
         LastReport = "no live body to show";
         Visible = false;
         return false;
      }

      // Clearing the hash stops the next Show of the previous catalogue model from taking the
      // reuse path onto this live mesh.
      ModelHash = 0;
      _liveKey = key;
      _mesh?.QueueFree();
      _mesh = new()
      {
         Name = MeshName,
         Mesh = mesh,
         Skin = skin,
         Visible = false
      };
      AddChild(_mesh);
      if (skeleton != null && GodotObject.IsInstanceValid(skeleton) && skeleton.IsInsideTree() && _mesh.IsInsideTree())
         _mesh.Skeleton = _mesh.GetPathTo(skeleton);
      Apply(placement);
      LastReport = $"live entity 0x{key:X8}: {Draw() ?? "on the stage"}";
      Visible = true;
      return true;
   }

   static ulong DyeSignature(IReadOnlyList<HostBridge.GuestTextureComposite>? dye)
   {
      if (dye == null || dye.Count == 0)
         return 0;
      // FNV-1a, 64-bit: the standard offset basis and prime.
      const ulong offset = 0xcbf29ce484222325, prime = 0x100000001b3;
      var hash = offset;
      void mix(ulong value)
      {
         unchecked { hash = (hash ^ value) * prime; }
      }
      foreach (var composite in dye)
      {
         // The overlay flag is folded into the lowest bit of the original texture, so it costs no
         // extra round.
         mix(composite.Original ^ (composite.Overlay ? 1u : 0u));
         foreach (var layer in composite.Layers)
         {
            mix(layer.Texture);
            mix((uint)layer.Mode);
            mix(BitConverter.SingleToUInt32Bits(layer.Weight));
            // An untinted layer always contributes zero, whatever its stored tint.
            mix(unchecked((uint)(layer.HasTint ? (int)layer.Tint : 0)));
            mix(BitConverter.SingleToUInt32Bits(layer.Brightness));
            mix(layer.Bump);
         }
      }
      // Zero is kept for "no dye", so a dyed list whose hash comes out as zero is moved to one and
      // never matches an undyed model.
      return hash == 0 ? (ulong)1 : hash;
   }

   string? Draw()
   {
      if (_mesh == null || !IsInsideTree() || GetViewport() is not { } viewport)
      {
         _stage?.HideAll();
         return null;
      }

      var canvasTransform = Engine_UiTheme.CanvasTransform(this);
      // A near-singular canvas transform cannot be inverted for the stage, so nothing is drawn.
      if (Mathf.Abs(canvasTransform.Basis.Determinant()) < 0.000000001f)
      {
         _stage?.HideAll();
         return null;
      }
      if (_stage == null)
      {
         _stage = new() { Name = "PreviewStage" };
         AddChild(_stage);
      }
      // The stage sits behind the page, undoing this node's own canvas transform.
      _stage.Transform = canvasTransform.AffineInverse() * new Transform3D(Basis.Identity, new(0, 0, canvasTransform.Origin.Z + PageClearance));
      _stage.Frame(Engine_UiSceneBuilder.VisibleHalfWidth, 712.125f,
         (Vector2I)viewport.GetVisibleRect().Size);

      var tx = Engine_UiTheme.CanvasTransform(_mesh);
      // Depth is taken relative to this node, matching the stage placed behind it.
      tx.Origin = new(tx.Origin.X, tx.Origin.Y, tx.Origin.Z - canvasTransform.Origin.Z);
      return _stage.Mirror(0, _mesh, tx);
   }

   /// Redraw every frame while the model is visible; otherwise keep the stage hidden.
   public override void _Process(double delta)
   {
      if (_mesh != null && IsVisibleInTree())
         Draw();
      else if (_stage != null && _stage.Visible)
         _stage.HideAll();
   }

   /// The model's bounds on the canvas, or null while nothing is shown.
   public System.Nullable<Rect2> CanvasBounds()
   {
      // Only the X and Y of the world bounds are kept.
      if (_mesh?.Mesh is not { } mesh || !IsVisibleInTree()) return null;
      var bounds = _mesh.GlobalTransform * _mesh.GetAabb();
      return new(bounds.Position.X, bounds.Position.Y, bounds.Size.X, bounds.Size.Y);
   }

   // The spin in radians, kept until changed.
   float _yaw;
   Vector3 _placedOffset;
   Vector3 _meshCentre;
   Placement _placed;
   float _drawnScale = 1f;

   public void Spin(float yawDegrees)
   {
      if (_mesh == null)
         return;
      // The spin is ignored, not stored, while no mesh is shown.
      _yaw = Mathf.DegToRad(yawDegrees);
      Orient();
      Draw();
   }

   /// Yaw on top of the placed pose, scaled to the drawn scale. A live body takes its rotation as Euler angles and no
   /// catalogue rotation; a catalogue model takes the stated pose.
   void Orient()
   {
      if (_mesh == null)
         return;
      // A nonzero live key marks the mesh as a live body.
      var basis = _liveKey != 0
         ? new Basis(Vector3.Up, _yaw) * Basis.FromEuler(_placed.Rotation)
         : Stated(_yaw, _placed.Rotation, _placed.RotationAxis);
      _mesh.Basis = basis.Scaled(Vector3.One * _drawnScale);
      Centre();
   }

   /// The catalogue pose with the yaw applied. The yaw is routed to the axis the model is wound on; for axes 1 to 3
   /// the pose's own turn comes after the spin, for the others before it.
   public static Basis Stated(float yaw, Vector3 offset, int axis)
   {
      var spin = new Vector3(0, -yaw, 0);
      var turns = axis switch
      {
         1 or 4 => spin,
         2 or 5 => new(spin.Z, spin.X, spin.Y),
         3 or 6 => new(spin.Y, spin.X, spin.Z),
         _ => Vector3.Zero,
      };
      var onto = new Basis(Vector3.Up, -turns.X) * new Basis(Vector3.Right, turns.Y) * new Basis(Vector3.Back, -turns.Z);
      var back = new Basis(Vector3.Right, -offset.Z) * new Basis(Vector3.Up, -offset.X) * new Basis(Vector3.Back, offset.Y);
      // The turn order decides whether the spin happens in the model's own frame or in the page's
      // frame.
      return axis is >= 1 and <= 3 ? back * onto : onto * back;
   }

   /// Puts the model at the placed offset; unless it hangs, its mesh centre is moved onto that point.
   void Centre()
   {
      if (_mesh == null)
         return;
      // The centre goes through the rotated and scaled basis. For example, centre (0,1,0) at scale
      // 2 with no turn puts the mesh at the offset minus (0,2,0).
      _mesh.Position = _placed.Hung ? _placedOffset : _placedOffset - _mesh.Basis * _meshCentre;
   }

   void Apply(Placement placement)
   {
      if (_mesh == null)
         return;

      // The requested scale, shrunk to the panel when the model would not fit, and divided by the parent's canvas scale.
      var size = _mesh.Mesh?.GetAabb().Size ?? Vector3.Zero;
      var natural = Mathf.Max(size.X, Mathf.Max(size.Y, size.Z));
      // A scale of zero or below counts as one.
      var requested = (placement.Scale > 0 ? placement.Scale : 1f) * CanvasUnitsPerWorldUnit;
      var scale = requested;
      // Example: a model 50u across, asked at x4 in a 100u panel, would paint 200u, so it is drawn
      // at x2.
      if (PanelSize > 0 && natural > 0 && natural * requested > PanelSize)
         scale = PanelSize / natural;

      var chain = 1f;
      if (GetParent() is Node3D standUp)
      {
         var scales = Engine_UiTheme.CanvasTransform(standUp).Basis.Scale;
         // The parent's scale is averaged over its axes, and a scale near zero falls back to one
         // so the division below stays finite.
         var factor = (scales.X + scales.Y + scales.Z) / 3f;
         if (factor > 0.0001f)
            chain = factor;
      }

      // The placement's Z becomes screen Y, and its own Y is dropped.
      _placedOffset = new Vector3(placement.Translation.X, placement.Translation.Z, 0) / chain;
      _meshCentre = _mesh.Mesh?.GetAabb().GetCenter() ?? Vector3.Zero;
      _drawnScale = scale / chain;
      _placed = placement;
      Orient();
      Measurement = $"model {natural:F2}u, anchor scale {chain:F3}, guest scale {placement.Scale:F3} (axis {placement.RotationAxis}), panel {PanelSize:F0}u, drawn at x{scale:F1}"
         + (scale < requested ? $" — FITTED, x{requested:F1} would have painted {natural * requested:F0}u" : string.Empty);
   }

   public readonly record struct Placement(Vector3 Translation, Vector3 Rotation, float Scale, int RotationAxis, bool Hung = false);
}
