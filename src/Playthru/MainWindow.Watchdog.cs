using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Vortice.Direct3D11;
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.UI.Text;
using WinRT.Interop;

namespace Playthru;

public sealed partial class MainWindow
{
    /// <summary>
    /// Last-resort quit handler: kills the process no matter how wedged the UI
    /// thread is. Runs on a dedicated message-pump thread; the hotkey is
    /// registered without a window, so WM_HOTKEY is posted to this thread's
    /// own queue and fires regardless of what the UI thread is doing.
    /// </summary>
    private void EmergencyQuitHotkeyLoop()
    {
        // The id is recorded before registering, because StopEmergencyQuitHotkey needs it to post
        // WM_QUIT here; while it is 0 the stop call does nothing.
        _quitHotkeyThreadId = GetCurrentThreadId();

        // MOD_ALT | MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT
        if (!RegisterHotKey(IntPtr.Zero, QuitHotkeyId, 0x4007u, VK_Q))
        {
            // Another process already owns this system-wide hotkey.
            return;
        }

        try
        {
            // The > 0 test ends the loop on both 0 and -1; a plain nonzero test would keep looping
            // after an error.
            while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
            {
                // wParam carries the registered hotkey id; any other message on this thread is
                // passed on.
                if (msg.message == WM_HOTKEY && msg.wParam.ToInt32() == QuitHotkeyId)
                {
                    KillPlaythruNow();
                    return;
                }

                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
            // GetMessage returned 0 (WM_QUIT) or -1 (error) -- either way the
            // loop ends; UnregisterHotKey runs below.
        }
        finally
        {
            UnregisterHotKey(IntPtr.Zero, QuitHotkeyId);
        }
    }

    /// <summary>
    /// The emergency quit path: the clean-shutdown marker, then a process
    /// hard-kill, regardless of UI-thread state.
    /// </summary>
    private void KillPlaythruNow()
    {
        // The marker is written first; nothing after the kill can be relied on to run.
        CrashSentinel.MarkCleanExit();
        App.KillTheProcess();
    }

    private void StopEmergencyQuitHotkey()
    {
        // Read once so that the check and the post use the same id.
        uint threadId = _quitHotkeyThreadId;
        if (threadId == 0)
        {
            return;
        }
        // WM_QUIT wakes the message-pump loop's blocking GetMessage on that
        // thread; UnregisterHotKey runs in the loop's finally block.
        PostThreadMessage(threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
        // Cleared so a second call posts nothing.
        _quitHotkeyThreadId = 0;
    }

    /// <summary>
    /// HWND_TOPMOST while fullscreen with an active feed and an active window.
    /// Everything else returns to the normal stacking order (HWND_NOTOPMOST).
    /// </summary>
    private void ApplyTopmostState()
    {
        // All three conditions must hold. Losing fullscreen, the feed or activation returns the
        // window to normal stacking.
        bool shouldBeTopmost = _isFullScreen && _frameReader is not null && _windowActive;
        SetTopmost(shouldBeTopmost);
    }

    private void SetTopmost(bool topmost)
    {
        try
        {
            IntPtr hwnd = WindowNative.GetWindowHandle(this);
            IntPtr insertAfter = topmost ? HWND_TOPMOST : HWND_NOTOPMOST;
            // SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE
            SetWindowPos(hwnd, insertAfter, 0, 0, 0, 0, 0x0013u);
        }
        catch (Exception ex)
        {
            // A stacking failure is only logged and never stops the caller.
            Debug.WriteLine($"SetWindowPos topmost failed: {ex.Message}");
        }
    }

    private void MainWindow_Activated(object sender, WindowActivatedEventArgs e)
    {
        // Every state other than Deactivated counts as active.
        _windowActive = e.WindowActivationState != WindowActivationState.Deactivated;
        ApplyTopmostState();
    }

    /// <summary>
    /// UI heartbeat: stamps the current tick count from the UI thread so the
    /// off-thread watchdog can tell when the UI thread stops responding.
    /// </summary>
    private void StampUiHeartbeat()
    {
        // Exchange makes the store atomic and visible to the watchdog thread without a lock.
        Interlocked.Exchange(ref _uiHeartbeatTicks, Environment.TickCount);
    }

    /// <summary>
    /// Independent off-UI-thread freeze detector. Runs on a plain background
    /// thread, not on the DispatcherQueue, so it can observe a UI thread that
    /// has stopped responding. Tracks whether the UI heartbeat has gone stale
    /// during fullscreen playback and runs the picture health check.
    /// </summary>
    private void FreezeWatchdogLoop()
    {
        while (!_closed)
        {
            try
            {
                // CompareExchange with 0 and 0 is an atomic read: it writes 0 only when the field
                // already holds 0, so it never changes the stamp. Wraparound example: a stamp of
                // int.MaxValue - 100 read at int.MinValue + 100 gives a difference of 201 ms.
                int lastStamp = Interlocked.CompareExchange(ref _uiHeartbeatTicks, 0, 0);
                // Unchecked subtraction tolerates Environment.TickCount's
                // wraparound.
                bool stale = unchecked(Environment.TickCount - lastStamp) > FreezeThresholdMs;

                // The flag is armed only while a feed is open in fullscreen and the heartbeat is
                // stale. It clears as soon as either condition stops holding.
                if (_frameReader is null || !_isFullScreen)
                {
                    _freezeArmed = false;
                }
                else if (stale && !_freezeArmed)
                {
                    _freezeArmed = true;
                }
                else if (!stale && _freezeArmed)
                {
                    _freezeArmed = false;
                }

                // Runs on every pass, whatever the heartbeat state, so feed recovery goes on while
                // the UI thread is stuck.
                CheckPictureHealth();
            }
            catch
            {
                // Never let a transient error kill the watchdog loop itself.
            }

            // A stall is noticed at most about 500 ms after it passes a threshold, and _closed is
            // only checked this often.
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Picture health check, run from the watchdog thread. If the feed still
    /// delivers frames but nothing has been drawn for 1.5 s, a pipeline
    /// rebuild is requested (not while the window is still settling after a
    /// device or size change). If the feed itself has been silent for 2.5 s,
    /// the capture device is reopened. Each path backs off exponentially up
    /// to RecoverySlowMs; feed reopening uses the slow interval while the
    /// window is inactive. A healthy picture resets both back-offs.
    /// </summary>
    private void CheckPictureHealth()
    {
        try
        {
            long lastDrawn = Volatile.Read(ref _lastFrameDrawnTicks);
            // No check runs while the draw stamp is 0 or a rebuild is already pending, so one
            // stall never queues a second rebuild.
            if (_closed || (_frameReader is null && !_feedReopenFailed) || lastDrawn == 0
                || _pipelineRebuildPending)
            {
                return;
            }

            long now = Environment.TickCount64;
            long stalledForMs = now - lastDrawn;      // how long PRESENTING has been stuck
            // If no feed frame has ever been stamped and the field is 0, the age equals the whole
            // uptime and counts as silent.
            long feedAgeMs = now - Volatile.Read(ref _lastFeedArrivalTicks);   // how long the feed has been silent

            if (feedAgeMs <= 2500 && stalledForMs <= 1500)
            {
                // Fully healthy, so both back-offs drop back to the fast interval.
                _drawRecoveryBackoffMs = RecoveryFastMs;
                _feedRecoveryBackoffMs = RecoveryFastMs;
                return;
            }

            if (feedAgeMs <= 2500)
            {
                // Feed fine, presenting stale: pipeline recovery.
                if (_windowSettleTicksLeft > 0)
                {
                    // The pipeline was just (re)created or resized; a short
                    // paint silence is expected.
                    return;
                }
                // A zero stamp lets the first rebuild fire at once. After that, with
                // RecoveryFastMs = F, rebuilds are allowed F, 2F, 4F ... apart, up to
                // RecoverySlowMs, until a healthy check resets the interval.
                if (now - _lastDrawRecoveryTicks < _drawRecoveryBackoffMs)
                {
                    return;
                }
                // The time is stamped and the interval doubled before the request, so a rebuild
                // that does not clear the stall waits longer next time.
                _lastDrawRecoveryTicks = now;
                _drawRecoveryBackoffMs = NextRecoveryBackoff(_drawRecoveryBackoffMs);
                RequestPipelineRebuild();
                return;
            }

            // Feed silent too: reopen the feed. Retried less eagerly while the
            // window is inactive.
            long feedBackoff = _windowActive
                ? Math.Max(RecoveryFastMs, _feedRecoveryBackoffMs)
                : RecoverySlowMs;
            // While the window is inactive the interval is fixed at RecoverySlowMs; while active
            // it is never below RecoveryFastMs.
            if (now - _lastFeedRecoveryTicks < feedBackoff)
            {
                return;
            }
            _lastFeedRecoveryTicks = now;
            // The back-off still doubles while the window is inactive, so after reactivation the
            // grown interval applies until a healthy check resets it.
            _feedRecoveryBackoffMs = NextRecoveryBackoff(_feedRecoveryBackoffMs);
            // If the queue is gone the attempt is skipped, but the stamp and back-off have already
            // advanced, so the next try waits.
            DispatcherQueue? dq = _dispatcherQueue;
            if (dq is null)
            {
                return;
            }
            // The TryEnqueue result is ignored; a rejected enqueue is only retried after the
            // back-off. Exceptions are caught inside ReopenFeedAsync.
            dq.TryEnqueue(() => _ = ReopenFeedAsync());
        }
        catch (Exception ex)
        {
            // Never let the health check take down the watchdog loop.
            Debug.WriteLine($"CheckPictureHealth failed: {ex.Message}");
        }
    }

    private static int NextRecoveryBackoff(int ms)
    {
        // Doubles up to the cap and then stays at RecoverySlowMs.
        return Math.Min(ms * 2, RecoverySlowMs);
    }

    // -------------------------------------------------------------------
    // Feed recovery: restarts capture on the selected device (or the first
    // available one) when the feed has gone silent. Started on the dispatcher
    // queue from CheckPictureHealth.
    // -------------------------------------------------------------------
    private async Task ReopenFeedAsync()
    {
        // _reopeningFeed stops overlapping reopens, since the watchdog can queue another while
        // StartCaptureAsync is still awaited. A null _frameReader means capture is off, so there
        // is nothing to reopen, unless a reopen failed: the feed is still wanted then.
        if (_closed || (_frameReader is null && !_feedReopenFailed) || _reopeningFeed)
        {
            return;
        }

        int deviceIndex = FindDeviceIndex(_videoDevices, _appSettings.SelectedVideoDeviceId);
        if (deviceIndex < 0 && _videoDevices.Count > 0)
        {
            deviceIndex = 0;  // never stick on a device that's gone away
        }
        if (deviceIndex < 0)
        {
            return;
        }

        // Set only once a device is chosen. The finally clears it, so a start that throws does not
        // block later reopens.
        _reopeningFeed = true;
        try
        {
            bool opened = await StartCaptureAsync(_videoDevices[deviceIndex]);
            _feedReopenFailed = !opened;
            // An empty text with Idle clears any earlier fault message.
            SetStatus(VideoStatusText,
                opened ? "" : "No signal. Check the cable and the device selection.",
                opened ? StatusKind.Idle : StatusKind.Fault);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"ReopenFeedAsync failed: {ex.Message}");
        }
        finally
        {
            _reopeningFeed = false;
        }
    }

    // -------------------------------------------------------------------
    // Ambient background pass: the GPU blur/darken backdrop behind the
    // letterboxed picture. Stages the current frame, processes it and uploads
    // the result under the shared canvas device lock, then wraps the output
    // texture in a CanvasBitmap for drawing.
    // -------------------------------------------------------------------
    private void UpdateAmbientPass()
    {
        // Reset first, so every early exit reports a build time of 0 ms.
        _lastAmbientBuildMs = 0;
        // Each early exit that skips the pass clears _ambientPassReady.
        if (!_gpuPipeActive || _nativePreviewActive || !AmbientBlurEnabled || !_diagBlur)
        {
            _ambientPassReady = false;
            return;
        }

        ID3D11Device? d3dDevice = _nv12Converter.Device;
        CanvasDevice? renderDevice = _renderDevice;
        int frameWidth = _lastFrameWidth;
        int frameHeight = _lastFrameHeight;
        // Frames under 16 pixels on either side skip the pass.
        if (d3dDevice is null || renderDevice is null || frameWidth < 16 || frameHeight < 16)
        {
            _ambientPassReady = false;
            return;
        }

        // Ensure gets both the frame size and the swap-chain size; the float sizes are truncated
        // to int.
        if (!_ambientPass.Ensure(
                d3dDevice, frameWidth, frameHeight,
                (int)_swapChainW, (int)_swapChainH))
        {
            _ambientPassReady = false;
            return;
        }

        // Timing starts after Ensure, so resource (re)creation is not counted in the build time.
        long startTimestamp = Stopwatch.GetTimestamp();
        bool staged;
        ID3D11Texture2D? drawTexture;

        try
        {
            // The immediate context is only used while holding the CanvasDevice lock, so these
            // calls cannot interleave with Win2D's use of the device.
            using (renderDevice.Lock())
            {
                staged = _ambientPass.Stage(_nv12Converter, d3dDevice.ImmediateContext);
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Ambient blur stage failed: {ex.Message}");
            _ambientPassReady = false;
            return;
        }

        // Process runs outside the lock; only the context calls are locked.
        if (staged)
        {
            // A factor of 1 leaves the backdrop undimmed when the darken toggle is off.
            float darken = _diagDarken ? _darken : 1f;
            bool built = _ambientPass.Process(_blurSpread, frameWidth, darken);

            if (built)
            {
                try
                {
                    using (renderDevice.Lock())
                    {
                        _ambientPass.Upload(d3dDevice.ImmediateContext, _nv12Converter, !_diagRawComposite);
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"Ambient blur upload failed: {ex.Message}");
                }
            }
        }

        // A frame that was not staged or built this time still counts as ready if the pass holds
        // an earlier image.
        if (!_ambientPass.HasImage)
        {
            _ambientPassReady = false;
            return;
        }

        drawTexture = _ambientPass.DrawTexture;
        if (drawTexture is null || EnsureAmbientBitmap(drawTexture) is null)
        {
            _ambientPassReady = false;
            return;
        }

        _ambientPassReady = true;
        // The worst time is a running maximum and is never lowered here.
        _lastAmbientBuildMs = MsSince(startTimestamp);
        if (_lastAmbientBuildMs > _ambientBuildWorstMs)
        {
            _ambientBuildWorstMs = _lastAmbientBuildMs;
        }
    }

    /// <summary>
    /// Wraps the current ambient texture in a CanvasBitmap once per texture
    /// identity change, instead of creating a new bitmap on every draw.
    /// </summary>
    private CanvasBitmap? EnsureAmbientBitmap(ID3D11Texture2D texture)
    {
        // Matched by object identity. The same texture object keeps its bitmap; any other texture
        // gets a new one.
        if (_ambientBitmap is not null && ReferenceEquals(_ambientBitmapSource, texture))
        {
            return _ambientBitmap;
        }

        // The old bitmap is released first, so a failed wrap leaves no bitmap rather than one tied
        // to another texture.
        DisposeAmbientBitmap();
        CanvasDevice? renderDevice = _renderDevice;
        if (renderDevice is null)
        {
            return null;
        }

        try
        {
            using var dxgiSurface = texture.QueryInterface<Vortice.DXGI.IDXGISurface>();
            // A negative HRESULT or a null pointer counts as failure.
            if (CreateDirect3D11SurfaceFromDXGISurface(
                    dxgiSurface.NativePointer, out nint surfacePointer) < 0
                || surfacePointer == nint.Zero)
            {
                return null;
            }

            IDirect3DSurface surface = WinRT.MarshalInterface<IDirect3DSurface>.FromAbi(surfacePointer);
            // The wrapper holds its own reference; the one the native call returned is released.
            Marshal.Release(surfacePointer);
            _ambientBitmap = CanvasBitmap.CreateFromDirect3D11Surface(renderDevice, surface);
            // The source is recorded only after the bitmap exists, so a failed wrap never matches
            // on a later call.
            _ambientBitmapSource = texture;
            return _ambientBitmap;
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Ambient blur bitmap wrap failed: {ex.Message}");
            DisposeAmbientBitmap();
            return null;
        }
    }

    /// <summary>
    /// Releases the wrapped ambient bitmap and forgets its source texture.
    /// </summary>
    private void DisposeAmbientBitmap()
    {
        try
        {
            _ambientBitmap?.Dispose();
        }
        catch
        {
            // Already disposed -- nothing left to do.
        }

        // Cleared even if Dispose threw.
        _ambientBitmap = null;
        _ambientBitmapSource = null;
    }

    private void DrawAmbientBitmap(CanvasDrawingSession ds, Rect fullRect)
    {
        CanvasBitmap? bitmap = _ambientBitmap;
        if (bitmap is null)
        {
            return;
        }

        try
        {
            // The whole bitmap is stretched onto fullRect, whatever its aspect ratio.
            var src = new Rect(0, 0, bitmap.Size.Width, bitmap.Size.Height);
            ds.DrawImage(bitmap, fullRect, src, 1.0f, CanvasImageInterpolation.Linear);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Ambient blur bitmap draw failed: {ex.Message}");
        }
    }

    private void DrawAmbientBackground(
        CanvasDrawingSession ds,
        ICanvasImage source,
        Size sourceSize,
        Rect fullRect)
    {
        try
        {
            // Effects are created once and reused on every frame.
            _ambientScaleEffect ??= new ScaleEffect
            {
                BorderMode = EffectBorderMode.Hard,
                InterpolationMode = CanvasImageInterpolation.Linear,
            };
            _ambientBlurEffect ??= new GaussianBlurEffect
            {
                BorderMode = EffectBorderMode.Hard,
            };
            _ambientDarkenEffect ??= new ColorMatrixEffect();

            // Effect-chain backdrop: downscale the source, blur it at low
            // resolution, then darken. The graph is only rewired when its
            // inputs change.
            if (!ReferenceEquals(_ambientGraphSource, source))
            {
                _ambientGraphSource = source;
                _ambientScaleEffect.Source = source;
                _ambientScaleEffect.Scale = new System.Numerics.Vector2(
                    1f / _ambientDownscale,
                    1f / _ambientDownscale);
                _ambientBlurEffect.Source = _ambientScaleEffect;
                _ambientDarkenEffect.Source = _ambientBlurEffect;
            }

            // The last applied values are cached, so effect properties are only reassigned when
            // they change.
            if (_ambientGraphBlurSpread != _blurSpread)
            {
                _ambientGraphBlurSpread = _blurSpread;
                _ambientBlurEffect.BlurAmount = _blurSpread;
            }

            float ambientDarken = _diagDarken ? _darken : 1f;
            if (_ambientGraphDarken != ambientDarken)
            {
                _ambientGraphDarken = ambientDarken;
                // Scales RGB and keeps alpha. Darken 0.4 turns (200, 100, 50) into (80, 40, 20).
                _ambientDarkenEffect.ColorMatrix = new Matrix5x4
                {
                    M11 = ambientDarken,
                    M22 = ambientDarken,
                    M33 = ambientDarken,
                    M44 = 1.0f,
                };
            }

            // The source rect is in downscaled coordinates: 1920x1080 with a downscale of 8 gives
            // 240x135, stretched back over fullRect. Max(1, …) keeps it at least one pixel.
            var downscaledSource = new Rect(
                0,
                0,
                Math.Max(1, (float)sourceSize.Width / _ambientDownscale),
                Math.Max(1, (float)sourceSize.Height / _ambientDownscale));
            ds.DrawImage(_ambientDarkenEffect, fullRect, downscaledSource, 1.0f, CanvasImageInterpolation.Linear);
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Ambient background draw failed: {ex.Message}");
        }
    }

    private void StartupCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        // A draw can arrive after the startup resources were disposed; drop
        // them so they are rebuilt on the next valid draw.
        try
        {
            DrawStartupFrameContent(sender, args);
        }
        catch (ObjectDisposedException)
        {
            // With _orbPurple null, the next EnsureOrbs rebuilds all three orbs.
            DiscardStartupResources();
        }
    }

    private void DiscardStartupResources()
    {
        // Each dispose has its own try, so one failure does not skip the rest.
        try
        {
            _orbPurple?.Dispose();
        }
        catch
        {
        }

        try
        {
            _orbTeal?.Dispose();
        }
        catch
        {
        }

        try
        {
            _orbBlue?.Dispose();
        }
        catch
        {
        }

        try
        {
            _startupIcon?.Dispose();
        }
        catch
        {
        }

        _orbPurple = null;
        _orbTeal = null;
        _orbBlue = null;
        _startupIcon = null;
    }

    private void DrawStartupFrameContent(CanvasControl sender, CanvasDrawEventArgs args)
    {
        CanvasDrawingSession ds = args.DrawingSession;

        // Solid dark base.
        ds.Clear(Windows.UI.Color.FromArgb(255, 11, 11, 18));

        double t = _introClock.Elapsed.TotalSeconds;

        var viewport = sender.Size;
        float width = (float)viewport.Width;
        float height = (float)viewport.Height;
        float centerX = width / 2;
        float centerY = height / 2;

        // Only _orbPurple is checked, so all three orbs are built together on the first draw.
        EnsureOrbs(sender);

        DrawAurora(ds, t, width, height);
        DrawParticles(ds, t, width, height);

        // Brand icon centered with a soft glow, slow spin, and an orbit ring
        // with traveling dots.
        float iconSize = Math.Max(56f, Math.Min(centerX, centerY) * 0.3f);
        // The icon centre sits 30% of the icon size above the view centre. At 1920x1080, iconSize
        // = max(56, 540 × 0.3) = 162 and iconCenterY = 540 − 48.6 = 491.4.
        float iconCenterY = centerY - (iconSize * 0.30f);
        float iconX = centerX - iconSize / 2;
        float iconY = iconCenterY - iconSize / 2;
        var iconBounds = new Rect(iconX, iconY, iconSize, iconSize);

        DrawIconGlow(ds, t, centerX, iconCenterY, iconSize);
        DrawSpinningIcon(ds, centerX, iconCenterY, iconBounds);
        DrawOrbitRing(ds, t, centerX, iconCenterY, iconSize);

        using (var text = new CanvasTextFormat
        {
            FontSize = 42,
            FontFamily = "Consolas",
            HorizontalAlignment = CanvasHorizontalAlignment.Center,
            VerticalAlignment = CanvasVerticalAlignment.Top,
            FontWeight = new FontWeight { Weight = 600 },
        })
        {
            // The title starts 8 px below the icon and is 56 px tall; the quote at +58 starts just
            // below it.
            var textBounds = new Rect(0, iconBounds.Bottom + 8, width, 56);
            ds.DrawText("PLAYTHRU", textBounds, Windows.UI.Color.FromArgb(255, 230, 230, 245), text);
        }

        DrawQuote(ds, t, width, (float)iconBounds.Bottom + 58f);
        DrawProgress(ds, t, width, height);
    }

    private void EnsureOrbs(CanvasControl sender)
    {
        if (_orbPurple is not null)
            return;
        _orbPurple = CreateOrb(sender, Windows.UI.Color.FromArgb(255, 124, 92, 252));
        _orbTeal = CreateOrb(sender, Windows.UI.Color.FromArgb(255, 46, 196, 182));
        _orbBlue = CreateOrb(sender, Windows.UI.Color.FromArgb(255, 64, 120, 242));
    }

    private CanvasRenderTarget CreateOrb(CanvasControl sender, Windows.UI.Color color)
    {
        const float diameter = 256;
        // A solid square is blurred with Soft borders, which treat the outside as transparent, so
        // the edges fade out.
        var offscreen = new CanvasRenderTarget(sender, diameter, diameter);
        using (var maskSession = offscreen.CreateDrawingSession())
        {
            maskSession.Clear(color);
        }

        // Soft glow: blur the solid orb, then bake it into a stable render target.
        using (var blurChain = new GaussianBlurEffect())
        {
            blurChain.Source = offscreen;
            blurChain.BlurAmount = 30f;
            blurChain.BorderMode = EffectBorderMode.Soft;

            // The blur is baked once here instead of being evaluated on every frame.
            var glow = new CanvasRenderTarget(sender, diameter, diameter);
            using (var glowSession = glow.CreateDrawingSession())
            {
                glowSession.DrawImage(blurChain);
            }

            // The intermediate target is disposed; only the baked glow is returned.
            offscreen.Dispose();
            return glow;
        }
    }

    private void DrawAurora(CanvasDrawingSession ds, double t, float w, float h)
    {
        // Orbs are sized from the larger dimension, so they cover both orientations.
        float maxDim = Math.Max(w, h);
        DrawOrb(ds, _orbTeal, t, 0.42, 1.15, 0.50f, maxDim, w, h);
        DrawOrb(ds, _orbPurple, t, 0.33, 1.30, 0.65f, maxDim, w, h);
        DrawOrb(ds, _orbBlue, t, 0.27, 1.05, 0.45f, maxDim, w, h);
    }

    private void DrawOrb(
        CanvasDrawingSession ds,
        CanvasRenderTarget orb,
        double t,
        double speed,
        double baseScale,
        float opacity,
        float maxDim,
        float w,
        float h)
    {
        if (orb is null)
        {
            return;
        }

        double phase = t * speed;
        // x stays within 16–84% of the width, y within 20–80% of the height, and scale within
        // 0.82–1.18.
        float x = (float)(w * (0.5 + 0.34 * Math.Sin(phase)));
        float y = (float)(h * (0.5 + 0.30 * Math.Cos(phase * 0.8 + 1.3)));
        float scale = 1 + (0.18f * (float)Math.Sin(phase * 1.6 + 2.1));
        float size = maxDim * (float)baseScale * scale;
        var dest = new Rect(x - size / 2, y - size / 2, size, size);
        var src = new Rect(0, 0, orb.Size.Width, orb.Size.Height);
        ds.DrawImage(orb, dest, src, opacity);
    }

    private void DrawParticles(CanvasDrawingSession ds, double t, float w, float h)
    {
        for (int i = 0; i < 40; i++)
        {
            // "% 1" keeps the fractional part, giving each particle a fixed, scattered column.
            float baseX = i * 137.631f * 0.618f % 1;
            // Slow vertical drift, wrapping continuously.
            float y = ((i * 97.541f * 0.382f % 1) + (float)(t * (0.015 + 0.008 * (i % 4)))) % 1f;
            // The sway can push x up to 0.025 outside the 0–1 range.
            float x = baseX + 0.025f * (float)Math.Sin(t * 0.7 + i);
            float r = 1.0f + ((i % 3) * 0.8f);
            float twinkle = 0.5f + 0.5f * (float)Math.Sin(t * 2.2 + i * 1.7);
            // Opacity runs from 0.08 to 0.24, which is alpha 20 to 61.
            float opacity = 0.08f + (0.16f * twinkle);
            ds.FillCircle(x * w, y * h, r, Windows.UI.Color.FromArgb((byte)(opacity * 255), 190, 190, 228));
        }
    }

    private void DrawIconGlow(
        CanvasDrawingSession ds,
        double t,
        float cx,
        float cy,
        float iconSize)
    {
        if (_orbPurple is null)
        {
            return;
        }

        // Pulse runs from 0 to 1: the glow is 2.1–2.45 times the icon size at opacity 0.5–0.75.
        float pulse = 0.5f + 0.5f * (float)Math.Sin(t * 2.4);
        float size = iconSize * (2.1f + (0.35f * pulse));
        float opacity = 0.5f + (0.25f * pulse);
        var dest = new Rect(cx - size / 2, cy - size / 2, size, size);
        var src = new Rect(0, 0, _orbPurple.Size.Width, _orbPurple.Size.Height);
        ds.DrawImage(_orbPurple, dest, src, opacity);
    }

    private void DrawSpinningIcon(CanvasDrawingSession ds, float cx, float cy, Rect iconRect)
    {
        if (_startupIcon is null)
        {
            using var fallback = new CanvasTextFormat
            {
                FontSize = 52,
                FontFamily = "Consolas",
                HorizontalAlignment = CanvasHorizontalAlignment.Center,
                VerticalAlignment = CanvasVerticalAlignment.Center,
                FontWeight = new FontWeight { Weight = 600 },
            };

            var textBounds = new Rect(0, cy - iconRect.Height / 2, cx * 2, iconRect.Height);
            ds.DrawText("PLAYTHRU", textBounds, Windows.UI.Color.FromArgb(255, 230, 230, 245), fallback);
            return;
        }

        var src = new Rect(0, 0, _startupIcon.Size.Width, _startupIcon.Size.Height);
        // Trails are drawn oldest first, each 0.12 rad further behind. Opacity runs from about
        // 0.01 at trail 6 to 0.235 at trail 1.
        for (int trail = 6; trail >= 1; trail--)
        {
            float trailAngle = _spinAngle - trail * 0.12f;
            float trailOpacity = Math.Max(0f, 0.28f - trail * 0.045f);
            ds.Transform = System.Numerics.Matrix3x2.CreateRotation(
                trailAngle,
                new System.Numerics.Vector2(cx, cy));
            ds.DrawImage(_startupIcon, iconRect, src, trailOpacity, CanvasImageInterpolation.Linear);
            // The transform is reset after each draw so later drawing is not rotated.
            ds.Transform = System.Numerics.Matrix3x2.Identity;
        }

        ds.Transform = System.Numerics.Matrix3x2.CreateRotation(
            _spinAngle,
            new System.Numerics.Vector2(cx, cy));
        ds.DrawImage(_startupIcon, iconRect, src, 1f, CanvasImageInterpolation.Linear);
        ds.Transform = System.Numerics.Matrix3x2.Identity;
    }

    private void DrawOrbitRing(CanvasDrawingSession ds, double t, float cx, float cy, float iconSize)
    {
        float ringRadius = iconSize * 0.78f;
        ds.DrawCircle(cx, cy, ringRadius, Windows.UI.Color.FromArgb(64, 150, 150, 180), 1.4f);

        // Three dots evenly spaced, orbiting continuously, slightly beyond the icon.
        for (int dot = 0; dot < 3; dot++)
        {
            // The three dots sit 120° apart and move at 1.4 rad/s.
            float angle = (float)(t * 1.4 + dot * Math.PI * 2 / 3);
            float dotX = cx + (float)Math.Cos(angle) * ringRadius;
            float dotY = cy + (float)Math.Sin(angle) * ringRadius;
            ds.FillCircle(dotX, dotY, 3f, Windows.UI.Color.FromArgb(230, 124, 92, 252));
        }
    }

    private void DrawQuote(CanvasDrawingSession ds, double t, float w, float topY)
    {
        // Fade between quotes, directly beneath the title.
        double phase = t - _quoteChangeAt;
        // The quote fades in over 0.5 s after _quoteChangeAt and fades out between 1.5 and 2 s.
        // After 2 s it stays invisible until the timestamp moves. It rises 12 px while fading in.
        double fadeIn = Math.Clamp(phase / 0.5, 0, 1);
        double fadeOut = Math.Clamp((2 - phase) / 0.5, 0, 1);
        float opacity = (float)Math.Min(fadeIn, fadeOut);
        float rise = (float)(1 - fadeIn) * 12f;

        using var text = new CanvasTextFormat
        {
            FontSize = 15,
            HorizontalAlignment = CanvasHorizontalAlignment.Center,
            VerticalAlignment = CanvasVerticalAlignment.Top,
            FontStyle = FontStyle.Italic,
            WordWrapping = CanvasWordWrapping.Wrap,
        };

        var bounds = new Rect(w * 0.14f, topY + rise, w * 0.72f, 64);
        // _quoteIndex must stay inside _quotes.
        ds.DrawText(_quotes[_quoteIndex], bounds, Windows.UI.Color.FromArgb((byte)(opacity * 255), 190, 170, 214), text);
    }

    private void DrawProgress(CanvasDrawingSession ds, double t, float w, float h)
    {
        // The bar fills linearly over 4 s and then stays full.
        float progress = (float)Math.Clamp(t / 4, 0, 1);

        // The bar is at most 300 px, or 46% of the width if that is smaller.
        float barWidth = Math.Min(300f, w * 0.46f);
        float barX = (w - barWidth) / 2;
        float barY = h - 52f;
        float filled = barWidth * progress;

        ds.FillRectangle(new Rect(barX, barY, barWidth, 3), Windows.UI.Color.FromArgb(44, 64, 64, 84));
        ds.FillRectangle(new Rect(barX, barY, filled, 3), Windows.UI.Color.FromArgb(255, 124, 92, 252));
    }

    private void SaturationSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        // Slider changes made while settings are being restored neither overwrite settings nor
        // queue a save.
        if (_restoringSettings)
        {
            return;
        }

        // The slider is in percent, so 100 gives a factor of 1.0; the setting keeps the raw slider
        // value.
        _saturation = (float)(e.NewValue / 100.0);
        _appSettings.Saturation = e.NewValue;
        QueueSettingsSave();
        RequestRender();
    }

    private void VibranceSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_restoringSettings)
        {
            return;
        }

        _vibrance = (float)(e.NewValue / 100.0);
        _appSettings.Vibrance = e.NewValue;
        QueueSettingsSave();
        RequestRender();
    }

    private void ContrastSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_restoringSettings)
        {
            return;
        }

        _contrast = (float)(e.NewValue / 100.0);
        _appSettings.Contrast = e.NewValue;
        QueueSettingsSave();
        RequestRender();
    }

    private void NoiseReductionSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_restoringSettings)
        {
            return;
        }

        _noiseReduction = (float)(e.NewValue / 100.0);
        _appSettings.NoiseReduction = e.NewValue;
        QueueSettingsSave();
        RequestRender();
    }

    private void SharpenSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_restoringSettings)
        {
            return;
        }

        _sharpen = (float)(e.NewValue / 100.0);
        _appSettings.Sharpen = e.NewValue;
        QueueSettingsSave();
        RequestRender();
    }

    // Anti-Aliasing picker: persisted as the canonical mode string resolved
    // through AntiAliasingModes.Normalise. Any active mode turns edge AA on.
    private void AntiAliasingCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoringSettings)
        {
            return;
        }

        // Items without a string Tag are ignored.
        if (AntiAliasingCombo.SelectedItem is not ComboBoxItem selectedItem
            || selectedItem.Tag is not string selectedTag)
        {
            return;
        }

        // The normalised mode is stored, not the raw tag.
        _appSettings.AntiAliasing = AntiAliasingModes.Normalise(selectedTag);
        _edgeAa = AntiAliasingModes.IsActive(_appSettings.AntiAliasing) ? 1f : 0f;
        // Resetting the shown-chain markers makes the next status update treat the chain as not
        // yet shown.
        _antiAliasingChainShown = -1;
        _antiAliasingChainShownDetail = string.Empty;
        QueueSettingsSave();
        UpdateAntiAliasingStatus();
        RequestRender();
    }

    // SMAA strength slider: the raw slider value is persisted as-is.
    private void SmaaStrengthSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_restoringSettings)
        {
            return;
        }

        _appSettings.SmaaStrength = e.NewValue;
        QueueSettingsSave();
        UpdateAntiAliasingStatus();
        RequestRender();
    }
}
