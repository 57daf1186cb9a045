using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Core;

namespace Peldelix.Entities;

/// <summary>
///     A copy of a skinned mesh, bound to the same skeleton, for one view.
/// </summary>
/// <remarks>
///     The twin owns a skin of its own, copied from the body's to keep the bone ids and
///     names, with each collapsed bone's bind pose scaled to nothing and moved onto its
///     root's rest position, so the subtrees under the roots vanish from the twin. Every
///     other bind is copied untouched.
/// </remarks>
public sealed class Engine_ViewTwin
{
    public const string NodeName = "ViewTwin";

    /// <summary>
    /// Collapsed binds scale by this. A vertex 0.5 from its bone lands 0.0005 from the anchor.
    /// </summary>
    public const float Shrunk = 0.001f;

    readonly MeshInstance3D _body;
    readonly MeshInstance3D _twin;
    readonly Skin _source;
    readonly Skin _skin;

    /// <summary>The roots, sorted - what Collapses compares against.</summary>
    readonly int[] _roots;

    /// <summary>Which bones' binds scale to nothing and move onto their anchor.</summary>
    readonly bool[] _collapsed;

    /// <summary>Per collapsed bone, its root's rest origin in the bone's own frame.</summary>
    readonly Vector3[] _anchor;

    ulong _materialsKey;

    /// <summary>How many twins are live.</summary>
    public static int Active { get; private set; }

    bool _bindsDirty = true;

    /// <summary>Shader-parameter names the body declares, cached off the per-frame sync.</summary>
    readonly List<StringName> _parameters = [];

    Engine_ViewTwin(MeshInstance3D body, MeshInstance3D twin, Skin source, Skin skin,
        int[] roots, bool[] collapsed, Vector3[] anchor)
    {
        _body = body;
        _twin = twin;
        _source = source;
        _skin = skin;
        _roots = roots;
        _collapsed = collapsed;
        _anchor = anchor;
        // Paired with Release, which unsubscribes and decrements Active. Each twin must be
        // released exactly once, or the handler and the count linger.
        _source.Changed += OnSourceChanged;
        Active++;
    }

    /// <summary>
    ///     One twin for a body on a skeleton, or none when it has no skin, no bones, or no
    ///     bone under the roots.
    /// </summary>
    /// <remarks>
    ///     The twin carries the body's mesh and a copied skin, bound to the skeleton, and
    ///     casts no shadow.
    /// </remarks>
    public static Engine_ViewTwin? Create(MeshInstance3D body, Skeleton3D skeleton,
        IReadOnlyList<int> roots)
    {
        var count = skeleton.GetBoneCount();
        var source = body.Skin;
        if (source == null || count == 0) return null;

        var parents = new int[count];
        for (var bone = 0; bone < count; bone++) parents[bone] = skeleton.GetBoneParent(bone);
        var collapsed = Collapse(parents, roots);
        var scale = new bool[count];
        var anchor = new Vector3[count];
        var any = false;
        for (var bone = 0; bone < count; bone++)
        {
            // -1 means no root on this bone's chain, so its bind stays as the source has it.
            if (collapsed[bone] < 0) continue;
            scale[bone] = any = true;
            // The outermost root's rest origin in this bone's rest frame, so at rest the collapsed
            // bone's vertices gather on that root.
            anchor[bone] = skeleton.GetBoneGlobalRest(bone).AffineInverse()
                * skeleton.GetBoneGlobalRest(collapsed[bone]).Origin;
        }

        // With every root out of range there is nothing to collapse.
        if (!any) return null;

        var skin = new Skin();
        // Bone ids and names only here; SyncBinds writes the poses.
        skin.SetBindCount(source.GetBindCount());
        for (var bind = 0; bind < source.GetBindCount(); bind++)
        {
            skin.SetBindBone(bind, source.GetBindBone(bind));

            //copy any name the body set
            var name = source.GetBindName(bind);
            if (!name.IsEmpty) skin.SetBindName(bind, name);
        }

        var twin = new MeshInstance3D { Name = NodeName, Mesh = body.Mesh, Skin = skin,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off};
        // Added to the tree before GetPathTo, which needs both nodes in one tree to build the
        // relative path.
        skeleton.AddChild(twin);

        twin.Skeleton = twin.GetPathTo(skeleton);
        Engine_InstanceParams.Watch(body);
        var made = new Engine_ViewTwin(body, twin, source, skin, Sorted(roots), scale,
            anchor);
        // Writes the collapsed poses before the twin is handed out, and clears the dirty flag.
        made.SyncBinds();
        return made;
    }

    /// <summary>True for each bone in <paramref name="root" />'s subtree, the root included.</summary>
    public static bool[] Subtree(IReadOnlyList<int> parents, int root)
    {
        var result = new bool[parents.Count];
        for (var bone = 0; bone < parents.Count; bone++)
            for (int at = bone, steps = 0; at >= 0 && at < parents.Count && steps <= parents.Count;
                 at = parents[at], steps++)
                if (at == root)
                { result[bone] = true; break; }

        return result;
    }

    /// <summary>
    ///     Each bone's outermost root along its chain, itself included - or -1.
    /// </summary>
    public static int[] Collapse(IReadOnlyList<int> parents,
        IReadOnlyList<int> roots)
    {
        var result = new int[parents.Count];
        var isRoot = new bool[parents.Count];
        // Roots out of range are ignored.
        foreach (var root in roots)
            if (root >= 0 && root < parents.Count) isRoot[root] = true;

        for (var bone = 0; bone < parents.Count; bone++)
        {
            result[bone] = -1;
            for (int at = bone, steps = 0; at >= 0 && at < parents.Count && steps <= parents.Count;
                 at = parents[at], steps++)
                if (isRoot[at]) result[bone] = at;
        }

        return result;
    }

    /// <summary>A bind pose shrunk to nothing, its origin riding the anchor.</summary>
    public static Transform3D CollapsedBind(Transform3D bind, Vector3 anchor)
        => new(Basis.FromScale(new(Shrunk, Shrunk, Shrunk)) * bind.Basis,
               bind.Origin * Shrunk + anchor);

    /// <summary>True when <paramref name="sortedRoots" /> is the set this twin collapsed.</summary>
    public bool Collapses(ReadOnlySpan<int> sortedRoots) => sortedRoots.SequenceEqual(_roots);

    /// <summary>Keep the twin bound to the body's skin, matched to its look, and in its view's layers.</summary>
    /// <remarks>
    ///     The bind poses re-sync when the source skin changed or its bind count differs.
    /// </remarks>
    public void Update(int view)
    {
        if (!GodotObject.IsInstanceValid(_body) || !GodotObject.IsInstanceValid(_twin)) return;

        // Also resyncs on a bind-count mismatch, even with the flag clear.
        if (_bindsDirty || _skin.GetBindCount() != _source.GetBindCount()) SyncBinds();

        MirrorLook();

        var layers = Engine_ViewHides.TwinLayers(view, _body.Layers);
        if (_twin.Layers != layers) _twin.Layers = layers;
    }

    /// <summary>
    ///     Limits the body's drawn layers to the views that have no twin of their own.
    /// </summary>
    public static void DrawBody(MeshInstance3D body, bool firstTwin, bool secondTwin)
    {
        if (!GodotObject.IsInstanceValid(body)) return;

        var layers = Engine_ViewHides.BodyLayers(firstTwin, secondTwin, body.Layers);
        // Written to the render server rather than body.Layers. That keeps the full mask in
        // body.Layers for BodyLayers and TwinLayers to start from on every call, where setting the
        // property would narrow it further each time.
        RenderingServer.InstanceSetLayerMask(body.GetInstance(), layers);
    }

    /// <summary>
    ///     Stop following the source and free the twin mesh.
    /// </summary>
    public void Release()
    {
        _source.Changed -= OnSourceChanged;
        if (GodotObject.IsInstanceValid(_twin)) _twin.QueueFree();
        Active--;
    }

    static int[] Sorted(IReadOnlyList<int> roots) => [.. new SortedSet<int>(roots)];

    void OnSourceChanged() => _bindsDirty = true;

    void SyncBinds()
    {
        // Cleared before copying, so a Changed raised during the copy marks it dirty again instead
        // of being lost.
        _bindsDirty = false;
        var count = _source.GetBindCount();
        if (_skin.GetBindCount() != count)
        {
            // On a resize the bone ids are rebound; bind names are not recopied here.
            _skin.SetBindCount(count);
            for (var bind = 0; bind < count; bind++) _skin.SetBindBone(bind, _source.GetBindBone(bind));
        }

        for (var bind = 0; bind < count; bind++)
        {
            var pose = _source.GetBindPose(bind);
            var bone = _source.GetBindBone(bind);
            // A bone outside the twin's table, or one not collapsed, keeps the source pose
            // unchanged.
            _skin.SetBindPose(bind,
                bone >= 0 && bone < _collapsed.Length && _collapsed[bone]
                    ? CollapsedBind(pose, _anchor[bone]) : pose);
        }
    }

    /// <summary>
    ///     Copies the body's mesh, materials and render settings onto the twin where they
    ///     differ, and its instance shader parameters every call.
    /// </summary>
    /// <remarks>
    ///     The list of declared shader parameters is re-read only when the mesh or any
    ///     material changed, tracked by a key folded over their instance ids.
    /// </remarks>
    void MirrorLook()
    {
        var source = _body;
        var twin = _twin;

        if (twin.Mesh != source.Mesh) twin.Mesh = source.Mesh;

        //Fold over instance ids only; wrapping is intended.
        var key = 1469598103934665603UL;

        if (twin.MaterialOverride != source.MaterialOverride) twin.MaterialOverride = source.MaterialOverride;
        if (twin.MaterialOverlay != source.MaterialOverlay) twin.MaterialOverlay = source.MaterialOverlay;
        key = Fold(key, source.Mesh);
        key = Fold(key, source.MaterialOverride);
        key = Fold(key, source.MaterialOverlay);

        // A null mesh means no surfaces, so only the mesh and the two materials feed the key.
        var surfaces = source.Mesh?.GetSurfaceCount() ?? 0;
        for (var surface = 0; surface < surfaces; surface++)
        {
            var material = source.GetSurfaceOverrideMaterial(surface);
            if (twin.GetSurfaceOverrideMaterial(surface) != material)
                twin.SetSurfaceOverrideMaterial(surface, material);
            // A null material folds in as zero, and surfaces fold in order, so moving a material
            // to another surface changes the key.
            key = Fold(key, material);
        }

        if (twin.Transparency != source.Transparency) twin.Transparency = source.Transparency;
        if (twin.GIMode != source.GIMode) twin.GIMode = source.GIMode;
        if (twin.CustomAabb != source.CustomAabb) twin.CustomAabb = source.CustomAabb;
        if (twin.ExtraCullMargin != source.ExtraCullMargin) twin.ExtraCullMargin = source.ExtraCullMargin;
        if (twin.LodBias != source.LodBias) twin.LodBias = source.LodBias;
        if (twin.IgnoreOcclusionCulling != source.IgnoreOcclusionCulling)
            twin.IgnoreOcclusionCulling = source.IgnoreOcclusionCulling;
        if (twin.SortingOffset != source.SortingOffset) twin.SortingOffset = source.SortingOffset;

        // The five visibility-range values are copied together when any one differs.
        if (twin.VisibilityRangeBegin != source.VisibilityRangeBegin
            || twin.VisibilityRangeEnd != source.VisibilityRangeEnd
            || twin.VisibilityRangeBeginMargin != source.VisibilityRangeBeginMargin
            || twin.VisibilityRangeEndMargin != source.VisibilityRangeEndMargin
            || twin.VisibilityRangeFadeMode != source.VisibilityRangeFadeMode)
        {
            twin.VisibilityRangeBegin = source.VisibilityRangeBegin;
            twin.VisibilityRangeEnd = source.VisibilityRangeEnd;
            twin.VisibilityRangeBeginMargin = source.VisibilityRangeBeginMargin;
            twin.VisibilityRangeEndMargin = source.VisibilityRangeEndMargin;
            twin.VisibilityRangeFadeMode = source.VisibilityRangeFadeMode;
        }

        // Only a change of mesh or material instance refreshes the parameter list; the values
        // below are copied every call.
        if (key != _materialsKey)
        {
            _materialsKey = key;
            _parameters.Clear();
            foreach (var declared in RenderingServer.InstanceGeometryGetShaderParameterList(source.GetInstance()))
                if (declared.TryGetValue("name", out var name)) _parameters.Add(name.AsStringName());
        }

        foreach (var parameter in _parameters)
        {
            var value = Engine_InstanceParams.Get(source, parameter);
            // A Nil value is skipped, which leaves the twin's previous value for that parameter in
            // place.
            if (value.VariantType != Variant.Type.Nil) twin.SetInstanceShaderParameter(parameter, value);
        }
    }

    /// <summary>
    /// A null item folds in as id zero.
    /// </summary>
    static ulong Fold(ulong key, GodotObject? item) => (key ^ (item?.GetInstanceId() ?? 0)) * 1099511628211UL;
}
