using System.Runtime.InteropServices;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT;
using WinRT.Interop;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Xaml.Shapes;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vortice.Direct3D11;

namespace Playthru;

public sealed partial class MainWindow
{
    /// <summary>
    /// The colour stage, ahead of anti-aliasing. With nothing enabled the frame is returned
    /// untouched.
    ///
    /// Sharpen, saturation and contrast are stock Win2D effects. Denoise, colour grading and
    /// FXAA are shader filters, and SMAA is its own filter.
    /// </summary>
    private ICanvasImage ApplyColorEffects(ICanvasImage source)
    {
        if (!_diagEffects || _effectsBypassed) return source;

        bool denoise = _noiseReduction > 0f;
        bool sharpen = _sharpen > 0f;
        bool saturate = _saturation != 1f || _vibrance != 0f;
        bool contrast = _contrast != 0f;
        bool smaa = AntiAliasingModes.Normalise(_appSettings.AntiAliasing) == AntiAliasingModes.Smaa;
        // Maps the percentage setting to a multiplier held in 0.5..3.0: 150 gives 1.5, 20 is
        // raised to 0.5 and 400 is capped at 3.0. It is refreshed every frame so SetStrength below
        // always sees the current value.
        _smaaStrength = (float)Math.Clamp(_appSettings.SmaaStrength / 100.0, 0.5, 3.0);
        // FXAA only when SMAA is not chosen.
        bool fxaa = _edgeAa > 0f && !smaa;
        bool grade = ShaderFilters.ColorGradeActive(_appSettings);

        // The shader filters must be dropped when the render device changes: a filter is
        // created for one device. The predefined effects need no such care, being Win2D's own.
        if (_shaderFilterDevice != _renderDevice)
        {
            // Clearing the shape as well makes the chain below rebuild against the filters of the
            // new device.
            ReleaseShaderFilters();
            _shaderFilterDevice = _renderDevice;
            _effectShape = -1;
        }

        // One bit per active stage, so any change in which stages are on gives a new number.
        // Sharpen and contrast alone give 2 | 8 = 10. The effect objects are rebuilt only when
        // this number changes.
        int shape = (denoise ? 1 : 0) | (sharpen ? 2 : 0) | (saturate ? 4 : 0)
                  | (contrast ? 8 : 0) | (fxaa ? 16 : 0) | (grade ? 32 : 0) | (smaa ? 64 : 0);
        if (shape != _effectShape)
        {
            // The Win2D effects are rebuilt from scratch on every shape change. The shader filters
            // are kept, and only the missing ones are created below.
            DisposeEffectChain();
            _effectShape = shape;
            try
            {
                // A filter that failed to build stays null and is tried again on the next shape
                // change. The chaining code below skips any null filter, so a failure only drops
                // that stage.
                if (denoise && _denoiseFilter is null)
                {
                    _denoiseFilter = ShaderFilter.TryCreate(_renderDevice, "Denoise", out string dErr);
                    ReportShaderFilter("denoise", _denoiseFilter is not null, dErr);
                }
                if (fxaa && _edgeAaFilter is null)
                {
                    _edgeAaFilter = ShaderFilter.TryCreate(_renderDevice, "EdgeAA", out string aaErr);
                    ReportShaderFilter("anti aliasing", _edgeAaFilter is not null, aaErr);
                }
                if (smaa && _smaaFilter is null)
                {
                    _smaaFilter = SmaaFilter.TryCreate(_renderDevice, out string sErr);
                    ReportShaderFilter("SMAA", _smaaFilter is not null, sErr);
                    // Only SMAA publishes a chain state. The other filters are only recorded as
                    // labels.
                    PublishAntiAliasingChain(_smaaFilter is not null, sErr);
                }
                if (grade && _colorGradeFilter is null)
                {
                    _colorGradeFilter = ShaderFilter.TryCreate(_renderDevice, "ColorGrade", out string gErr);
                    ReportShaderFilter("colour grading", _colorGradeFilter is not null, gErr);
                }
                if (sharpen)
                {
                    _sharpenEffect = new Microsoft.Graphics.Canvas.Effects.ConvolveMatrixEffect
                    {
                        KernelWidth = 3, KernelHeight = 3, KernelMatrix = _sharpenKernel,
                        Divisor = 1f, Offset = 0f, ClampOutput = true,
                    };
                }
                if (saturate)
                {
                    _saturationEffect = new Microsoft.Graphics.Canvas.Effects.SaturationEffect();
                }
                if (contrast)
                {
                    _contrastEffect = new Microsoft.Graphics.Canvas.Effects.ContrastEffect();
                }
            }
            catch (Exception)
            {
                // DisposeEffectChain sets the shape back to -1, so the next frame tries the build
                // again instead of treating the failed shape as current.
                DisposeEffectChain();
                _chainedFilters = "none, the build failed";
                return source;
            }
        }

        // With no stage active, the source is passed straight through. The chain fields stay
        // cleared from the rebuild.
        if (shape == 0)
        {
            _chainedFilters = "none";
            return source;
        }

        // The kernel is recomputed only when the strength has moved. The NaN left by
        // DisposeEffectChain never compares equal, so a new effect always gets its first kernel.
        if (_sharpenEffect is not null && _sharpenKernelFor != _sharpen)
        {
            // A 3x3 sharpen kernel whose weights sum to one.
            float s = _sharpen * 0.4f;
            // With _sharpen = 1, s = 0.4: the centre weight is 2.6 and the four neighbours are
            // -0.4 each, which sums to 1. Flat areas are therefore left unchanged.
            _sharpenKernel[0] = 0f; _sharpenKernel[1] = -s; _sharpenKernel[2] = 0f;
            _sharpenKernel[3] = -s; _sharpenKernel[4] = 1f + 4f * s; _sharpenKernel[5] = -s;
            _sharpenKernel[6] = 0f; _sharpenKernel[7] = -s; _sharpenKernel[8] = 0f;
            _sharpenKernelFor = _sharpen;
            _sharpenEffect.KernelMatrix = _sharpenKernel;
        }
        if (_saturationEffect is not null)
        {
            // Vibrance is folded in additively, then held to 0..2. Saturation 1.2 with vibrance
            // 0.3 gives 1.5, and 1.8 with 0.5 is capped at 2.
            float sat = Math.Clamp(_saturation + _vibrance, 0f, 2f);
            // The property is written only on a real change. NaN as the starting value makes the
            // first comparison unequal.
            if (sat != _saturationApplied) { _saturationApplied = sat; _saturationEffect.Saturation = sat; }
        }
        if (_contrastEffect is not null)
        {
            float con = Math.Clamp(_contrast, -1f, 1f);
            if (con != _contrastApplied) { _contrastApplied = con; _contrastEffect.Contrast = con; }
        }

        ICanvasImage current = source;
        // The graph is relinked only when a different source object arrives or the shape changes.
        // Otherwise the cached _effectResult is returned, and the constants are pushed in the else
        // branch.
        if (!ReferenceEquals(_effectSource, source) || _effectShapeChained != shape)
        {
            _effectSource = source; _effectShapeChained = shape;
            StringBuilder names = new();
            // Order of the chain: denoise, sharpen, saturation, contrast, grade, then
            // anti-aliasing last. Each stage takes the previous output as its input.
            if (denoise && _denoiseFilter is not null)
            {
                (float denoiseSigma, float denoiseStrength) = ShaderFilters.DenoiseConstants(
                    _appSettings.NoiseReduction);
                _denoiseValues[0] = denoiseSigma; _denoiseValues[1] = denoiseStrength;
                current = _denoiseFilter.Apply(current, DenoiseConstants, _denoiseValues, 2);
                names.Append(" denoise");
            }
            if (_sharpenEffect is not null)
            {
                _sharpenEffect.Source = current;
                current = _sharpenEffect;
                names.Append(" sharpen");
            }
            if (_saturationEffect is not null)
            {
                _saturationEffect.Source = current;
                current = _saturationEffect;
                names.Append(" saturation");
            }
            if (_contrastEffect is not null)
            {
                _contrastEffect.Source = current;
                current = _contrastEffect;
                names.Append(" contrast");
            }
            if (grade && _colorGradeFilter is not null)
            {
                var gradeValues = ShaderFilters.ColorGradeValues(_appSettings);
                _colorGradeValues[0] = gradeValues.shadows;
                _colorGradeValues[1] = gradeValues.midtones;
                _colorGradeValues[2] = gradeValues.highlights;
                _colorGradeFilter.SetVector("colorScale", gradeValues.colorScale);
                _colorGradeFilter.SetVector("saturation", gradeValues.saturation);
                current = _colorGradeFilter.Apply(
                    current,
                    ColorGradeConstants,
                    _colorGradeValues,
                    3);
                names.Append(" grade");
            }
            // The image before anti-aliasing is kept so the AA difference view can compare it with
            // the final result.
            ICanvasImage pre = current;
            if (fxaa && _edgeAaFilter is not null)
            {
                (float edgeThreshold, float edgeStrength) = ShaderFilters.EdgeAaConstants();
                _edgeAaValues[0] = edgeThreshold; _edgeAaValues[1] = edgeStrength;
                current = _edgeAaFilter.Apply(current, EdgeAaConstants, _edgeAaValues, 2);
                names.Append(" edge");
            }
            if (smaa && _smaaFilter is not null)
            {
                current = _smaaFilter.Apply(current, _smaaStrength);
                names.Append(" smaa");
            }
            // Null when no anti-aliasing stage is active, so nothing holds a stale pre-AA image.
            _effectResultBeforeAa = (fxaa || smaa) ? pre : null;
            _chainedFilters = names.Length == 0 ? "none" : names.ToString().Trim();
            _effectResult = current;
        }
        else
        {
            // Between rebuilds the constants still have to reach the shaders.
            if (denoise && _denoiseFilter is not null)
            {
                (float denoiseSigma, float denoiseStrength) = ShaderFilters.DenoiseConstants(
                    _appSettings.NoiseReduction);
                _denoiseValues[0] = denoiseSigma; _denoiseValues[1] = denoiseStrength;
                // A null source here only refreshes the constants. The graph linked earlier stays
                // in place.
                _denoiseFilter.Apply(null, DenoiseConstants, _denoiseValues, 2);
            }
            if (grade && _colorGradeFilter is not null)
            {
                var gradeValues = ShaderFilters.ColorGradeValues(_appSettings);
                _colorGradeValues[0] = gradeValues.shadows;
                _colorGradeValues[1] = gradeValues.midtones;
                _colorGradeValues[2] = gradeValues.highlights;
                _colorGradeFilter.SetVector("colorScale", gradeValues.colorScale);
                _colorGradeFilter.SetVector("saturation", gradeValues.saturation);
                _colorGradeFilter.Apply(null, ColorGradeConstants, _colorGradeValues, 3);
            }
            if (fxaa && _edgeAaFilter is not null)
            {
                (float edgeThreshold, float edgeStrength) = ShaderFilters.EdgeAaConstants();
                _edgeAaValues[0] = edgeThreshold; _edgeAaValues[1] = edgeStrength;
                _edgeAaFilter.Apply(null, EdgeAaConstants, _edgeAaValues, 2);
            }
            // The SMAA strength is refreshed every frame, because it is recomputed from the
            // settings above.
            if (smaa && _smaaFilter is not null) _smaaFilter.SetStrength(_smaaStrength);
        }
        // Falls back to the source if no result was built.
        return _effectResult ?? source;
    }

    // Disposes the shader filters and clears what was recorded about them.
    private void ReleaseShaderFilters()
    {
        _denoiseFilter?.Dispose();
        _edgeAaFilter?.Dispose();
        _colorGradeFilter?.Dispose();
        _smaaFilter?.Dispose();
        _denoiseFilter = null;
        _edgeAaFilter = null;
        _colorGradeFilter = null;
        _smaaFilter = null;
        // Taken under the same lock ReportShaderFilter adds with.
        lock (_shaderFiltersReported) _shaderFiltersReported.Clear();
        _antiAliasingChainDetail = string.Empty;
        // 0 is written here, next to the 1 (ready) and 2 (failed) written by
        // PublishAntiAliasingChain. The state only ever changes through Volatile.Write.
        Volatile.Write(ref _antiAliasingChainState, 0);
    }

    // Records the label of each shader filter that has been built.
    private void ReportShaderFilter(string label, bool ready, string failure)
    {
        if (!ready) return;
        lock (_shaderFiltersReported)
        {
            _shaderFiltersReported.Add(label);
        }
    }

    // Records whether the antialiasing chain came up, and why not when it did not.
    private void PublishAntiAliasingChain(bool ready, string failure)
    {
        _antiAliasingChainDetail = ready ? string.Empty : failure;
        // Last, so the detail is in place before the state can be read.
        Volatile.Write(ref _antiAliasingChainState, ready ? 1 : 2);
    }

    /// <summary>
    /// Each disposal is guarded on its own, so one throwing does not leave the rest alive.
    /// </summary>
    private void DisposeEffectChain()
    {
        try { _sharpenEffect?.Dispose(); } catch { }
        try { _saturationEffect?.Dispose(); } catch { }
        try { _contrastEffect?.Dispose(); } catch { }
        try { _aaDiffBlend?.Dispose(); } catch { }
        try { _aaDiffScale?.Dispose(); } catch { }
        _aaDiffBlend = null; _aaDiffScale = null;
        _effectResultBeforeAa = null;
        _sharpenEffect = null;
        _saturationEffect = null;
        _contrastEffect = null;
        // Forces a rebuild whichever way the shape goes.
        _effectShape = -1;
        _effectShapeChained = -1;
        _effectSource = null;
        _effectResult = null;
        // NaN resets the applied-value caches, so the next build writes every property afresh.
        _saturationApplied = float.NaN;
        _contrastApplied = float.NaN;
        _sharpenKernelFor = float.NaN;
        // The ambient graph is invalidated along with the chain, because it may hold references to
        // the disposed effects.
        InvalidateAmbientGraph();
    }

    private void RenderFrame(bool hasNewFrame)
    {
        // The raw path is taken only when the raw chain is on, a raw surface exists and no raw
        // target is set.
        if (_diagRawChain && _rawSurface is not null && _rawTarget is null)
        {
            RenderRawFrame();
            return;
        }

        // Nothing to draw into yet.
        if (_swapChain is null && _rawTarget is null) return;
        try { RenderFrameCore(hasNewFrame); }
        // The swap chain or target was torn down mid-frame. The device is almost certainly still
        // alive, so a full recovery is the wrong (and expensive) response; just drop this frame
        // and rebuild the targets.
        catch (ObjectDisposedException)
        {
            Interlocked.Increment(ref _disposedFrames);
            RequestPipelineRebuild();
        }
        catch (Exception)
        {
            // Any other failure drops only this frame and is counted. No rebuild is requested.
            Interlocked.Increment(ref _drawFailures);
        }
    }

    /// <summary>
    /// Tears the render pipeline down and rebuilds it, on the dispatcher thread, without
    /// recreating the device. Used for stale-target and swap-chain errors, where the device is
    /// fine and recovery should be cheap.
    ///
    /// Asynchronous on purpose: resetting synchronously here would run on the render thread
    /// holding its lock, and dispatching a teardown to the dispatcher that itself waits on that thread deadlocks. One
    /// request at a time; further errors during the rebuild wait for the next one.
    /// </summary>
    private void RequestPipelineRebuild()
    {
        // The flag keeps a second error from queuing a second rebuild while one is pending.
        if (_pipelineRebuildPending) return;
        _pipelineRebuildPending = true;
        DispatcherQueue? queue = _dispatcherQueue;
        if (queue is null) return;
        if (!queue.TryEnqueue(() =>
        {
            long started = Stopwatch.GetTimestamp();
            Interlocked.Increment(ref _rebuildCount);
            // The threads are stopped before anything is disposed.
            bool renderQuit = StopRenderThread();
            bool converterQuit = StopConverterThread();
            if (!renderQuit || !converterQuit)
            {
                // A thread is still running: tearing down around it would race it, so retry later.
                _pipelineRebuildPending = false;
                RetryRebuildAsync();
                return;
            }
            // Only a running preview is put back, once the rebuild has been attempted.
            bool nativeWasRunning = _nativePreview is not null;
            // The native preview is stopped around the reset and started again in the finally
            // block.
            if (nativeWasRunning) StopNativePreview();
            CrashHandler.MarkStage("rebuild: dispose");
            bool rebuilt = false;
            try
            {
                ResetRenderPipeline();
                CrashHandler.MarkStage("rebuild: rebuild targets");
                EnsureRenderTargets();
                rebuilt = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // These run even when the reset or target build threw, so a failed rebuild still
                // leaves the threads running.
                StartRenderThread();
                StartConverterThread();
                if (nativeWasRunning) StartNativePreview();
                _pipelineRebuildPending = false;
                // The retry count is reset once a rebuild has worked; a failed one is tried again.
                if (rebuilt) _rebuildRetries = 0; else RetryRebuildAsync();
            }
            // Timestamp ticks converted to milliseconds. Only the worst case is kept.
            double spent = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
            if (spent > _worstRebuildMs) _worstRebuildMs = spent;
        }))
        {
            // The work could not be queued, so the flag is cleared to let a later error try again.
            _pipelineRebuildPending = false;
        }
    }

    private async Task RetryRebuildAsync()
    {
        // Bounded, because a permanent stop must not become a permanent retry.
        if (_rebuildRetries >= 5) return;
        // At most 5 retries 500 ms apart, which is about 2.5 s in all. After that, no further
        // retry is scheduled from here.
        _rebuildRetries++;
        await Task.Delay(500);
        RequestPipelineRebuild();
    }

    /// <summary>
    /// The frame, drawn by the video processor. Which surface it lands on is the switch: the
    /// video window when that is on, the main window's own otherwise.
    /// </summary>
    private bool EnsureRawSurface()
    {
        // The surface is created on the converter's device, so nothing can be built before that
        // device exists.
        ID3D11Device? device = _nv12Converter.Device;
        if (device is null) { _rawSurfaceFailure = "the video processor device is not up yet"; return false; }

        int width, height;
        string why;

        if (_diagVideoWindow)
        {
            if (!EnsureVideoWindow()) { _rawSurfaceFailure = "the video window could not be created"; return false; }
            // The video window's own client size, not the panel's.
            width = _videoWindow.ClientWidth;
            height = _videoWindow.ClientHeight;
            if (width < 1 || height < 1) { _rawSurfaceFailure = "the video window has no client area yet"; return false; }
            // Kept in step with the window for the code that maps into the swap chain.
            _swapChainW = width; _swapChainH = height;
            nint window = _videoWindow.Handle;
            // A window-owned surface that was retired, or belongs to another window handle, is
            // discarded before any resize is attempted.
            if (_rawSurface is not null && _rawSurface.IsWindowOwned)
            {
                if (_rawSurface.IsRetired || _rawSurface.OwnerWindow != window)
                { _rawSurface.Dispose(); _rawSurface = null; }
            }
            // A surface already owned by this window is resized rather than recreated.
            if (_rawSurface is not null && _rawSurface.IsWindowOwned)
            {
                // A failed resize falls through to a fresh creation below, with the reason
                // recorded.
                if (_rawSurface.ResizeForWindow(width, height, out string wf)) return true;
                _rawSurfaceFailure = wf;
                _rawSurface.Dispose(); _rawSurface = null;
            }
            // A surface left from the panel mode is never reused for the window.
            if (_rawSurface is not null) { _rawSurface.Dispose(); _rawSurface = null; }
            _rawSurface = RawVideoSurface.TryCreateForWindow(device, _videoWindow.Handle, width, height, out why);
            _rawSurfaceFailure = why;
            if (_rawSurface is null)
                SetStatus(VideoStatusText, "Own swap chain unavailable: " + why, StatusKind.Error);
            return _rawSurface is not null;
        }

        // In panel mode the size comes from the recorded swap chain size, which the window branch
        // also writes.
        width = (int)_swapChainW;
        height = (int)_swapChainH;
        // A window's swap chain left over from a switch must not be resized as though it
        // were the panel's.
        if (_rawSurface is not null && (_rawSurface.IsWindowOwned || _rawSurface.IsRetired))
        {
            _rawSurface.Dispose();
            _rawSurface = null;
        }
        // A resize, not a recreation: this runs on the panel's size change.
        if (_rawSurface is not null)
        {
            // Only a real size change is timed.
            bool sized = width != _rawSurface.Width || height != _rawSurface.Height;
            if (_rawSurface.Resize(FeedPanel, width, height, out string rf))
            {
                if (sized) _lastSwapChainResizeTicks = Stopwatch.GetTimestamp();
                return true;
            }
            _rawSurfaceFailure = rf;
            _rawSurface.Dispose(); _rawSurface = null;
        }
        _rawSurface = RawVideoSurface.TryCreate(device, FeedPanel, width, height, out why);
        _rawSurfaceFailure = why;
        if (_rawSurface is null)
            SetStatus(VideoStatusText, "Own swap chain unavailable: " + why, StatusKind.Error);
        return _rawSurface is not null;
    }

    /// <summary>
    /// Creates the video window when the switch asks for it and none is alive.
    /// </summary>
    private bool EnsureVideoWindow()
    {
        if (_videoWindow is not null && _videoWindow.IsAlive) return true;
        if (_videoWindow is not null) DisposeVideoWindow();

        try
        {
            // Created as a child of the main window.
            var window = new VideoWindow
            {
                DoubleClicked = () => Post(ToggleSettingsOverlay),
                Clicked = (x, y) => Post(() => ClickNotice(x, y)),
                RightClicked = (x, y) => Post(() => ShowContextMenuOnVideo(x, y)),
                ToggleFullscreen = () => Post(ToggleFullScreen),
                HideCursor = false,
            };

            nint handle = WindowNative.GetWindowHandle(this);
            // A DPI of 0 or less is treated as 96. At 144 DPI the scale is 1.5, so a panel 800
            // logical pixels wide becomes 1200 physical pixels. Both sizes are at least 1.
            double scale = (_panelDpi <= 0f ? 96f : _panelDpi) / 96.0;
            int w = Math.Max(1, (int)Math.Round(RootGrid.ActualWidth * scale));
            int h = Math.Max(1, (int)Math.Round(RootGrid.ActualHeight * scale));
            // A failed Create disposes the partly built window and leaves _videoWindow unchanged.
            if (!window.Create(handle, "Playthru video", 0, 0, w, h))
            { window.Dispose(); return false; }

            _videoWindow = window;
            PositionVideoWindow();
            // The settle ticks keep correcting the placement while the layout changes.
            BeginWindowSettle();
            return true;
        }
        catch (Exception)
        {
            // _videoWindow is set only after Create succeeds, so this clears whatever was there
            // before.
            _videoWindow?.Dispose();
            _videoWindow = null;
            return false;
        }
    }

    private void Post(Action work)
    {
        DispatcherQueue? queue = _dispatcherQueue;
        if (queue is null) return;
        // Runs the action on the dispatcher. Exceptions are swallowed, so a failing handler cannot
        // break the window's input path.
        queue.TryEnqueue(() => { try { work(); } catch (Exception) { } });
    }

    /// <summary>The video window's own right-click menu.</summary>
    private void ShowContextMenuOnVideo(int clientX, int clientY)
    {
        VideoWindow? window = _videoWindow;
        if (window is null || !window.IsAlive) return;

        // The command ids RunMenuCommand handles.
        const int CmdSettings = 1, CmdMenu = 2, CmdStats = 3, CmdPreview = 4, CmdSafetyTimer = 16;
        const int CmdBlur = 10, CmdDarken = 11, CmdReadout = 12, CmdEffects = 13;
        const int CmdXamlMetrics = 14, CmdStatsTimer = 15;
        const int CmdAudio = 17, CmdSynthetic = 18;
        const int CmdCpuConvert = 19, CmdCpuPipeline = 20;
        const int CmdRawChain = 21, CmdRawDraw = 22, CmdVideoWindow = 23, CmdStages = 24, CmdAaDiff = 25,
            CmdCheckUpdates = 30, CmdResetSettings = 31, CmdCopyDiagnostics = 32, CmdForceCrash = 33;

        var entries = new List<VideoWindow.MenuEntry>
        {
            new() { Text = "Settings", Id = CmdSettings },
            new() { Separator = true },
            new() { Text = "Return to menu", Id = CmdMenu },
            new() { Separator = true },
            new()
            {
                Text = "Debug",
                Children = new List<VideoWindow.MenuEntry>
                {
                    new() { Text = "Stats for nerds", Id = CmdStats, Checked = _statsVisible },
                    new() { Text = "Native preview window (test)", Id = CmdPreview,
                            Checked = _nativePreview is not null },
                    new()
                    {
                        Text = "Diagnostics (turn one off at a time)",
                        Children = new List<VideoWindow.MenuEntry>
                        {
                            new() { Text = "Background blur", Id = CmdBlur, Checked = _diagBlur },
                            new() { Text = "Background darkening", Id = CmdDarken, Checked = _diagDarken },
                            new() { Text = "On-canvas readout", Id = CmdReadout, Checked = _diagReadout },
                            new() { Text = "Effects chain", Id = CmdEffects, Checked = _diagEffects },
                            new() { Text = "XAML frame metrics", Id = CmdXamlMetrics, Checked = _diagXamlMetrics },
                            new() { Text = "Stats sampling (500ms)", Id = CmdStatsTimer, Checked = _diagStatsTimer },
                            new() { Text = "Target check (250ms)", Id = CmdSafetyTimer, Checked = _diagSafetyTimer },
                            new() { Text = "AUDIO: capture and route (test)", Id = CmdAudio, Checked = _diagAudio },
                            new() { Text = "FEED: hidden, draw pattern instead (test)", Id = CmdSynthetic, Checked = _diagSynthetic },
                            new() { Text = "CONVERT: CPU instead of video processor (test)", Id = CmdCpuConvert, Checked = _diagCpuConvert },
                            new() { Text = "PIPELINE: CPU only, no converter at all (test)", Id = CmdCpuPipeline, Checked = _diagCpuPipeline },
                            new() { Text = "RENDER: own chain, own window (normal)", Id = CmdRawChain, Checked = _diagRawChain },
                            new() { Text = "RENDER: video processor draws the frame (normal)", Id = CmdRawDraw, Checked = _diagRawComposite },
                            new() { Text = "RENDER: video in its own window (normal)", Id = CmdVideoWindow, Checked = _diagVideoWindow },
                            new() { Text = "LOG: stage markers in the debugger (the file always records)", Id = CmdStages, Checked = CrashHandler.EchoToDebugger },
                            new() { Text = "AA: show what the effect chain changed (difference, x8)",
                                    Id = CmdAaDiff, Checked = _diagAaDiff },
                        },
                    },
                    new() { Text = "Check for updates", Id = CmdCheckUpdates },
                    new() { Text = "Reset settings", Id = CmdResetSettings },
                    new() { Text = "Copy diagnostics", Id = CmdCopyDiagnostics },
                    // A test entry, to prove the crash handling catches a crash.
                    new() { Text = "Force crash (test)", Id = CmdForceCrash },
                    // Disabled: a note on the quit shortcut rather than a command.
                    new() { Separator = true },
                    new() { Text = "Stuck? Ctrl+Alt+Shift+Q quits", Id = 0, Enabled = false },
                },
            },
        };

        int command = 0;
        // A guard against reentry: a second right-click while the menu is open is ignored.
        if (_nativeMenuOpen) return;
        _nativeMenuOpen = true;
        try { command = window.ShowNativeMenu(entries, clientX, clientY); }
        finally { _nativeMenuOpen = false; }

        // 0 means the menu was dismissed. The disabled note also carries id 0.
        if (command == 0) return;
        RunMenuCommand(command);
    }

    /// <summary>
    /// Runs a command chosen from the video window's menu.
    /// </summary>
    private void RunMenuCommand(int command)
    {
        // The case numbers must match the Cmd constants in ShowContextMenuOnVideo.
        switch (command)
        {
            case 1: ShowSettingsOverlay(); break;
            case 2: ReturnToMenu(); break;
            case 3: ApplyStatsVisible(!_statsVisible); break;
            case 4:
                if (_nativePreview is null) StartNativePreview();
                else StopNativePreview();
                break;
            // The right-click menu's item: it clears any earlier dismissal before checking.
            case 30: CheckForUpdatesMenuItem_Click(this, new RoutedEventArgs()); break;
            case 31: ResetSettingsToDefaults(); break;
            case 32: CopyDiagnostics(); break;
            // Test-only, like the entry that reaches it. Thrown from a dispatcher callback of its
            // own, outside Post's catch, so it propagates like any other crash would.
            case 33: _dispatcherQueue?.TryEnqueue(() => throw new InvalidOperationException("Forced crash from the menu.")); break;
            case 10: ApplyDiagnosticToggle("blur", !_diagBlur); break;
            case 11: ApplyDiagnosticToggle("darken", !_diagDarken); break;
            case 12: ApplyDiagnosticToggle("readout", !_diagReadout); break;
            case 13: ApplyDiagnosticToggle("effects", !_diagEffects); break;
            case 14: ApplyDiagnosticToggle("xamlmetrics", !_diagXamlMetrics); break;
            case 15: ApplyDiagnosticToggle("statstimer", !_diagStatsTimer); break;
            case 16: ApplyDiagnosticToggle("safetytimer", !_diagSafetyTimer); break;
            case 17: ApplyDiagnosticToggle("audio", !_diagAudio); break;
            case 18: ApplyDiagnosticToggle("synthetic", !_diagSynthetic); break;
            case 19: ApplyDiagnosticToggle("cpuconvert", !_diagCpuConvert); break;
            case 20: ApplyDiagnosticToggle("cpupipeline", !_diagCpuPipeline); break;
            case 21: ApplyDiagnosticToggle("rawchain", !_diagRawChain); break;
            case 22: ApplyDiagnosticToggle("rawdraw", !_diagRawComposite); break;
            case 23: ApplyDiagnosticToggle("videowindow", !_diagVideoWindow); break;
            case 24: ApplyDiagnosticToggle("stages", !CrashHandler.EchoToDebugger); break;
            case 25: ApplyDiagnosticToggle("aadiff", !_diagAaDiff); break;
        }
    }

    /// <summary>
    /// Positions (and shows or hides) the video window to cover the panel, and keeps the
    /// settings card uncovered so it is clickable. Placement is separate from the swap chain's size:
    /// this moves an already-sized surface, it must never resize it.
    /// </summary>
    private void PositionVideoWindow()
    {
        // Off is off: a window left over from the switch must not keep covering the app.
        if (!_diagVideoWindow)
        {
            if (_videoWindow is not null) DisposeVideoWindow();
            _videoWindowHidden = false;
            return;
        }

        VideoWindow? window = _videoWindow;
        // A window that died on its own is disposed, so the next Ensure call creates a new one.
        if (window is null || !window.IsAlive) { if (window is not null) DisposeVideoWindow(); _videoWindowHidden = false; return; }
        if (RootGrid is null) return;
        // Before the first layout pass the grid has no size, so placement waits for a later call.
        if (RootGrid.ActualWidth < 1 || RootGrid.ActualHeight < 1) return;

        // In physical pixels, the window's own coordinate system: the panel's logical size
        // times the panel's scale.
        double scale = (_panelDpi <= 0f ? 96f : _panelDpi) / 96.0;
        int w = Math.Max(1, (int)Math.Round(RootGrid.ActualWidth * scale));
        int h = Math.Max(1, (int)Math.Round(RootGrid.ActualHeight * scale));

        int targetWidth = w, targetHeight = h;

        // While the settings card is open, its columns are left uncovered.
        if (SettingsOverlay is not null && SettingsOverlay.Visibility == Visibility.Visible
            && SettingsCard is not null)
        {
            double cardWidth = SettingsCard.ActualWidth;
            if (cardWidth > 1)
            {
                // The card width plus its right margin plus 8, in physical pixels. A 400-wide card
                // with a 16 margin at scale 1.5 clips 636 pixels.
                int rightClip = (int)Math.Round((cardWidth + SettingsCard.Margin.Right + 8) * scale);
                // The width never drops below 360 pixels.
                targetWidth = Math.Max(360, w - rightClip);
            }
        }

        // Eased from the previous size while the ease is running.
        double progress = VideoEaseProgress();
        // t runs from 0 to 1. Halfway through with SmoothStep, t is 0.5, so a move from 1000 to
        // 600 gives 800.
        if (progress < 1)
        {
            double t = _videoEaseOvershoot ? BackOut(progress) : SmoothStep(progress);
            targetWidth = Math.Max(1, (int)Math.Round(_videoEaseFromWidth + (targetWidth - _videoEaseFromWidth) * t));
            targetHeight = Math.Max(1, (int)Math.Round(_videoEaseFromHeight + (targetHeight - _videoEaseFromHeight) * t));
        }

        // Only moves the window. The swap chain size is handled in EnsureRawSurface.
        window.Move(0, 0, targetWidth, targetHeight);
        // Hidden while an overlay covers the app; the reason is recorded.
        string overlayReason = "";
        if (MenuOverlay is not null && MenuOverlay.Visibility == Visibility.Visible)
        {
            overlayReason = "menu";
        }
        else if (StartupOverlay is not null && StartupOverlay.Visibility == Visibility.Visible)
        {
            overlayReason = "startup";
        }
        else if (!_diagVideoWindow && ContextMenu is not null && ContextMenu.IsOpen)
        {
            // The flyout counts only when the video window switch is off. Because of the early
            // return above, that is never the case by this point.
            overlayReason = "flyout";
        }
        _videoWindowOverlayReason = overlayReason;
        // Shown only when no overlay reason was found.
        window.SetVisible(overlayReason.Length == 0);
        // Also counts as hidden when the main window is minimised or hidden, even though the
        // window itself is shown.
        _videoWindowHidden = overlayReason.Length > 0 || !CanPresentVideo();
        // Raised again once whatever covered it has gone.
        if (window.RaiseIfCovered())
        {
            _videoWindowRaises++;
        }
    }

    /// <summary>
    /// Whether the video window can be on screen at all: it must be alive and visible, and the
    /// main window neither minimised nor hidden.
    /// </summary>
    private bool CanPresentVideo()
    {
        VideoWindow? window = _videoWindow;
        if (window is null || !window.IsAlive || !window.IsVisible) return false;
        nint handle = WindowNative.GetWindowHandle(this);
        return !IsIconic(handle) && IsWindowVisible(handle);
    }

    /// <summary>
    /// 30ms placement ticks after the panel changes size, until the count runs out. Each
    /// reads the panel's actual size, so after the last one the window is where the panel
    /// says.
    /// </summary>
    private void BeginWindowSettle(int ticks = 30)
    {
        // Every call restarts the count, so the last layout change gets the full 30 ticks, about
        // 0.9 s.
        _windowSettleTicksLeft = ticks;
        if (_windowSettleTimer is null)
        {
            DispatcherQueue? queue = _dispatcherQueue;
            if (queue is null) return;
            _windowSettleTimer = queue.CreateTimer();
            _windowSettleTimer.Interval = TimeSpan.FromMilliseconds(30);
            _windowSettleTimer.IsRepeating = true;
            _windowSettleTimer.Tick += (s, e) =>
            {
                PositionVideoWindow();
                // The repeating timer stops itself when the count runs out.
                if (--_windowSettleTicksLeft <= 0) _windowSettleTimer.Stop();
            };
        }
        // If the dispatcher queue is null and no timer exists, the method returns earlier and no
        // settling happens.
        _windowSettleTimer.Start();   // restarts a running one: the clock runs from the last change
    }

    private void DisposeVideoWindow()
    {
        VideoWindow? window = _videoWindow;
        // The field is cleared before Dispose, so code reading it sees no window while it is torn
        // down.
        _videoWindow = null;
        // The surface drawn into the window is retired rather than reused.
        _rawSurface?.Retire();
        if (window is not null) { try { window.Dispose(); } catch { } }
    }
}
