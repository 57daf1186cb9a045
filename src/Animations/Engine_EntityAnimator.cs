/*
 * Builds skeletal animation for the mesh this node sits under and binds that mesh to the resulting
 * skeleton. Build reads model paths and hashes from metadata on the parent or this node, falling
 * back to the parent's source resource. It picks a rig: the body's composite rig, or else the
 * parsed MDL with the most bones. It then reuses or creates a skeleton child, converts the catalog
 * clips bound to the model hashes into one AnimationLibrary under a new AnimationPlayer, and skins
 * the parent mesh. EnsureClip and PlayClip add clips to that same library on demand, while Rebind
 * reapplies rests and rebuilds when the root rest moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Entities;
using Peldelix.Models;

namespace Peldelix.Animations;

[Tool]
[GlobalClass]
public partial class Engine_EntityAnimator : Node3D
{
    public const string NodeName = "Animator";
    public const string LibraryName = "fable2";
    public const string PlayerName = "AnimationPlayer";
    public const int DefaultClipLimit = 24;

    /// <summary>
    /// Set once Build has nothing left to retry: no models, no hashes, no skeleton, clips added, or
    /// bindings ready. It stays false when the rig or catalog is unavailable, so a later call tries
    /// again.
    /// </summary>
    private bool _built;

    /// <summary>
    /// Caps only the clips Build adds; EnsureClip does not pass this limit on.
    /// </summary>
    [Export]
    public int ClipLimit { get; set; } = DefaultClipLimit;

    [Export]
    public bool RootMotion { get; set; } = true;

    [Export]
    public bool Rebuild
    {
        get => false;
        set
        {
            if (!value) return;

            Clear();
            Build();
        }
    }

    public Skeleton3D Skeleton => GetNodeOrNull<Skeleton3D>("Skeleton3D");
    public AnimationPlayer Player => GetNodeOrNull<AnimationPlayer>(PlayerName);

    public override void _Ready() => Build();

    public void Clear()
    {
        _built = false;
        Unbind();

        foreach (var child in GetChildren())
        {
            RemoveChild(child);
            child.QueueFree();
        }
    }

    public void Build()
    {
        // Any existing player, including the empty one EnsurePlayer creates, makes Build return
        // without doing anything.
        if (_built || Player != null)
            return;

        var models = ModelPaths();
        if (models.Length == 0)
        {
            _built = true;
            return;
        }

        var composite = CompositeRig();
        // MDL files are parsed only when the parent supplies no composite rig.
        MdlInfo info = composite is null ? FirstRig(models) : null;
        if (composite is null && info is null)
            return;

        // The catalog may fail to load now and succeed later, so _built is not set.
        if (!Engine_AnimCatalog.EnsureLoaded())
            return;

        var hashes = ModelHashes();
        if (hashes.Length == 0)
        {
            _built = true;
            return;
        }

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        Skeleton3D skeleton = Skeleton;
        if (skeleton is null)
        {
            skeleton = composite is { } rig
                ? Engine_AnimSkeleton.Build(rig)
                : Engine_AnimSkeleton.Build(info);
            if (skeleton is null)
            {
                _built = true;
                return;
            }
            AddChild(skeleton);
        }

        var library = new AnimationLibrary();
        // Clip indices already taken, shared across all hashes, so a clip bound to several models
        // is added once.
        var seen = new HashSet<int>();
        int count = 0;

        foreach (var hash in hashes)
        {
            foreach (var binding in Engine_AnimCatalog.BindingsForModelHash(hash))
            {
                // This only leaves the inner loop; the check after the loop stops the outer one.
                if (count >= ClipLimit)
                    break;
                if (!seen.Add(binding.ClipIndex))
                    continue;

                var clip = Engine_AnimCatalog.ClipAt(binding.ClipIndex);
                if (clip is null)
                    continue;

                var animation = Engine_AnimBuilder.Build(
                    clip, Engine_AnimCatalog.ActiveDecoder, skeleton, "Skeleton3D");
                if (animation is null)
                    continue;

                var name = Engine_AnimNaming.CleanClipName(
                    binding.AnimationName.Length != 0 ? binding.AnimationName : clip.Name);
                // On a name clash the running count is appended, e.g. a second "walk" added when
                // count is 3 becomes "walk_3".
                if (library.HasAnimation(name))
                    name = $"{name}_{count}";
                library.AddAnimation(name, animation);
                count++;
            }
            if (count >= ClipLimit)
                break;
        }

        // With no clips and bindings not yet ready, _built stays false so the build is retried
        // once the bindings arrive.
        _built = count > 0 || Engine_AnimCatalog.BindingsReady;
        if (count == 0)
        {
            GD.Print($"[anim] no clips for {GetParent()?.Name ?? Name}: " +
                     $"catalog={Engine_AnimCatalog.AllClips.Count} clip(s), " +
                     $"bindingsReady={Engine_AnimCatalog.BindingsReady}, " +
                     $"bindings={Engine_AnimCatalog.AllBindings.Count}, " +
                     $"modelHashes={hashes.Length}, matched=0");
            return;
        }

        // The player is created only when at least one clip exists, and the mesh is bound only
        // after that.
        var player = new AnimationPlayer { Name = PlayerName };
        AddChild(player);
        player.AddAnimationLibrary(LibraryName, library);
        Bind(skeleton);

        GD.Print($"[anim] {count} clip(s), {skeleton.GetBoneCount()} bone(s) on " +
                 $"{GetParent()?.Name ?? Name} in {stopwatch.ElapsedMilliseconds} ms");
    }

    public string EnsureClip(string animationName)
    {
        if (animationName.Length == 0)
            return null;

        AnimationPlayer player = EnsurePlayer();
        Skeleton3D skeleton = Skeleton;
        if (player is null || skeleton is null)
            return null;

        AnimationLibrary library = player.GetAnimationLibrary(LibraryName);
        // Returns the name the clip is stored under in the library, or null; PlayClip relies on
        // that name.
        return Engine_ClipLibrary.Ensure(library, skeleton, "Skeleton3D", ModelHashes(), animationName);
    }

    public bool PlayClip(string animationName, float blend)
    {
        string storedName = EnsureClip(animationName);
        if (storedName is null)
            return false;
        AnimationPlayer animationPlayer = Player;
        if (animationPlayer is null)
            return false;

        // Clips are addressed as "library/clip" inside the AnimationPlayer.
        string playName = LibraryName + "/" + storedName;
        // Already playing: returns true without restarting or re-blending.
        if (animationPlayer.CurrentAnimation == playName)
            return true;

        animationPlayer.Play(playName, blend, 1.0f, fromEnd: false);
        return true;
    }

    private AnimationPlayer EnsurePlayer()
    {
        // Build runs first, so this creates a player with an empty library only when Build made
        // none and a skeleton exists.
        Build();

        AnimationPlayer existing = Player;
        if (existing != null)
            return existing;
        if (Skeleton is null)
            return null;

        var created = new AnimationPlayer { Name = PlayerName };
        AddChild(created);
        created.AddAnimationLibrary(LibraryName, new AnimationLibrary());
        return created;
    }

    private void Bind(Skeleton3D skeleton)
    {
        if (GetParent() is not MeshInstance3D mesh)
            return;
        // The body mesh must exist before its source mesh can be read.
        if (mesh is Engine_EntityInstance instance)
            instance.EnsureMesh();
        var source = Engine_BodyVariants.SourceMesh(mesh);
        if (source is null)
            return;

        // A single unskinned surface is enough to leave the whole mesh without a skin.
        if (!FullySkinned(source))
        {
            GD.Print($"[anim] {Name}: mesh has unskinned surfaces, leaving it unbound");
            return;
        }

        // The skin is taken from the skeleton's rests, and the path is resolved relative to the
        // mesh.
        mesh.Skin = skeleton.CreateSkinFromRestTransforms();
        mesh.Skeleton = mesh.GetPathTo(skeleton);
    }

    public void Rebind()
    {
        Skeleton3D skeleton = Skeleton;
        if (skeleton is null || GetParent() is not MeshInstance3D mesh)
            return;

        // If no rig can be built from the source mesh, or its bone count differs from the
        // skeleton's, rests are left alone and only the skin is redone.
        if (Engine_MdlRig.TryFrom(Engine_BodyVariants.SourceMesh(mesh)) is not { } rig
         || rig.BoneCount != skeleton.GetBoneCount())
        {
            Bind(skeleton);
            return;
        }

        int root = RootIndex(skeleton);
        // The root rest origin is captured before ApplyRests so the change can be detected
        // afterwards.
        Vector3 expectedRoot = root >= 0 ? skeleton.GetBoneRest(root).Origin : Vector3.Zero;
        Engine_AnimSkeleton.ApplyRests(skeleton, rig);

        // A root rest that moved when the rests were reapplied means the clips were
        // built against a stale rest; rebuild them once against the new one.
        if (root >= 0 && !skeleton.GetBoneRest(root).Origin.IsEqualApprox(expectedRoot))
        {
            Clear();
            Build();
            return;
        }

        Bind(skeleton);
    }

    /// <summary>
    /// Gives the first bone with no parent, or -1 for a skeleton with no parentless bone or no
    /// bones.
    /// </summary>
    private static int RootIndex(Skeleton3D skeleton)
    {
        for (int i = 0; i < skeleton.GetBoneCount(); i++)
            if (skeleton.GetBoneParent(i) < 0)
                return i;
        return -1;
    }

    /// <summary>
    /// Name of the bone RootIndex finds, or null when there is none.
    /// </summary>
    private static string RootBone(Skeleton3D skeleton)
    {
        return RootIndex(skeleton) is var i && i >= 0 ? skeleton.GetBoneName(i) : null;
    }

    /// <summary>
    /// A mesh with zero surfaces counts as fully skinned.
    /// </summary>
    private static bool FullySkinned(Mesh mesh)
    {
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            if (!Engine_MdlSurfaceArrays.Skinned(mesh, surface))
                return false;
        }
        return true;
    }

    private void Unbind()
    {
        if (GetParent() is MeshInstance3D mesh)
        {
            // Removes the skin and repoints the mesh's Skeleton path at "..", relative to the
            // mesh.
            mesh.Skin = null;
            mesh.Skeleton = new NodePath("..");
        }
    }

    private Engine_EntityResource Resource
        => GetParent() is MeshInstance3D mesh
               ? Engine_BodyVariants.SourceMesh(mesh) as Engine_EntityResource
               : null;

    private uint[] ModelHashes()
    {
        // Parent metadata wins over this node's; the resource is consulted only when neither node
        // has the key.
        foreach (var source in new Node[] { GetParent(), this })
        {
            if (source != null && source.HasMeta("entity_model_hashes"))
            {
                var array = source.GetMeta("entity_model_hashes").AsInt64Array();
                var result = new uint[array.Length];
                for (int i = 0; i < array.Length; i++)
                    result[i] = (uint)array[i];
                return result;
            }
        }
        return Resource?.ModelHashes.ToArray() ?? Array.Empty<uint>();
    }

    private string[] ModelPaths()
    {
        foreach (var source in new Node[] { GetParent(), this })
        {
            // Same lookup order as ModelHashes: parent first, then this node, then the resource.
            if (source != null && source.HasMeta("entity_models"))
                return source.GetMeta("entity_models").AsStringArray();
        }
        return Resource?.ModelPaths.ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// The rig for the whole body: the parent entity's assembled skeleton when it has one,
    /// otherwise no rig (the caller falls back to the first MDL carrying bone transforms).
    /// </summary>
    private Engine_MdlRig? CompositeRig()
    {
        if (GetParent() is not MeshInstance3D mesh)
            return null;

        // Realise the body first: its skeleton comes from the source mesh.
        if (mesh is Engine_EntityInstance instance)
            instance.EnsureMesh();

        // Null when the source mesh yields no rig.
        return Engine_MdlRig.TryFrom(Engine_BodyVariants.SourceMesh(mesh));
    }

    /// <summary>
    /// Unreadable or unparsable files are skipped, as are MDLs without bone transforms or bones.
    /// The one with the most bones wins, an earlier file keeps a tie, and null means none
    /// qualified.
    /// </summary>
    private static MdlInfo FirstRig(string[] models)
    {
        MdlInfo best = null;
        foreach (string path in models)
        {
            byte[] bytes = Engine_BnkMeshLoader.ReadBytes(path);
            if (bytes is null || !Engine_MdlData.TryParseInfo(bytes, path, out MdlInfo info, out _))
                continue;
            if (info.HasBoneTransforms && info.Bones.Count > 0
                && (best is null || info.Bones.Count > best.Bones.Count))
            {
                best = info;
            }
        }
        return best;
    }
}
