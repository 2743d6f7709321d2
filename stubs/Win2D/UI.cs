// Compile-only stand-in for Win2D (Microsoft.Graphics.Win2D) XAML controls, used only when building
// off Windows; on Windows the real package is referenced. Nothing here renders.
#nullable disable
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.UI
{
    public sealed class CanvasCreateResourcesEventArgs
    {
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs
    {
        public CanvasDrawEventArgs(CanvasDrawingSession drawingSession) => DrawingSession = drawingSession;
        public CanvasDrawingSession DrawingSession { get; }
    }

    public sealed class CanvasControl : UserControl, ICanvasResourceCreatorWithDpi
    {
        public event TypedEventHandler<CanvasControl, CanvasCreateResourcesEventArgs> CreateResources { add { } remove { } }
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs> Draw { add { } remove { } }
        public CanvasDevice Device { get; } = new CanvasDevice();
        public float Dpi => 96f;
        public Size Size => default;
        public void Invalidate() { }
    }

    public sealed class CanvasSwapChainPanel : SwapChainPanel
    {
        public CanvasSwapChain SwapChain { get; set; }
    }
}
