/*
 * Projects highlighted entity bounds and halo lights into screen space and records a ring of
 * quarter-resolution frames for a flicker trap. It also runs the compute passes for glow, sun,
 * depth of field, bloom, composite and histogram. Each pass keys a cached uniform set on the
 * resources it binds, fills a shared push-constant array and hands it to Dispatch. Dispatch
 * appends to an open compute batch when there is one, and starts and ends its own list otherwise.
 * Buffer uploads, texture clears and readbacks call EndBatch first, so they are never issued
 * inside an open compute list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Fx;
using Peldelix.Models;

namespace Peldelix.Lighting;

public partial class Engine_PostFxEffect : CompositorEffect
{
    /// <summary>
    /// Fills _highlightScratch with one 12-float record per present target: colour, screen-space UV
    /// rectangle, nearest corner depth, centre depth and a small-size flag. It uploads the records
    /// only when at least one target produced one. It returns false when nothing was written or the
    /// projection has no usable scale, and callers can then skip the highlight passes.
    /// </summary>
    private bool HighlightTargets(Basis camBasis, Vector3 camOrigin, Projection projection)
    {
        // Absent or culled targets keep all-zero records at their index, because records are
        // written at i * 12 rather than packed.
        System.Array.Clear(_highlightScratch);
        float xScale = MathF.Abs(projection.X.X);
        float yScale = MathF.Abs(projection.Y.Y);
        // A near-zero scale would make every projected coordinate collapse, so the pass gives up
        // instead of dividing by it.
        if (xScale <= 1e-8f || yScale <= 1e-8f)
            return false;

        Vector3 forward = -camBasis.Z;
        Vector3 right = camBasis.X;
        Vector3 up = camBasis.Y;
        float width = Math.Max(_glowSize.X, 1);
        float height = Math.Max(_glowSize.Y, 1);
        bool any = false;
        for (int i = 0; i < _highlightTargets.Length; i++)
        {
            Engine_EntityHighlightLayer.Target target = _highlightTargets[i];
            if (!target.Present) continue;

            float minX = 1f;
            float minY = 1f;
            float maxX = 0f;
            float maxY = 0f;
            float nearest = float.MaxValue;
            bool behind = false;
            // Bits 0, 1 and 2 of the corner index pick Min or Max on X, Y and Z, which visits all
            // eight box corners.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 offset = new Vector3(
                    (corner & 1) == 0 ? target.Min.X : target.Max.X,
                    (corner & 2) == 0 ? target.Min.Y : target.Max.Y,
                    (corner & 4) == 0 ? target.Min.Z : target.Max.Z) - camOrigin;
                float distance = offset.Dot(forward);
                // Any corner at or behind 0.05 units in front of the camera makes the perspective
                // divide unreliable, so the whole target is treated as covering the screen.
                if (distance <= 0.05f)
                {
                    behind = true;
                    break;
                }
                // Maps view-space offset to UV with x growing rightwards and y growing downwards.
                // A point straight ahead gives (0.5, 0.5), and a point with right offset equal to
                // distance / xScale lands at x = 1.
                float x = (offset.Dot(right) * xScale / distance + 1f) * 0.5f;
                float y = (1f - offset.Dot(up) * yScale / distance) * 0.5f;
                minX = MathF.Min(minX, x);
                maxX = MathF.Max(maxX, x);
                minY = MathF.Min(minY, y);
                maxY = MathF.Max(maxY, y);
                nearest = MathF.Min(nearest, distance);
            }

            // A target crossing the camera plane gets the full-screen rectangle and depth 0, so it
            // is still drawn rather than culled.
            if (behind)
            {
                minX = 0f;
                minY = 0f;
                maxX = 1f;
                maxY = 1f;
                nearest = 0f;
            }
            else
            {
                minX = MathF.Max(minX, 0f);
                minY = MathF.Max(minY, 0f);
                maxX = MathF.Min(maxX, 1f);
                maxY = MathF.Min(maxY, 1f);
                // A box whose clamped rectangle is empty lies fully off screen and is skipped
                // without writing a record.
                if (minX >= maxX || minY >= maxY) continue;
                // Snaps the rectangle outward to glow-texture pixels and pads it by 16 pixels on
                // each side. With width 1920 and minX 0.5 this gives (960 - 16) / 1920.
                minX = MathF.Floor(minX * width) / width - 16f / width;
                minY = MathF.Floor(minY * height) / height - 16f / height;
                maxX = MathF.Ceiling(maxX * width) / width + 16f / width;
                maxY = MathF.Ceiling(maxY * height) / height + 16f / height;
            }

            int at = i * 12;
            _highlightScratch[at] = target.Colour.X;
            _highlightScratch[at + 1] = target.Colour.Y;
            _highlightScratch[at + 2] = target.Colour.Z;
            _highlightScratch[at + 3] = target.Colour.W;
            _highlightScratch[at + 4] = minX;
            _highlightScratch[at + 5] = minY;
            _highlightScratch[at + 6] = maxX;
            _highlightScratch[at + 7] = maxY;
            _highlightScratch[at + 8] = nearest;
            Vector3 centre = (target.Min + target.Max) * 0.5f;
            float centreDistance = behind ? 0f : MathF.Max((centre - camOrigin).Dot(forward), 0f);
            float radius = (target.Max - target.Min).Length() * 0.5f;
            _highlightScratch[at + 9] = centreDistance;
            // Flag is 1 when the box's half-diagonal is at most 3 world units.
            _highlightScratch[at + 10] = radius <= 3f ? 1f : 0f;
            any = true;
        }

        if (!any)
            return false;
        // The scratch floats are copied as raw bytes into the upload array. Only the first 384
        // bytes are sent, which is eight 48-byte records.
        System.Buffer.BlockCopy(_highlightScratch, 0, _highlightBytes, 0, HighlightBufferBytes);
        EndBatch();
        _rd.BufferUpdate(_highlightBuffer, 0, 384, _highlightBytes);
        return true;
    }

    /// <summary>
    /// Returns true once both glow textures match the size of the given layer texture. The cache is
    /// keyed on the layer RID and on the size, so a new RID with an unchanged size reuses the
    /// textures.
    /// </summary>
    private bool EnsureGlow(Rid layer)
    {
        RenderingDevice rd = _rd;
        if (layer == _glowLayer && _glow[0].IsValid)
            return true;
        _glowLayer = layer;
        RDTextureFormat format = rd.TextureGetFormat(layer);
        Vector2I size = new(Math.Max((int)format.Width, 1), Math.Max((int)format.Height, 1));
        if (size == _glowSize && _glow[0].IsValid)
            return true;

        // These uniform sets reference the glow textures, so they are released before the textures
        // they point at are freed and recreated.
        _highlightPrepSet.Release(rd);
        _highlightCompositeSet.Release(rd);
        _glowHSet.Release(rd);
        _glowVSet.Release(rd);
        for (int i = 0; i < 2; i++)
        {
            Free(ref _glow[i]);
            _glow[i] = CreateTexture(size.X, size.Y, RenderingDevice.DataFormat.R16G16B16A16Sfloat, null, false);
        }
        _glowSize = size;
        // Reports failure when either texture could not be created. _glowSize is still updated, so
        // the next call retries only if the size or RID changes.
        return _glow[0].IsValid && _glow[1].IsValid;
    }

    /// <summary>
    /// Seeds _glow[0] from the layer texture and the highlight buffer at glow resolution. It needs
    /// EnsureGlow to have run and HighlightTargets to have uploaded the buffer.
    /// </summary>
    private void HighlightPrep(Rid layer)
    {
        RenderingDevice rd = _rd;
        if (!_highlightPrepSet.Matches(rd, layer, _glow[0]))
            _highlightPrepSet.Replace(rd, layer, _glow[0], _highlightPrepShader,
                [Sampler(_nearestSampler, layer, 0), Image(_glow[0], 1), Buffer(_highlightBuffer, 2)]);
        byte[] push = _pushSmall;
        System.BitConverter.TryWriteBytes(push.AsSpan(0), _glowSize.X);
        System.BitConverter.TryWriteBytes(push.AsSpan(4), _glowSize.Y);
        System.BitConverter.TryWriteBytes(push.AsSpan(8), 8);
        System.BitConverter.TryWriteBytes(push.AsSpan(12), 0f);
        // (n + 7) / 8 rounds up to whole 8x8 groups. A width of 1921 gives 241 groups covering
        // 1928 texels, so the shader must ignore texels past the edge.
        Dispatch(_highlightPrepPipeline, _highlightPrepSet.Set, push, (_glowSize.X + 7) / 8, (_glowSize.Y + 7) / 8);
    }

    /// <summary>
    /// One direction of a separable blur from src into dst. The caller picks the direction and the
    /// ping-pong pair, and the set passed in is rebuilt only when src or dst changes.
    /// </summary>
    private void HighlightBlur(KeyedSet set, Rid src, Rid dst, Vector2I dir, float scale)
    {
        RenderingDevice rd = _rd;
        if (!set.Matches(rd, src, dst))
            set.Replace(rd, src, dst, _highlightShader, [Sampler(_nearestSampler, src, 0), Image(dst, 1)]);
        byte[] push = _pushWide;
        System.BitConverter.TryWriteBytes(push.AsSpan(0), _glowSize.X);
        System.BitConverter.TryWriteBytes(push.AsSpan(4), _glowSize.Y);
        System.BitConverter.TryWriteBytes(push.AsSpan(8), dir.X);
        System.BitConverter.TryWriteBytes(push.AsSpan(12), dir.Y);
        System.BitConverter.TryWriteBytes(push.AsSpan(16), scale);
        System.BitConverter.TryWriteBytes(push.AsSpan(20), 0f);
        System.BitConverter.TryWriteBytes(push.AsSpan(24), 0f);
        System.BitConverter.TryWriteBytes(push.AsSpan(28), 0f);
        Dispatch(_highlightPipeline, set.Set, push, (_glowSize.X + 7) / 8, (_glowSize.Y + 7) / 8);
    }

    /// <summary>
    /// Blends the blurred glow in _glow[0] into the colour target at full resolution, using depth,
    /// the layer texture and the highlight records.
    /// </summary>
    private void HighlightComposite(Rid colour, Rid depth, Rid layer, Vector2I size, Projection projection)
    {
        RenderingDevice rd = _rd;
        if (!_highlightCompositeSet.Matches(rd, colour, layer))
            _highlightCompositeSet.Replace(rd, colour, layer, _highlightCompositeShader,
                [Image(colour, 0), Sampler(_nearestSampler, depth, 1), Sampler(_linearSampler, _glow[0], 2),
                 Sampler(_nearestSampler, layer, 3), Buffer(_highlightBuffer, 4)]);
        // Only four entries of the inverse projection reach the shader, in the same byte layout
        // HaloLayer sends.
        Projection inverse = projection.Inverse();
        byte[] push = _pushWide;
        System.BitConverter.TryWriteBytes(push.AsSpan(0), size.X);
        System.BitConverter.TryWriteBytes(push.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(push.AsSpan(8), 8);
        System.BitConverter.TryWriteBytes(push.AsSpan(12), 0f);
        System.BitConverter.TryWriteBytes(push.AsSpan(16), inverse.Z.Z);
        System.BitConverter.TryWriteBytes(push.AsSpan(20), inverse.W.Z);
        System.BitConverter.TryWriteBytes(push.AsSpan(24), inverse.Z.W);
        System.BitConverter.TryWriteBytes(push.AsSpan(28), inverse.W.W);
        Dispatch(_highlightCompositePipeline, _highlightCompositeSet.Set, push, (size.X + 7) / 8, (size.Y + 7) / 8);
    }

    /// <summary>
    /// Writes a quarter-resolution copy of colour into _quarter and feeds _stateBuffer. The uniform
    /// set is keyed on colour alone, with default as its second key.
    /// </summary>
    private void Downscale4(Rid colour, Vector2I size)
    {
        if (ClassicPost)
        {
            ClassicDownscale4(colour);
            return;
        }
        RenderingDevice rd = _rd;
        // Passing default as the second key means only a change of colour RID rebuilds this set.
        if (!_downscale4Set.Matches(rd, colour, default))
            _downscale4Set.Replace(rd, colour, default, _downscale4Shader,
                [Image(colour, 0), Image(_quarter, 1), Buffer(_stateBuffer, 2)]);
        Dispatch(_downscale4Pipeline, _downscale4Set.Set, PushDownscale(size, _quarterSize, Engine_ClassicMaterial.Active),
            (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Draws the sun disc into _rays[0] at quarter resolution, tested against scene depth.
    /// </summary>
    private void SunLayer(Rid depth, Vector2 sunUv, in Engine_PostFxSunSources.Source disc, Rid discTexture, Projection projection)
    {
        RenderingDevice rd = _rd;
        if (!_sunlayerSet.Matches(rd, depth, discTexture))
            _sunlayerSet.Replace(rd, depth, discTexture, _sunlayerShader,
                [Sampler(_nearestSampler, depth, 0), Sampler(_linearSampler, discTexture, 1), Image(_rays[0], 2)]);
        float xScale = MathF.Abs(projection.X.X);
        float yScale = MathF.Abs(projection.Y.Y);
        // Converts the disc's world half-size to a UV half-extent the same way the highlight
        // projection does. For example, half 10 at distance 1000 with xScale 2 gives 0.01. A
        // distance of 0.001 or less yields 0 instead of dividing.
        Vector2 halfUv = new(
            disc.Distance > 0.001f ? disc.Half.X / disc.Distance * xScale * 0.5f : 0f,
            disc.Distance > 0.001f ? disc.Half.Y / disc.Distance * yScale * 0.5f : 0f);
        float zMode = -projection.Z.Z >= 0.5f ? 1f : 0f;
        // Boost is clamped to at least 1, so the parameter can brighten the disc but never dim it.
        float boost = Math.Max(Engine_PostFxParams.EmissionBoost, 1f);
        // push is a span over _pushSun, so the writes below land in the array that is handed to
        // Dispatch.
        Span<byte> push = _pushSun;
        System.BitConverter.TryWriteBytes(push.Slice(0, 4), _quarterSize.X);
        System.BitConverter.TryWriteBytes(push.Slice(4, 4), _quarterSize.Y);
        System.BitConverter.TryWriteBytes(push.Slice(8, 4), zMode);
        System.BitConverter.TryWriteBytes(push.Slice(12, 4), 0f);
        System.BitConverter.TryWriteBytes(push.Slice(16, 4), sunUv.X);
        System.BitConverter.TryWriteBytes(push.Slice(20, 4), sunUv.Y);
        System.BitConverter.TryWriteBytes(push.Slice(24, 4), halfUv.X);
        System.BitConverter.TryWriteBytes(push.Slice(28, 4), halfUv.Y);
        System.BitConverter.TryWriteBytes(push.Slice(32, 4), disc.Colour.X * boost);
        System.BitConverter.TryWriteBytes(push.Slice(36, 4), disc.Colour.Y * boost);
        System.BitConverter.TryWriteBytes(push.Slice(40, 4), disc.Colour.Z * boost);
        System.BitConverter.TryWriteBytes(push.Slice(44, 4), 1f);
        Dispatch(_sunlayerPipeline, _sunlayerSet.Set, _pushSun, (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Projects up to 64 halo lights into a packed buffer and draws them into _occl at quarter
    /// resolution. It returns false when no halo survives culling, and then nothing is uploaded or
    /// dispatched.
    /// </summary>
    private bool HaloLayer(Rid depth, Basis camBasis, Vector3 camOrigin, Projection projection)
    {
        Engine_PostFxHalos.Snapshot(_haloSnapshot, out Rid haloTextures);
        if (_haloSnapshot.Count == 0)
            return false;
        // An invalid texture array from the snapshot is replaced by _haloFallbackArray, so binding
        // 3 always gets a valid RID.
        if (!haloTextures.IsValid)
            haloTextures = _haloFallbackArray;

        float xScale = MathF.Abs(projection.X.X);
        float yScale = MathF.Abs(projection.Y.Y);
        if (xScale <= 1e-8f || yScale <= 1e-8f)
            return false;

        Vector3 forward = -camBasis.Z;
        Vector3 right = camBasis.X;
        Vector3 up = camBasis.Y;
        float boost = Math.Max(Engine_PostFxParams.EmissionBoost, 1f);
        int count = 0;
        foreach (Engine_PostFxHalos.WorldHalo halo in _haloSnapshot)
        {
            Vector3 offset = halo.Position - camOrigin;
            float distance = offset.Dot(forward);
            if (distance <= 0.05f) continue;

            float x = (offset.Dot(right) * xScale / distance + 1f) * 0.5f;
            float y = (1f - offset.Dot(up) * yScale / distance) * 0.5f;
            float sizeFade = 1f;
            float brightness = 1f;
            // Within 250 units the halo size eases by smoothstep from full size at 6 units to 15%
            // at 35 units and beyond. Brightness falls as 1 / (1 + 0.008 d²), so at 10 units it is
            // about 0.56.
            if (Engine_PostFxParams.HaloDistanceFade && distance < 250f)
            {
                float fade = Math.Clamp((distance - 6f) / 29f, 0f, 1f);
                sizeFade = 1f + -0.85f * (fade * fade * (3f - 2f * fade));
                brightness = 1f / (1f + 0.008f * distance * distance);
            }
            float worldHalf = halo.WorldHalf * sizeFade;
            float halfX = worldHalf / distance * xScale * 0.5f;
            float halfY = worldHalf / distance * yScale * 0.5f;
            // Drops halos whose projection is not finite or whose rectangle lies wholly outside
            // the 0 to 1 UV range. A halo partly on screen is kept.
            if (!float.IsFinite(x) || !float.IsFinite(y)
                || x + halfX < 0f || x - halfX > 1f || y + halfY < 0f || y - halfY > 1f)
                continue;

            float intensity = boost * brightness;
            // Unlike the highlight records, halo records are packed by the survivor count, so the
            // shader reads only the first count entries.
            int at = count * 12;
            _haloScratch[at] = x;
            _haloScratch[at + 1] = y;
            _haloScratch[at + 2] = halfX;
            _haloScratch[at + 3] = halfY;
            _haloScratch[at + 4] = halo.Colour.X * intensity;
            _haloScratch[at + 5] = halo.Colour.Y * intensity;
            _haloScratch[at + 6] = halo.Colour.Z * intensity;
            _haloScratch[at + 7] = distance;
            _haloScratch[at + 8] = halo.Layer;
            _haloScratch[at + 9] = 0f;
            _haloScratch[at + 10] = 0f;
            _haloScratch[at + 11] = 0f;
            // Stops after 64 records. Halos later in the snapshot are dropped, whatever their
            // distance.
            if (++count == 64) break;
        }

        if (count == 0)
            return false;

        RenderingDevice rd = _rd;
        // 12 floats of 4 bytes each, so 3 halos upload 144 bytes.
        uint bytes = (uint)(count * 12 * 4);
        System.Buffer.BlockCopy(_haloScratch, 0, _haloBytes, 0, (int)bytes);
        // The batch is closed around the upload and reopened afterwards, so the buffer update is
        // not issued inside an open compute list.
        EndBatch();
        rd.BufferUpdate(_haloBuffer, 0, bytes, _haloBytes);
        _occlZeroCleared = false;
        BeginBatch();
        if (!_halolayerSet.Matches(rd, depth, haloTextures))
            _halolayerSet.Replace(rd, depth, haloTextures, _halolayerShader,
                [Sampler(_nearestSampler, depth, 0), Image(_occl, 1), Buffer(_haloBuffer, 2), Sampler(_linearSampler, haloTextures, 3)]);
        Projection inverse = projection.Inverse();
        byte[] push = _pushWide;
        System.BitConverter.TryWriteBytes(push.AsSpan(0), _quarterSize.X);
        System.BitConverter.TryWriteBytes(push.AsSpan(4), _quarterSize.Y);
        System.BitConverter.TryWriteBytes(push.AsSpan(8), count);
        System.BitConverter.TryWriteBytes(push.AsSpan(12), 0f);
        System.BitConverter.TryWriteBytes(push.AsSpan(16), inverse.Z.Z);
        System.BitConverter.TryWriteBytes(push.AsSpan(20), inverse.W.Z);
        System.BitConverter.TryWriteBytes(push.AsSpan(24), inverse.Z.W);
        System.BitConverter.TryWriteBytes(push.AsSpan(28), inverse.W.W);
        Dispatch(_halolayerPipeline, _halolayerSet.Set, push, (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
        return true;
    }

    /// <summary>
    /// Runs the radial pass with one of the prebuilt _radialSets, chosen by src, around a UV
    /// centre.
    /// </summary>
    private void Radial(int src, Vector2 centre)
    {
        if (ClassicPost)
        {
            ClassicRadial(src, centre);
            return;
        }
        Dispatch(_radialPipeline, _radialSets[src], PushSizeVector(_quarterSize, centre), (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Both modes of the bright cut work on the quarter-resolution image. The sets are built
    /// elsewhere.
    /// </summary>
    private void Brightcut()
    {
        if (ClassicPost)
        {
            ClassicBrightcut();
            return;
        }
        Dispatch(_brightcutPipeline, _brightcutSet, PushSizeFloats(_quarterSize, 0f, 0f), (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Writes the depth-of-field source into _dof[1] from full-resolution colour and depth.
    /// </summary>
    private void DofDownscale(Rid colour, Rid depth, Vector2I size, Projection inverse)
    {
        RenderingDevice rd = _rd;
        if (!_dofDownscaleSet.Matches(rd, colour, depth))
            _dofDownscaleSet.Replace(rd, colour, depth, _dofDownscaleShader,
                [Image(colour, 0), Image(_dof[1], 1), Buffer(_stateBuffer, 2), Sampler(_nearestSampler, depth, 3)]);
        // Bytes 8 to 15 of the buffer PushSizeDepth returns are overwritten with the quarter size,
        // and the rest of its layout is kept.
        byte[] push = PushSizeDepth(size, inverse);
        System.BitConverter.TryWriteBytes(push.AsSpan(8), _quarterSize.X);
        System.BitConverter.TryWriteBytes(push.AsSpan(12), _quarterSize.Y);
        Dispatch(_dofDownscalePipeline, _dofDownscaleSet.Set, push, (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Shorthand that always blurs from _quarter into _dof[0].
    /// </summary>
    private void Gauss(Rid set, Vector2I direction, float[] weights)
    {
        Gauss(set, _quarter, _dof[0], direction, weights);
    }

    /// <summary>
    /// In the non-classic path, src and dst are not read, because the set already binds them. Only
    /// the classic path uses them.
    /// </summary>
    private void Gauss(Rid set, Rid src, Rid dst, Vector2I direction, float[] weights)
    {
        if (ClassicPost)
        {
            ClassicGauss(src, dst, direction, weights);
            return;
        }
        Dispatch(_gaussPipeline, set, PushGauss(_quarterSize, direction, weights), (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Final full-resolution pass that reads bloom, depth of field, state, params and depth and
    /// writes the result back into colour.
    /// </summary>
    private void Composite(Rid colour, Rid depth, Vector2I size, Projection inverse)
    {
        if (ClassicPost)
        {
            ClassicComposite(colour, depth, size);
            return;
        }
        RenderingDevice rd = _rd;
        if (!_compositeSet.Matches(rd, colour, depth))
            _compositeSet.Replace(rd, colour, depth, _compositeShader,
                [Image(colour, 0), Buffer(_stateBuffer, 1), UniformBlock(_paramsBuffer, 2),
                 Sampler(_linearSampler, _bloom[0], 3), Sampler(_linearSampler, _dof[1], 4),
                 Sampler(_nearestSampler, depth, 5), Sampler(_nearestSampler, _satMask?.Texture ?? _exposureRd, 6)]);
        Dispatch(_compositePipeline, _compositeSet.Set, PushSizeDepth(size, inverse), (size.X + 7) / 8, (size.Y + 7) / 8);
    }

    private void Histogram()
    {
        if (ClassicPost)
        {
            ClassicHistogram();
            return;
        }
        // Unlike the other quarter-resolution passes, this one uses 16x16 groups, so the group
        // count rounds up by 15 and divides by 16.
        Dispatch(_histogramPipeline, _histogramSet, PushSizeFloats(_quarterSize, 0f, 0f), (_quarterSize.X + 15) / 16, (_quarterSize.Y + 15) / 16);
    }

    private void Clear(Rid texture)
    {
        // A texture clear is a separate device command, so any open compute batch is ended first.
        EndBatch();
        _rd.TextureClear(texture, new Color(0f, 0f, 0f, 0f), 0, 1, 0, 1);
    }

    /// <summary>
    /// Reads the histogram and state buffers back from the device and prints a formatted report.
    /// The short-length check stops a partial readback from being parsed.
    /// </summary>
    private void Dump(Vector2I size, float dt)
    {
        byte[] histogram = _rd.BufferGetData(_histogramBuffer, 0, 2052);
        byte[] state = _rd.BufferGetData(_stateBuffer, 0, 6288);
        if (histogram.Length < HistogramBytes || state.Length < StateBytes)
        {
            GD.PrintErr($"[postfx] readback short: {histogram.Length}/{HistogramBytes} bytes of " +
                        $"histogram, {state.Length}/{StateBytes} of state");
            return;
        }
        uint[] bins = new uint[HistogramBins];
        System.Buffer.BlockCopy(histogram, 0, bins, 0, HistogramBytes);
        // 1572 floats equals the 6288 bytes read from the state buffer.
        float[] values = new float[1572];
        System.Buffer.BlockCopy(state, 0, values, 0, StateBytes);
        GD.Print(Engine_PostFxReport.Format(bins, values, size.X, size.Y, dt, _frameIndex));
    }

    /// <summary>
    /// Copies the current colour frame at quarter resolution into the next slot of a 48-entry ring
    /// and records its frame index for a later dump.
    /// </summary>
    private void TrapCapture(Rid colour, Vector2I size)
    {
        RenderingDevice rd = _rd;
        if (!_trapUnitState.IsValid || !_trapRing[0].IsValid)
            return;
        // A new colour RID invalidates all 48 sets at once, because each set binds colour together
        // with its own ring texture.
        if (colour != _trapRingColour)
        {
            for (int i = 0; i < 48; i++)
            {
                FreeSet(ref _trapRingSets[i]);
                _trapRingSets[i] = Engine_RdCalls.UniformSet(rd,
                    [Image(colour, 0), Image(_trapRing[i], 1), Buffer(_trapUnitState, 2)], _downscale4Shader, 0);
            }
            _trapRingColour = colour;
        }
        int slot = _trapRingNext;
        _trapRingNext = (slot + 1) % 48;
        _trapRingFrame[slot] = _frameIndex;
        // Passing false for sceneExposed writes 0 into byte 16 for every ring capture, whatever
        // Engine_ClassicMaterial.Active says.
        Dispatch(_downscale4Pipeline, _trapRingSets[slot], PushDownscale(size, _quarterSize, false), (_quarterSize.X + 7) / 8, (_quarterSize.Y + 7) / 8);
    }

    /// <summary>
    /// Checks every 20th frame, or at once on request, for a hit the shader recorded in the state
    /// buffer, and dumps the ring when it finds one.
    /// </summary>
    private void TrapPoll()
    {
        bool manual = _trapDumpRequested;
        if (!manual && _frameIndex % 20 != 0)
            return;
        _trapDumpRequested = false;
        // Reads the 16 bytes at offset 6272. The floats at bytes 4, 8 and 12 hold the hit frame,
        // mean and previous mean.
        byte[] data = _rd.BufferGetData(_stateBuffer, 6272, 16);
        if (data.Length < 16)
            return;
        float hitFrame = System.BitConverter.ToSingle(data, 4);
        float hitMean = System.BitConverter.ToSingle(data, 8);
        float hitPrev = System.BitConverter.ToSingle(data, 12);
        // A hit counts as new only when its frame is later than the last one handled, so the same
        // hit is dumped once.
        bool newHit = hitFrame > _trapLastHitFrame;
        if (!newHit && !manual)
            return;
        _trapLastHitFrame = Math.Max(hitFrame, _trapLastHitFrame);
        TrapDump(newHit ? (long)hitFrame : -1, hitMean, hitPrev, manual);
    }

    /// <summary>
    /// Reads every filled ring slot back on the calling thread, then encodes PNGs and writes a
    /// summary on a worker task. Returns early, with an error print, if the directory cannot be
    /// created.
    /// </summary>
    private void TrapDump(long hitFrame, float hitMean, float hitPrev, bool manual)
    {
        string dir = Path.Combine(OS.GetUserDataDir(), "flicker", $"{DateTime.Now:yyyyMMdd-HHmmss}-f{_frameIndex}");
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception e)
        {
            GD.PrintErr("[postfx] flicker trap: cannot create " + dir + ": " + e.Message);
            return;
        }

        List<(long Frame, byte[] Data)> frames = new(48);
        for (int i = 0; i < 48; i++)
        {
            // Starting at _trapRingNext walks the ring from the oldest slot to the newest. Slots
            // whose frame is 0 are skipped.
            int slot = (_trapRingNext + i) % 48;
            long frame = _trapRingFrame[slot];
            if (frame > 0 && _trapRing[slot].IsValid)
                frames.Add((frame, _rd.TextureGetData(_trapRing[slot], 0)));
        }

        // Copies of these fields are taken before Task.Run, so later frames changing them do not
        // alter the summary.
        Vector2I quarter = _quarterSize;
        Vector2I full = _fullSize;
        float ratio = _trapRatio;
        long dumpedAt = _frameIndex;
        Task.Run(() =>
        {
            int saved = 0;
            long first = long.MaxValue;
            long last = 0;
            foreach ((long frameNumber, byte[] data) in frames)
            {
                // Each capture is decoded as half-float RGBA and converted to 8-bit before saving,
                // because the ring textures are read back in that format.
                Godot.Image image = Godot.Image.CreateFromData(quarter.X, quarter.Y, false, Godot.Image.Format.Rgbah, data);
                image.Convert(Godot.Image.Format.Rgba8);
                if (image.SavePng(Path.Combine(dir, $"frame_{frameNumber:D8}.png")) == Error.Ok)
                {
                    saved++;
                    first = Math.Min(first, frameNumber);
                    last = Math.Max(last, frameNumber);
                }
            }

            string hit = hitFrame < 0
                ? "no hit recorded"
                : $"hit at reduce frame {hitFrame}: mean {hitPrev:0.####} -> {hitMean:0.####} " +
                  $"(x{(hitPrev > 0f ? hitMean / hitPrev : 0f):0.##}); look at frames {hitFrame - 2} and {hitFrame - 1} first";
            string summary = $"flicker trap ratio x{ratio:0.##}, {(manual ? "on request" : "automatic")}; {hit}; {saved} frame(s) {first}..{last} at {quarter.X}x{quarter.Y}, " +
                             $"internal {full.X}x{full.Y}, dumped at frame {dumpedAt}";
            try
            {
                File.WriteAllText(Path.Combine(dir, "trap.txt"), summary + "\n");
            }
            catch (Exception e)
            {
                GD.PrintErr("[postfx] flicker trap: cannot write trap.txt: " + e.Message);
            }
            _trapLastDump = dir;
            GD.Print("[postfx] " + summary + " -> " + dir);
        });
    }

    /// <summary>
    /// Appends to the open batch when _batchList is 0 or more, and otherwise records and ends a
    /// single-dispatch list. Nothing runs when the device is lost or either RID is invalid.
    /// </summary>
    private void Dispatch(Rid pipeline, Rid uniformSet, byte[]? push, int groupsX, int groupsY)
    {
        if (Engine_RdHealth.IsDeviceLost || !pipeline.IsValid || !uniformSet.IsValid)
            return;
        if (_batchList >= 0)
        {
            // A barrier goes before every dispatch after the first in a batch, so each pass sees
            // the writes of the one before it.
            if (_batchHasDispatch) _rd.ComputeListAddBarrier(_batchList);
            _rd.ComputeListBindComputePipeline(_batchList, pipeline);
            _rd.ComputeListBindUniformSet(_batchList, uniformSet, 0);
            // The whole array length is sent, so each push array must match its shader's
            // push-constant size.
            if (push != null) _rd.ComputeListSetPushConstant(_batchList, push, (uint)push.Length);
            _rd.ComputeListDispatch(_batchList, (uint)groupsX, (uint)groupsY, 1);
            _batchHasDispatch = true;
            return;
        }

        long list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, pipeline);
        _rd.ComputeListBindUniformSet(list, uniformSet, 0);
        if (push != null) _rd.ComputeListSetPushConstant(list, push, (uint)push.Length);
        _rd.ComputeListDispatch(list, (uint)groupsX, (uint)groupsY, 1);
        _rd.ComputeListEnd();
    }

    private static RDUniform Image(Rid texture, int binding)
    {
        RDUniform u = new()
        {
            UniformType = RenderingDevice.UniformType.Image,
            Binding = binding,
        };
        u.AddId(texture);
        return u;
    }

    private static RDUniform Buffer(Rid buffer, int binding)
    {
        RDUniform u = new()
        {
            UniformType = RenderingDevice.UniformType.StorageBuffer,
            Binding = binding,
        };
        u.AddId(buffer);
        return u;
    }

    // uniform_buffer binding, Godot's UNIFORM_TYPE_UNIFORM_BUFFER
    private static RDUniform UniformBlock(Rid buffer, int binding)
    {
        RDUniform u = new()
        {
            UniformType = RenderingDevice.UniformType.UniformBuffer,
            Binding = binding,
        };
        u.AddId(buffer);
        return u;
    }

    /// <summary>
    /// The sampler must be added before the texture, because a SamplerWithTexture uniform takes its
    /// IDs in that order.
    /// </summary>
    private static RDUniform Sampler(Rid sampler, Rid texture, int binding)
    {
        RDUniform u = new()
        {
            UniformType = RenderingDevice.UniformType.SamplerWithTexture,
            Binding = binding,
        };
        u.AddId(sampler);
        u.AddId(texture);
        return u;
    }

    // ---- push constants ----

    private byte[] PushSizeFloats(Vector2I size, float a, float b)
    {
        // Every push builder returns one of two shared arrays. A result must be dispatched before
        // the next builder call overwrites it.
        byte[] buffer = _pushSmall;
        System.BitConverter.TryWriteBytes(buffer.AsSpan(0), size.X);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(8), a);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(12), b);
        return buffer;
    }

    private byte[] PushSizes(Vector2I size, Vector2I dir)
    {
        byte[] buffer = _pushSmall;
        System.BitConverter.TryWriteBytes(buffer.AsSpan(0), size.X);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(4), size.Y);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(8), dir.X);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(12), dir.Y);
        return buffer;
    }

    /// <summary>
    /// Fills a 32-byte block with the full size, the quarter size and a 0 or 1 flag, followed by
    /// three zero floats of padding.
    /// </summary>
    private byte[] PushDownscale(Vector2I full, Vector2I quarter, bool sceneExposed)
    {
        byte[] buffer = _pushWide;
        System.BitConverter.TryWriteBytes(buffer.AsSpan(0), full.X);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(4), full.Y);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(8), quarter.X);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(12), quarter.Y);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(16), sceneExposed ? 1f : 0f);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(20), 0f);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(24), 0f);
        System.BitConverter.TryWriteBytes(buffer.AsSpan(28), 0f);
        return buffer;
    }
}
