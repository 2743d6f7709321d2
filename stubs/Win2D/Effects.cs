// Compile-only stand-in for Win2D (Microsoft.Graphics.Win2D) effects, used only when building off
// Windows; on Windows the real package is referenced. Nothing here renders.
#nullable disable
using System.Numerics;
using Windows.Graphics.Effects;

namespace Microsoft.Graphics.Canvas.Effects
{
    public enum EffectBorderMode
    {
        Soft = 0,
        Hard = 1,
    }

    public enum SamplerCoordinateMapping
    {
        Offset = 2,
    }

    public enum BlendEffectMode
    {
        Difference = 18,
    }

    public struct Matrix5x4
    {
        /// <summary>
        /// Holds only the four diagonal entries, unlike Win2D's Matrix5x4, which has all twenty
        /// fields from M11 to M54.
        /// </summary>
        public float M11, M22, M33, M44;
    }

    public sealed class GaussianBlurEffect : ICanvasImage
    {
        public IGraphicsEffectSource Source { get; set; }
        public float BlurAmount { get; set; } = 3f;
        public EffectBorderMode BorderMode { get; set; }
        public void Dispose() { }
    }

    public sealed class ScaleEffect : ICanvasImage
    {
        public IGraphicsEffectSource Source { get; set; }
        public Vector2 Scale { get; set; } = Vector2.One;
        public EffectBorderMode BorderMode { get; set; }
        public CanvasImageInterpolation InterpolationMode { get; set; } = CanvasImageInterpolation.Linear;
        public void Dispose() { }
    }

    public sealed class ColorMatrixEffect : ICanvasImage
    {
        public IGraphicsEffectSource Source { get; set; }
        public Matrix5x4 ColorMatrix { get; set; } = new Matrix5x4 { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };
        public void Dispose() { }
    }

    public sealed class BlendEffect : ICanvasImage
    {
        public IGraphicsEffectSource Background { get; set; }
        public IGraphicsEffectSource Foreground { get; set; }
        public BlendEffectMode Mode { get; set; }
        public void Dispose() { }
    }

    public sealed class ContrastEffect : ICanvasImage
    {
        public IGraphicsEffectSource Source { get; set; }
        public float Contrast { get; set; }
        public void Dispose() { }
    }

    public sealed class SaturationEffect : ICanvasImage
    {
        public IGraphicsEffectSource Source { get; set; }
        public float Saturation { get; set; } = 0.5f;
        public void Dispose() { }
    }

    public sealed class ConvolveMatrixEffect : ICanvasImage
    {
        public IGraphicsEffectSource Source { get; set; }
        public float[] KernelMatrix { get; set; } = Array.Empty<float>();
        public int KernelWidth { get; set; } = 3;
        public int KernelHeight { get; set; } = 3;
        public float Divisor { get; set; } = 1f;
        public float Offset { get; set; }
        public bool ClampOutput { get; set; }
        public void Dispose() { }
    }

    public sealed class PixelShaderEffect : ICanvasImage
    {
        /// <summary>
        /// The shader bytes are ignored here, whereas Win2D loads them and throws on code it cannot
        /// use.
        /// </summary>
        public PixelShaderEffect(byte[] shaderCode) { }
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public int MaxSamplerOffset { get; set; }
        public IGraphicsEffectSource Source1 { get; set; }
        public IGraphicsEffectSource Source2 { get; set; }
        public IGraphicsEffectSource Source3 { get; set; }
        public EffectBorderMode Source1BorderMode { get; set; }
        public EffectBorderMode Source2BorderMode { get; set; }
        public EffectBorderMode Source3BorderMode { get; set; }
        public CanvasImageInterpolation Source1Interpolation { get; set; }
        public CanvasImageInterpolation Source2Interpolation { get; set; }
        public CanvasImageInterpolation Source3Interpolation { get; set; }
        public SamplerCoordinateMapping Source1Mapping { get; set; }
        public SamplerCoordinateMapping Source2Mapping { get; set; }
        /// <summary>
        /// Always false in this stub, whereas Win2D reports whether the device can run the shader.
        /// </summary>
        public bool IsSupported(CanvasDevice device) => false;
        public void Dispose() { }
    }
}
