using System.Collections.Concurrent;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;
namespace Peldelix.Fx;

/// <summary>One decoded effect spawn item: where an effect spawns and what it was placed beside.</summary>
public sealed class FxPlacement
{
    /// <summary>World position (Godot space).</summary>
    public float[] Pos = new float[3];

    /// <summary>Uniform scale.</summary>
    public float Scale = 1f;

    /// <summary>Yaw (radians, Godot space).</summary>
    public float Yaw;

    /// <summary>Whether <see cref="Rot" /> carries a real rotation.</summary>
    public bool HasRot;

    /// <summary>Row-major world rotation basis. Valid where HasRot; identity otherwise.</summary>
    public float[] Rot = [1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f];

    /// <summary>Local rest-point offset.</summary>
    public float[] Socket = new float[3];

    public string EffectName = string.Empty;
    public uint EffectHash;

    /// <summary>A non-empty final effect name (the definition lookup may still fail — the spawn then resolves nothing).</summary>
    public bool Resolved;

    /// <summary>The per-placement render-distance override, 0 = the type default.</summary>
    public float MaxVisibilityDistance;
}

public sealed class VisualBatchMaterial
{
    public required Godot.Material Material { get; init; }
}

/// <summary>
/// A concurrent texture prefetch store: background requests offer results
/// (<see cref="Engine_FxTexturePrefetch" /> names them), the build takes them,
/// and a name the build loaded itself is never offered again.
/// </summary>
public sealed class Engine_FxPrefetchStore<T> where T : class
{
    private readonly object _gate = new();
    /// <summary>
    /// Both collections ignore case, so "Fx/A.tex" and "fx/a.tex" are one entry here and in Names.
    /// </summary>
    private readonly Dictionary<string, T> _ready = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A background request may offer this name: it has neither loaded nor been prefetched.</summary>
    public bool Wanted(string name)
    {
        // A true answer is only a hint: the build may load the name before the offer lands, which
        // is why Offer checks again under the lock.
        lock (_gate)
        {
            return !_loaded.Contains(name) && !_ready.ContainsKey(name);
        }
    }

    /// <summary>Adopt a prefetched result. False (the copy is the caller's to
    /// dispose) when the build loaded, or another copy arrived, first.</summary>
    public bool Offer(string name, T item)
    {
        lock (_gate)
        {
            if (_loaded.Contains(name) || _ready.ContainsKey(name))
            {
                return false;
            }
            // From a true return, the store holds the item and the caller no longer owns it.
            _ready[name] = item;
            return true;
        }
    }

    /// <summary>The build's hit test: the prefetched result, or null when the
    /// build must read from disk.</summary>
    public bool TryTake(string name, out T item)
    {
        lock (_gate)
        {
            if (_ready.Remove(name, out T? got))
            {
                // A taken name counts as loaded, so any later offer of it is refused and that copy
                // stays with its caller.
                _loaded.Add(name);
                item = got;
                return true;
            }
            // The item is null whenever this returns false; callers must test the result before
            // using it.
            item = null!;
            return false;
        }
    }

    /// <summary>The build loaded the name itself: it is never offered again
    /// and any ready copy is dropped.</summary>
    public void MarkLoaded(string name)
    {
        lock (_gate)
        {
            _loaded.Add(name);
            _ready.Remove(name);
        }
    }

    /// <summary>Ready-and-unclaimed results.</summary>
    public int Pending
    {
        get
        {
            lock (_gate)
            {
                // A snapshot only; other threads can change the count as soon as the lock is
                // released.
                return _ready.Count;
            }
        }
    }
}

/// <summary>
/// The prefetch name collection: every texture the bank's effect visuals use.
/// </summary>
public static class Engine_FxTexturePrefetch
{
    /// <summary>Distinct texture names, case-insensitive (the store's keying), in first-seen order.</summary>
    public static List<string> Names(FxBank bank)
    {
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FxSystemDef def in bank.Systems)
        {
            foreach (FxVisual visual in def.Visuals)
            {
                string texture = visual.Texture;
                // Empty names are skipped, and a name that differs only by case keeps its first
                // spelling: "Fx/A.tex" then "fx/a.tex" yields just "Fx/A.tex".
                if (texture.Length != 0 && seen.Add(texture))
                {
                    names.Add(texture);
                }
            }
        }
        return names;
    }
}
