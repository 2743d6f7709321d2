/*
 * Draws each video frame into either a Win2D swap chain or a window-owned raw chain, keeps those
 * targets sized and on the right device, and feeds a small preview image to a menu overlay.
 * RenderFrameCore picks a frame bitmap per tick: a converter GPU slot first, the pending CPU soft
 * bitmap as fallback. It applies colour effects, draws the ambient backdrop, the letterboxed video
 * and the overlays, then calls PresentFrame and records per-phase timings in the _last*Ms fields.
 * EnsureRenderTargets runs cheap change checks and only then takes _drawLock with a timeout to run
 * EnsureRenderTargetsCore, which upgrades the device, retires a stale swap chain, and creates or
 * resizes targets. GrabMenuPreview publishes downscaled pixels with a generation counter, and
 * ApplyMenuPreview pushes only newer generations to the UI through a single in-flight upload.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.Graphics.Imaging;
using Microsoft.UI.Dispatching;

namespace Playthru;
public sealed partial class MainWindow
{
    /// <summary>
    /// Copies the whole source frame into a fixed 640x360 target and keeps a CPU copy of its bytes.
    /// It then bumps _menuPreviewGeneration so ApplyMenuPreview can tell that new pixels exist.
    /// Captures are throttled to one per MenuPreviewIntervalMs, except the very first, which runs
    /// as soon as the target is still null.
    /// </summary>
    private void GrabMenuPreview(CanvasRenderTarget? source)
    {
        var device = _renderDevice;
        if (device is null || source is null)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        // The tick difference is converted to milliseconds. For example, with a frequency of
        // 10,000,000 ticks per second, 1,000,000 elapsed ticks is 100 ms.
        if (_menuPreviewTarget is not null &&
            (now - _lastMenuPreviewTicks) * 1000.0 / Stopwatch.Frequency < MenuPreviewIntervalMs)
        {
            return;
        }
        // The stamp is taken before the try, so a capture that throws also waits a full interval
        // before the next attempt.
        _lastMenuPreviewTicks = now;

        try
        {
            if (_menuPreviewTarget is null)
            {
                // The target is created once and reused. Its 640x360 size at 96 DPI fixes the byte
                // layout that ShowMenuPreviewAsync expects.
                _menuPreviewTarget = new CanvasRenderTarget(device, 640, 360, 96f);
            }
            var dest = new Rect(0, 0, 640, 360);
            // The full source is stretched to 640x360 whatever its aspect ratio. A 1920x1080 frame
            // shrinks by 3 on each axis, while a 4:3 frame is squashed horizontally.
            var src = new Rect(0, 0, source.Size.Width, source.Size.Height);
            using (var session = _menuPreviewTarget.CreateDrawingSession())
            {
                session.DrawImage(source, dest, src, 1f, CanvasImageInterpolation.Linear);
            }
            // The new array is stored before the interlocked increment, so a reader that sees the
            // new generation also sees pixels at least that new.
            _menuPreviewPixels = _menuPreviewTarget.GetPixelBytes();
            Interlocked.Increment(ref _menuPreviewGeneration);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Tracks whether the menu overlay is visible and shows the preview frame only once a video
    /// frame size has been recorded. It starts an upload only when a newer generation exists and no
    /// upload is already running. Visibility is written only on a change, so repeated calls with
    /// the same state touch nothing.
    /// </summary>
    private void ApplyMenuPreview()
    {
        bool wanted = MenuOverlay is not null && MenuOverlay.Visibility == Visibility.Visible;
        _menuPreviewWanted = wanted;
        if (!wanted)
        {
            if (_testPreviewShown)
            {
                _testPreviewShown = false;
                TestPreviewFrame.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // _lastFrameWidth stays at or below zero until a frame has arrived, so the frame stays
        // collapsed until then.
        bool shouldShow = _lastFrameWidth > 0;
        if (shouldShow != _testPreviewShown)
        {
            _testPreviewShown = shouldShow;
            TestPreviewFrame.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
        }

        int gen = Volatile.Read(ref _menuPreviewGeneration);
        var pixels = _menuPreviewPixels;
        // A generation skipped here because an upload is in flight is not marked applied. For
        // example, if generation 5 is uploading while 6 and 7 arrive, the next call after it
        // finishes uploads 7 and never 6.
        if (pixels is null || gen == _menuPreviewApplied || _menuPreviewSettingInFlight)
        {
            return;
        }
        _menuPreviewApplied = gen;
        // The task is discarded; ShowMenuPreviewAsync handles its own failures and clears the
        // in-flight flag.
        _ = ShowMenuPreviewAsync(pixels);
    }

    /// <summary>
    /// Wraps the pixel bytes in a Bgra8 SoftwareBitmap and hands it to one reused
    /// SoftwareBitmapSource. Its dimensions must match GrabMenuPreview's 640x360 target, which is
    /// 921,600 bytes, so the two sizes have to change together.
    /// </summary>
    private async Task ShowMenuPreviewAsync(byte[] pixels)
    {
        _menuPreviewSettingInFlight = true;
        try
        {
            var bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, 640, 360, BitmapAlphaMode.Ignore);
            bitmap.CopyFromBuffer(pixels.AsBuffer());
            if (_menuPreviewBitmapSource is null)
            {
                _menuPreviewBitmapSource = new SoftwareBitmapSource();
            }
            await _menuPreviewBitmapSource.SetBitmapAsync(bitmap);
            // The bitmap is disposed only after SetBitmapAsync has completed.
            bitmap.Dispose();
            TestPreviewImage.Source = _menuPreviewBitmapSource;
        }
        catch (Exception)
        {
        }
        finally
        {
            // Clearing the flag in finally keeps a failed upload from blocking every later one.
            _menuPreviewSettingInFlight = false;
        }
    }

    /// <summary>
    /// Returns a Win2D bitmap over the given D3D11 texture, cached by object identity of the
    /// texture. The chain is texture, then DXGI surface, then WinRT IDirect3DSurface, then
    /// CanvasBitmap. It returns null when there is no render device or the interop fails.
    /// </summary>
    private CanvasBitmap? EnsureFilteredBitmap(Vortice.Direct3D11.ID3D11Texture2D texture)
    {
        if (_filteredBitmap is not null && ReferenceEquals(_filteredBitmapSource, texture))
        {
            return _filteredBitmap;
        }

        try
        {
            _filteredBitmap?.Dispose();
        }
        catch
        {
        }
        // Both fields are cleared before the rebuild, so a failure leaves no bitmap paired with a
        // texture it doesn't wrap.
        _filteredBitmap = null;
        _filteredBitmapSource = null;

        var device = _renderDevice;
        if (device is null)
        {
            return null;
        }

        try
        {
            using var dxgiSurface = texture.QueryInterface<Vortice.DXGI.IDXGISurface>();
            nint surfacePtr;
            int hr = CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out surfacePtr);
            // A negative HRESULT means the native call failed.
            if (hr < 0 || surfacePtr == IntPtr.Zero)
            {
                return null;
            }
            var winrtSurface = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>
                .FromAbi(surfacePtr);
            // The wrapper holds its own reference; the one the native call returned is released.
            System.Runtime.InteropServices.Marshal.Release(surfacePtr);
            _filteredBitmap = CanvasBitmap.CreateFromDirect3D11Surface(device, winrtSurface);
            // The source is recorded only after the bitmap exists, so the cache check on the next
            // call matches only a complete pair.
            _filteredBitmapSource = texture;
            return _filteredBitmap;
        }
        catch (Exception)
        {
            // This also releases _filteredTexture and zeroes its size, so the next
            // EnsureFilteredTexture call allocates a new texture.
            DisposeFilteredTexture();
            return null;
        }
    }

    /// <summary>
    /// Releases the cached filtered bitmap before the texture it wraps. Each Dispose has its own
    /// try, so a throw from one still lets the other run. Zeroing the size makes
    /// EnsureFilteredTexture's size check fail, so the next call allocates again.
    /// </summary>
    private void DisposeFilteredTexture()
    {
        try
        {
            _filteredBitmap?.Dispose();
        }
        catch
        {
        }
        try
        {
            _filteredTexture?.Dispose();
        }
        catch
        {
        }
        _filteredBitmap = null;
        _filteredBitmapSource = null;
        _filteredTexture = null;
        _filteredWidth = 0;
        _filteredHeight = 0;
    }

    /// <summary>
    /// Neutral settings, saturation 1 and vibrance 0, give 0. Saturation 1.2 with vibrance 0.1
    /// gives 0.2 + 0.1 = 0.3.
    /// </summary>
    private float ColorSaturationDelta()
    {
        return (_saturation - 1) + _vibrance;
    }

    /// <summary>
    /// Keeps one BGRA texture for the given size and reuses it while width and height match. A size
    /// change first frees the texture and its wrapping bitmap through DisposeFilteredTexture.
    /// Non-positive sizes and creation failures return null.
    /// </summary>
    private Vortice.Direct3D11.ID3D11Texture2D? EnsureFilteredTexture(Vortice.Direct3D11.ID3D11Device device, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        if (_filteredTexture is not null && _filteredWidth == width && _filteredHeight == height)
        {
            return _filteredTexture;
        }

        DisposeFilteredTexture();
        try
        {
            // The texture has one mip, no multisampling, GPU-only usage with no CPU access, and
            // can be bound both as a shader input and as a render target.
            var desc = new Vortice.Direct3D11.Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = Vortice.Direct3D11.ResourceUsage.Default,
                BindFlags = Vortice.Direct3D11.BindFlags.ShaderResource | Vortice.Direct3D11.BindFlags.RenderTarget,
                CPUAccessFlags = Vortice.Direct3D11.CpuAccessFlags.None,
                MiscFlags = Vortice.Direct3D11.ResourceOptionFlags.None
            };
            _filteredTexture = device.CreateTexture2D(desc);
            // The size is stored only after creation succeeds, so a failed attempt is retried on
            // the next call.
            _filteredWidth = width;
            _filteredHeight = height;
            return _filteredTexture;
        }
        catch (Exception)
        {
            DisposeFilteredTexture();
            return null;
        }
    }

    /// <summary>
    /// Presents the current frame: the raw chain copies its render target into the window's
    /// back buffer and presents it; otherwise the Win2D swap chain is presented.
    /// </summary>
    private void PresentFrame()
    {
        // The fields are read once into locals, so a concurrent swap of either field can't change
        // them partway through the copy.
        var surface = _rawSurface;
        var rawTarget = _rawTargetTexture;
        if (surface is not null && rawTarget is not null)
        {
            // The copy into the back buffer runs on the converter's device context.
            var device = _nv12Converter.Device;
            var renderDevice = _renderDevice;
            if (device is not null)
            {
                try
                {
                    using var backBuffer = surface.GetBackBuffer();
                    if (backBuffer is not null)
                    {
                        if (renderDevice is not null)
                        {
                            // The Win2D device lock is held while the immediate context is used,
                            // so Win2D drawing on that device doesn't run at the same time.
                            using (renderDevice.Lock())
                            {
                                device.ImmediateContext.CopyResource(backBuffer, rawTarget);
                            }
                        }
                        else
                        {
                            device.ImmediateContext.CopyResource(backBuffer, rawTarget);
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed copy returns before Present, leaving _lastPresentSkipped as it was.
                    return;
                }
            }
            // While the video window is hidden, Present isn't called at all and the frame counts
            // as skipped; otherwise a false result from Present marks it skipped.
            _lastPresentSkipped = _videoWindowHidden || !surface.Present();
            return;
        }

        CrashHandler.MarkStage("render: present win2d chain");
        // Capture the swap chain once so a concurrent change of the field can't pull it away mid-call.
        var swap = _swapChain;
        if (swap is null)
        {
            return;
        }
        // A sync interval of 0 presents without waiting for a vertical blank.
        swap.Present(0);
    }

    /// <summary>
    /// Draws a moving test pattern with no video: a vertical bar sweeping right at 520 px/s and a
    /// horizontal bar sweeping down at 300 px/s, each wrapping around. It fills the same timing
    /// fields as the real frame path.
    /// </summary>
    private void RenderSyntheticFrame()
    {
        if (_swapChain is null || _renderDevice is null)
        {
            return;
        }

        long acquireStart = Stopwatch.GetTimestamp();
        long drawStart = 0;
        using (var ds = _swapChain.CreateDrawingSession(Color.FromArgb(255, 12, 12, 18)))
        {
            _lastAcquireMs = (Stopwatch.GetTimestamp() - acquireStart) * 1000.0 / Stopwatch.Frequency;

            drawStart = Stopwatch.GetTimestamp();
            float rw = _swapChainW;
            float rh = _swapChainH;
            double t = _syntheticClock.Elapsed.TotalSeconds;
            // The period is the width plus the bar width, so the bar starts fully off the left
            // edge at -90 and leaves fully past the right edge. For rw 1280 at t = 3 s: 1560 %
            // 1370 = 190, giving x = 100.
            float x = (float)(t * 520.0 % (rw + 90f)) - 90f;
            // For rh 720 at t = 3 s: 900 % 780 = 120, giving y = 60.
            float y = (float)(t * 300.0 % (rh + 60.0)) - 60f;
            ds.FillRectangle(x, 0f, 90f, rh, Color.FromArgb(255, 90, 200, 255));
            ds.FillRectangle(0f, y, rw, 60f, Color.FromArgb(255, 255, 190, 90));
            DrawNotice(ds, rw);
            DrawStats(ds);
            _lastDrawCallsMs = (Stopwatch.GetTimestamp() - drawStart) * 1000.0 / Stopwatch.Frequency;
        }
        // Close time is the time from drawStart to after the session's Dispose, minus the
        // draw-call time. It is clamped at zero so timer jitter can't report a negative value.
        _lastSessionCloseMs = (Stopwatch.GetTimestamp() - drawStart) * 1000.0 / Stopwatch.Frequency - _lastDrawCallsMs;
        if (_lastSessionCloseMs < 0)
        {
            _lastSessionCloseMs = 0;
        }

        long presentStart = Stopwatch.GetTimestamp();
        PresentFrame();
        _lastPresentMs = (Stopwatch.GetTimestamp() - presentStart) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// The full frame build (ambient + video + colour + overlays + Present).
    /// </summary>
    private void RenderFrameCore(bool hasNewFrame)
    {
        // Either target kind is enough to draw; without a render device nothing is drawn.
        if ((_swapChain is null && _rawTarget is null) || _renderDevice is null)
        {
            return;
        }

        if (_nativePreviewActive)
        {
            return;
        }

        if (_diagSynthetic)
        {
            RenderSyntheticFrame();
            return;
        }

        // Timings are reset so stages a tick skips, such as the black-frame path below, don't
        // report last tick's values.
        _lastAcquireMs = 0;
        _lastDrawCallsMs = 0;
        _lastSessionCloseMs = 0;
        _lastPresentMs = 0;
        _lastConvertMs = 0;
        _lastConvCopyMs = 0;
        _lastConvHashMs = 0;
        _lastConvUploadMs = 0;
        _lastConvBltMs = 0;
        _lastAmbientMs = 0;

        CanvasBitmap? frameBitmap = null;
        bool usedGpuBitmap = false;
        // CPU-path diagnostic (off by default): always render from the CPU soft-bitmap upload,
        // never from the NV12-converter GPU chain.
        if (!_diagCpuPipeline && _nv12Converter.Ready && _renderDevice is not null)
        {
            // Draw the slot the converter wrote this tick, (re)creating its bitmap when the
            // slot's surface is new.
            int slot = SelectDrawSlot();
            // A negative slot means the converter wrote nothing new this tick.
            if (slot >= 0)
            {
                var feedSurface = _nv12Converter.GetBgraSurface(slot);
                // A slot's bitmap is rebuilt only when the converter hands back a different
                // surface object, so steady frames reuse the same CanvasBitmap.
                if (feedSurface is not null &&
                    (_feedBitmaps[slot] is null || !ReferenceEquals(_feedBitmapSurfaces[slot], feedSurface)))
                {
                    try
                    {
                        _feedBitmaps[slot]?.Dispose();
                    }
                    catch
                    {
                    }
                    // Both slot arrays are cleared before creation, so a failure leaves the slot
                    // empty rather than paired with a disposed bitmap.
                    _feedBitmaps[slot] = null;
                    _feedBitmapSurfaces[slot] = null;
                    try
                    {
                        _feedBitmaps[slot] = CanvasBitmap.CreateFromDirect3D11Surface(_renderDevice, feedSurface);
                        _feedBitmapSurfaces[slot] = feedSurface;
                    }
                    catch (Exception)
                    {
                        // Falls through to the CPU path below if no bitmap is available.
                    }
                }
                // The slot is recorded even when its bitmap failed to build; frameBitmap is then
                // null and the CPU path below runs.
                _lastDrawnSlot = slot;
                frameBitmap = _feedBitmaps[slot];
                usedGpuBitmap = frameBitmap is not null;
            }
            else if (_lastDrawnSlot >= 0)
            {
                // No new slot this tick: re-present the slot last drawn.
                frameBitmap = _feedBitmaps[_lastDrawnSlot];
                usedGpuBitmap = frameBitmap is not null;
            }
        }

        if (frameBitmap is null && _renderDevice is not null)
        {
            // CPU fallback path: upload the raw SoftwareBitmap straight into Win2D. Still colour
            // filtered downstream.
            var soft = System.Threading.Interlocked.Exchange(ref _pendingSoftwareFrame, null);
            if (soft is not null)
            {
                try
                {
                    _cpuFeedBitmap?.Dispose();
                }
                catch
                {
                }

                _cpuFeedBitmap = CanvasBitmap.CreateFromSoftwareBitmap(_renderDevice, soft);
                // The SoftwareBitmap is released right after upload; the CanvasBitmap holds the
                // pixels on the device.
                soft.Dispose();
            }
            frameBitmap = _cpuFeedBitmap;
        }
        // True only when this tick's frame came from a converter slot.
        _gpuPipeActive = usedGpuBitmap;

        // With no frame from either path, the target is cleared to black and presented, so stale
        // content isn't left on screen.
        if (frameBitmap is null)
        {
            // The session is closed before presenting; Present refuses a target with a session open.
            using (BeginFrameSession(Color.FromArgb(255, 0, 0, 0))) { }
            PresentFrame();
            return;
        }

        UpdateAmbientPass();
        // Only a converter frame can be composited: RenderCompositedFrame reads the converter's slots.
        if (usedGpuBitmap && _diagRawComposite && _diagRawChain && _rawSurface is not null)
        {
            _lastFrameDraw = "vp";
            RenderCompositedFrame();
            return;
        }
        _lastFrameDraw = "d2d";
        long colorFxStart = Stopwatch.GetTimestamp();
        ICanvasImage filteredImage = ApplyColorEffects(frameBitmap);
        _lastColorFxMs = (Stopwatch.GetTimestamp() - colorFxStart) * 1000.0 / Stopwatch.Frequency;

        // Black background; the ambient pass draws its backdrop under the video in this same session.
        long acquireStart = Stopwatch.GetTimestamp();
        long drawCallsStart = 0;
        using (var ds = BeginFrameSession(Color.FromArgb(255, 0, 0, 0)))
        {
            _lastAcquireMs = (Stopwatch.GetTimestamp() - acquireStart) * 1000.0 / Stopwatch.Frequency;

            drawCallsStart = Stopwatch.GetTimestamp();
            var canvas = new Rect(0, 0, _swapChainW, _swapChainH);
            var size = frameBitmap.Size;

            // _lastAmbientDraw records which backdrop ran: "ours" or "ours-mag" from the prepared
            // pass, "graph" from the filtered-image fallback (used only when the raw chain is
            // off), "none", or "off".
            if (AmbientBlurEnabled && _diagBlur)
            {
                long ambientStart = Stopwatch.GetTimestamp();
                if (_ambientPassReady)
                {
                    DrawAmbientBitmap(ds, canvas);
                    _lastAmbientDraw = _ambientPass.DrawnUpscaled ? "ours" : "ours-mag";
                }
                else if (!_diagRawChain)
                {
                    // Fallback: build the ambient backdrop from the filtered frame image.
                    DrawAmbientBackground(ds, filteredImage, size, canvas);
                    _lastAmbientDraw = "graph";
                }
                else
                {
                    _lastAmbientDraw = "none";
                }
                NotePhaseCost(ref _ambientWorstMs, ambientStart);
                _lastAmbientMs = (Stopwatch.GetTimestamp() - ambientStart) * 1000.0 / Stopwatch.Frequency;
            }
            else
            {
                _lastAmbientMs = 0;
                _lastAmbientDraw = "off";
            }

            // Fits the video inside the canvas and never upscales. For example, 1920x1080 on
            // 1280x720 gives min(1, 0.667, 0.667) = 0.667, so it fills the canvas exactly. A
            // 640x480 video on 1280x720 gives scale 1 and is centred at (320, 120).
            float scale = (float)Math.Min(1d, Math.Min(_swapChainW / size.Width, _swapChainH / size.Height));
            float dw = (float)(size.Width * scale);
            float dh = (float)(size.Height * scale);
            var dest = new Rect((_swapChainW - dw) / 2f, (_swapChainH - dh) / 2f, dw, dh);
            var src = new Rect(0, 0, size.Width, size.Height);
            long videoStart = Stopwatch.GetTimestamp();
            // CheapVideoScale trades the high-quality cubic filter for linear filtering.
            ds.DrawImage(filteredImage, dest, src, 1.0f,
                CheapVideoScale ? CanvasImageInterpolation.Linear : CanvasImageInterpolation.HighQualityCubic);
            _lastVideoMs = (Stopwatch.GetTimestamp() - videoStart) * 1000.0 / Stopwatch.Frequency;

            long statsStart = Stopwatch.GetTimestamp();
            DrawNotice(ds, _swapChainW);
            DrawStats(ds);
            _lastStatsMs = (Stopwatch.GetTimestamp() - statsStart) * 1000.0 / Stopwatch.Frequency;
            _lastDrawCallsMs = (Stopwatch.GetTimestamp() - drawCallsStart) * 1000.0 / Stopwatch.Frequency;
        }

        // Computed as in the synthetic path and clamped at zero for the same reason.
        _lastSessionCloseMs = (Stopwatch.GetTimestamp() - drawCallsStart) * 1000.0 / Stopwatch.Frequency - _lastDrawCallsMs;
        if (_lastSessionCloseMs < 0)
        {
            _lastSessionCloseMs = 0;
        }

        long presentStart = Stopwatch.GetTimestamp();
        PresentFrame();
        NotePhaseCost(ref _presentWorstMs, presentStart);
        _lastPresentMs = (Stopwatch.GetTimestamp() - presentStart) * 1000.0 / Stopwatch.Frequency;
        _lastConvertMs = 0;
        _lastConvCopyMs = 0;
        _lastConvHashMs = 0;
        _lastConvUploadMs = 0;
        _lastConvBltMs = 0;
    }

    // --- Swap chain lifecycle ------------------------------------------------------

    /// <summary>
    /// Milliseconds since the swap chain was last resized, or <see cref="double.MaxValue"/> if it never was.
    /// </summary>
    private double MillisecondsSinceResize()
    {
        // A zero stamp means no resize has happened yet; MaxValue makes any "more than 400 ms"
        // test pass.
        if (_lastSwapChainResizeTicks == 0)
        {
            return double.MaxValue;
        }
        return (Stopwatch.GetTimestamp() - _lastSwapChainResizeTicks) * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Runs cheap checks first and returns without locking when the targets are current. Otherwise
    /// it takes _drawLock with a short timeout and runs EnsureRenderTargetsCore. A timed-out wait
    /// increments _ensureSkips and leaves the work to a later call. Worst wait and build times are
    /// kept for diagnostics.
    /// </summary>
    private void EnsureRenderTargets()
    {
        Interlocked.Increment(ref _ensureCalls);
        if (FeedPanel is null || _closed)
        {
            return;
        }

        // A new target is needed when there is no swap chain and no raw surface is serving the
        // raw-chain mode.
        bool createNew = (_swapChain is null) && (!_diagRawChain || _rawSurface is null);
        // The device has changed when the swap chain belongs to a device other than _renderDevice,
        // or, with only a raw surface, when its device differs from the converter's.
        bool deviceChanged = (_swapChain is not null && !ReferenceEquals(_swapChain.Device, _renderDevice)) ||
                             (_swapChain is null && _rawSurface is not null &&
                              !ReferenceEquals(_rawSurface.Device, _nv12Converter.Device));
        // While this stays true, every call takes the lock and runs the core, so
        // TryUpgradeRenderDevice retries until it succeeds or gives up.
        bool shouldUpgradeDevice = _usingSharedRenderDevice && !_gpuInitExhausted;
        // DPI is 96 times the XAML rasterization scale. At scale 1.5 that is 144, which differs
        // from a stored 96 by more than the 0.01 tolerance.
        bool dpiChanged = Math.Abs((96f * (float)((RootGrid ?? (Microsoft.UI.Xaml.UIElement)FeedPanel).XamlRoot?.RasterizationScale
                                                ?? 1.0)) - _panelDpi) > 0.01f;

        bool sizeChanged = false;
        if (!createNew)
        {
            int panelW;
            int panelH;
            if (_diagVideoWindow && _videoWindow is not null && _videoWindow.IsAlive)
            {
                panelW = _videoWindow.ClientWidth;
                panelH = _videoWindow.ClientHeight;
            }
            else
            {
                panelW = (int)Math.Round(FeedPanel.ActualWidth);
                panelH = (int)Math.Round(FeedPanel.ActualHeight);
            }
            // Both sides must exceed 1 px, the rounded sizes must differ, and 400 ms must have
            // passed since the last resize. A panel 1279.6 wide rounds to 1280 and doesn't count
            // as a change against a 1280 chain.
            sizeChanged = panelW > 1 && panelH > 1 && (panelW != (int)Math.Round(_swapChainW) || panelH != (int)Math.Round(_swapChainH))
                && MillisecondsSinceResize() > 400;
        }

        bool rawSurfaceMissing = _diagRawChain && _diagVideoWindow && _rawSurface is null;
        // A missing raw surface is retried at most twice a second, not every present tick.
        if (rawSurfaceMissing)
        {
            long now = Stopwatch.GetTimestamp();
            if ((now - _lastRawSurfaceTryTicks) * 1000.0 / Stopwatch.Frequency < 500)
            {
                return;
            }
            // The stamp moves only when an attempt goes ahead, so retries stay at least 500 ms
            // apart.
            _lastRawSurfaceTryTicks = now;
        }
        if (!createNew && !deviceChanged && !shouldUpgradeDevice && !dpiChanged && !sizeChanged && !rawSurfaceMissing)
        {
            return;
        }

        // A rebuild may wait longer for the draw lock than a plain DPI or device refresh.
        bool shouldRebuild = createNew || deviceChanged || sizeChanged || rawSurfaceMissing;
        long waitStart = Stopwatch.GetTimestamp();
        if (shouldRebuild)
        {
            // A rebuild waits up to 30 ms for the lock; a DPI or device refresh
            // waits only 5 ms. Both count a skip and retry on a later call.
            if (!Monitor.TryEnter(_drawLock, 30))
            {
                Interlocked.Increment(ref _ensureSkips);
                return;
            }
        }
        else if (!Monitor.TryEnter(_drawLock, 5))
        {
            Interlocked.Increment(ref _ensureSkips);
            return;
        }
        double waitedMs = (Stopwatch.GetTimestamp() - waitStart) * 1000.0 / Stopwatch.Frequency;
        // Only the longest wait is kept.
        if (waitedMs > _worstEnsureWaitMs)
        {
            _worstEnsureWaitMs = waitedMs;
        }

        long buildStart = Stopwatch.GetTimestamp();
        try
        {
            // The lock is released in finally even if the core throws, and the build time is still
            // recorded.
            EnsureRenderTargetsCore();
        }
        finally
        {
            Monitor.Exit(_drawLock);
            double buildMs = (Stopwatch.GetTimestamp() - buildStart) * 1000.0 / Stopwatch.Frequency;
            if (buildMs > _worstEnsureTargetsMs)
            {
                _worstEnsureTargetsMs = buildMs;
            }
            if (buildMs > _ensureWorstEverMs)
            {
                _ensureWorstEverMs = buildMs;
            }
        }
    }

    /// <summary>
    /// Expects _drawLock to be held, as EnsureRenderTargets does. The order matters: DPI is
    /// refreshed first, then the device upgrade is tried, and the method stops if the upgrade is
    /// still pending. After that it retires a swap chain left on an old device, then handles the
    /// raw-chain path or creates a swap chain, and otherwise resizes the existing chain.
    /// </summary>
    private void EnsureRenderTargetsCore()
    {
        // Stored first so ResizeBuffers and CreateSwapChain use the current DPI, and the next
        // dpiChanged check compares against it.
        _panelDpi = 96f * (float)((RootGrid ?? (Microsoft.UI.Xaml.UIElement)FeedPanel).XamlRoot?.RasterizationScale ?? 1.0);
        TryUpgradeRenderDevice();

        // While the device upgrade is still pending, build nothing on the shared device.
        if (_usingSharedRenderDevice && !_gpuInitExhausted)
        {
            return;
        }

        // The render device changed since the swap chain was created.
        if (_swapChain is not null && !ReferenceEquals(_swapChain.Device, _renderDevice))
        {
            // Retire, don't Dispose: a draw session for the old device may still be running.
            _retiredSwapChain = _swapChain;
            _swapChain = null;
        }

        if (_swapChain is null)
        {
            if (_diagRawChain && _rawSurface is not null && _rawSurface.IsWindowOwned)
            {
                // With the video window gone, the raw surface and its target are freed. The next
                // EnsureRenderTargets call then sees no target and goes through CreateSwapChain.
                if (_videoWindow is null || !_videoWindow.IsAlive)
                {
                    _rawSurface.Dispose();
                    _rawSurface = null;
                    DisposeRawTarget();
                    return;
                }
                var chainDevice = _nv12Converter.Device;
                if (chainDevice is not null && !ReferenceEquals(_rawSurface.Device, chainDevice))
                {
                    // A rebuild is requested once per new converter device, tracked by
                    // _rawChainRebuildDevice, so repeated calls don't queue repeated requests.
                    if (!ReferenceEquals(_rawChainRebuildDevice, chainDevice))
                    {
                        _rawChainRebuildDevice = chainDevice;
                        RequestPipelineRebuild();
                    }
                    return;
                }

                int wantedW = _videoWindow?.ClientWidth ?? 0;
                int wantedH = _videoWindow?.ClientHeight ?? 0;
                if (wantedW > 1 && wantedH > 1 && (wantedW != _rawSurface.Width || wantedH != _rawSurface.Height))
                {
                    // The size fields take the window's size before the resize is attempted, so
                    // they hold it even if the resize fails.
                    _swapChainW = wantedW;
                    _swapChainH = wantedH;
                    string rawError;
                    if (_rawSurface.ResizeForWindow(wantedW, wantedH, out rawError))
                    {
                        Volatile.Write(ref _lastRawChainResizeTicks, Stopwatch.GetTimestamp());
                        EnsureRawTarget(); // (Re)bind the compositor's target to the new size now.
                    }
                    else
                    {
                        // A failed in-place resize falls back to rebuilding the whole pipeline.
                        RequestPipelineRebuild();
                    }
                }
                return;
            }
            CreateSwapChain();
            return;
        }

        // The existing chain is compared to the panel in whole pixels after rounding, under the
        // same 400 ms spacing as EnsureRenderTargets.
        var panelW = (float)FeedPanel.ActualWidth;
        var panelH = (float)FeedPanel.ActualHeight;
        int panelPxW = (int)Math.Round(panelW);
        int panelPxH = (int)Math.Round(panelH);
        int swapPxW = (int)Math.Round(_swapChainW);
        int swapPxH = (int)Math.Round(_swapChainH);
        long now = Stopwatch.GetTimestamp();
        double msSinceResize = (now - _lastSwapChainResizeTicks) * 1000.0 / Stopwatch.Frequency;
        if (panelPxW > 1 && panelPxH > 1 && (panelPxW != swapPxW || panelPxH != swapPxH) &&
            msSinceResize > 400)
        {
            // The resize stamp is set even if ResizeBuffers throws, so a failing resize is retried
            // no more often than every 400 ms. The size is recorded only once the buffers have it.
            _lastSwapChainResizeTicks = now;
            try
            {
                // Keeps two buffers and the format used at creation, at the DPI refreshed above.
                _swapChain.ResizeBuffers(panelW, panelH, _panelDpi, SwapChainFormat, 2);
                _swapChainW = panelW;
                _swapChainH = panelH;
                // The chain is reassigned to the panel after its buffers change.
                FeedPanel.SwapChain = _swapChain;
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Falls back to the shared Win2D device when none is set, and uses 1280x720 when the panel
    /// hasn't been laid out yet. It frees the ambient resources, then tries the window-owned raw
    /// chain before building a CanvasSwapChain for the panel.
    /// </summary>
    private void CreateSwapChain()
    {
        if (FeedPanel is null)
        {
            return;
        }
        _renderDevice ??= CanvasDevice.GetSharedDevice();

        _swapChainW = (float)FeedPanel.ActualWidth;
        _swapChainH = (float)FeedPanel.ActualHeight;
        if (_swapChainW < 1 || _swapChainH < 1)
        {
            _swapChainW = 1280;
            _swapChainH = 720;
        }

        DisposeAmbientResources();

        // When the raw surface is available, no CanvasSwapChain is created and _swapChain stays
        // null.
        if (_diagRawChain && EnsureRawSurface())
        {
            // The window-owned raw chain presents the video; detach any swap chain from the panel.
            if (_diagVideoWindow && FeedPanel is not null && FeedPanel.SwapChain is not null)
            {
                FeedPanel.SwapChain = null;
            }
            EnsureRawTarget(); // Size-specific texture the compositor renders into.
            return;
        }
        if (_diagVideoWindow && _videoWindow is not null && _videoWindow.IsAlive)
        {
            // Leave a live video window alone; the raw chain is retried later.
            return;
        }
        // Not using (or failed to create) the raw chain -- release its resources before the
        // SwapChainPanel path below.
        DisposeRawTarget();
        if (_rawSurface is not null)
        {
            _rawSurface.Dispose();
            _rawSurface = null;
        }
        // Building into a local means a failure leaves _swapChain null and lets the half-built
        // chain be disposed.
        CanvasSwapChain? newSwapChain = null;
        try
        {
            newSwapChain = new CanvasSwapChain(
                _renderDevice,
                _swapChainW,
                _swapChainH,
                _panelDpi,
                SwapChainFormat,
                2,
                CanvasAlphaMode.Premultiplied);
            FeedPanel.SwapChain = newSwapChain;
            _swapChain = newSwapChain;
            // The new chain is in place, so the retired one can be released now.
            _retiredSwapChain?.Dispose();
            _retiredSwapChain = null;
        }
        catch (Exception)
        {
            try
            {
                newSwapChain?.Dispose();
            }
            catch
            {
            }
            try
            {
                _retiredSwapChain?.Dispose();
            }
            catch
            {
            }
            _retiredSwapChain = null;
            SetStatus(VideoStatusText, "Could not create the display surface.", StatusKind.Error);
        }
    }

    /// <summary>
    /// Once the first frame gives the real video dimensions/format, replaces the shared Win2D
    /// device with one wrapping the converter's own Direct3D 11 device. Gives up after a fixed
    /// number of attempts.
    /// </summary>
    private void TryUpgradeRenderDevice()
    {
        // Does nothing once upgraded or given up, and waits until a frame has supplied a positive
        // size. Attempts are counted only when a size is available, and five failed attempts set
        // _gpuInitExhausted. EnsureRenderTargetsCore then stops waiting and builds on the shared
        // device.
        if (!_usingSharedRenderDevice || _gpuInitExhausted)
        {
            return;
        }
        // Snapshot the last frame's dimensions and format once.
        int videoWidth = _lastFrameWidth;
        int videoHeight = _lastFrameHeight;
        int pixelFormatCode = _lastFramePixelFormatCode;
        if (videoWidth <= 0 || videoHeight <= 0)
        {
            return;
        }
        _gpuInitAttempts++;

        // && binds tighter than ?:, so the device is wrapped only when Initialize succeeds and the
        // converter exposes a device.
        CanvasDevice? upgrade = _nv12Converter.Initialize(
            videoWidth, videoHeight, Nv12ToBgraConverter.ToDxgiFormat((BitmapPixelFormat)pixelFormatCode)) &&
            _nv12Converter.Device is not null
                ? CreateCanvasDeviceFromD3D(_nv12Converter.Device)
                : null;

        if (upgrade is null)
        {
            if (_gpuInitAttempts >= 5)
            {
                _gpuInitExhausted = true;
                SetStatus(VideoStatusText, "Hardware color conversion isn't available on this GPU/driver; using the slower CPU path.", StatusKind.Error);
            }
            return;
        }

        // Once the device changes, the next EnsureRenderTargets sees the swap chain on the old
        // device, and the core retires and recreates it.
        _renderDevice = upgrade;
        _usingSharedRenderDevice = false;
    }

    /// <summary>
    /// Wraps a raw ID3D11Device in Win2D's CanvasDevice via its IDXGIDevice and
    /// WinRT.MarshalInterface.
    /// </summary>
    private CanvasDevice? CreateCanvasDeviceFromD3D(Vortice.Direct3D11.ID3D11Device d3dDevice)
    {
        // Wraps the D3D device for Win2D: ID3D11Device, then IDXGIDevice, then WinRT
        // IDirect3DDevice, then CanvasDevice. Any failure returns null, which
        // TryUpgradeRenderDevice counts as a failed attempt.
        try
        {
            using var dxgiDevice = d3dDevice.QueryInterface<Vortice.DXGI.IDXGIDevice>();
            nint devicePtr;
            int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out devicePtr);
            if (hr < 0 || devicePtr == IntPtr.Zero)
            {
                return null;
            }
            var winrtDevice = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>
                .FromAbi(devicePtr);
            // The wrapper holds its own reference; the one the native call returned is released.
            System.Runtime.InteropServices.Marshal.Release(devicePtr);
            return CanvasDevice.CreateFromDirect3D11Device(winrtDevice);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Passing true keeps the system and display awake until the call is made again with false. The
    /// state belongs to the calling thread, so enable and release should come from the same thread.
    /// Failures are ignored.
    /// </summary>
    private void PreventSleepWhileCapturing(bool enable)
    {
        try
        {
            // ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED, or ES_CONTINUOUS alone to release.
            SetThreadExecutionState(enable ? 0x80000003u : 0x80000000u);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Starts a background thread for the emergency quit hotkey loop, so the thread doesn't keep
    /// the process alive at exit. Each call starts a new thread and overwrites _quitHotkeyThread.
    /// </summary>
    private void StartEmergencyQuitHotkey()
    {
        _quitHotkeyThread = new Thread(EmergencyQuitHotkeyLoop)
        {
            IsBackground = true,
            Name = "PlaythruEmergencyQuit"
        };
        _quitHotkeyThread.Start();
    }
}
