#nullable enable
using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The marks drawn over the pause book's minimap page (<see cref="Engine_UiMinimapPage.Markers"/>):
/// one icon quad per mark, at the mark's place on the page, turned by its rotation and lifted by
/// its depth. Feed posts the current marks; quads are reused in order and the spare ones hidden.
/// Textures resolve by hash and are cached per hash for the node's life.
/// </summary>
public sealed partial class Engine_UiMinimapMarkers : Node3D
{
    /// <summary>The edge length of a mark's quad on the page.</summary>
    public const float IconSize = 16f;

    public Func<uint, Texture2D?>? ResolveTexture { get; set; }

    private readonly List<MeshInstance3D> _icons = new();
    private readonly List<uint> _shown = new();
    private readonly Dictionary<uint, Texture2D?> _textures = new();

    public void Feed(IReadOnlyList<Engine_UiMinimapPage.Marker> markers)
    {
        for (int i = 0; i < markers.Count; i++)
        {
            Engine_UiMinimapPage.Marker marker = markers[i];
            if (i == _icons.Count)
            {
                var quad = new MeshInstance3D
                {
                    Name = $"Marker{i}",
                    Mesh = Engine_UiTheme.IconQuad(new Vector2(IconSize, IconSize)),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                };
                AddChild(quad);
                _icons.Add(quad);
                _shown.Add(0u);
            }
            MeshInstance3D icon = _icons[i];
            if (_shown[i] != marker.Texture)
            {
                _shown[i] = marker.Texture;
                icon.MaterialOverride = Engine_UiTheme.IconMaterial(TextureFor(marker.Texture), 1f);
            }
            icon.Position = new Vector3(marker.Position.X, marker.Position.Y, marker.Depth);
            icon.Rotation = new Vector3(0f, 0f, marker.Rotation);
            icon.Visible = true;
        }
        for (int i = markers.Count; i < _icons.Count; i++)
        {
            _icons[i].Visible = false;
        }
    }

    private Texture2D? TextureFor(uint hash)
    {
        if (hash == 0)
        {
            return null;
        }
        if (!_textures.TryGetValue(hash, out Texture2D? texture))
        {
            texture = ResolveTexture?.Invoke(hash);
            _textures[hash] = texture;
        }
        return texture;
    }
}
