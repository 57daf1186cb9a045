/*
 * Serializes a big-endian GameMesh node-and-attachment table, and moves attachment dummies between
 * that table and Godot scenes or glTF/GLB files. On export, AppendGmdDummiesToScene adds one
 * Node3D per named attachment under a "GmdDummies" container. After the scene is saved as GLB,
 * PatchGlbGmdDummyNamesAndExtras renames that container's children back to their dotted names and
 * stores the attachment name, parent node and index in glTF "extras". On import,
 * TryExtractGmdFromGltf reads the JSON chunk, picks meshless dummy nodes, resolves each to a
 * canonical socket name and parent bone, makes its transform bone-local, merges the result into
 * the template's attachments and hands it to Write. Both directions pair dummies with the
 * non-blank-named attachments in order, so they must skip the same entries.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// Rebuild a minimal Fable 2 <c>GameMesh</c> GMD from authored attachments without
/// touching the LOD1 body mesh.
/// </summary>
public static class Engine_GmdWriter
{
    // Known Fable 2 socket prefixes / standard dummies from modkit references & wiki documentation
    public static readonly IReadOnlyList<GmdSocketReference> StandardSockets = new[]
    {
        new GmdSocketReference("Weapon.Weapon.Hold", "Weapons (All 1H & 2H)", "Primary right-hand grip socket on the weapon handle/hilt where the character's right hand attaches."),
        new GmdSocketReference("Weapon.Weapon.UpperHold", "Weapons (2H Rifles / Crossbows / Greatswords / Hammers)", "Secondary left-hand foregrip / two-handed support grip socket for rifles, blunderbusses, crossbows, greatswords, and hammers."),
        new GmdSocketReference("Weapon.Weapon.Sheath", "Weapons (All 1H & 2H)", "Holster / sheath pivot on the weapon where it attaches to the character's hip or back when not drawn."),
        new GmdSocketReference("Weapon.Weapon.ProjectileEmitter", "Ranged Weapons (Pistols / Rifles / Crossbows)", "Barrel-tip muzzle origin and forward trajectory (-Z in glTF / +Y in Blender) where bullets and bolts spawn."),
        new GmdSocketReference("Weapon.Weapon.Top", "Melee Weapons (1H & 2H Swords / Axes / Hammers)", "Tip of the blade or top of the hammer head; defines weapon reach from Weapon.Weapon.Hold to Weapon.Weapon.Top for hit sweeps and trails."),
        new GmdSocketReference("Weapon.FX.Particle.FXINV_Flintlock_Blast_01.par", "Ranged Weapons (Pistols / Rifles / Blunderbusses)", "Standard flintlock/clockwork muzzle flash and smoke blast particle emitter at the barrel tip."),
        new GmdSocketReference("Weapon.FX.Particle.FX_Flintlock_Trigger_01.par", "Ranged Weapons (Crossbows)", "Crossbow trigger/bowstring release particle effect socket."),
        new GmdSocketReference("Weapon.FX.Particle.Effect_1.", "Weapons (Legendary / Custom FX)", "Generic weapon particle effect attachment socket (used on Hal's Rifle, Legendary weapons, and custom FX; note trailing period)."),
        new GmdSocketReference("Prop.Carry.1Hand.Right", "Carried Props & Items", "Right-hand grip socket for carried props, mugs, potions, trophies, and wooden toy swords."),
        new GmdSocketReference("Prop.Carry.1Hand.Left", "Carried Props & Items", "Left-hand grip socket for off-hand carried props and items."),
        new GmdSocketReference("Prop.Layout.Position", "Props & Environment", "Root layout/placement pivot socket on interactive and decorative props."),
        new GmdSocketReference("Prop.Action.Generic", "Props & Environment", "Generic character interaction alignment socket on interactive props."),
        new GmdSocketReference("Prop.FX.Particle.Effect_1.", "Props & Projectiles", "Particle emitter socket on props and projectile bolts (note trailing period)."),
        new GmdSocketReference("Prop.Layout.Light", "Props & Environment", "Dynamic point-light attachment origin for lanterns, torches, and lit props."),
        new GmdSocketReference("Character.Carry.Hand.Right", "Character Skeleton (Reference)", "Character right-hand parent dummy that Weapon.Weapon.Hold / Prop.Carry.1Hand.Right snaps onto."),
        new GmdSocketReference("Character.Carry.Hand.Left", "Character Skeleton (Reference)", "Character left-hand parent dummy that Weapon.Weapon.UpperHold / Prop.Carry.1Hand.Left snaps onto.")
    };
    /// <summary>
    /// Marks a glTF node name as a socket in IsRecognizedSocketNodeName. A node counts when either
    /// its trimmed raw name or its resolved canonical name starts with one of these prefixes,
    /// compared without regard to case.
    /// </summary>
    private static readonly string[] KnownSocketPrefixes =
    {
        "Character.", "Weapon.", "Prop.", "TARGET_", "WEAPON_", "FX_", "Layout_", "Dummy_", "GMD:", "GMD_"
    };

    /// <summary>
    /// Builds the file in one pass: the 44-byte header, node names with parents, per-node
    /// transforms, attachments, and then the trailing block. Every integer and float is written
    /// big-endian. With a null template both node counts are zero, and each attachment's Node is
    /// still written unchanged.
    /// </summary>
    public static byte[] Write(Engine_GmdSkeleton? template, IReadOnlyList<GmdAttachment>? attachments)
    {
        // Hashed node tables use a different layout, so such templates are refused before any byte
        // is produced.
        if (template != null && template.NodesAreHashed)
        {
            throw new NotSupportedException("Engine_GmdWriter writes Fable 2's GameMesh layout; this template is Fable 3's");
        }

        using var ms = new MemoryStream();

        // The template header is reused verbatim only when it is exactly 44 bytes long; any other
        // length falls back to a fresh header.
        if (template is { HeaderBytes.Length: 44 })
        {
            ms.Write(template.HeaderBytes, 0, 44);
        }
        else
        {
            // A fresh header is the eight ASCII bytes of "GameMesh", the value 3 as a big-endian
            // u32 at offset 8, and zeros for the rest.
            var head = new byte[44];
            Encoding.ASCII.GetBytes("GameMesh", 0, 8, head, 0);
            WriteU32(head, 8, 3);
            ms.Write(head, 0, 44);
        }

        // Names and Parents share the node index, so Parents must be at least as long as Names. A
        // parent of -1 becomes 0xFFFFFFFF through the unsigned cast.
        int nodeCount = template?.Names.Length ?? 0;
        WriteU32(ms, (uint)nodeCount);
        for (var i = 0; i < nodeCount; i++)
        {
            WriteStringZ(ms, template!.Names[i] ?? string.Empty);
            WriteU32(ms, (uint)template.Parents[i]);
        }

        // The count is repeated because the transforms form a separate block. Each entry is 11
        // floats (44 bytes): quaternion xyzw, translation xyz, scale xyz and a pad value.
        WriteU32(ms, (uint)nodeCount);
        for (var i = 0; i < nodeCount; i++)
        {
            // Locals are Godot-space and are converted by ToGameSpace. The quaternion is taken
            // from the orthonormalized basis so that basis scale cannot distort it; the stored
            // scale comes from NodeScales instead.
            var localGame = Engine_GmdSkeleton.ToGameSpace(template!.Locals[i]);
            var q = localGame.Basis.Orthonormalized().GetRotationQuaternion().Normalized();
            var t = localGame.Origin;
            // A template with fewer scales or pads than names gets scale (1,1,1) and pad 0 for the
            // missing entries instead of an index error.
            var s = i < template.NodeScales.Length ? template.NodeScales[i] : Vector3.One;
            var pad = i < template.NodePads.Length ? template.NodePads[i] : 0f;
            WriteF32(ms, q.X);
            WriteF32(ms, q.Y);
            WriteF32(ms, q.Z);
            WriteF32(ms, q.W);
            WriteF32(ms, t.X);
            WriteF32(ms, t.Y);
            WriteF32(ms, t.Z);
            WriteF32(ms, s.X);
            WriteF32(ms, s.Y);
            WriteF32(ms, s.Z);
            WriteF32(ms, pad);
        }

        // Each attachment record is its name, quaternion xyzw, translation xyz and owning node
        // index; unlike nodes, no scale is stored.
        int attCount = attachments?.Count ?? 0;
        WriteU32(ms, (uint)attCount);
        if (attachments != null)
        {
            for (var i = 0; i < attCount; i++)
            {
                var att = attachments[i];
                WriteStringZ(ms, att.Name ?? string.Empty);
                // Orthonormalizing before the conversion as well as after drops any scale authored
                // on the dummy, so only rotation and position reach the file.
                var localGame = Engine_GmdSkeleton.ToGameSpace(
                    new Transform3D(att.Local.Basis.Orthonormalized(), att.Local.Origin));
                var q = localGame.Basis.Orthonormalized().GetRotationQuaternion().Normalized();
                var t = localGame.Origin;
                WriteF32(ms, q.X);
                WriteF32(ms, q.Y);
                WriteF32(ms, q.Z);
                WriteF32(ms, q.W);
                WriteF32(ms, t.X);
                WriteF32(ms, t.Y);
                WriteF32(ms, t.Z);
                // An attachment with Node -1 (no parent bone) is written as 0xFFFFFFFF.
                WriteU32(ms, (uint)att.Node);
            }
        }

        // Copy the template's trailing data when present; otherwise write a zero LOD2 count.
        if (template is { TrailingBytes.Length: > 0 })
        {
            ms.Write(template.TrailingBytes, 0, template.TrailingBytes.Length);
        }
        else
        {
            WriteU32(ms, 0);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Does nothing when there are no attachments. Each dummy is placed with ComposeAttachment(i),
    /// the attachment's composed transform from the skeleton.
    /// </summary>
    public static void AppendGmdDummiesToScene(Node3D root, Engine_GmdSkeleton gmd)
    {
        if (root == null || gmd == null || gmd.Attachments.Length == 0) return;
        
        var container = new Node3D { Name = "GmdDummies" };
        root.AddChild(container);
        // Owner must point at the scene root for the container and every dummy; nodes without an
        // owner are left out when the scene is packed or exported.
        container.Owner = root;

        // Repeats are counted without regard to case, so "Prop.Layout.Position" and
        // "prop.layout.position" share one counter.
        var nameOccurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < gmd.Attachments.Length; i++)
        {
            var att = gmd.Attachments[i];
            // Blank-named attachments get no dummy. PatchGlbGmdDummyNamesAndExtras skips the same
            // entries when it pairs the container's children with attachments.
            if (string.IsNullOrWhiteSpace(att.Name)) continue;
            
            nameOccurrences.TryGetValue(att.Name, out int count);
            nameOccurrences[att.Name] = count + 1;
            
            // Dots become underscores, and repeats get "#n". For example, two
            // "Prop.Layout.Position" attachments become "Prop_Layout_Position" and
            // "Prop_Layout_Position#1"; ResolveCanonicalSocketName strips that suffix again on
            // import.
            var nodeName = count == 0
                ? att.Name.Replace('.', '_')
                : $"{att.Name.Replace('.', '_')}#{count}";

            var dummy = new Node3D
            {
                Name = nodeName,
                Transform = gmd.ComposeAttachment(i)
            };
            // gmd_index is the position in gmd.Attachments counting skipped blank entries, not the
            // dummy's position under the container.
            dummy.SetMeta("gmd_dummy_name", att.Name);
            dummy.SetMeta("gmd_parent_node", att.Node);
            dummy.SetMeta("gmd_index", i);
            
            container.AddChild(dummy);
            dummy.Owner = root;
        }
    }

    /// <summary>
    /// Returns early for a blank path, a missing file or no attachments. The file is rewritten only
    /// when the byte overload hands back a different array; that overload returns the input array
    /// itself whenever it leaves the data alone. Exceptions from reading, patching or writing are
    /// discarded, so the caller gets no failure signal.
    /// </summary>
    public static void PatchGlbGmdDummyNamesAndExtras(string glbFilePath, Engine_GmdSkeleton gmd)
    {
        if (string.IsNullOrWhiteSpace(glbFilePath) || !File.Exists(glbFilePath) || gmd == null || gmd.Attachments.Length == 0)
        {
            return;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(glbFilePath);
            byte[] patched = PatchGlbGmdDummyNamesAndExtras(bytes, gmd);
            if (bytes != patched)
            {
                File.WriteAllBytes(glbFilePath, patched);
            }
        }
        catch
        {
            // Swallow IO or parse errors silently to ensure the main editor does not crash on unusual or locked files.
        }
    }

    /// <summary>
    /// Rewrites only the JSON chunk of a GLB held in memory. The input comes back unchanged when it
    /// is shorter than the 12-byte header plus one chunk header, lacks the glTF magic, has a first
    /// chunk that is not JSON, or declares a JSON length past the end.
    /// </summary>
    public static byte[] PatchGlbGmdDummyNamesAndExtras(byte[] glbBytes, Engine_GmdSkeleton gmd)
    {
        if (glbBytes == null || glbBytes.Length < 20 || gmd == null || gmd.Attachments.Length == 0)
        {
            return glbBytes ?? Array.Empty<byte>();
        }

        // Check glTF magic ("glTF")
        if (BinaryPrimitives.ReadUInt32LittleEndian(glbBytes.AsSpan(0, 4)) != 0x46546C67)
        {
            return glbBytes;
        }

        // In GLB the first chunk's length is at offset 12, its type at 16 and its data from 20.
        // Only that first chunk is examined, so the JSON chunk must come first.
        uint jsonLength = BinaryPrimitives.ReadUInt32LittleEndian(glbBytes.AsSpan(12, 4));
        uint jsonMagic = BinaryPrimitives.ReadUInt32LittleEndian(glbBytes.AsSpan(16, 4));
        if (jsonMagic != 0x4E4F534A || (20 + jsonLength) > glbBytes.Length)
        {
            return glbBytes;
        }

        try
        {
            string jsonStr = System.Text.Encoding.UTF8.GetString(glbBytes, 20, (int)jsonLength);
            var jsonRoot = System.Text.Json.Nodes.JsonNode.Parse(jsonStr) as System.Text.Json.Nodes.JsonObject;
            if (jsonRoot == null || !(jsonRoot["nodes"] is System.Text.Json.Nodes.JsonArray nodes))
            {
                return glbBytes;
            }

            // Locate the GmdDummies container node
            System.Text.Json.Nodes.JsonArray? childrenArr = null;
            // Takes the first node named "GmdDummies" (ignoring case) that has a children array.
            // Unlike IsGmdContainerNodeName, this does not accept a ".001"-style suffix or
            // "GmdSockets".
            foreach (var node in nodes)
            {
                if (node is System.Text.Json.Nodes.JsonObject nodeObj)
                {
                    string? nName = nodeObj["name"]?.GetValue<string>();
                    if (string.Equals(nName, "GmdDummies", StringComparison.OrdinalIgnoreCase))
                    {
                        if (nodeObj["children"] is System.Text.Json.Nodes.JsonArray childrenNode)
                        {
                            childrenArr = childrenNode;
                            break;
                        }
                    }
                }
            }

            if (childrenArr == null || childrenArr.Count == 0)
            {
                return glbBytes;
            }

            // Track occurrences for ordinal mapping and collisions
            var nameOccurrences = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // limit counts all attachments, blank ones included; the loop also stops once the
            // non-blank attachments run out. Example: 3 children with attachments ["A", "", "B"]
            // gives child 0 → A (index 0), child 1 → B (index 2), and at child 2 nextAttIdx is 3,
            // so the loop breaks.
            int limit = Math.Min(childrenArr.Count, gmd.Attachments.Length);

            // Child k of the container is paired with the k-th attachment that has a non-blank
            // name, since blank names get no dummy in the scene. Children or attachments beyond
            // the shorter list are left as they are.
            int nextAttIdx = 0;
            for (int k = 0; k < limit; k++)
            {
                while (nextAttIdx < gmd.Attachments.Length && string.IsNullOrWhiteSpace(gmd.Attachments[nextAttIdx].Name)) nextAttIdx++;
                if (nextAttIdx >= gmd.Attachments.Length) break;
                int attIdx = nextAttIdx++;
                // Child entries are node indices. An index outside nodes, or one pointing at a
                // non-object, leaves that child untouched but still uses up an attachment.
                int childIdx = childrenArr[k]?.GetValue<int>() ?? -1;
                if (childIdx >= 0 && childIdx < nodes.Count && nodes[childIdx] is System.Text.Json.Nodes.JsonObject childNode)
                {
                    var attachment = gmd.Attachments[attIdx];
                    
                    // Use the original Fable dummy name, adding a 3-digit suffix on repeats
                    // so that duplicate names stay unique in the glTF.
                    nameOccurrences.TryGetValue(attachment.Name, out int count);
                    nameOccurrences[attachment.Name] = count + 1;
                    
                    string sanitizedName = attachment.Name;
                    // For example, the third "Weapon.Weapon.Hold" becomes
                    // "Weapon.Weapon.Hold.002". Past 999 the number simply grows longer, which the
                    // import regex for three or more digits still strips.
                    string newName = count == 0 ? sanitizedName : $"{sanitizedName}.{count:D3}";
                    childNode["name"] = newName;

                    // Append domain metadata in "extras" JSON node
                    var extrasObj = childNode["extras"] as System.Text.Json.Nodes.JsonObject;
                    if (extrasObj == null)
                    {
                        extrasObj = new System.Text.Json.Nodes.JsonObject();
                    }
                    extrasObj["gmd_dummy_name"] = attachment.Name;
                    extrasObj["gmd_parent_node"] = attachment.Node;
                    extrasObj["gmd_index"] = attIdx;
                    childNode["extras"] = extrasObj;
                }
            }

            // Reassemble the GLB binary structure
            var newJsonStr = jsonRoot.ToJsonString();
            var newJsonBytes = System.Text.Encoding.UTF8.GetBytes(newJsonStr);

            // GLB chunks must be 4-byte aligned. For example, 1001 JSON bytes get 3 pad bytes for
            // a 1004-byte chunk, while a length already divisible by 4 gets 0 because of the outer
            // % 4.
            int newJsonPadded = (4 - (newJsonBytes.Length % 4)) % 4;
            int newJsonChunkDataLen = newJsonBytes.Length + newJsonPadded;

            // Everything after the old JSON chunk, including the binary chunk with its own header,
            // is copied byte for byte. Buffer views address the BIN chunk's data rather than file
            // offsets, so shifting it does not break them.
            int binOffset = 20 + (int)jsonLength;
            int remainingLength = glbBytes.Length - binOffset;
            int newTotalLen = 20 + newJsonChunkDataLen + remainingLength;

            var patchedGlb = new byte[newTotalLen];
            
            // Write 12-byte header
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(patchedGlb.AsSpan(0, 4), 0x46546C67);
            // The container version field is carried over from the input unchanged.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(patchedGlb.AsSpan(4, 4), System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(glbBytes.AsSpan(4, 4)));
            // The total length is the 12-byte file header plus the 8-byte JSON chunk header plus
            // the padded JSON plus the copied remainder.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(patchedGlb.AsSpan(8, 4), (uint)newTotalLen);

            // Write JSON chunk
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(patchedGlb.AsSpan(12, 4), (uint)newJsonChunkDataLen);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(patchedGlb.AsSpan(16, 4), 0x4E4F534A);
            Array.Copy(newJsonBytes, 0, patchedGlb, 20, newJsonBytes.Length);
            for (int p = 0; p < newJsonPadded; p++)
            {
                patchedGlb[20 + newJsonBytes.Length + p] = 0x20; // Space padding
            }

            // Append remainder binary chunk
            if (remainingLength > 0)
            {
                Array.Copy(glbBytes, binOffset, patchedGlb, 20 + newJsonChunkDataLen, remainingLength);
            }

            return patchedGlb;
        }
        catch
        {
            // Any parse or type-conversion failure yields the input array itself, which the file
            // overload treats as "no change".
            return glbBytes;
        }
    }

    /// <summary>
    /// Reads an authored glTF and harvests every named dummy node, rebuilding the
    /// GMD attachment list from the scene graph. The dummy name and parent node
    /// stored in "extras" are used when present; otherwise they are resolved
    /// from the node name and the template.
    /// </summary>
    public static bool TryExtractGmdFromGltf(
        byte[] gltfBytes,
        Engine_GmdSkeleton? templateGmd,
        out byte[] rebuiltGmdBytes,
        out List<GmdAttachment> extractedAttachments)
    {
        // These defaults are set before any parsing, so early false returns give an empty byte
        // array and an empty list.
        rebuiltGmdBytes = Array.Empty<byte>();
        extractedAttachments = new List<GmdAttachment>();

        // Accepts either a GLB or raw glTF JSON text; the slice refers to the input array.
        if (!TryExtractJsonSlice(gltfBytes, out var jsonSlice))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(jsonSlice);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("nodes", out var nodesElement) ||
                nodesElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            int nodeCount = nodesElement.GetArrayLength();
            if (nodeCount == 0)
            {
                return false;
            }

            // These arrays are indexed by glTF node index, and parents stays -1 for nodes that
            // appear in no children array.
            var localTransforms = new Transform3D[nodeCount];
            var parents = new int[nodeCount];
            Array.Fill(parents, -1);
            var names = new string[nodeCount];
            var hasMesh = new bool[nodeCount];
            var nodeExtrasDummyName = new string?[nodeCount];
            var nodeExtrasParentNode = new int?[nodeCount];
            var childrenMap = new List<int>[nodeCount];

            for (int i = 0; i < nodeCount; i++)
            {
                childrenMap[i] = new List<int>();
                var nodeEl = nodesElement[i];

                names[i] = nodeEl.TryGetProperty("name", out var nameElem) &&
                           nameElem.ValueKind == JsonValueKind.String
                    ? nameElem.GetString() ?? string.Empty
                    : string.Empty;

                // A node counts as a mesh node only when "mesh" is a number, and such a node is
                // never taken as a dummy.
                hasMesh[i] = nodeEl.TryGetProperty("mesh", out var meshElem) &&
                             meshElem.ValueKind == JsonValueKind.Number;
                localTransforms[i] = ParseGltfNodeLocalTransform(nodeEl);

                // Read the GMD metadata stored in extras
                if (nodeEl.TryGetProperty("extras", out var extrasElem) &&
                    extrasElem.ValueKind == JsonValueKind.Object)
                {
                    if (extrasElem.TryGetProperty("gmd_dummy_name", out var dummyProp) &&
                        dummyProp.ValueKind == JsonValueKind.String)
                    {
                        nodeExtrasDummyName[i] = dummyProp.GetString();
                    }
                    // gmd_parent_node is kept only when it reads as a 32-bit integer; otherwise
                    // the parent is later looked up from the template by name.
                    if (extrasElem.TryGetProperty("gmd_parent_node", out var parentProp) &&
                        parentProp.TryGetInt32(out int parentVal))
                    {
                        nodeExtrasParentNode[i] = parentVal;
                    }
                }
            }

            // Parents are filled in a second pass from the children arrays. A node listed under
            // several parents keeps the last one by index, while childrenMap keeps every link.
            for (int i = 0; i < nodeCount; i++)
            {
                var nodeEl = nodesElement[i];
                if (nodeEl.TryGetProperty("children", out var childrenArr) &&
                    childrenArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var childEl in childrenArr.EnumerateArray())
                    {
                        if (childEl.TryGetInt32(out int childIdx) && childIdx >= 0 && childIdx < nodeCount)
                        {
                            parents[childIdx] = i;
                            childrenMap[i].Add(childIdx);
                        }
                    }
                }
            }

            // Only one container is used: the first meshless node whose name, after removing a
            // ".001"-style suffix, is GmdDummies or GmdSockets.
            int containerNodeIdx = -1;
            for (int i = 0; i < nodeCount; i++)
            {
                if (!hasMesh[i] && IsGmdContainerNodeName(names[i]))
                {
                    containerNodeIdx = i;
                    break;
                }
            }

            var candidateNodeIndices = new List<int>();

            // Multiplies local transforms from the node up to its root, with each parent on the
            // left, which gives the node's scene-space transform. The 64-step bound stops a cycle
            // from looping forever, and it also truncates deeper chains.
            Transform3D ComposeSceneTransform(int idx)
            {
                var t = Transform3D.Identity;
                for (int cur = idx, safety = 0; cur >= 0 && cur < nodeCount && safety < 64; safety++)
                {
                    t = localTransforms[cur] * t;
                    cur = parents[cur];
                }
                return t;
            }

            // Depth-first walk in which every meshless descendant at any depth becomes a
            // candidate. Mesh nodes are not added themselves, but their children are still
            // visited.
            void CollectContainerDescendants(int parentIdx)
            {
                foreach (int childIdx in childrenMap[parentIdx])
                {
                    if (!hasMesh[childIdx])
                    {
                        candidateNodeIndices.Add(childIdx);
                    }
                    CollectContainerDescendants(childIdx);
                }
            }

            if (containerNodeIdx >= 0)
            {
                CollectContainerDescendants(containerNodeIdx);
            }

            // Outside the container, a meshless node qualifies only through an extras dummy name
            // or a recognized socket name. Container descendants come first, and then the rest in
            // index order; this order decides which duplicate survives the merge below.
            for (int i = 0; i < nodeCount; i++)
            {
                if (i == containerNodeIdx)
                {
                    continue;
                }
                if (!hasMesh[i] && !candidateNodeIndices.Contains(i) &&
                    (!string.IsNullOrWhiteSpace(nodeExtrasDummyName[i]) ||
                     IsRecognizedSocketNodeName(names[i], templateGmd)))
                {
                    candidateNodeIndices.Add(i);
                }
            }

            if (candidateNodeIndices.Count == 0)
            {
                return false;
            }

            var harvestedAttachments = new List<GmdAttachment>(candidateNodeIndices.Count);
            foreach (int idx in candidateNodeIndices)
            {
                // An extras dummy name wins over the node name, and a candidate whose name
                // resolves to blank is dropped.
                string canonicalName = ResolveCanonicalSocketName(names[idx], nodeExtrasDummyName[idx], templateGmd);
                if (string.IsNullOrWhiteSpace(canonicalName))
                {
                    continue;
                }

                // The parent comes from extras gmd_parent_node first, then from the Node of the
                // template attachment with the same name, and otherwise it is -1.
                int parentBone = nodeExtrasParentNode[idx] ?? ResolveTemplateParentBone(canonicalName, templateGmd);

                // A template with no nodes has no bone to be relative to, so any parent index is
                // reset to -1 and the transform stays scene-space.
                if (templateGmd != null && templateGmd.Names.Length == 0 && parentBone >= 0)
                {
                    parentBone = -1;
                }

                // Compose the scene transform with an orthonormal basis, then express it
                // relative to the parent bone when one is known.
                var sceneTransform = ComposeSceneTransform(idx);
                // Orthonormalizing drops scale and shear from the composed basis before the
                // bone-relative step.
                var roundTripCandidate = new Transform3D(sceneTransform.Basis.Orthonormalized(), sceneTransform.Origin);

                var sceneTrans = roundTripCandidate;
                // Only a parent inside template Locals is used for the relative step; a larger
                // index keeps the scene-space transform but is still written as the node. With
                // bone world B and dummy world D, the stored local is B⁻¹·D, so that B·local gives
                // D again.
                if (parentBone >= 0 && templateGmd != null && parentBone < templateGmd.Locals.Length)
                {
                    var boneWorld = templateGmd.ComposeNode(parentBone);
                    sceneTrans = boneWorld.AffineInverse() * roundTripCandidate;
                    sceneTrans = new Transform3D(sceneTrans.Basis.Orthonormalized(), sceneTrans.Origin);
                }

                harvestedAttachments.Add(new GmdAttachment(canonicalName, sceneTrans, parentBone));
            }

            if (harvestedAttachments.Count == 0)
            {
                return false;
            }

            List<GmdAttachment> finalAttachments;
            // Without template attachments the harvested list is used as it is, duplicates
            // included.
            if (templateGmd == null || templateGmd.Attachments.Length == 0)
            {
                finalAttachments = harvestedAttachments;
            }
            else
            {
                // Template attachments keep their order. An authored attachment with the same name
                // (ignoring case) replaces the first match in place, and new names are appended.
                // Because a replacement keeps the name, a later authored duplicate replaces an
                // earlier one, so the last wins. Template attachments with no authored node stay
                // unchanged.
                var mergedList = new List<GmdAttachment>(templateGmd.Attachments);
                foreach (var authored in harvestedAttachments)
                {
                    int existingIdx = mergedList.FindIndex(a => a.Name.Equals(authored.Name, StringComparison.OrdinalIgnoreCase));
                    if (existingIdx >= 0)
                    {
                        mergedList[existingIdx] = authored;
                    }
                    else
                    {
                        mergedList.Add(authored);
                    }
                }
                finalAttachments = mergedList;
            }

            extractedAttachments = finalAttachments;
            // extractedAttachments is assigned before Write runs. If Write throws, for example on
            // a hashed template, the catch returns false with that list already filled.
            rebuiltGmdBytes = Write(templateGmd, finalAttachments);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Composes the scene-graph transform of the first node that references
    /// a mesh.
    /// </summary>
    public static bool TryExtractFirstMeshSceneTransform(byte[] gltfBytes, out Transform3D meshSceneTransform)
    {
        // Stays identity on every false return.
        meshSceneTransform = Transform3D.Identity;
        if (!TryExtractJsonSlice(gltfBytes, out var jsonSlice))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(jsonSlice);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("nodes", out var nodesElement) ||
                nodesElement.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            int nodeCount = nodesElement.GetArrayLength();
            var localTransforms = new Transform3D[nodeCount];
            var parents = new int[nodeCount];
            Array.Fill(parents, -1);
            // The mesh node is the first by array index, not the first met walking the scene from
            // its roots.
            int meshNodeIdx = -1;

            for (int i = 0; i < nodeCount; i++)
            {
                var nodeEl = nodesElement[i];
                localTransforms[i] = ParseGltfNodeLocalTransform(nodeEl);

                if (meshNodeIdx < 0 &&
                    nodeEl.TryGetProperty("mesh", out var meshElem) &&
                    meshElem.ValueKind == JsonValueKind.Number)
                {
                    meshNodeIdx = i;
                }

                // The same last-wins parent rule as in TryExtractGmdFromGltf applies here; an
                // empty nodes array ends with no mesh node and false.
                if (nodeEl.TryGetProperty("children", out var childrenArr) &&
                    childrenArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var childEl in childrenArr.EnumerateArray())
                    {
                        if (childEl.TryGetInt32(out int childIdx) && childIdx >= 0 && childIdx < nodeCount)
                        {
                            parents[childIdx] = i;
                        }
                    }
                }
            }

            if (meshNodeIdx < 0)
            {
                return false;
            }

            var composeTransform = Transform3D.Identity;
            // Same composition as ComposeSceneTransform: parent on the left, stopping at a root or
            // after 64 steps.
            for (int cur = meshNodeIdx, safety = 0; cur >= 0 && cur < nodeCount && safety < 64; safety++)
            {
                composeTransform = localTransforms[cur] * composeTransform;
                cur = parents[cur];
            }

            meshSceneTransform = composeTransform;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A non-blank extras name is returned trimmed and nothing else is tried. Otherwise the node
    /// name is cleaned and matched, in order, against template attachments, the standard list and
    /// the underscore rewrites. Trace: "GMD_Weapon_Weapon_Hold.001" loses "GMD_", then ".001",
    /// becoming "Weapon_Weapon_Hold", which matches "Weapon.Weapon.Hold" from the standard list
    /// with dots turned into underscores.
    /// </summary>
    public static string ResolveCanonicalSocketName(string? rawNodeName, string? extrasDummyName, Engine_GmdSkeleton? templateGmd = null)
    {
        if (!string.IsNullOrWhiteSpace(extrasDummyName))
        {
            return extrasDummyName.Trim();
        }

        if (string.IsNullOrWhiteSpace(rawNodeName))
        {
            return string.Empty;
        }

        string trimmed = rawNodeName.Trim();
        
        // Remove GMD: / GMD_ prefixes
        if (trimmed.StartsWith("GMD:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("GMD_", StringComparison.OrdinalIgnoreCase))
        {
            // Both prefixes are four characters long, so one Substring handles either.
            trimmed = trimmed.Substring(4).Trim();
        }

        // Remove duplicate index suffixes (#1, #2, etc.)
        trimmed = Regex.Replace(trimmed, @"#\d+$", string.Empty);
        
        // Remove 3-digit numeric collision suffixes (.001, .002, etc.)
        trimmed = Regex.Replace(trimmed, @"\.\d{3,}$", string.Empty);

        // 0. Check candidate against actual template attachment names first to preserve authored original casing (e.g., Head.Position)
        if (templateGmd != null)
        {
            // Checked first so that the template's own casing is returned. The four tests are:
            // exact, both sides without trailing dots, dots turned into underscores, and dot-less
            // against underscore-less. For example, node "Prop_FX_Particle_Effect_1_" matches
            // template "Prop.FX.Particle.Effect_1." through the last test.
            foreach (var att in templateGmd.Attachments)
            {
                string trailingStripped = att.Name.TrimEnd('.');
                if (att.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                    trailingStripped.Equals(trimmed.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) ||
                    att.Name.Replace('.', '_').Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                    trailingStripped.Replace('.', '_').Equals(trimmed.TrimEnd('_'), StringComparison.OrdinalIgnoreCase))
                {
                    return att.Name;
                }
            }
        }

        // 1. Exact match with standard socket list (tolerant of trailing dots in glTF sanitized names)
        foreach (var socket in StandardSockets)
        {
            // The same four tests are run against the standard list, and the first match in list
            // order wins.
            string socketStripped = socket.Name.TrimEnd('.');
            if (socket.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                socketStripped.Equals(trimmed.TrimEnd('.'), StringComparison.OrdinalIgnoreCase) ||
                socket.Name.Replace('.', '_').Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
                socketStripped.Replace('.', '_').Equals(trimmed.TrimEnd('_'), StringComparison.OrdinalIgnoreCase))
            {
                return socket.Name;
            }
        }

        // 2. Transform underscore-separated game tokens back to dot-separated
        if (trimmed.StartsWith("Weapon_Weapon_", StringComparison.OrdinalIgnoreCase))
        {
            // Fallback for underscore names found in neither list: every remaining underscore
            // becomes a dot, so "Weapon_Weapon_Grip_Left" gives "Weapon.Weapon.Grip.Left".
            // Underscores that belong inside a token cannot survive this path.
            return "Weapon.Weapon." + trimmed.Substring("Weapon_Weapon_".Length).Replace('_', '.');
        }
        if (trimmed.StartsWith("Weapon_FX_Particle_", StringComparison.OrdinalIgnoreCase))
        {
            // Particle suffixes keep their underscores. An "Effect_" suffix has trailing
            // separators trimmed and exactly one dot appended, so "Weapon_FX_Particle_Effect_2_"
            // gives "Weapon.FX.Particle.Effect_2.".
            string suffix = trimmed.Substring("Weapon_FX_Particle_".Length);
            // Check if suffix starts with Effect_ and needs trailing dot preservation
            if (suffix.StartsWith("Effect_", StringComparison.OrdinalIgnoreCase))
            {
                return "Weapon.FX.Particle." + suffix.TrimEnd('_', '.') + ".";
            }
            return "Weapon.FX.Particle." + suffix;
        }
        if (trimmed.StartsWith("Prop_Carry_", StringComparison.OrdinalIgnoreCase))
        {
            return "Prop.Carry." + trimmed.Substring("Prop_Carry_".Length).Replace('_', '.');
        }
        if (trimmed.StartsWith("Prop_FX_Particle_", StringComparison.OrdinalIgnoreCase))
        {
            string suffix = trimmed.Substring("Prop_FX_Particle_".Length);
            if (suffix.StartsWith("Effect_", StringComparison.OrdinalIgnoreCase))
            {
                return "Prop.FX.Particle." + suffix.TrimEnd('_', '.') + ".";
            }
            return "Prop.FX.Particle." + suffix;
        }
        if (trimmed.StartsWith("Prop_Action_", StringComparison.OrdinalIgnoreCase))
        {
            return "Prop.Action." + trimmed.Substring("Prop_Action_".Length).Replace('_', '.');
        }
        if (trimmed.StartsWith("Character_Carry_", StringComparison.OrdinalIgnoreCase))
        {
            return "Character.Carry." + trimmed.Substring("Character_Carry_".Length).Replace('_', '.');
        }
        if (trimmed.StartsWith("Weapon_Projectile_", StringComparison.OrdinalIgnoreCase))
        {
            return "Weapon.Projectile." + trimmed.Substring("Weapon_Projectile_".Length).Replace('_', '.');
        }
        if (trimmed.StartsWith("Prop_Layout_", StringComparison.OrdinalIgnoreCase))
        {
            return "Prop.Layout." + trimmed.Substring("Prop_Layout_".Length).Replace('_', '.');
        }

        // Names matching none of the rules come back trimmed and without prefix or suffix, with
        // underscores unchanged.
        return trimmed;
    }

    private static bool IsGmdContainerNodeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Removing the suffix lets names like "GmdDummies.001" or "gmdsockets" count as the
        // container.
        string stripped = Regex.Replace(name.Trim(), @"\.\d{3,}$", string.Empty);
        return stripped.Equals("GmdDummies", StringComparison.OrdinalIgnoreCase) ||
               stripped.Equals("GmdSockets", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRecognizedSocketNodeName(string rawName, Engine_GmdSkeleton? templateGmd)
    {
        if (string.IsNullOrWhiteSpace(rawName)) return false;
        // No extras name is passed, so recognition depends on the node name alone.
        string resolved = ResolveCanonicalSocketName(rawName, null, templateGmd);
        foreach (var prefix in KnownSocketPrefixes)
        {
            if (resolved.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                rawName.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // A name counts when it resolves to one of the template's own attachment names, even
        // without a known prefix.
        if (templateGmd != null && templateGmd.Attachments.Any(a => a.Name.Equals(resolved, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }
        return StandardSockets.Any(s => s.Name.Equals(resolved, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the Node of the first attachment whose name matches ignoring case. It returns -1
    /// with no template or no match, and the caller then keeps the transform in scene space.
    /// </summary>
    private static int ResolveTemplateParentBone(string socketName, Engine_GmdSkeleton? templateGmd)
    {
        if (templateGmd == null) return -1;
        foreach (var att in templateGmd.Attachments)
        {
            if (att.Name.Equals(socketName, StringComparison.OrdinalIgnoreCase))
            {
                return att.Node;
            }
        }
        return -1;
    }

    /// <summary>
    /// A 16-element "matrix" takes precedence over translation, rotation and scale.
    /// </summary>
    private static Transform3D ParseGltfNodeLocalTransform(JsonElement nodeEl)
    {
        // Handle matrix array
        if (nodeEl.TryGetProperty("matrix", out var matrixEl) &&
            matrixEl.ValueKind == JsonValueKind.Array &&
            matrixEl.GetArrayLength() == 16)
        {
            // glTF matrices are column-major, so elements 0–2, 4–6 and 8–10 are the basis columns
            // and 12–14 the translation; the bottom row is ignored. Non-numeric entries read as 0.
            Span<float> m = stackalloc float[16];
            int i = 0;
            foreach (var val in matrixEl.EnumerateArray())
            {
                m[i++] = val.TryGetSingle(out float f) ? f : 0f;
            }

            var xAxis = new Vector3(m[0], m[1], m[2]);
            var yAxis = new Vector3(m[4], m[5], m[6]);
            var zAxis = new Vector3(m[8], m[9], m[10]);
            var origin = new Vector3(m[12], m[13], m[14]);

            return new Transform3D(new Basis(xAxis, yAxis, zAxis), origin);
        }

        // Translation
        var translation = Vector3.Zero;
        // An array of the wrong length is ignored entirely, leaving zero translation, identity
        // rotation or unit scale. A non-numeric component gets that component's default.
        if (nodeEl.TryGetProperty("translation", out var transEl) &&
            transEl.ValueKind == JsonValueKind.Array &&
            transEl.GetArrayLength() == 3)
        {
            translation = new Vector3(
                transEl[0].TryGetSingle(out float tx) ? tx : 0f,
                transEl[1].TryGetSingle(out float ty) ? ty : 0f,
                transEl[2].TryGetSingle(out float tz) ? tz : 0f);
        }

        // Rotation quaternion
        var rotation = Quaternion.Identity;
        if (nodeEl.TryGetProperty("rotation", out var rotEl) &&
            rotEl.ValueKind == JsonValueKind.Array &&
            rotEl.GetArrayLength() == 4)
        {
            var q = new Quaternion(
                rotEl[0].TryGetSingle(out float qx) ? qx : 0f,
                rotEl[1].TryGetSingle(out float qy) ? qy : 0f,
                rotEl[2].TryGetSingle(out float qz) ? qz : 0f,
                rotEl[3].TryGetSingle(out float qw) ? qw : 1f);
            // A quaternion with squared length of 0.0001 or less cannot be normalized
            // meaningfully, so identity is kept.
            if (q.LengthSquared() > 0.0001f)
            {
                rotation = q.Normalized();
            }
        }

        // Scale
        var scale = Vector3.One;
        if (nodeEl.TryGetProperty("scale", out var scaleEl) &&
            scaleEl.ValueKind == JsonValueKind.Array &&
            scaleEl.GetArrayLength() == 3)
        {
            scale = new Vector3(
                scaleEl[0].TryGetSingle(out float sx) ? sx : 1f,
                scaleEl[1].TryGetSingle(out float sy) ? sy : 1f,
                scaleEl[2].TryGetSingle(out float sz) ? sz : 1f);
        }

        // The rotation basis is scaled with Basis.Scaled, and the translation becomes the origin
        // unchanged.
        var basis = new Basis(rotation).Scaled(scale);
        return new Transform3D(basis, translation);
    }

    /// <summary>
    /// GLB input is walked chunk by chunk from offset 12, each chunk having an 8-byte
    /// length-and-type header, and the first JSON chunk is returned. Anything without the magic is
    /// treated as raw JSON text, whose parse errors end in the callers' catch blocks.
    /// </summary>
    private static bool TryExtractJsonSlice(byte[] gltfBytes, out ReadOnlyMemory<byte> jsonSlice)
    {
        jsonSlice = default;
        if (gltfBytes == null || gltfBytes.Length < 12)
        {
            return false;
        }

        var magic = BinaryPrimitives.ReadUInt32LittleEndian(gltfBytes.AsSpan(0, 4));
        if (magic == 0x46546C67) // "glTF" as uint
        {
            // At least one chunk header must follow the 12-byte file header.
            if (gltfBytes.Length < 20) return false;
            
            int offset = 12;
            while (offset + 8 <= gltfBytes.Length)
            {
                uint chunkLen = BinaryPrimitives.ReadUInt32LittleEndian(gltfBytes.AsSpan(offset, 4));
                uint chunkType = BinaryPrimitives.ReadUInt32LittleEndian(gltfBytes.AsSpan(offset + 4, 4));
                offset += 8;

                // The unsigned comparison stops at a chunk that would run past the end, including
                // lengths too large for int.
                if (chunkLen > (uint)(gltfBytes.Length - offset)) break;

                if (chunkType == 0x4E4F534A) // JSON
                {
                    jsonSlice = gltfBytes.AsMemory(offset, (int)chunkLen);
                    return true;
                }
                offset += (int)chunkLen;
            }
            return false;
        }

        // Assume raw glTF JSON
        jsonSlice = gltfBytes.AsMemory();
        return true;
    }

    private static void WriteStringZ(Stream stream, string value)
    {
        // Encoding.ASCII writes characters outside ASCII as '?', and a single zero byte ends the
        // string.
        var bytes = Encoding.ASCII.GetBytes(value ?? string.Empty);
        stream.Write(bytes, 0, bytes.Length);
        stream.WriteByte(0);
    }

    private static void WriteF32(Stream stream, float value)
    {
        // Bit-exact round-trip of the float's bits.
        uint bits = (uint)BitConverter.SingleToInt32Bits(value);
        // The raw bits go out like any u32, so floats are big-endian too, and -0 and NaN payloads
        // are kept.
        WriteU32(stream, bits);
    }

    /// <summary>
    /// Big-endian, unlike the little-endian GLB fields read above.
    /// </summary>
    private static void WriteU32(Stream stream, uint value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buf, value);
        stream.Write(buf);
    }

    /// <summary>
    /// Array overload used to fill the fresh 44-byte header before it is written.
    /// </summary>
    private static void WriteU32(byte[] buf, int offset, uint value)
    {
        BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(offset, 4), value);
    }
}
