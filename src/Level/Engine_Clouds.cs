/*
 * Turns a CloudTheme into a "Clouds" Node3D with one flat textured quad per usable layer, and
 * later refreshes those quads. Build filters the layers and sorts them by descending height. For
 * each one it resolves the density map by hash through Engine_EnvironmentTextures, picks a
 * material (classic if Engine_ClassicClouds supplies one, otherwise a plain one on the cloud
 * shader) and uploads lighting and layer uniforms. Update finds each layer again by its child name
 * "CloudLayer<n>", so Build's naming and Update's parsing must agree. Decoded density alpha is
 * kept per texture in a locked dictionary until TakeDensityAlpha removes it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Level environment clouds: one textured quad per visible classic cloud layer, drawn from the
/// highest layer down, with the layer's density map and lighting uploaded to the cloud shader.
/// </summary>
public static class Engine_Clouds
{
    /// <summary>
    /// Build loads this on every call and gives up, returning null, when the resource is missing.
    /// </summary>
    public const string ShaderPath = "res://src/Engine/level/environment/clouds.gdshader";
    /// <summary>
    /// Update also uses this as its visibility cut-off, so a layer whose Transparency is 0.001 or
    /// less is hidden.
    /// </summary>
    public const float VelocityScale = 0.001f;
    /// <summary>
    /// 5/255 is about 0.0196 and is sent as the z component of cloud_globals.
    /// </summary>
    public const float AlphaTestThreshold = 5f / 255f;

    public delegate string FindByName(string fileName);
    /// <summary>
    /// A null return counts as an unreadable asset, and ResolveDensityMap then gives up on that
    /// layer.
    /// </summary>
    public delegate byte[] ReadAsset(string virtualPath);

    /// <summary>Builds the cloud container, or null when the theme has no visible classic-cloud layers.</summary>
    public static Node3D Build(CloudTheme theme, IReadOnlyList<byte[]> gdbs, float[] mainLightDirection,
        float[] mainLightColour, ReadAsset read, FindByName findByName)
    {
        if (theme.LayerCount == 0)
        {
            return null;
        }
        Shader shader = GD.Load<Shader>(ShaderPath);
        if (shader == null)
        {
            GD.Print($"[clouds] shader missing at {ShaderPath}");
            return null;
        }
        // Layers are drawn from the highest to the lowest.
        List<int> drawOrder = new();
        for (int layer = 0; layer < theme.Layers.Length; layer++)
        {
            CloudLayerTheme values = theme.Layers[layer];
            // NaN or zero transparency fails the > 0 test, so such layers never get a mesh.
            if (values.Enabled && values.HasDensityMap && values.Transparency > 0)
            {
                drawOrder.Add(layer);
            }
        }
        if (drawOrder.Count == 0)
        {
            return null;
        }
        // Comparing b against a sorts descending. For example, heights 300, 800 and 500 for layers
        // 0, 1 and 2 give the order 1, 2, 0. Children are added in this order, and equal heights
        // may come out in either order.
        drawOrder.Sort((a, b) => theme.Layers[b].Height.CompareTo(theme.Layers[a].Height));

        Node3D container = new() { Name = "Clouds" };
        int built = 0;
        foreach (int layerIndex in drawOrder)
        {
            CloudLayerTheme values = theme.Layers[layerIndex];
            Texture2D density = ResolveDensityMap(values.DensityMapHash, gdbs, read, findByName,
                out byte[] alphaBytes, out Vector2I alphaSize);
            // ResolveDensityMap returns null for an unknown hash, unreadable bytes or an
            // undecodable image. The layer is then skipped and not counted in built.
            if (density == null)
            {
                GD.Print($"[clouds] layer {layerIndex}: density map 0x{values.DensityMapHash:X8} unresolved");
                continue;
            }
            // One material per layer; the classic material is used when available.
            ShaderMaterial material = Engine_ClassicClouds.Material(density, values);
            // Only a classic material is tagged with its layer index; the shader-only fallback
            // gets no such meta.
            material?.SetMeta(Engine_ClassicClouds.LayerMeta, layerIndex);
            if (material == null)
            {
                material = new ShaderMaterial { Shader = shader };
            }
            // These uniforms are set on both kinds of material, so the classic one receives them
            // too.
            material.SetShaderParameter(CloudDensityName, density);
            // Packs transparency, ambient light, brightness and the remapped normal strength into
            // x, y, z and w.
            material.SetShaderParameter(LayerParamsName, new Vector4(
                values.Transparency, values.AmbientLight, values.Brightness,
                ShaderNormalStrength(values.NormalStrength)));
            material.SetShaderParameter(UvScaleOffsetName, new Vector4(
                values.TextureScaleX, values.TextureScaleY, 0f, 0f));
            material.SetShaderParameter(CloudGlobalsName, new Vector4(0f, 0f, AlphaTestThreshold, 0f));
            material.SetShaderParameter(LightColourName, new Vector4(
                mainLightColour[0], mainLightColour[1], mainLightColour[2], 1f));
            // Only x is negated, so an input of (1, 2, 3) is uploaded as (-1, 2, 3). Update
            // applies the same mapping.
            material.SetShaderParameter(LightDirectionWorldName, new Vector3(
                -mainLightDirection[0], mainLightDirection[1], mainLightDirection[2]));

            MeshInstance3D instance = new()
            {
                Layers = 1u | (1u << 15),
                Name = $"CloudLayer{layerIndex}",
                Mesh = BuildQuad(values.SizeX, values.SizeY, values.Height),
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            // The alpha is attached as meta only when it is non-empty and both dimensions are
            // positive.
            if (alphaBytes != null && alphaBytes.Length > 0
                && alphaSize.X > 0 && alphaSize.Y > 0)
            {
                instance.SetMeta(CloudAlphaMeta, alphaBytes);
                instance.SetMeta(CloudAlphaSizeMeta, alphaSize);
            }
            container.AddChild(instance);
            built++;
        }
        // When every density map failed, the empty container is freed rather than returned.
        if (built == 0)
        {
            container.QueueFree();
            return null;
        }
        GD.Print($"[clouds] {built} layer(s) of {theme.LayerCount}");
        return container;
    }

    /// <summary>
    /// Inverts the authored value and clamps it to [0.1, 2]. For example, 0.3 gives 0.7, 0.95 gives
    /// 0.05 and is raised to 0.1, and -3 gives 4 and is capped at 2. Because the test is negated,
    /// NaN also becomes 0.1.
    /// </summary>
    public static float ShaderNormalStrength(float authored)
    {
        float perspectiveShade = 1f - authored;
        if (!(perspectiveShade >= 0.1f))
        {
            perspectiveShade = 0.1f;
        }
        return perspectiveShade > 2f ? 2f : perspectiveShade;
    }

    /// <summary>
    /// Expects the container returned by Build. Quad size, height, the density texture and
    /// cloud_globals are not touched here, so changing them needs a rebuild. A layer skipped by
    /// Build cannot reappear through this method.
    /// </summary>
    public static void Update(Node3D container, CloudTheme theme, float[] lightDirection, float[] lightColour)
    {
        int count = container.GetChildCount();
        for (int child = 0; child < count; child++)
        {
            Node node = container.GetChild(child);
            if (node is not MeshInstance3D instance
                || instance.MaterialOverride is not ShaderMaterial material)
            {
                continue;
            }
            string name = Engine_NodeNames.Of(node);
            // Children whose name lacks the prefix, whose index does not parse, or whose index
            // falls outside the four layers are ignored.
            if (!name.StartsWith("CloudLayer", StringComparison.Ordinal) || !int.TryParse(name.AsSpan("CloudLayer".Length), out int layerIndex)
                || layerIndex < 0 || layerIndex >= theme.Layers.Length)
            {
                continue;
            }
            CloudLayerTheme values = theme.Layers[layerIndex];
            // The classic material is identified by its meta. It is updated first, and the shared
            // uniforms below are then written over it.
            if (material.HasMeta(Engine_ClassicClouds.ClassicCloudMeta))
            {
                Engine_ClassicClouds.SetLayer(material, values);
            }
            material.SetShaderParameter(LayerParamsName, new Vector4(
                values.Transparency,
                values.AmbientLight,
                values.Brightness,
                ShaderNormalStrength(values.NormalStrength)));
            // Keep the last uploaded offset; only the scale is refreshed here.
            Vector4 uvScaleOffset = material.GetShaderParameter(UvScaleOffsetName).AsVector4();
            material.SetShaderParameter(UvScaleOffsetName, new Vector4(
                values.TextureScaleX,
                values.TextureScaleY,
                uvScaleOffset.Z,
                uvScaleOffset.W));
            material.SetShaderParameter(LightColourName, new Vector4(
                lightColour[0], lightColour[1], lightColour[2], 1f));
            material.SetShaderParameter(LightDirectionWorldName, new Vector3(
                -lightDirection[0], lightDirection[1], lightDirection[2]));
            // This test is stricter than Build's Transparency > 0. A layer built with a
            // transparency of 0.0005 is therefore hidden after the first Update.
            instance.Visible = values.Enabled && values.Transparency > VelocityScale;
        }
    }

    /// <summary>
    /// Corners lie at ±sizeX and ±sizeY, so the sizes are half-extents: SizeX 1000 gives a quad
    /// 2000 units wide, flat at y = height. UVs span 0 to 1 across it, and indices 0,1,2 and 1,3,2
    /// form two triangles.
    /// </summary>
    private static ArrayMesh BuildQuad(float sizeX, float sizeY, float height)
    {
        Vector3[] corners = new Vector3[]
        {
            new Vector3(-sizeX, height, -sizeY), new Vector3(sizeX, height, -sizeY),
            new Vector3(-sizeX, height,  sizeY), new Vector3(sizeX, height,  sizeY)
        };
        Vector2[] uv = new Vector2[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f),
            new Vector2(0f, 1f), new Vector2(1f, 1f)
        };
        int[] indices = new[] { 0, 1, 2, 1, 3, 2 };
        Godot.Collections.Array arrays = new();
        // The array is sized to ArrayType.Max so every slot can be indexed; slots left unset stay
        // null.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = corners;
        arrays[(int)Mesh.ArrayType.TexUV] = uv;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        ArrayMesh mesh = new();
        Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetName(0, "CloudLayer");
        return mesh;
    }

    /// <summary>Registers the environment texture pool consulted by <see cref="ResolveEnvironmentTextureHash"/>.</summary>
    public static void SetTexturePathSource(Func<IEnumerable<string>> source)
        => Engine_EnvironmentTextures.SetTexturePathSource(source);

    /// <summary>
    /// The hash zones store for their sky, cloud and density maps, so any component can
    /// compute one without touching the zone.
    /// </summary>
    public static uint EnvironmentTextureHash(string value, bool lowercase)
        => Engine_EnvironmentTextures.Hash(value, lowercase);

    /// <summary>
    /// Resolves a zone hash to the extracted environment texture that carries it.
    /// </summary>
    public static string ResolveEnvironmentTextureHash(uint hash)
        => Engine_EnvironmentTextures.ResolvePath(hash);

    /// <summary>
    /// Resolves a density map from the environment textures and returns its decoded alpha channel
    /// alongside the uploaded texture.
    /// </summary>
    private static Texture2D ResolveDensityMap(uint hash, IReadOnlyList<byte[]> gdbs,
        ReadAsset read, FindByName findByName, out byte[] alphaBytes, out Vector2I alphaSize)
    {
        // The out values are reset first, so every early return leaves null and zero.
        alphaBytes = null;
        alphaSize = Vector2I.Zero;
        // Returns null for hash 0, for the hash start value, when no path pool is registered, or
        // when the hash is not indexed.
        string path = ResolveEnvironmentTextureHash(hash);
        if (path == null)
        {
            return null;
        }
        byte[] bytes = read(path);
        if (bytes == null)
        {
            GD.Print($"[clouds] density map '{path}' did not read");
            return null;
        }
        using Image source = Engine_TexImage.TryCreateImage(bytes, out string error);
        if (source == null || source.IsEmpty())
        {
            return null;
        }
        (byte[] sourceAlpha, int sourceWidth, int sourceHeight) = AlphaOf(source);
        // The alpha is extracted before the upload and handed back both through out and through
        // DensityAlpha.
        alphaBytes = sourceAlpha;
        alphaSize = new Vector2I(sourceWidth, sourceHeight);
        Texture2D texture = Engine_TextureUpload.CreateTexture(source, false);
        // Shares its lock with TakeDensityAlpha. Keying by instance id means a new upload never
        // collides with an earlier texture's entry.
        lock (DensityAlpha)
        {
            DensityAlpha[texture.GetInstanceId()] = (sourceAlpha, sourceWidth, sourceHeight);
        }
        return texture;
    }

    /// <summary>Takes the raw density bytes recorded for a texture when it was uploaded, once.</summary>
    public static bool TakeDensityAlpha(Texture2D texture, out (byte[] alpha, int width, int height) map)
    {
        // Starts with an empty result. Remove makes the take one-shot, so a second call for the
        // same texture returns false.
        map = ([], 0, 0);
        if (texture == null)
        {
            return false;
        }
        lock (DensityAlpha)
        {
            return DensityAlpha.Remove(texture.GetInstanceId(), out map);
        }
    }

    /// <summary>Decoded density alpha per uploaded texture instance.</summary>
    private static readonly Dictionary<ulong, (byte[] alpha, int width, int height)> DensityAlpha = new();

    /// <summary>
    /// These meta keys hold the width*height alpha bytes and their size on each cloud
    /// MeshInstance3D.
    /// </summary>
    public static readonly StringName CloudAlphaMeta = "_peldelix_cloud_alpha";
    public static readonly StringName CloudAlphaSizeMeta = "_peldelix_cloud_alpha_size";

    /// <summary>
    /// Returns one byte per texel, taken from the A channel of RGBA8 data. A 2x2 image yields 16
    /// bytes, read at 3, 7, 11 and 15, giving 4 alpha bytes. The loop also stops if the data runs
    /// short.
    /// </summary>
    public static (byte[] alpha, int width, int height) AlphaOf(Image source)
    {
        Image normal = source;
        bool ownsNormal = false;
        if (normal.IsCompressed() || normal.GetFormat() != Image.Format.Rgba8)
        {
            // Decompress and Convert change the image in place, so they run on a duplicate. The
            // caller's image keeps its format for the upload that follows.
            normal = (Image)source.Duplicate(false);
            ownsNormal = true;
            if (normal.IsCompressed())
            {
                normal.Decompress();
            }
            if (normal.GetFormat() != Image.Format.Rgba8)
            {
                normal.Convert(Image.Format.Rgba8);
            }
        }
        try
        {
            int width = normal.GetWidth();
            int height = normal.GetHeight();
            byte[] rgba = normal.GetData();
            byte[] alpha = new byte[width * height];
            for (int texel = 0, channel = 3; texel < alpha.Length && channel < rgba.Length; texel++, channel += 4)
            {
                alpha[texel] = rgba[channel];
            }
            return (alpha, width, height);
        }
        finally
        {
            // Only the duplicate made here is disposed; the caller still owns source.
            if (ownsNormal)
            {
                normal.Dispose();
            }
        }
    }

    /// <summary>
    /// Names of the uniforms that Build and Update write into each cloud material.
    /// </summary>
    private static readonly StringName CloudDensityName = "cloud_density";
    private static readonly StringName LayerParamsName = "layer_params";
    private static readonly StringName UvScaleOffsetName = "uv_scale_offset";
    private static readonly StringName CloudGlobalsName = "cloud_globals";
    private static readonly StringName LightColourName = "light_colour";
    private static readonly StringName LightDirectionWorldName = "light_direction_world";
}
