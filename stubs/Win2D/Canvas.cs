// Compile-only stand-in for Win2D (Microsoft.Graphics.Win2D), used only when building off Windows;
// on Windows the real package is referenced. Nothing here renders.
#nullable disable
using System.Numerics;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.UI;
using Microsoft.Graphics.Canvas.Text;

namespace Microsoft.Graphics.Canvas
{
    public interface ICanvasResourceCreator
    {
        CanvasDevice Device { get; }
    }

    public interface ICanvasResourceCreatorWithDpi : ICanvasResourceCreator
    {
        float Dpi { get; }
    }

    public interface ICanvasImage : IDisposable, IGraphicsEffectSource
    {
    }

    public enum CanvasAlphaMode
    {
        Premultiplied = 0,
    }

    public enum CanvasImageInterpolation
    {
        NearestNeighbor = 0,
        Linear = 1,
        HighQualityCubic = 5,
    }

    public sealed class CanvasLock : IDisposable
    {
        internal CanvasLock() { }
        public void Dispose() { }
    }

    public sealed class CanvasDevice : ICanvasResourceCreator, IDisposable
    {
        public CanvasDevice() { }
        public CanvasDevice Device => this;
        /// <summary>
        /// Returns a fresh device on every call in this stub, whereas Win2D's GetSharedDevice hands
        /// back the same shared device each time.
        /// </summary>
        public static CanvasDevice GetSharedDevice() => new CanvasDevice();
        public static CanvasDevice CreateFromDirect3D11Device(IDirect3DDevice direct3DDevice) => new CanvasDevice();
        public CanvasLock Lock() => new CanvasLock();
        public void Dispose() { }
    }

    public class CanvasBitmap : ICanvasImage
    {
        internal CanvasBitmap() { }
        /// <summary>
        /// Always an empty size here, while a Win2D bitmap reports its real dimensions.
        /// </summary>
        public Size Size => default;
        /// <summary>
        /// Returns an empty array, where Win2D returns the bitmap's pixel data.
        /// </summary>
        public byte[] GetPixelBytes() => Array.Empty<byte>();
        public void Dispose() { }

        public static CanvasBitmap CreateFromDirect3D11Surface(ICanvasResourceCreator resourceCreator, IDirect3DSurface surface) => new CanvasBitmap();
        public static CanvasBitmap CreateFromSoftwareBitmap(ICanvasResourceCreator resourceCreator, SoftwareBitmap sourceBitmap) => new CanvasBitmap();
        /// <summary>
        /// Ignores the file name and completes at once with an empty bitmap, while Win2D reads the
        /// file and fails the operation when it cannot be loaded.
        /// </summary>
        public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, string fileName) =>
            Task.FromResult(new CanvasBitmap()).AsAsyncOperation();
    }

    public sealed class CanvasRenderTarget : CanvasBitmap
    {
        public CanvasRenderTarget(ICanvasResourceCreatorWithDpi resourceCreator, float width, float height) { }
        public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi) { }
        private CanvasRenderTarget() { }
        public CanvasDrawingSession CreateDrawingSession() => new CanvasDrawingSession();
        public static CanvasRenderTarget CreateFromDirect3D11Surface(ICanvasResourceCreator resourceCreator, IDirect3DSurface surface, float dpi) => new CanvasRenderTarget();
    }

    public sealed class CanvasSwapChain : ICanvasResourceCreatorWithDpi, IDisposable
    {
        /// <summary>
        /// Width, height, format, buffer count and alpha mode are ignored here, while Win2D
        /// allocates the swap chain's buffers from them.
        /// </summary>
        public CanvasSwapChain(ICanvasResourceCreator resourceCreator, float width, float height, float dpi,
            DirectXPixelFormat format, int bufferCount, CanvasAlphaMode alphaMode)
        {
            Device = resourceCreator?.Device;
            Dpi = dpi;
        }

        public CanvasDevice Device { get; }
        public float Dpi { get; private set; }
        public CanvasDrawingSession CreateDrawingSession(Color clearColor) => new CanvasDrawingSession();
        public void Present(int syncInterval) { }
        public void ResizeBuffers(float newWidth, float newHeight, float newDpi, DirectXPixelFormat newFormat, int bufferCount) => Dpi = newDpi;
        public void Dispose() { }
    }

    public sealed class CanvasDrawingSession : IDisposable
    {
        internal CanvasDrawingSession() { }
        public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
        public void Clear(Color color) { }
        public void DrawImage(ICanvasImage image) { }
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity) { }
        public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation) { }
        public void DrawRectangle(Rect rect, Color color, float strokeWidth) { }
        public void FillRectangle(Rect rect, Color color) { }
        public void FillRectangle(float x, float y, float w, float h, Color color) { }
        public void DrawCircle(float x, float y, float radius, Color color, float strokeWidth) { }
        public void FillCircle(float x, float y, float radius, Color color) { }
        public void DrawText(string text, Rect layoutRectangle, Color color, CanvasTextFormat format) { }
        public void DrawText(string text, float x, float y, Color color, CanvasTextFormat format) { }
        public void Dispose() { }
    }
}

namespace Microsoft.Graphics.Canvas.Text
{
    public enum CanvasHorizontalAlignment
    {
        Center = 2,
    }

    public enum CanvasVerticalAlignment
    {
        Top = 0,
        Center = 2,
    }

    public enum CanvasWordWrapping
    {
        Wrap = 0,
        NoWrap = 1,
    }

    public sealed class CanvasTextFormat : IDisposable
    {
        public string FontFamily { get; set; } = "";
        public float FontSize { get; set; }
        public global::Windows.UI.Text.FontStyle FontStyle { get; set; }
        public global::Windows.UI.Text.FontWeight FontWeight { get; set; }
        public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
        public CanvasVerticalAlignment VerticalAlignment { get; set; }
        public CanvasWordWrapping WordWrapping { get; set; }
        public void Dispose() { }
    }
}
