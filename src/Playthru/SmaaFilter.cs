/*
 * Runs a three-pass morphological anti-aliasing chain built from Win2D pixel shader effects.
 * TryCreate finds the three compiled shaders and the two lookup images through ShaderFilter's file
 * search, then builds one PixelShaderEffect per pass. Apply wires the graph again on each call:
 * the source feeds both edge detection and the final blend, and the weights pass reads the edges
 * plus the two images. The effects and bitmaps are created once, kept for the filter's lifetime
 * and released together by Dispose.
 */
using System;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;

namespace Playthru
{
    // ------------------------------------------------------------------
    //  SmaaFilter
    //  SMAA 1x as Win2D effects, with its area and search textures.
    //
    //  Three shaders chained per frame, each wrapped in a PixelShaderEffect:
    //     1. edge detection over the frame                 -> edges
    //     2. blending weights from the edges, the area
    //        texture and the search texture                -> weights
    //     3. neighbourhood blending of the frame by the
    //        weights, scaled by strength                   -> corrected image
    // ------------------------------------------------------------------
    internal sealed class SmaaFilter : IDisposable
    {
        private readonly PixelShaderEffect _edge;
        private readonly PixelShaderEffect _weights;
        private readonly PixelShaderEffect _blend;
        private readonly CanvasBitmap _area;
        private readonly CanvasBitmap _search;

        // The widest sampler offset, in pixels, the weights pass may read.
        private const int SearchReach = 34;

        /// <summary>
        /// NaN compares unequal to every float, so the first SetStrength always writes, even though
        /// TryCreate already set the blend strength to 1.
        /// </summary>
        private float _strengthApplied = float.NaN;

        private SmaaFilter(PixelShaderEffect edge, PixelShaderEffect weights, PixelShaderEffect blend,
            CanvasBitmap area, CanvasBitmap search)
        {
            _edge = edge;
            _weights = weights;
            _blend = blend;
            _area = area;
            _search = search;
        }

        /// <summary>
        /// Returns null with a reason in failure if any of the five files is missing, if the device
        /// cannot run any pass, or if building or loading throws. Every file is found before any
        /// effect is built, so a missing file leaves nothing to release.
        /// </summary>
        public static SmaaFilter? TryCreate(CanvasDevice device, out string failure)
        {
            failure = string.Empty;
            if (!ShaderFilter.TryLoadBytes("SMAAEdge.bin", out byte[] edgeBytes)) { failure = "SMAAEdge.bin not found"; return null; }
            if (!ShaderFilter.TryLoadBytes("SmaaWeights.bin", out byte[] weightBytes)) { failure = "SmaaWeights.bin not found"; return null; }
            if (!ShaderFilter.TryLoadBytes("SmaaBlend.bin", out byte[] blendBytes)) { failure = "SmaaBlend.bin not found"; return null; }
            string? areaFile = ShaderFilter.FindShaderFile("SMAAAreaTex.png");
            if (areaFile is null) { failure = "SMAAAreaTex.png not found"; return null; }
            string? searchFile = ShaderFilter.FindShaderFile("SMAASearchTex.png");
            if (searchFile is null) { failure = "SMAASearchTex.png not found"; return null; }

            // Declared outside the try so the catch can release whatever was created before an
            // exception; the null-conditional calls skip the rest.
            PixelShaderEffect? edge = null, weights = null, blend = null;
            CanvasBitmap? area = null, search = null;
            try
            {
                // Edge detection reads neighbours up to two pixels away, so MaxSamplerOffset is 2.
                edge = new PixelShaderEffect(edgeBytes)
                {
                    Source1Interpolation = CanvasImageInterpolation.Linear,
                    Source1BorderMode = EffectBorderMode.Hard,
                    Source1Mapping = SamplerCoordinateMapping.Offset,
                    MaxSamplerOffset = 2
                };
                // Its first input is the edges, read up to SearchReach pixels away. The second is
                // the area texture and the third is the search texture, which is sampled
                // nearest-neighbour.
                weights = new PixelShaderEffect(weightBytes)
                {
                    Source1Interpolation = CanvasImageInterpolation.Linear,
                    Source1BorderMode = EffectBorderMode.Hard,
                    Source1Mapping = SamplerCoordinateMapping.Offset,
                    MaxSamplerOffset = SearchReach,
                    Source2Interpolation = CanvasImageInterpolation.Linear,
                    Source2BorderMode = EffectBorderMode.Hard,
                    Source3Interpolation = CanvasImageInterpolation.NearestNeighbor,
                    Source3BorderMode = EffectBorderMode.Hard
                };
                blend = new PixelShaderEffect(blendBytes)
                {
                    Source1Interpolation = CanvasImageInterpolation.Linear,
                    Source1BorderMode = EffectBorderMode.Hard,
                    Source1Mapping = SamplerCoordinateMapping.Offset,
                    Source2Interpolation = CanvasImageInterpolation.Linear,
                    Source2BorderMode = EffectBorderMode.Hard,
                    Source2Mapping = SamplerCoordinateMapping.Offset,
                    MaxSamplerOffset = 1
                };
                if (!edge.IsSupported(device) || !weights.IsSupported(device) || !blend.IsSupported(device))
                {
                    failure = "SMAA is not supported by this device";
                    // The bitmaps are not loaded yet at this point, so the three effects are all
                    // there is to release.
                    edge.Dispose(); weights.Dispose(); blend.Dispose();
                    return null;
                }
                // The threshold is written once here and never changed after this.
                edge.Properties["threshold"] = EdgeThreshold;
                blend.Properties["strength"] = 1f;

                // GetResult blocks the calling thread until each bitmap has loaded. A load failure
                // surfaces as an exception in the catch, which releases the effects and any bitmap
                // already loaded.
                area = CanvasBitmap.LoadAsync(device, areaFile).AsTask().GetAwaiter().GetResult();
                search = CanvasBitmap.LoadAsync(device, searchFile).AsTask().GetAwaiter().GetResult();
                return new SmaaFilter(edge, weights, blend, area, search);
            }
            catch (Exception exception)
            {
                edge?.Dispose(); weights?.Dispose(); blend?.Dispose();
                area?.Dispose(); search?.Dispose();
                failure = "SMAA: " + exception.Message;
                return null;
            }
        }

        // The edge detection threshold.
        private const float EdgeThreshold = 0.1f;

        /// <summary>
        /// The returned image is this filter's own blend effect, so a later Apply rewires that same
        /// object.
        /// </summary>
        public ICanvasImage Apply(ICanvasImage source, float strength)
        {
            _edge.Source1 = source;
            _weights.Source1 = _edge;
            _weights.Source2 = _area;
            _weights.Source3 = _search;
            // The original frame is used twice: as the input to edge detection and as the colour
            // the blend pass mixes by the weights.
            _blend.Source1 = source;
            _blend.Source2 = _weights;
            SetStrength(strength);
            return _blend;
        }

        /// <summary>
        /// Clamped to 0.5..3, so 0.2 becomes 0.5, 5 becomes 3, and a repeated 1.5 writes nothing. A
        /// write that throws is ignored, and because the cached value is already updated, that
        /// value is not written again.
        /// </summary>
        public void SetStrength(float strength)
        {
            float value = Math.Clamp(strength, 0.5f, 3f);
            if (value == _strengthApplied) { return; }
            _strengthApplied = value;
            try { _blend.Properties["strength"] = value; } catch (Exception) { }
        }

        public void Dispose()
        {
            // Each release has its own try, so one failure does not stop the others.
            try { _edge.Dispose(); } catch { }
            try { _weights.Dispose(); } catch { }
            try { _blend.Dispose(); } catch { }
            try { _area.Dispose(); } catch { }
            try { _search.Dispose(); } catch { }
        }
    }
}
