/*
 * Clones art nodes and caches one PackedScene per source node. The first clone of a source is a
 * plain Duplicate that only marks the source as seen. The second clone packs the source, making it
 * the temporary owner of its descendants, and that clone and later ones instantiate the scene,
 * after which Match copies groups and clears owners on the copy. A source that cannot be packed,
 * or whose scene does not instantiate as a Node3D, falls back to Duplicate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Ui;

public static class Engine_UiArtClone
{
        /// <summary>
        /// Keys are held weakly, so freed nodes drop out of both tables. Seen only records key
        /// presence, and it stores itself as a placeholder value.
        /// </summary>
        private static readonly ConditionalWeakTable<Node3D, object?> Seen = new();
        private static readonly ConditionalWeakTable<Node3D, PackedScene> Packed = new();

        public static Node3D Clone(Node3D source)
        {
                if (!Packed.TryGetValue(source, out var scene))
                {
                        // TryAdd succeeds only on the first clone of a source, so packing is
                        // deferred until the same source is cloned again.
                        if (Seen.TryAdd(source, Seen))
                        {
                                return (Node3D)source.Duplicate(15);
                        }
                        scene = Pack(source);
                        // A failed pack is not cached, so the next clone of this source tries to
                        // pack again.
                        if (scene == null)
                        {
                                return (Node3D)source.Duplicate(15);
                        }
                        Packed.Add(source, scene);
                }
                if (scene.Instantiate() is not Node3D copy)
                {
                        return (Node3D)source.Duplicate(15);
                }
                Match(source, copy);
                return copy;
        }

        private static PackedScene? Pack(Node3D source)
        {
                // Packing keeps only nodes owned by the root, so a subtree that already has owners
                // is left untouched rather than having its owners overwritten.
                if (HasOwners(source)) return null;
                SetOwners(source, source);
                var scene = new PackedScene();
                var err   = scene.Pack(source);
                // Owners are cleared even when packing fails, so the source's descendants end up
                // unowned again.
                SetOwners(source, null);
                return err == Error.Ok ? scene : null;
        }

        private static Boolean HasOwners(Node node)
        {
                if (node.Owner != null) return true;
                foreach (var child in node.GetChildren(false))
                {
                        if (HasOwners(child)) return true;
                }
                return false;
        }

        private static void SetOwners(Node node, Node? root)
        {
                foreach (var child in node.GetChildren(false))
                {
                        child.Owner = root;
                        SetOwners(child, root);
                }
        }

        private static void Match(Node source, Node clone)
        {
                var stack = new Stack<(Node, Node)>();
                stack.Push((source, clone));
                while (stack.Count > 0)
                {
                        var (src, dst) = stack.Pop();
                        // The clone root keeps its owner, and every descendant's owner is cleared.
                        if (dst != clone) dst.Owner = null;
                        foreach (var group in src.GetGroups())
                        {
                                if (!dst.IsInGroup(group)) dst.AddToGroup(group);
                        }
                        // Children are paired by index up to the shorter count, so extra children
                        // on either side are never visited.
                        var n = Math.Min(src.GetChildCount(), dst.GetChildCount());
                        for (var i = 0; i < n; i++)
                        {
                                stack.Push((src.GetChild(i), dst.GetChild(i)));
                        }
                }
        }
}
