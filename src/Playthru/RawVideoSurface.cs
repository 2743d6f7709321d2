using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Controls;
using Vortice.Direct3D11;
using SharpGen.Runtime;
using Vortice.DXGI;

namespace Playthru
{
    // ------------------------------------------------------------------
    //  RawVideoSurface
    //  A BGRA swap chain the picture is rendered into and presented from.
    //
    //  A composition chain is bound to a SwapChainPanel through ISwapChainPanelNative.SetSwapChain
    //  and is created without the frame latency waitable object.  A window chain asks for the
    //  waitable object first and falls back to no flags when that is refused.
    // ------------------------------------------------------------------
    internal sealed class RawVideoSurface : IDisposable
    {
        /// <summary>
        /// ResizeBuffers repeats this count, so the chain keeps two buffers for its whole life.
        /// </summary>
        private const uint BufferCount = 2;

        private IDXGISwapChain1? _chain;
        private IDXGISwapChain3? _chain3;
        /// <summary>
        /// Set only when the chain was created with the frame latency waitable object flag.
        /// </summary>
        private IDXGISwapChain2? _chain2;
        // The flags the chain was created with; ResizeBuffers repeats them.
        private SwapChainFlags _flags;

        // WasStillDrawing and Occluded are expected results of Present, not errors.
        private bool _warnedPresent;
        /// <summary>
        /// DXGI_ERROR_WAS_STILL_DRAWING, returned because Present passes DoNotWait.
        /// </summary>
        private const int WasStillDrawing = unchecked((int)0x887A000A);
        /// <summary>
        /// DXGI_STATUS_OCCLUDED is a success code, so it must be tested before Result.Failure.
        /// </summary>
        private const int Occluded = unchecked((int)0x087A0001);

        // ------------------------------------------------------------------
        //  FRAME_LATENCY
        //  The waitable object is what we wait on before drawing a frame.  The chain's maximum
        //  frame latency is set to one.
        // ------------------------------------------------------------------
        private nint _frameLatencyWaitable;
        /// <summary>
        /// With this timeout, WaitForRoom returns false and the caller skips the frame instead of
        /// blocking longer.
        /// </summary>
        private const uint FrameLatencyWaitMs = 100;   // a late frame is dropped, never waited on
        private const uint WaitObject0 = 0;

        // ------------------------------------------------------------------
        //  A retired surface hands out no back buffer and presents nothing.
        // ------------------------------------------------------------------
        private volatile bool _retired;

        /// <summary>
        /// Only the flag is set; the chain stays alive until Dispose, so a retired surface can
        /// still be resized or disposed.
        /// </summary>
        public void Retire() => _retired = true;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(nint handle, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint handle);

        public int Width { get; private set; }
        public int Height { get; private set; }

        public ID3D11Device? Device { get; private set; }

        // ------------------------------------------------------------------
        //  Two ways to show the picture: bound to a SwapChainPanel, or presented for a window.
        //  Which one is in use and the window it belongs to are surface facts.
        // ------------------------------------------------------------------
        public bool IsWindowOwned { get; private set; }
        public nint OwnerWindow { get; private set; }

        public bool IsRetired => _retired;

        [ComImport]
        [Guid("63aad0b8-7c24-40ff-85a8-640d944cc325")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ISwapChainPanelNative
        {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetSwapChain(nint swapChain);
        }

        /// <summary>
        /// On any failure the half-built surface is disposed and null returned, with the reason in
        /// failure.
        /// </summary>
        public static RawVideoSurface? TryCreate(ID3D11Device device, SwapChainPanel panel, int width, int height, out string failure)
        {
            failure = string.Empty;
            try
            {
                RawVideoSurface surface = new RawVideoSurface();
                // Create must run first: Bind hands the panel the chain it made.
                if (!surface.Create(device, width, height, nint.Zero, out failure) || !surface.Bind(panel, out failure))
                {
                    surface.Dispose();
                    return null;
                }

                return surface;
            }
            catch (Exception exception)
            {
                failure = exception.Message;
                return null;
            }
        }

        // A swap chain created for the given window handle.
        public static RawVideoSurface? TryCreateForWindow(ID3D11Device device, nint window, int width, int height, out string failure)
        {
            failure = string.Empty;
            // A zero handle would make Create build a composition chain, so it is refused here.
            if (window == nint.Zero) { failure = "no window handle"; return null; }
            try
            {
                RawVideoSurface surface = new RawVideoSurface();
                if (!surface.Create(device, width, height, window, out failure))
                {
                    surface.Dispose();
                    return null;
                }

                // Set only after Create succeeds, so a failed surface is never marked window
                // owned.
                surface.IsWindowOwned = true;
                surface.OwnerWindow = window;
                return surface;
            }
            catch (Exception exception)
            {
                failure = exception.Message;
                return null;
            }
        }

        public bool Resize(SwapChainPanel panel, int width, int height, out string failure)
        {
            // A window chain needs no rebind; a panel chain is bound again only after a successful
            // resize.
            return ResizeCore(width, height, out failure) && (IsWindowOwned || Bind(panel, out failure));
        }

        public bool ResizeForWindow(int width, int height, out string failure)
        {
            return ResizeCore(width, height, out failure);
        }

        // Resize binds a panel chain again after its buffers change.
        private bool ResizeCore(int width, int height, out string failure)
        {
            failure = string.Empty;
            // A same size or non-positive request changes nothing and reports success as long as a
            // chain exists.
            if (_chain is null || width < 1 || height < 1 || (width == Width && height == Height)) { return _chain is not null; }
            try
            {
                // Fails while any reference to a back buffer is still held, so textures from
                // GetBackBuffer must be released first.
                _chain.ResizeBuffers(BufferCount, (uint)width, (uint)height, Format.B8G8R8A8_UNorm, _flags);
            }
            catch (Exception exception)
            {
                failure = exception.Message;
                return false;
            }
            Width = width;
            Height = height;
            return true;
        }

        // The back buffer as a texture, to render into with the D3D11 device context.
        public Vortice.Direct3D11.ID3D11Texture2D? GetBackBuffer()
        {
            if (_chain is null || _chain3 is null || _retired) { return null; }
            try
            {
                // With FlipDiscard the buffers rotate, but a D3D11 device can only reach buffer 0,
                // which is always the one to draw into.
                return _chain.GetBuffer<Vortice.Direct3D11.ID3D11Texture2D>(0);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Wait for the compositor to be ready for another frame.  Returns true when a frame may be drawn.</summary>
        public bool WaitForRoom()
        {
            // Copied once so a concurrent Dispose clearing the field does not change the handle
            // mid-call.
            nint waitable = _frameLatencyWaitable;
            if (waitable == nint.Zero) { return true; }
            // A timeout or wait failure returns false and the frame is dropped.
            try { return WaitForSingleObject(waitable, FrameLatencyWaitMs) == WaitObject0; }
            catch (Exception) { _frameLatencyWaitable = nint.Zero; return true; }
        }

        public bool Present()
        {
            if (_chain is null || _retired) { return false; }
            try
            {
                // Sync interval 0 with DoNotWait never blocks; pacing comes only from WaitForRoom.
                Result result = _chain.Present(0u, PresentFlags.DoNotWait);
                if (result.Code == WasStillDrawing || result.Code == Occluded) { return false; }
                if (result.Failure) { WarnPresentOnce($"presenting failed: 0x{result.Code:X8}"); return false; }
                return true;
            }
            catch (Exception exception) { WarnPresentOnce("presenting threw: " + exception.Message); return false; }
        }

        private void WarnPresentOnce(string message)
        {
            // Only the first failure is acted on; later ones return false silently.
            if (_warnedPresent) { return; }
            _warnedPresent = true;
        }

        public void Dispose()
        {
            // Releasing COM objects may throw; nothing is allowed to escape from here.  The device
            // is not disposed: the surface does not own it.
            var chain = _chain;
            var chain3 = _chain3;
            var chain2 = _chain2;
            var wait = _frameLatencyWaitable;
            // Fields are cleared before release so other calls see a disposed surface as having no
            // chain.
            _chain = null; _chain3 = null; _chain2 = null; _frameLatencyWaitable = nint.Zero; Device = null;

            // The waitable handle belongs to the caller per DXGI and must be closed explicitly.
            if (wait != nint.Zero) { try { CloseHandle(wait); } catch { } }
            // Derived interfaces are released before the chain they were queried from.
            try { chain2?.Dispose(); } catch { }
            try { chain3?.Dispose(); } catch { }
            try { chain?.Dispose(); } catch { }
        }

        private bool Create(ID3D11Device device, int width, int height, nint window, out string failure)
        {
            failure = string.Empty;

            using IDXGIDevice dxgiDevice = device.QueryInterface<IDXGIDevice>();
            using IDXGIAdapter adapter = dxgiDevice.GetAdapter();
            using IDXGIFactory2 factory = adapter.GetParent<IDXGIFactory2>();

            // Set before the description so ResizeBuffers later repeats exactly the flags used at
            // creation.
            _flags = FlagsFor(window);

            SwapChainDescription1 description = new SwapChainDescription1
            {
                Width = (uint)width,
                Height = (uint)height,
                Format = Format.B8G8R8A8_UNorm,
                Stereo = false,
                SampleDescription = new SampleDescription(1, 0),
                BufferUsage = Vortice.DXGI.Usage.RenderTargetOutput,
                BufferCount = BufferCount,
                Scaling = Scaling.Stretch,
                SwapEffect = SwapEffect.FlipDiscard,
                AlphaMode = AlphaMode.Ignore,
                Flags = _flags,
            };

            if (window != nint.Zero)
            {
                _chain = CreateWindowChain(factory, device, window, description);
                if (_chain is null)
                {
                    // Retry without the frame latency waitable object.
                    _flags = SwapChainFlags.None;
                    // Both copies are cleared so ResizeBuffers and the latency setup agree with
                    // the chain actually created.
                    description.Flags = SwapChainFlags.None;
                    _chain = CreateWindowChain(factory, device, window, description);
                    if (_chain is null)
                    {
                        failure = "CreateSwapChainForHwnd returned nothing, with and without the frame latency waitable object.";
                        return false;
                    }
                }
            }
            else
            {
                _chain = factory.CreateSwapChainForComposition(device, description);
                if (_chain is null) { failure = "CreateSwapChainForComposition returned nothing."; return false; }
            }
            // GetBackBuffer hands out buffers only while this is held; Create fails by exception if
            // the interface is missing.
            _chain3 = _chain.QueryInterface<IDXGISwapChain3>();
            Device = device;
            Width = width;
            Height = height;

            // Only a chain created with the flag has a waitable object to fetch.
            if ((_flags & SwapChainFlags.FrameLatencyWaitableObject) != 0)
            {
                try
                {
                    _chain2 = _chain.QueryInterface<IDXGISwapChain2>();
                    // One queued frame keeps the picture close to the capture at the cost of
                    // throughput.
                    _chain2.MaximumFrameLatency = 1;
                    _frameLatencyWaitable = _chain2.FrameLatencyWaitableObject;
                }
                catch (Exception) { _frameLatencyWaitable = nint.Zero; }
            }
            return true;
        }

        // A window chain asks for the frame latency waitable object; a composition chain does not.
        private static SwapChainFlags FlagsFor(nint window) =>
            window == nint.Zero ? SwapChainFlags.None : SwapChainFlags.FrameLatencyWaitableObject;

        // Returns null on failure so the caller can decide - the first attempt may carry a flag a
        // window-owned chain refuses, and the second is the answer while that is true.
        private static IDXGISwapChain1? CreateWindowChain(
            IDXGIFactory2 factory, ID3D11Device device, nint window, SwapChainDescription1 description)
        {
            try { return factory.CreateSwapChainForHwnd(device, window, description); }
            catch (Exception) { return null; }
        }

        private bool Bind(SwapChainPanel panel, out string failure)
        {
            failure = string.Empty;
            nint unknown = nint.Zero;
            nint native = nint.Zero;
            try
            {
                unknown = Marshal.GetIUnknownForObject(panel);
                Guid iid = new Guid("63aad0b8-7c24-40ff-85a8-640d944cc325");
                // The panel is queried through its raw IUnknown so SetSwapChain can be called with
                // a native pointer.
                int queried = Marshal.QueryInterface(unknown, in iid, out native);
                if (queried != 0 || native == nint.Zero) { failure = $"the panel does not offer ISwapChainPanelNative (0x{queried:X8})"; return false; }

                ISwapChainPanelNative typed = (ISwapChainPanelNative)Marshal.GetObjectForIUnknown(native);
                // The panel takes its own reference to the chain; the surface still releases its
                // own in Dispose.
                int result = typed.SetSwapChain(_chain!.NativePointer);
                if (result != 0) { failure = $"SetSwapChain failed (0x{result:X8})"; return false; }
                return true;
            }
            finally
            {
                // Both references from GetIUnknownForObject and QueryInterface are released on
                // every path, success or not.
                if (native != nint.Zero) { Marshal.Release(native); }
                if (unknown != nint.Zero) { Marshal.Release(unknown); }
            }
        }
    }
}
