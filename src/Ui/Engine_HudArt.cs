using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Peldelix.Ui;

/// <summary>
/// 1.8.5 — where the HUD's images come from, and the override that lets a modder replace them without a
/// patch.
///
/// `Build` asks for a named shipped piece, and a mod may answer for any of them by dropping a texture with
/// that id's name into the folder handed to `LoadOverrides`. A shipped piece is the shipped subtree itself,
/// with its text stripped unless the piece keeps it live and with any named parts sheared off, so placing
/// one here is placing the shipped HUD, not reimplementing it.
/// </summary>
public sealed class Engine_HudArt
{
    /// <summary>
    /// Piece ids match case-sensitively, so an override file must be named with the id's exact
    /// case.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _overrides = new(StringComparer.Ordinal);

    public Engine_UiTheme? Shipped { get; set; }

    public int OverrideCount => _overrides.Count;

    /// <summary>Replace the texture a piece draws with — `null` puts the shipped one back.</summary>
    public void Override(string pieceId, Texture2D? texture)
    {
        // A null texture removes the override, and Build then falls back to the shipped piece.
        if (texture is null)
            _overrides.Remove(pieceId);
        else
            _overrides[pieceId] = texture;
    }

    /// <summary>Find and load `&lt;pieceId&gt;.png` / `.webp` / `.jpg` for each of the shipped pieces.</summary>
    public int LoadOverrides(string folder, IEnumerable<string> pieceIds)
    {
        // With no folder, nothing is loaded and existing overrides are left as they are.
        if (!DirAccess.DirExistsAbsolute(folder))
            return 0;

        var loaded = 0;
        // For each id only the first extension with an existing file counts. A file that exists
        // but won't load ends that id's search without trying the later extensions, and any
        // earlier override for the id is kept.
        foreach (var id in pieceIds)
            foreach (var ext in Extensions)
            {
                var path = folder + "/" + id + ext;
                if (!FileAccess.FileExists(path))
                    continue;

                var texture = LoadImage(path);
                if (texture is null)
                    break;

                _overrides[id] = texture;
                loaded++;
                break;
            }

        return loaded;
    }

    /// <summary>
    /// This order is the precedence: a .png beats a .webp, which beats a .jpg, for the same id.
    /// </summary>
    private static readonly string[] Extensions = { ".png", ".webp", ".jpg" };

    private static Texture2D? LoadImage(string path)
    {
        var image = new Image();
        // An image that loads but holds no pixels is treated as a failed load.
        if (image.Load(path) != Error.Ok || image.IsEmpty())
            return null;

        return ImageTexture.CreateFromImage(image);
    }

    // --------------------------------------------------------------- Build

    /// <summary>
    /// A detached node for a piece — the shipped subtree, or a flat panel over an override — or null
    /// when there is neither. `size` is the piece's designed size in its own units; where both a shipped
    /// tree and an override exist the override wins, so a mod's panel is the size it asks for.
    /// </summary>
    public Node3D? Build(Engine_HudLayout.Piece piece, Vector2 size)
    {
        if (_overrides.TryGetValue(piece.Id, out var texture))
        {
            // Dots become underscores to match the name given to shipped clones, so both kinds of
            // piece are named alike.
            var flat = new MeshInstance3D { Name = piece.Id.Replace('.', '_'), Mesh = new QuadMesh { Size = size } };
            // Unshaded, alpha-blended and unculled, so the mod's image shows with its own colours
            // and transparency from either side.
            var material = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoTexture = texture,
            };
            flat.MaterialOverride = material;
            return flat;
        }

        // `ArtForOrdinal`, not `Art` — the ordinal is what picks the single element this piece means out of
        // a shipped drawing that carries several.
        var node = piece.ElementOrdinal >= 0
            ? Shipped?.ArtForOrdinal(piece.Art, piece.ElementOrdinal, true)
            : null;
        // This covers a negative ordinal and an ordinal lookup that found nothing.
        node ??= Shipped?.Art(piece.Art, 0, true, true);
        if (node is null)
            return null;
        node.Name = piece.Id.Replace('.', '_');

        // A `group.*` piece that clones empty is reported together with what the book holds for its art.
        if (piece.Id.StartsWith("group.", StringComparison.Ordinal) && node.GetChildCount() == 0)
        {
            var bearers = Shipped?.ArtSourceNodes(piece.Art).Count ?? 0;
            var sources = Shipped?.ArtSourceNodes(piece.Art) as IEnumerable<Node3D> ?? Array.Empty<Node3D>();
            var ordinals = string.Join(",", sources.Select(n =>
                $"{(n.HasMeta("ordinal") ? n.GetMeta("ordinal").AsInt32() : -1)}:{n.GetChildCount()}"));
            GD.Print($"[hud-art] group '{piece.Id}' (element {piece.ElementOrdinal}) cloned with NO children — {bearers} bearer(s) of '{piece.Art}' in the book, ordinal:children = [{ordinals}]");
        }

        if (!piece.LiveText)
            StripText(node);

        // A null or empty Strip set skips the pass.
        if (piece.Strip is { Count: > 0 } drop)
            StripNamed(node, drop);

        // Placement is the caller's; the clone starts at its own origin.
        node.Position = Vector3.Zero;
        return node;
    }

    private static void StripNamed(Node node, IReadOnlySet<string> names)
    {
        // Names match at any depth. A removed child's subtree is not searched further.
        foreach (var child in node.GetChildren())
            if (names.Contains(child.Name))
            {
                // Detaching first takes the node out of the tree at once, because QueueFree only
                // frees it later.
                node.RemoveChild(child);
                child.QueueFree();
            }
            else
                StripNamed(child, names);
    }

    // ---------------------------------------------------------------- text

    private static void StripText(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child.HasMeta("element_type")
                && (string)child.GetMeta("element_type") == "Text")
            {
                node.RemoveChild(child);
                child.QueueFree();
                continue;
            }

            StripText(child);
        }
    }

    // ------------------------------------------------------------- report

    /// <summary>One line for the console — how many shipped pieces are catalogued, and how many mods
    /// replace.</summary>
    public string Describe() =>
        $"[hud-art] {Shipped?.ArtCount ?? 0} shipped piece(s) catalogued, {_overrides.Count} replaced by mods";
}
