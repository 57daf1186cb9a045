/*
 * Keeps a fixed table of up to Capacity lights and mirrors each slot's position, range and
 * shadow-atlas rect into an RGBA float texture that shaders read as a global parameter. Each
 * light's slot index is stored in its LightSpecular. Register claims the first empty or freed slot
 * and seeds its atlas rect from the bound static shadow map, and RebindShadowMap recomputes those
 * rects when the map changes. Refresh runs each frame, releases slots whose lights were freed,
 * rewrites only texels that differ and uploads only when something changed. The query methods read
 * stated ranges, cached samples and atlas rects back by slot, and every slot array is shared state
 * guarded by Gate.
 */
using System;

using Godot;

using Peldelix.Textures;

namespace Peldelix.Lighting
{
    /// <summary>
    /// One texture carrying each Level light's metadata. The first row holds position and range.
    /// The second holds stated range and atlas destination. The third holds the rest of the atlas
    /// rect, or the packed scales on Android.
    /// </summary>
    public static class Engine_LightTable
    {    
        public const string GlobalName = "fable_light_table";
        public const string ShadowAtlasGlobalName = "fable_static_shadow_atlas";

        /// <summary>
        /// Slot count and texture width: each slot is one column, so the image is Capacity by
        /// PixelsPerSlot texels.
        /// </summary>
        public const int Capacity = 1000;
        const int PixelsPerSlot = 3;
        const int ChannelsPerPixel = 4;
        /// <summary>
        /// A light's specular value doubles as its slot index, offset by this base.
        /// </summary>
        public const float SlotBase = 2f;

        static StaticShadowMapContainer _boundShadowMap;
        static ImageTexture _texture;
        static int _live;

        static readonly object Gate = new object();
        /// <summary>
        /// Occupant per slot; a null entry or a freed instance marks the slot free for Register.
        /// </summary>
        static readonly Light3D[] Slots = new Light3D[Capacity];
        /// <summary>
        /// Static shadow map key per slot; 0 means no atlas rect is looked up for it.
        /// </summary>
        static readonly ulong[] Keys = new ulong[Capacity];
        static readonly Vector4[] AtlasRects = new Vector4[Capacity];
        /// <summary>
        /// Fixed-placement lights reuse their cached position and range in Refresh until the level
        /// light metadata generation changes.
        /// </summary>
        static readonly bool[] FixedPlacement = new bool[Capacity];
        static readonly bool[] HasCachedTransform = new bool[Capacity];
        static readonly Vector3[] CachedPositions = new Vector3[Capacity];
        static readonly float[] CachedRanges = new float[Capacity];
        /// <summary>
        /// Starts at -1 so the first Refresh treats any other generation as new and reads fixed
        /// lights from their nodes.
        /// </summary>
        static int _lastMetaGeneration = -1;
        /// <summary>
        /// Row-major texels: row r of slot i starts at (r * Capacity + i) * 4, so 1000 slots give
        /// 12000 floats.
        /// </summary>
        static readonly float[] Data = new float[Capacity * PixelsPerSlot * ChannelsPerPixel];
        /// <summary>
        /// Byte copy of Data handed to the image upload, four bytes per float.
        /// </summary>
        static readonly byte[] Bytes = new byte[Data.Length * sizeof(float)];
        /// <summary>
        /// Stated range per slot; 0 means unset, and readers fall back to the node range.
        /// </summary>
        static readonly float[] Stated = new float[Capacity];
        /// <summary>
        /// Highest slot that may be occupied, so loops stop here instead of scanning all Capacity
        /// slots; -1 means none.
        /// </summary>
        static int _highWaterSlot = -1;

        /// <summary>Update the stated range of the slot this light already holds.</summary>
        public static void SetStatedRange(Light3D light, float range)
        {
            // Decodes the slot: a light in slot 5 carries specular 7, and 7 - 2 rounds to 5. An
            // out-of-range index or a slot held by another light makes the call do nothing.
            int index = (int)MathF.Round(light.LightSpecular - SlotBase);
            lock (Gate)
            {
                // Writes only when the range moves by more than 0.001.
                if (index >= 0 && index < Capacity && ReferenceEquals(Slots[index], light) && MathF.Abs(Stated[index] - range) > 0.001f)
                    Stated[index] = range;
            }
        }

        /// <summary>
        /// The stated range of a registered light, or its node range when none is set.
        /// </summary>
        public static float StatedRangeOf(Light3D light, float nodeRange)
        {
            int index = (int)MathF.Round(light.LightSpecular - SlotBase);
            lock (Gate)
                return index is >= 0 and < Capacity && ReferenceEquals(Slots[index], light) && Stated[index] > 0f ? Stated[index] : nodeRange;
        }

        /// <summary>
        /// Last cached position and range of a registered light. Uses the stated range when one is set.
        /// </summary>
        public static bool TryGetCachedLightSample(Light3D light, out Vector3 position, out float effectiveRange)
        {
            int index = (int)MathF.Round(light.LightSpecular - SlotBase);
            lock (Gate)
            {
                // The cache is filled only by Refresh while the light is inside the tree, so a
                // light not yet refreshed there returns false.
                if (index >= 0 && index < Capacity &&
                    ReferenceEquals(Slots[index], light) && HasCachedTransform[index])
                {
                    position = CachedPositions[index];
                    float cachedRange = CachedRanges[index];
                    effectiveRange = Stated[index] > 0f ? Stated[index] : cachedRange;
                    return true;
                }
            }
            position = Vector3.Zero;
            effectiveRange = 0f;
            return false;
        }

        /// <summary>Stated range and atlas destination of a registered light.</summary>
        public static bool TryGetLightShaftData(Light3D light, float nodeRange,
                                                out float statedRange,
                                                out Vector4 atlasRect)
        {
            int index = (int)MathF.Round(light.LightSpecular - SlotBase);
            lock (Gate)
            {
                if (index >= 0 && index < Capacity && ReferenceEquals(Slots[index], light))
                {
                    statedRange = Stated[index] > 0f ? Stated[index] : nodeRange;
                    // Under the classic material no atlas destination is reported, matching
                    // Refresh, which leaves the rect out of the texture then.
                    atlasRect = Models.Engine_ClassicMaterial.Active
                        ? Vector4.Zero
                        : AtlasRects[index];
                    return true;
                }
            }
            statedRange = nodeRange;
            atlasRect = Vector4.Zero;
            return false;
        }

        /// <summary>Rebind atlas destinations to a newly bound static shadow map.</summary>
        public static void RebindShadowMap(StaticShadowMapContainer container)
        {
            lock (Gate)
            {
                _boundShadowMap = container;
                // Only slots up to the high-water mark can hold lights; a null container or key 0
                // clears the rect.
                for (int i = 0; i <= _highWaterSlot; i++)
                {
                    ulong key = Keys[i];
                    AtlasRects[i] = container != null &&
                                    key != 0UL &&
                                    container.LightRects.TryGetValue(key, out var rect)
                        ? rect
                        : Vector4.Zero;
                }
            }
        }

        public static bool Register(Light3D light, ulong lightKey = 0UL,
                                    bool fixedPlacement = false)
        {
            lock (Gate)
            {
                // The first slot that is empty or whose light was freed wins, even before Refresh
                // releases it, and every per-slot array is reset so nothing carries over from the
                // former occupant.
                for (int i = 0; i < Capacity; i++)
                {
                    Light3D occupant = Slots[i];
                    if (occupant is null || !GodotObject.IsInstanceValid(occupant))
                    {
                        Slots[i] = light;
                        Stated[i] = 0f;
                        Keys[i] = lightKey;
                        FixedPlacement[i] = fixedPlacement;
                        HasCachedTransform[i] = false;
                        CachedPositions[i] = Vector3.Zero;
                        CachedRanges[i] = 0f;
                        AtlasRects[i] = _boundShadowMap != null &&
                                        lightKey != 0UL &&
                                        _boundShadowMap.LightRects.TryGetValue(lightKey, out var rect)
                            ? rect
                            : Vector4.Zero;
                        if (i > _highWaterSlot)
                            _highWaterSlot = i;
                        // Storing the slot here is what lets the lookup methods find the light
                        // without a search.
                        light.LightSpecular = i + SlotBase;
                        return true;
                    }
                }
            }
            // Every slot holds a valid light, so the table is full and the light's specular is
            // left unchanged.
            return false;
        }

        /// <summary>
        /// Per frame: repacks the positions and ranges of live lights. The texture is uploaded only
        /// when something changed.
        /// </summary>
        public static void Refresh()
        {
            // Headless test hosts never allocate or upload the texture.
            if (Peldelix.Core.Engine_AppRoot.IsTestHost)
                return;
            bool changed = false;
            int live = 0;
            bool packedScales = Peldelix.AndroidRuntime.AndroidLightTablePacking.On;
            // Atlas rects go into the texture only when neither the classic material nor Android
            // packing is in use.
            bool packedAtlas = !Models.Engine_ClassicMaterial.Active && !packedScales;
            int meta = Engine_LevelLights.LightMetaGeneration;
            lock (Gate)
            {
                // A new light metadata generation revalidates fixed-placement lights.
                bool validateFixed = meta != _lastMetaGeneration;
                _lastMetaGeneration = meta;
                // Recomputed as the last slot with a valid instance, so trailing freed slots
                // shorten later scans.
                int highWater = -1;
                for (int i = 0; i <= _highWaterSlot; i++)
                {
                    var slot = Slots[i];
                    // Slots that are empty, freed or outside the tree keep these at zero, which
                    // clears their texels below.
                    float x = 0f, y = 0f, z = 0f, statedRange = 0f;
                    if (slot is not null)
                    {
                        if (!GodotObject.IsInstanceValid(slot))
                        {
                            // Level scenes are replaced wholesale and free their lights,
                            // so the slot is released.
                            Slots[i] = null;
                            Stated[i] = 0f;
                            Keys[i] = 0UL;
                            FixedPlacement[i] = false;
                            HasCachedTransform[i] = false;
                            CachedPositions[i] = Vector3.Zero;
                            CachedRanges[i] = 0f;
                            AtlasRects[i] = Vector4.Zero;
                        }
                        else
                        {
                            highWater = i;
                            // Skips reading the node for fixed lights with a cached sample, unless
                            // the metadata generation just changed.
                            if (FixedPlacement[i] && HasCachedTransform[i] && !validateFixed)
                            {
                                Vector3 p = CachedPositions[i];
                                x = p.X;
                                y = p.Y;
                                z = p.Z;
                                statedRange = CachedRanges[i];
                                live++;
                            }
                            else if (slot.IsInsideTree())
                            {
                                Vector3 p = slot.GlobalPosition;
                                x = p.X;
                                y = p.Y;
                                z = p.Z;
                                // Node range from an omni or spot light; any other light type
                                // yields 0.
                                statedRange = (slot as OmniLight3D)?.OmniRange
                                              ?? (slot as SpotLight3D)?.SpotRange
                                              ?? 0f;
                                CachedPositions[i] = p;
                                CachedRanges[i] = statedRange;
                                HasCachedTransform[i] = true;
                                live++;
                            }
                        }
                    }
                    // A stated range applies only when the node range is positive: node range 8
                    // with stated 12 writes 12, while node range 0 writes 0 whatever is stated.
                    float useRange = statedRange > 0f && Stated[i] > 0f ? Stated[i] : statedRange;
                    var rect = packedAtlas && statedRange > 0f ? AtlasRects[i] : Vector4.Zero;
                    // Second row: effective range plus the first three components of the atlas
                    // rect.
                    int row = (Capacity + i) * 4;
                    if (Data[row] != useRange || Data[row + 1] != rect.X ||
                        Data[row + 2] != rect.Y || Data[row + 3] != rect.Z)
                    {
                        Data[row] = useRange;
                        Data[row + 1] = rect.X;
                        Data[row + 2] = rect.Y;
                        Data[row + 3] = rect.Z;
                        changed = true;
                    }
                    // Third row: either the Android packing writes its values here, or rect.W goes
                    // in the first channel with the rest zeroed.
                    int pixelsRow = (2 * Capacity + i) * 4;
                    if (packedScales)
                        changed |= Peldelix.AndroidRuntime.AndroidLightTablePacking.Write(
                            Data, pixelsRow, x, y, z, statedRange, useRange);
                    else if (Data[pixelsRow] != rect.W)
                    {
                        Data[pixelsRow] = rect.W;
                        Data[pixelsRow + 1] = 0f;
                        Data[pixelsRow + 2] = 0f;
                        Data[pixelsRow + 3] = 0f;
                        changed = true;
                    }
                    // First row holds the position and the node range, not the stated range.
                    int baseInfo = (i) * 4;
                    if (Data[baseInfo] != x || Data[baseInfo + 1] != y ||
                        Data[baseInfo + 2] != z || Data[baseInfo + 3] != statedRange)
                    {
                        Data[baseInfo] = x;
                        Data[baseInfo + 1] = y;
                        Data[baseInfo + 2] = z;
                        Data[baseInfo + 3] = statedRange;
                        changed = true;
                    }
                }
                _highWaterSlot = highWater;
                _live = live;
                // Skips the copy and upload when nothing changed, but the first call always
                // creates the texture, even when all data is zero.
                if (!changed && _texture is not null)
                    return;
                Buffer.BlockCopy(Data, 0, Bytes, 0, Bytes.Length);
                if (_texture is null)
                {
                    _texture = Peldelix.Textures.Engine_TextureUpload.CreateTexture(
                        Image.CreateFromData(Capacity, PixelsPerSlot, false,
                            Image.Format.Rgbaf, Bytes), false);
                    // The global parameter is bound once; later frames update the same texture in
                    // place.
                    RenderingServer.GlobalShaderParameterSet(GlobalName, _texture);
                }
                else
                {
                    Peldelix.Textures.Engine_TextureUpload.UpdateFromData(_texture, Capacity, PixelsPerSlot, false,
                        Image.Format.Rgbaf, Bytes);
                }
            }
        }

        /// <summary>Declared lights currently in the world; 0 means there is nothing to declare.</summary>
        public static int Live => _live;
    }
}
