/*
 * Shows decoded video on a raw swap-chain surface in one of two ways. The simple path copies the
 * converter's newest output texture, centred, straight into the back buffer. The composited path
 * draws into an off-screen Win2D target at the swap chain's size: ambient background, filtered or
 * unfiltered video, optional colour effects and overlays. That target is then copied into the back
 * buffer, a throttled pixel probe samples the result, and the frame is presented. Composited
 * frames that fail feed two escalating recovery paths, one requesting a pipeline rebuild and one
 * first bypassing the effect chain, and a good frame resets both. Pointer-idle tracking and a
 * throttled state summary serve the separate video window.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Windows.Devices.Enumeration;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT;
using Windows.Foundation;
using Windows.System;
using VirtualKey = Windows.System.VirtualKey;

namespace Playthru;

[System.Diagnostics.CodeAnalysis.SuppressMessage(
    "Microsoft.Maintainability",
    "CA1506:Avoid excessive class coupling",
    Justification = "XAML partial code-behind.")]
public sealed partial class MainWindow : Window
{
    // --- Video windows ------------------------------------------------------

    // Hides the pointer over the video window once it has rested for three seconds,
    // and shows it again on the first move.
    private void TrackPointerIdle()
    {
        VideoWindow video = _videoWindow;
        // When tracking does not apply (no live window, diagnostics off or window hidden), a
        // pointer hidden earlier is shown again so it is not left invisible; video may be null
        // here, hence the null-conditional call.
        if (video == null || !video.IsAlive || !_diagVideoWindow || _videoWindowHidden)
        {
            if (_pointerHidden)
            {
                _pointerHidden = false;
                video?.ApplyCursor(false);
            }

            return;
        }

        // If the screen position cannot be read, the stored position and timer are left untouched
        // and the next call tries again.
        if (!GetCursorPos(out POINT cursor))
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        // Zero ticks means no baseline yet, so the first call only records the position and the
        // idle time counts from that moment.
        if (_lastPointerMoveTicks == 0)
        {
            _lastPointerMoveTicks = now;
            _lastPointerX = cursor.X;
            _lastPointerY = cursor.Y;
            return;
        }

        // Any movement restarts the idle timer and shows the pointer again if it was hidden.
        if (cursor.X != _lastPointerX || cursor.Y != _lastPointerY)
        {
            _lastPointerX = cursor.X;
            _lastPointerY = cursor.Y;
            _lastPointerMoveTicks = now;
            if (_pointerHidden)
            {
                _pointerHidden = false;
                video.ApplyCursor(false);
            }

            return;
        }

        // Once hidden, nothing more happens until the position changes.
        if (_pointerHidden)
        {
            return;
        }

        // Elapsed ticks divided by Stopwatch.Frequency gives seconds; with a frequency of
        // 10,000,000, an unchanged position for 30,000,000 ticks is 3.0 s and hides the pointer.
        if ((double)(now - _lastPointerMoveTicks) / Stopwatch.Frequency >= 3.0)
        {
            _pointerHidden = true;
            video.ApplyCursor(true);
        }
    }

    // Records a one-line summary of the video window and its chain. The summary is only
    // refreshed when its shape (everything but the pixel readout) changes, or every five seconds.
    private void LogVideoWindowState()
    {
        // Nothing is built unless video-window diagnostics are on and crash-handler output is
        // echoed to the debugger.
        if (!_diagVideoWindow || !CrashHandler.EchoToDebugger)
        {
            return;
        }

        VideoWindow video = _videoWindow;
        RawVideoSurface surface = _rawSurface;
        string probe = _probeText;
        // A negative value means no scale has been measured since the target was last disposed,
        // and it prints as "-".
        int scaleThousandths = Volatile.Read(ref _probeScaleThousandths);

        // The pixel readout must stay the last piece of the string, because the shape below is
        // found by cutting exactly that many characters off the end.
        string state =
            "VIDEO alive " + (video != null && video.IsAlive) +
            " shown " + (video != null && video.IsVisible) +
            " overlay " + (_videoWindowOverlayReason.Length == 0 ? "none" : _videoWindowOverlayReason) +
            " covered " + (video != null && video.IsCovered) +
            " z " + (video != null ? video.SiblingSummary() : "-") +
            " raises " + _videoWindowRaises +
            " client " + (video?.ClientWidth ?? 0) + "x" + (video?.ClientHeight ?? 0) +
            " chain " + (surface != null ? surface.Width + "x" + surface.Height : "-") +
            (surface != null ? (surface.IsWindowOwned ? " window" : " panel") : "") +
            " target " + _rawTargetWidth + "x" + _rawTargetHeight +
            " present " + (_lastPresentSkipped ? "SKIPPED" : "sent") +
            " chain " + (_chainedFilters.Length == 0 ? "none yet" : _chainedFilters) +
            " scale " + (scaleThousandths < 0 ? "-" : (scaleThousandths / 1000d).ToString("0.000")) +
            " pixels " + (probe.Length == 0 ? "none yet" : probe);

        // For example, a 200-character summary whose probe text is 60 characters gives a
        // 140-character shape, so changing pixel values alone never counts as a change. While
        // probe is empty the shape ends in "none yet", so the first real readout does count.
        string shape = state.Substring(0, state.Length - probe.Length);
        long now = Stopwatch.GetTimestamp();
        // Ticks times 1000 over the frequency gives milliseconds; an unchanged shape recorded less
        // than 5000 ms ago is skipped.
        if (string.Equals(shape, _lastVideoWindowShape, StringComparison.Ordinal) &&
            (now - _lastVideoWindowStateTicks) * 1000d / Stopwatch.Frequency < 5000d)
        {
            return;
        }

        // Both the shape and the full summary are kept, and the timestamp restarts the five-second
        // window.
        _lastVideoWindowShape = shape;
        _lastVideoWindowState = state;
        _lastVideoWindowStateTicks = now;
    }

    public string CompositeSizeSummary()
    {
        // The swap-chain size is printed with the "0" format, so fractional sizes are rounded for
        // display.
        return $"window {_swapChainW:0}x{_swapChainH:0} target {_rawTargetWidth}x{_rawTargetHeight}";
    }

    // (Re)creates the off-screen render target at the swap chain's size: a D3D11 texture
    // shared with Win2D through its DXGI surface.
    private bool EnsureRawTarget()
    {
        // Both the converter's Direct3D device and the Win2D device are needed; without either,
        // nothing is created and callers treat false as a failed frame.
        ID3D11Device device = _nv12Converter.Device;
        CanvasDevice canvasDevice = _renderDevice;
        if (device == null || canvasDevice == null)
        {
            return false;
        }

        // The swap-chain size is truncated to whole pixels; a zero or negative size in either
        // direction has nothing to allocate.
        int width = (int)_swapChainW;
        int height = (int)_swapChainH;
        if (width < 1 || height < 1)
        {
            return false;
        }

        // A target of the right size is reused, so calling this every frame is cheap and only a
        // size change reallocates.
        if (_rawTarget != null && _rawTargetWidth == width && _rawTargetHeight == height)
        {
            return true;
        }

        // The old target, probe staging texture, filtered texture and menu-preview target are all
        // released before the new texture is made.
        DisposeRawTarget();
        try
        {
            // Single-mip, non-multisampled BGRA texture, bindable both as a render target and as a
            // shader resource; RenderCompositedFrame later copies it whole into the back buffer
            // with CopyResource, which requires matching dimensions.
            var description = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };
            _rawTargetTexture = device.CreateTexture2D(description);

            using (Vortice.DXGI.IDXGISurface dxgiSurface = _rawTargetTexture.QueryInterface<Vortice.DXGI.IDXGISurface>())
            {
                // A negative HRESULT or a null pointer means no WinRT surface was made; the
                // texture just created is released and the sizes stay zero.
                if (CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out nint surfacePointer) < 0 ||
                    surfacePointer == IntPtr.Zero)
                {
                    DisposeRawTarget();
                    return false;
                }

                Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface =
                    MarshalInterface<Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface>.FromAbi(surfacePointer);
                // The wrapper holds its own reference; the one the native call returned is released.
                Marshal.Release(surfacePointer);
                // At 96 DPI one device-independent pixel equals one physical pixel, so drawing
                // coordinates on this target are in pixels.
                _rawTarget = CanvasRenderTarget.CreateFromDirect3D11Surface(canvasDevice, surface, 96f);
                _rawTargetWidth = width;
                _rawTargetHeight = height;
                // A new target means any cached ambient graph refers to old resources, so it is
                // marked stale.
                InvalidateAmbientGraph();
                return true;
            }
        }
        catch (Exception)
        {
            // Any exception leaves no target at all, with both sizes zero, so the next call starts
            // over.
            DisposeRawTarget();
            return false;
        }
    }

    private void InvalidateAmbientGraph()
    {
        // NaN compares unequal to every value, itself included, so any equality check against
        // these cached parameters fails until they are set again.
        _ambientGraphSource = null;
        _ambientGraphBlurSpread = float.NaN;
        _ambientGraphDarken = float.NaN;
    }

    private void DisposeAmbientResources()
    {
        // Each effect is disposed in its own try so a failing Dispose cannot stop the rest from
        // being released.
        try
        {
            _ambientScaleEffect?.Dispose();
        }
        catch
        {
        }

        try
        {
            _ambientBlurEffect?.Dispose();
        }
        catch
        {
        }

        try
        {
            _ambientDarkenEffect?.Dispose();
        }
        catch
        {
        }

        _ambientScaleEffect = null;
        _ambientBlurEffect = null;
        _ambientDarkenEffect = null;
        _ambientPass.Dispose();
        DisposeAmbientBitmap();
        // Clearing the ready flag stops RenderCompositedFrame from using the ambient pass's upload
        // texture as a background.
        _ambientPassReady = false;
        InvalidateAmbientGraph();
    }

    private void DisposeRawTarget()
    {
        try
        {
            // The Win2D target wraps the texture's surface, so it is disposed first.
            _rawTarget?.Dispose();
        }
        catch
        {
        }

        try
        {
            _rawTargetTexture?.Dispose();
        }
        catch
        {
        }

        _rawTarget = null;
        _rawTargetTexture = null;
        _rawTargetWidth = 0;
        _rawTargetHeight = 0;

        try
        {
            _probeTexture?.Dispose();
        }
        catch
        {
        }

        // Dropping the staging texture also clears the pending flag, so a readback is never
        // attempted on a texture that no longer exists.
        _probeTexture = null;
        _probePending = false;
        // The detail history restarts empty and -1 is published, so readers see "no value" rather
        // than an average from the old target.
        _detailHistoryCount = 0;
        _detailHistoryIndex = 0;
        Volatile.Write(ref _probeDetailTenths, -1);
        Volatile.Write(ref _probeScaleThousandths, -1);
        DisposeFilteredTexture();

        try
        {
            _menuPreviewTarget?.Dispose();
        }
        catch
        {
        }

        _menuPreviewTarget = null;
    }

    private CanvasDrawingSession BeginFrameSession(Windows.UI.Color clearColor)
    {
        // The caller owns the returned session and must dispose it. A target session is cleared
        // explicitly here, while the swap-chain overload clears with the colour it is given.
        CanvasRenderTarget target = _rawTarget;
        if (target != null)
        {
            CanvasDrawingSession session = target.CreateDrawingSession();
            session.Clear(clearColor);
            return session;
        }

        return _swapChain.CreateDrawingSession(clearColor);
    }

    // Copies the newest converted frame, centred, straight into the surface's back buffer.
    private void RenderRawFrame()
    {
        RawVideoSurface surface = _rawSurface;
        Nv12ToBgraConverter converter = _nv12Converter;
        ID3D11Device device = converter.Device;
        // Without a surface, a device or a ready converter, nothing is copied or presented.
        if (surface == null || device == null || !converter.Ready)
        {
            return;
        }

        // The converter's most recently published output slot is read with Volatile.Read before
        // fetching its texture.
        ID3D11Texture2D frame = converter.GetOutputTexture(Volatile.Read(ref _newestConvertedSlot));
        if (frame == null)
        {
            // A missing output texture only sets the warning flag; nothing is presented for this
            // call.
            _rawFrameWarned = true;
            return;
        }

        // Centring offsets clamp at zero. For example, a 1920-wide surface and a 1280-wide frame
        // give left = 320.
        int left = Math.Max(0, (surface.Width - _lastFrameWidth) / 2);
        int top = Math.Max(0, (surface.Height - _lastFrameHeight) / 2);
        try
        {
            using (ID3D11Texture2D backBuffer = surface.GetBackBuffer())
            {
                if (backBuffer == null)
                {
                    return;
                }

                CanvasDevice canvasDevice = _renderDevice;
                if (canvasDevice != null)
                {
                    // Holding the Win2D device lock keeps this immediate-context copy from
                    // overlapping Win2D's own use of the device.
                    using (canvasDevice.Lock())
                    {
                        device.ImmediateContext.CopySubresourceRegion(backBuffer, 0, (uint)left, (uint)top, 0, frame, 0, null);
                    }
                }
                else
                {
                    device.ImmediateContext.CopySubresourceRegion(backBuffer, 0, (uint)left, (uint)top, 0, frame, 0, null);
                }
            }
        }
        catch (Exception)
        {
            // If the copy throws, Present is skipped so a half-written back buffer is not shown.
            return;
        }

        surface.Present();
    }

    // At most four times a second, copies a handful of pixels from the presented back buffer
    // into a staging row: five single samples (ambient small/window textures, corner, video
    // edge, centre) followed by sixteen horizontal runs across the video area. The row is read
    // back on the next pass so the GPU is never waited on.
    private void ProbeBackBuffer(ID3D11Device device, ID3D11Texture2D backBuffer, int width, int height, int videoLeft)
    {
        long now = Stopwatch.GetTimestamp();
        // The probe runs at most once per quarter second and is skipped on surfaces under 40
        // pixels in either direction, where the fixed sample positions would not fit.
        if (now < _probeNextTicks || width < 40 || height < 40)
        {
            return;
        }

        _probeNextTicks = now + Stopwatch.Frequency / 4;
        try
        {
            if (_probeTexture == null)
            {
                // The staging row must hold 5 single samples plus 16 runs of ProbeRunLength pixels
                // (5 + 16 × ProbeRunLength = 1029). Staging usage with CPU read access lets
                // ReadProbe map it.
                var description = new Texture2DDescription
                {
                    Width = 1029,
                    Height = 1,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Vortice.DXGI.Format.B8G8R8A8_UNorm,
                    SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                    Usage = ResourceUsage.Staging,
                    BindFlags = BindFlags.None,
                    CPUAccessFlags = CpuAccessFlags.Read,
                    MiscFlags = ResourceOptionFlags.None
                };
                _probeTexture = device.CreateTexture2D(description);
            }

            ID3D11DeviceContext context = device.ImmediateContext;
            // The copies issued on the previous pass are read first. If they cannot be read yet,
            // pending stays set and the copies below overwrite the row.
            if (_probePending && ReadProbe(context))
            {
                _probePending = false;
            }

            // The edge sample sits 8 pixels inside the video's left edge, clamped to stay inside
            // the surface.
            int edgeX = Math.Clamp(videoLeft + 8, 1, width - 2);
            int middleX = width / 2;
            int middleY = height / 2;
            ID3D11Texture2D smallTexture = _ambientPass.SmallTexture;
            ID3D11Texture2D windowTexture = _ambientPass.WindowTexture;
            // Columns 0 and 1 sample the ambient pass's textures at (5, 5) when they exist,
            // otherwise the back buffer at (8, 8); columns 2 to 4 are the corner, video-edge and
            // centre samples.
            int smallAt = smallTexture != null ? 5 : 8;
            int windowAt = windowTexture != null ? 5 : 8;
            Sample(context, 0, smallTexture ?? backBuffer, smallAt, smallAt);
            Sample(context, 1, windowTexture ?? backBuffer, windowAt, windowAt);
            Sample(context, 2, backBuffer, 8, 8);
            Sample(context, 3, backBuffer, edgeX, 8);
            Sample(context, 4, backBuffer, middleX, middleY);

            Vortice.RawRect destination = _lastDestination;
            int destinationHeight = Math.Max(1, destination.Bottom - destination.Top);
            int destinationWidth = Math.Max(1, destination.Right - destination.Left);
            // Displayed width over source frame width, in thousandths; for example, a 960-pixel
            // destination for a 1920-pixel frame publishes 500, read as 0.500.
            Volatile.Write(
                ref _probeScaleThousandths,
                (int)Math.Round(destinationWidth * 1000d / Math.Max(1, _lastFrameWidth)));

            // Runs are centred horizontally on the video area and clamped so each run of
            // ProbeRunLength pixels lies fully inside the surface.
            int runX = Math.Clamp(
                (destination.Left + destination.Right) / 2 - ProbeRunLength / 2,
                0,
                Math.Max(0, width - ProbeRunLength));
            for (int row = 0; row < 16; row++)
            {
                // Rows sit at 1/17 to 16/17 of the video height; for a destination from 0 to 1080,
                // row 0 is at y = 63 and row 15 at y = 1016.
                int runY = Math.Clamp(destination.Top + destinationHeight * (row + 1) / 17, 0, height - 1);
                SampleRun(context, 5 + row * ProbeRunLength, backBuffer, runX, runY);
            }

            _probePending = true;
        }
        catch (Exception ex)
        {
            // An exception is surfaced through the probe text, which LogVideoWindowState includes
            // as the pixel readout.
            _probeText = "probe failed: " + ex.Message;
        }
    }

    private bool ReadProbe(ID3D11DeviceContext context)
    {
        try
        {
            // DoNotWait asks the map not to block on the GPU.
            context.Map(_probeTexture, 0, MapMode.Read, MapFlags.DoNotWait, out MappedSubresource mapped);
            if (mapped.DataPointer == IntPtr.Zero)
            {
                _probeText = "map returned no pointer";
                return false;
            }

            try
            {
                // 4116 bytes is the whole 1029-pixel row at 4 bytes per BGRA pixel.
                byte[] pixels = new byte[4116];
                Marshal.Copy(mapped.DataPointer, pixels, 0, pixels.Length);
                int detail = PublishDetail(MeasureDetailTenths(pixels));
                // Columns 0 to 4 are printed in order; each pixel's bytes are reversed from BGRA
                // to read as R,G,B.
                _probeText =
                    $"small {pixels[2]},{pixels[1]},{pixels[0]} window {pixels[6]},{pixels[5]},{pixels[4]} edge {pixels[10]},{pixels[9]},{pixels[8]} mid {pixels[14]},{pixels[13]},{pixels[12]} far {pixels[18]},{pixels[17]},{pixels[16]} detail {detail / 10d:0.0}";
            }
            finally
            {
                try
                {
                    // Unmapping in finally releases the staging row even when measuring or
                    // formatting throws.
                    context.Unmap(_probeTexture, 0);
                }
                catch
                {
                }
            }

            return true;
        }
        catch (Exception)
        {
            // False keeps the probe pending, so ProbeBackBuffer tries the read again on its next
            // pass.
            return false;
        }
    }

    private void Sample(ID3D11DeviceContext context, int column, ID3D11Texture2D backBuffer, int x, int y)
    {
        // The source box is half-open, so x to x + 1 and y to y + 1 is exactly one pixel, written
        // to the given column of the staging row.
        context.CopySubresourceRegion(_probeTexture, 0, (uint)column, 0, 0, backBuffer, 0, new Box(x, y, 0, x + 1, y + 1, 1));
    }

    private void SampleRun(ID3D11DeviceContext context, int column, ID3D11Texture2D backBuffer, int x, int y)
    {
        // Same as Sample, but copies ProbeRunLength pixels of one row; the caller's clamping keeps
        // the box inside the source.
        context.CopySubresourceRegion(_probeTexture, 0, (uint)column, 0, 0, backBuffer, 0, new Box(x, y, 0, x + ProbeRunLength, y + 1, 1));
    }

    // Root-mean-square luma step between neighbouring pixels of the sampled runs, in tenths.
    private static int MeasureDetailTenths(byte[] pixels)
    {
        long sumOfSquares = 0;
        int steps = 0;
        for (int run = 0; run < 16; run++)
        {
            // Byte offset of a run is its pixel column times 4, the runs starting after the 5
            // single samples.
            int offset = (5 + run * ProbeRunLength) * 4;
            int previous = Luma(pixels, offset);
            for (int i = 1; i < ProbeRunLength; i++)
            {
                int current = Luma(pixels, offset + i * 4);
                int step = current - previous;
                // Each run contributes ProbeRunLength - 1 steps. For example, luma alternating
                // 100, 110, 100 gives steps of ±10, an RMS of 10 and a result of 100 tenths.
                sumOfSquares += (long)step * step;
                previous = current;
                steps++;
            }
        }

        // With no steps the result is zero instead of a division by zero.
        double rms = steps == 0 ? 0d : Math.Sqrt((double)sumOfSquares / steps);
        return (int)Math.Round(rms * 10d);
    }

    // Averages the detail measurement over the recent history and publishes it.
    private int PublishDetail(int tenths)
    {
        // _detailHistory is a ring buffer: the index wraps to 0 and the count stops at the array
        // length.
        _detailHistory[_detailHistoryIndex] = tenths;
        _detailHistoryIndex = (_detailHistoryIndex + 1) % _detailHistory.Length;
        if (_detailHistoryCount < _detailHistory.Length)
        {
            _detailHistoryCount++;
        }

        double sum = 0d;
        // Because the index starts at 0 after a reset, the first count entries are exactly the
        // ones written, so a partly filled history averages only real values; for example, 20 and
        // 30 give 25.
        for (int i = 0; i < _detailHistoryCount; i++)
        {
            sum += _detailHistory[i];
        }

        int average = (int)Math.Round(sum / _detailHistoryCount);
        Volatile.Write(ref _probeDetailTenths, average);
        return average;
    }

    private static int Luma(byte[] bgra, int offset)
    {
        // The weights 77 + 151 + 28 add up to 256, and + binds tighter than >>, so the whole sum
        // is divided by 256; white (255, 255, 255) gives 255.
        return bgra[offset + 2] * 77 + bgra[offset + 1] * 151 + bgra[offset] * 28 >> 8;
    }

    // Composes one frame into the off-screen target (ambient background, filtered video,
    // optional effects and overlays), copies it into the surface's back buffer and presents.
    private void RenderCompositedFrame()
    {
        RawVideoSurface surface = _rawSurface;
        Nv12ToBgraConverter converter = _nv12Converter;
        ID3D11Device device = converter.Device;
        CanvasDevice canvasDevice = _renderDevice;
        CanvasRenderTarget target = _rawTarget;
        ID3D11Texture2D targetTexture = _rawTargetTexture;
        // Missing resources count toward a pipeline rebuild, while a converter that is merely not
        // ready skips the frame without counting it.
        bool missing = surface == null || device == null || canvasDevice == null || target == null || targetTexture == null;
        if (missing || !converter.Ready)
        {
            if (missing)
            {
                NoteRawFrameFailure();
            }

            return;
        }

        // When the surface size differs from the recorded swap-chain size, the surface size is
        // adopted, the target is rebuilt and this frame is skipped.
        if ((int)Math.Round(_swapChainW) != surface.Width || (int)Math.Round(_swapChainH) != surface.Height)
        {
            _swapChainW = surface.Width;
            _swapChainH = surface.Height;
            if (!EnsureRawTarget())
            {
                NoteRawFrameFailure();
            }

            return;
        }

        // A target left at a stale size, for example after a failed EnsureRawTarget, is retried
        // here before any drawing.
        if (_rawTargetWidth != surface.Width || _rawTargetHeight != surface.Height)
        {
            if (!EnsureRawTarget())
            {
                NoteRawFrameFailure();
            }

            return;
        }

        // This path draws the last drawn slot, not the newest converted one; a negative slot means
        // no frame is available yet.
        int slot = _lastDrawnSlot;
        ID3D11Texture2D frame = slot >= 0 ? converter.GetOutputTexture(slot) : null;
        if (frame == null)
        {
            _rawFrameWarned = true;
            return;
        }

        int targetWidth = _rawTargetWidth;
        int targetHeight = _rawTargetHeight;
        if (targetWidth < 1 || targetHeight < 1)
        {
            return;
        }

        // The scale never exceeds 1, so video is shrunk to fit but never enlarged. For example, a
        // 1920x1080 frame in a 1280x1024 target gives min(0.667, 0.948) = 0.667, drawn at 1280x720
        // from (0, 152).
        float scale = Math.Min(1f, Math.Min((float)targetWidth / _lastFrameWidth, (float)targetHeight / _lastFrameHeight));
        float drawWidth = _lastFrameWidth * scale;
        float drawHeight = _lastFrameHeight * scale;
        var destination = new Windows.Foundation.Rect(
            (targetWidth - drawWidth) / 2f,
            (targetHeight - drawHeight) / 2f,
            drawWidth,
            drawHeight);
        int chainWidth = (int)Math.Round(_swapChainW);
        int chainHeight = (int)Math.Round(_swapChainH);
        var source = new Windows.Foundation.Rect(0, 0, _lastFrameWidth, _lastFrameHeight);
        // The destination is kept in whole pixels for the probe's run positions and scale readout.
        _lastDestination = new Vortice.RawRect(
            (int)destination.X,
            (int)destination.Y,
            (int)(destination.X + destination.Width),
            (int)(destination.Y + destination.Height));

        double videoMs = 0d;
        try
        {
            CanvasBitmap frameBitmap;
            using (canvasDevice.Lock())
            {
                long ambientStart = Stopwatch.GetTimestamp();
                CrashHandler.MarkStage("composited: background");
                // The ambient background is the upload texture scaled into the target texture,
                // used only while the ambient pass is ready.
                ID3D11Texture2D ambientSource = _ambientPassReady ? _ambientPass.UploadTexture : null;
                if (ambientSource != null && converter.ScaleTexture(ambientSource, targetTexture, out double ambientMs))
                {
                    _lastAmbientMs = ambientMs;
                    _lastAmbientDraw = "vp";
                }
                else
                {
                    _lastAmbientMs = 0d;
                    _lastAmbientDraw = "none";
                }

                NotePhaseCost(ref _ambientWorstMs, ambientStart);

                CrashHandler.MarkStage("composited: filtered frame");
                // The frame is first blitted into a frame-sized filtered texture. If that texture
                // or the blit is unavailable, the slot's unfiltered feed bitmap is used, and a
                // null bitmap there counts as a failure.
                ID3D11Texture2D filtered = EnsureFilteredTexture(device, _lastFrameWidth, _lastFrameHeight);
                if (filtered != null &&
                    converter.BlitDisplay(frame, filtered, new Vortice.RawRect(0, 0, _lastFrameWidth, _lastFrameHeight), out videoMs))
                {
                    frameBitmap = EnsureFilteredBitmap(filtered);
                    _lastFrameDraw = "vp";
                }
                else
                {
                    frameBitmap = _feedBitmaps[slot];
                    _lastFrameDraw = "vp-nofilter";
                }

                _lastVideoMs = videoMs;
            }

            if (frameBitmap == null)
            {
                NoteRawFrameFailure();
                return;
            }

            using (CanvasDrawingSession session = target.CreateDrawingSession())
            {
                CrashHandler.MarkStage("composited: direct2d picture");
                ICanvasImage image = frameBitmap;
                if (_diagEffects)
                {
                    CrashHandler.MarkStage("composited: effect chain");
                    image = ApplyColorEffects(frameBitmap);
                }

                // Optionally show what anti-aliasing changed: the amplified difference
                // between the effect result before and after it.
                ICanvasImage beforeAa = _effectResultBeforeAa;
                // The difference view applies only when the effect chain produced an image
                // distinct from the pre-anti-aliasing result.
                bool showAaDiff = _diagAaDiff && beforeAa != null && !ReferenceEquals(image, beforeAa);
                if (showAaDiff)
                {
                    if (_aaDiffBlend == null || _aaDiffScale == null)
                    {
                        // The difference blend is multiplied by 8 on RGB with alpha kept, so a
                        // 4-level change shows as 32. Both effects are created once and reused.
                        _aaDiffScale = new ColorMatrixEffect
                        {
                            ColorMatrix = new Microsoft.Graphics.Canvas.Effects.Matrix5x4 { M11 = 8f, M22 = 8f, M33 = 8f, M44 = 1f }
                        };
                        _aaDiffBlend = new BlendEffect { Mode = BlendEffectMode.Difference };
                    }

                    _aaDiffBlend.Background = beforeAa;
                    _aaDiffBlend.Foreground = image;
                    _aaDiffScale.Source = _aaDiffBlend;
                    image = _aaDiffScale;
                }

                CrashHandler.MarkStage("composited: draw image");
                // Nearest-neighbour keeps the difference view exact; otherwise CheapVideoScale
                // chooses linear over high-quality cubic.
                CanvasImageInterpolation interpolation = showAaDiff
                    ? CanvasImageInterpolation.NearestNeighbor
                    : CheapVideoScale
                        ? CanvasImageInterpolation.Linear
                        : CanvasImageInterpolation.HighQualityCubic;
                session.DrawImage(image, destination, source, 1f, interpolation);

                CrashHandler.MarkStage("composited: overlays");
                DrawNotice(session, targetWidth);
                DrawStats(session);
            }

            if (_menuPreviewWanted)
            {
                CrashHandler.MarkStage("composited: menu preview");
                using (canvasDevice.Lock())
                {
                    GrabMenuPreview(target);
                }
            }

            using (canvasDevice.Lock())
            using (ID3D11Texture2D backBuffer = surface.GetBackBuffer())
            {
                if (backBuffer == null)
                {
                    NoteRawFrameFailure();
                    return;
                }

                CrashHandler.MarkStage("composited: copy to back buffer");
                long copyStart = Stopwatch.GetTimestamp();
                Texture2DDescription backDescription = backBuffer.Description;
                // CopyResource requires identical dimensions, so a size mismatch counts as a
                // failure and nothing is copied.
                if (backDescription.Width != targetTexture.Description.Width ||
                    backDescription.Height != targetTexture.Description.Height)
                {
                    NoteRawFrameFailure();
                    return;
                }

                device.ImmediateContext.CopyResource(backBuffer, _rawTargetTexture);
                _lastSessionCloseMs = MsSince(copyStart);

                CrashHandler.MarkStage("composited: probe");
                // The probe samples the back buffer just written, using the swap-chain size and
                // the video's left edge.
                ProbeBackBuffer(device, backBuffer, chainWidth, chainHeight, _lastDestination.Left);
            }
        }
        catch (ObjectDisposedException)
        {
            // Disposed-object errors are counted separately from other draw failures, but both
            // feed the same two recovery paths.
            Interlocked.Increment(ref _disposedFrames);
            NoteRawFrameFailure();
            NoteThrownFrameFailure();
            return;
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _drawFailures);
            NoteRawFrameFailure();
            NoteThrownFrameFailure();
            return;
        }

        // A frame that reaches this point ends both failure runs and, through
        // ClearThrownFrameFailures, restores the effect chain if it was bypassed.
        Interlocked.Exchange(ref _rawFrameFailures, 0);
        _rawFailureRunStart = 0;
        ClearThrownFrameFailures();
        _lastColorFxMs = 0d;
        _lastAcquireMs = 0d;
        _lastDrawCallsMs = _lastAmbientMs + _lastVideoMs;
        _lastStatsMs = 0d;

        long presentStart = Stopwatch.GetTimestamp();
        CrashHandler.MarkStage("composited: present");
        // While the video window is hidden, short-circuiting means Present is not called at all
        // and the frame is reported as skipped.
        _lastPresentSkipped = _videoWindowHidden || !surface.Present();
        NotePhaseCost(ref _presentWorstMs, presentStart);
        _lastPresentMs = MsSince(presentStart);
        _lastConvertMs = 0d;
        _lastConvCopyMs = 0d;
        _lastConvHashMs = 0d;
        _lastConvUploadMs = 0d;
        _lastConvBltMs = 0d;
    }

    // Requests a pipeline rebuild once frames have been failing for a sustained run,
    // unless the chain was just resized or a rebuild happened within the last three seconds.
    private void NoteRawFrameFailure()
    {
        long now = Stopwatch.GetTimestamp();
        // The first failure of a run stamps its start; later failures only add to the count.
        if (Interlocked.Increment(ref _rawFrameFailures) == 1 || _rawFailureRunStart == 0)
        {
            _rawFailureRunStart = now;
        }

        // Until failures have lasted RawFailureHealMs, they are only counted.
        if ((now - _rawFailureRunStart) * 1000d / Stopwatch.Frequency < RawFailureHealMs)
        {
            return;
        }

        // A swap-chain resize in the last 1.5 s restarts the run, so failures caused by the resize
        // itself do not trigger a rebuild.
        if (MillisecondsSinceChainResize() < 1500d)
        {
            _rawFailureRunStart = now;
            return;
        }

        long lastHeal = Volatile.Read(ref _lastRawHealTicks);
        // At most one rebuild request is made every three seconds; while waiting, the run keeps
        // counting.
        if (now - lastHeal < Stopwatch.Frequency * 3)
        {
            return;
        }

        Volatile.Write(ref _lastRawHealTicks, now);
        // The counters are reset so that any failures after the rebuild begin a fresh run.
        Interlocked.Exchange(ref _rawFrameFailures, 0);
        _rawFailureRunStart = 0;
        CrashHandler.MarkStage("composited: self heal");
        RequestPipelineRebuild();
    }

    // Frames that keep throwing first bypass the effect chain; if they still throw
    // with effects bypassed, the pipeline is rebuilt.
    private void NoteThrownFrameFailure()
    {
        long now = Stopwatch.GetTimestamp();
        if (Interlocked.Increment(ref _thrownFrameFailures) == 1 || _thrownFailureRunStart == 0)
        {
            _thrownFailureRunStart = now;
        }

        // Throwing frames are only counted until they have lasted ThrownFailureHealMs.
        if ((now - _thrownFailureRunStart) * 1000d / Stopwatch.Frequency < ThrownFailureHealMs)
        {
            return;
        }

        // Within one second of the last step taken here, nothing further happens.
        if ((now - Volatile.Read(ref _lastThrownHealTicks)) * 1000d / Stopwatch.Frequency < 1000d)
        {
            return;
        }

        // If effects are already bypassed and frames still throw one second after the bypass, the
        // pipeline is rebuilt; clearing the failures first also lifts the bypass.
        if (_effectsBypassed)
        {
            if ((now - _lastEffectChainDropTicks) * 1000d / Stopwatch.Frequency < 1000d)
            {
                return;
            }

            Volatile.Write(ref _lastThrownHealTicks, now);
            CrashHandler.MarkStage("composited: self heal thrown");
            ClearThrownFrameFailures();
            RequestPipelineRebuild();
            return;
        }

        // First escalation: effects are bypassed and the run restarts, so the bypassed state gets
        // its own full run before a rebuild.
        _lastEffectChainDropTicks = now;
        Volatile.Write(ref _lastThrownHealTicks, now);
        _effectsBypassed = true;
        Interlocked.Exchange(ref _thrownFrameFailures, 0);
        _thrownFailureRunStart = 0;
        CrashHandler.MarkStage("composited: effects bypassed");
    }

    // Restores the effect chain after a good frame; if it keeps needing to be bypassed,
    // the chain and the shader filters are released so they are built afresh.
    private void ClearThrownFrameFailures()
    {
        Interlocked.Exchange(ref _thrownFrameFailures, 0);
        _thrownFailureRunStart = 0;
        // The count and run start are always reset; the rest applies only when effects were
        // bypassed.
        if (!_effectsBypassed)
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        _effectsBypassed = false;
        _lastEffectChainDropTicks = 0;
        // The first recovery counts as far from any earlier one.
        double sinceLastRecovery = _lastBypassRecoveryTicks == 0
            ? double.MaxValue
            : (now - _lastBypassRecoveryTicks) * 1000d / Stopwatch.Frequency;
        _lastBypassRecoveryTicks = now;
        // Recoveries closer together than BypassRecoveryRepeatMs accumulate. For example, a
        // recovery soon after another brings the count to 2, which disposes the effect chain and
        // shader filters and resets the count.
        _bypassRecoveries = sinceLastRecovery > BypassRecoveryRepeatMs ? 1 : _bypassRecoveries + 1;
        if (_bypassRecoveries < 2)
        {
            return;
        }

        _bypassRecoveries = 0;
        DisposeEffectChain();
        ReleaseShaderFilters();
    }

    private double MillisecondsSinceChainResize()
    {
        // The later of the two resize stamps is used; zero means no resize has been recorded.
        long lastResize = Math.Max(_lastSwapChainResizeTicks, Volatile.Read(ref _lastRawChainResizeTicks));
        if (lastResize != 0)
        {
            return (Stopwatch.GetTimestamp() - lastResize) * 1000d / Stopwatch.Frequency;
        }

        // With no recorded resize, MaxValue always passes NoteRawFrameFailure's 1500 ms check.
        return double.MaxValue;
    }
}
