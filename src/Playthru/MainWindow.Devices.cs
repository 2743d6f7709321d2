/*
 * Takes in capture frames, lists the video and audio devices, restores saved settings into the
 * window's controls, and loads the menu's background image. OnFrameArrived runs for each frame: it
 * records arrival-gap statistics, gets a SoftwareBitmap, and places it in one of two pending
 * slots, then asks for a render. The slots are swapped with Interlocked.Exchange, so only the
 * newest frame waits and any frame it replaces is disposed. LoadDevicesAsync raises
 * _restoringSettings while it fills the controls, then starts capture and applies the audio
 * devices before it calls ResolveStartupMenu.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using NAudio.CoreAudioApi;
using Windows.Devices.Enumeration;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;
using Windows.Storage.Streams;
using Windows.UI;

namespace Playthru;

public sealed partial class MainWindow : Window
{
    private static readonly Process SelfProcess = Process.GetCurrentProcess();
    private static readonly bool AmbientBlurEnabled = true;
    private static readonly bool CaptureOnlyMode = false;
    private static readonly bool CheapVideoScale = false;
    private static readonly string[] DenoiseConstants = ["sigma", "strength"];
    private static readonly string[] EdgeAaConstants = ["edgeThreshold", "strength"];
    private static readonly string[] ColorGradeConstants = ["shadows", "midtones", "highlights"];
    private static readonly DirectXPixelFormat SwapChainFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    /// <summary>
    /// StepTitles and StepSubtitles match by index, with three entries each.
    /// </summary>
    private static readonly string[] StepTitles =
    [
        "Capture device",
        "Audio input",
        "Audio output"
    ];
    private static readonly string[] StepSubtitles =
    [
        "Choose the card that carries your gameplay feed.",
        "Choose the mic or line input to route through.",
        "Choose where the audio should play."
    ];
    private static readonly Color[] MatrixColors =
    [
        Color.FromArgb(255, 111, 208, 140),
        Color.FromArgb(255, 111, 208, 140),
        Color.FromArgb(255, 168, 240, 192),
        Color.FromArgb(255, 78, 201, 176),
        Color.FromArgb(255, 124, 92, 252)
    ];
    /// <summary>
    /// These are the Win32 SetWindowPos insert-after values for topmost and not-topmost windows.
    /// </summary>
    private static readonly nint HWND_TOPMOST = new IntPtr(-1);
    private static readonly nint HWND_NOTOPMOST = new IntPtr(-2);

    /// <summary>
    /// Exceptions thrown in an async void handler cannot be observed by any caller, so the outer
    /// catch keeps them from escaping.
    /// </summary>
    private async void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            // No frame may be available, so the result can be null. The using statement disposes
            // the reference when the handler returns.
            using var reference = sender.TryAcquireLatestFrame();
            var frame = reference?.VideoMediaFrame;
            if (frame is null)
            {
                return;
            }

            // Counted before the pixel data is checked, so frames that later count as no-data are
            // included here too.
            Interlocked.Increment(ref _fpsFrames);

            var now = Stopwatch.GetTimestamp();
            // The first frame has no earlier timestamp, so gap statistics start at the second
            // frame. For example, a difference of 166,666 ticks at a Frequency of 10,000,000 gives
            // a gap of about 16.67 ms, which is under both thresholds.
            if (_lastArrivalTicks != 0)
            {
                var gapMs = (now - _lastArrivalTicks) * 1000.0 / Stopwatch.Frequency;
                if (gapMs > _sourceWorstGapMs)
                {
                    _sourceWorstGapMs = gapMs;
                }

                // Running sums of the gaps and of their squares let the mean and variance be
                // derived without storing each gap.
                _arrivalIntervalSumMs += gapMs;
                _arrivalIntervalSumSqMs += gapMs * gapMs;
                _arrivalIntervalCount++;
                // The thresholds are not exclusive: a 40 ms gap increments both counters.
                if (gapMs > 20)
                {
                    _arrivalsOver20Ms++;
                }

                if (gapMs > 33)
                {
                    _arrivalsOver33Ms++;
                }

                if (gapMs > _arrivalWorstEverMs)
                {
                    _arrivalWorstEverMs = gapMs;
                }
            }

            _lastArrivalTicks = now;
            // Uses the TickCount64 millisecond clock, not Stopwatch. The volatile write publishes
            // the value to threads that read it elsewhere.
            Volatile.Write(ref _lastFeedArrivalTicks, Environment.TickCount64);

            // A frame may carry a CPU bitmap or only a Direct3D surface. A failed copy from the
            // surface is ignored and leaves bitmap null.
            SoftwareBitmap? bitmap = frame.SoftwareBitmap;
            if (bitmap is null && frame.Direct3DSurface is not null)
            {
                try
                {
                    bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Direct3DSurface);
                }
                catch (Exception)
                {
                }
            }

            if (bitmap is null)
            {
                Interlocked.Increment(ref _noDataFrames);
                return;
            }

            // Records the size and format of the last frame that had data.
            _lastFrameWidth = bitmap.PixelWidth;
            _lastFrameHeight = bitmap.PixelHeight;
            _lastFrameFormat = bitmap.BitmapPixelFormat.ToString();
            _lastFramePixelFormatCode = (int)bitmap.BitmapPixelFormat;

            if (!_formatLogged)
            {
                _formatLogged = true;
            }

            // NV12 and YUY2 frames go to the NV12 slot. A CPU copy converted to BGRA is also made
            // when the converter is not Ready or _diagCpuPipeline is set.
            if (bitmap.BitmapPixelFormat is BitmapPixelFormat.Nv12 or BitmapPixelFormat.Yuy2)
            {
                SoftwareBitmap? cpuFallback = null;
                if (!_nv12Converter.Ready || _diagCpuPipeline)
                {
                    try
                    {
                        cpuFallback = SoftwareBitmap.Convert(
                            bitmap,
                            BitmapPixelFormat.Bgra8,
                            BitmapAlphaMode.Premultiplied);
                    }
                    catch (Exception)
                    {
                    }
                }

                // Ownership of bitmap passes to the slot. The previous frame that was never
                // consumed is returned and disposed only after the serial is bumped and the event
                // is signalled.
                var displaced = Interlocked.Exchange(ref _pendingNv12Frame, bitmap);
                Interlocked.Increment(ref _frameSerial);
                _frameReadyEvent.Set();
                displaced?.Dispose();

                if (cpuFallback is not null)
                {
                    // The fallback replaces any older software frame, which is disposed.
                    Interlocked.Exchange(ref _pendingSoftwareFrame, cpuFallback)?.Dispose();
                }
            }
            else
            {
                try
                {
                    // Other formats are converted to premultiplied BGRA. The source is disposed
                    // because only the converted copy is kept. If conversion fails, the frame is
                    // dropped.
                    var converted = SoftwareBitmap.Convert(
                        bitmap,
                        BitmapPixelFormat.Bgra8,
                        BitmapAlphaMode.Premultiplied);
                    bitmap.Dispose();
                    Interlocked.Exchange(ref _pendingSoftwareFrame, converted)?.Dispose();
                }
                catch (Exception)
                {
                    bitmap.Dispose();
                }
            }

            RequestRender();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Video devices come from WinRT enumeration. Active audio endpoints come from NAudio, and the
    /// enumerator is disposed once both lists are built.
    /// </summary>
    private async Task LoadDevicesAsync()
    {
        var videoDevices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
        _videoDevices = videoDevices.ToList();
        using (var audioEnumerator = new MMDeviceEnumerator())
        {
            _audioOutputDevices = audioEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
            _audioInputDevices = audioEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
        }

        // The device lists have just been replaced, so any cached names would be stale.
        InvalidateDeviceNameCache();

        _restoringSettings = true;
        MenuVideoCombo.ItemsSource = _videoDevices.Select(d => d.Name).ToList();
        RefreshAudioOutputDefaultLabel();
        RebuildAudioOutputRows();
        MenuVideoCombo.PlaceholderText = _videoDevices.Count == 0
            ? "No capture devices found"
            : "Select a capture device";
        // Index 0 of the input combo is "None", so input device i appears at UI index i + 1.
        MenuAudioInputCombo.ItemsSource = new[] { "None" }
            .Concat(_audioInputDevices.Select(d => d.FriendlyName))
            .ToList();
        MenuAudioInputCombo.SelectedIndex = 0;

        // Saved percentages become fractions: a DarkenPercent of 40 gives 0.4.
        _blurSpread = (float)_appSettings.BlurSpread;
        _darken = (float)(_appSettings.DarkenPercent / 100.0);
        _saturation = (float)(_appSettings.Saturation / 100.0);
        _vibrance = (float)(_appSettings.Vibrance / 100.0);
        _contrast = (float)(_appSettings.Contrast / 100.0);
        _noiseReduction = (float)(_appSettings.NoiseReduction / 100.0);
        _sharpen = (float)(_appSettings.Sharpen / 100.0);
        // Edge anti-aliasing is stored only as on (1) or off (0).
        _edgeAa = AntiAliasingModes.IsActive(_appSettings.AntiAliasing) ? 1f : 0f;

        BlurSpreadSlider.Value = _blurSpread;
        DarkenSlider.Value = _appSettings.DarkenPercent;
        SaturationSlider.Value = _appSettings.Saturation;
        VibranceSlider.Value = _appSettings.Vibrance;
        ContrastSlider.Value = _appSettings.Contrast;
        NoiseReductionSlider.Value = _appSettings.NoiseReduction;
        SharpenSlider.Value = _appSettings.Sharpen;
        // A saved strength of 400 is shown as 300, and one of 20 is shown as 50.
        SmaaStrengthSlider.Value = Math.Clamp(_appSettings.SmaaStrength, 50.0, 300.0);

        SelectComboItemByTag(AntiAliasingCombo, _appSettings.AntiAliasing);
        GradeShadowsSlider.Value = _appSettings.GradeShadows;
        GradeMidtonesSlider.Value = _appSettings.GradeMidtones;
        GradeHighlightsSlider.Value = _appSettings.GradeHighlights;
        GradeTemperatureSlider.Value = _appSettings.GradeTemperature;
        GradeTintSlider.Value = _appSettings.GradeTint;
        GradeSaturationSlider.Value = _appSettings.GradeSaturation;
        GradeRedSlider.Value = _appSettings.GradeRed;
        GradeGreenSlider.Value = _appSettings.GradeGreen;
        GradeBlueSlider.Value = _appSettings.GradeBlue;
        VolumeSlider.Value = _appSettings.Volume;
        SelectComboItemByTag(ColorRangeCombo, _appSettings.ColorRange);
        SelectComboItemByTag(ColorMatrixCombo, _appSettings.ColorMatrix);
        ApplyColorSpaceSettings();
        SyncStartupCheckboxes();
        _audioInputRouter.SetVolume((float)(_appSettings.Volume / 100.0));

        // A negative result means the saved device was not found. Capture then falls back to the
        // first device. With no devices, the index stays negative and capture is not started.
        var videoIndex = FindDeviceIndex(_videoDevices, _appSettings.SelectedVideoDeviceId);
        if (videoIndex < 0 && _videoDevices.Count > 0)
        {
            videoIndex = 0;
        }

        if (videoIndex >= 0)
        {
            MenuVideoCombo.SelectedIndex = videoIndex;
        }

        var outputIndex = FindDeviceIndex(_audioOutputDevices, _appSettings.SelectedAudioOutputDeviceId);
        // The output combo is also offset by one, so saved device 2 is shown at UI index 3. A
        // missing saved device selects UI index 0. The index is set only when outputs exist.
        var uiOutputIndex = outputIndex >= 0 ? outputIndex + 1 : 0;
        if (_audioOutputDevices.Count > 0)
        {
            MenuAudioOutputCombo.SelectedIndex = uiOutputIndex;
        }

        // The +1 maps a list index to a combo index. A null saved id forces 0, which leaves the
        // combo on "None" and applies no input.
        var inputIndex = FindDeviceIndex(_audioInputDevices, _appSettings.SelectedAudioInputDeviceId) + 1;
        if (_appSettings.SelectedAudioInputDeviceId is null)
        {
            inputIndex = 0;
        }

        if (inputIndex >= 1)
        {
            MenuAudioInputCombo.SelectedIndex = inputIndex;
        }

        _restoringSettings = false;
        UpdateNextEnabled();

        // Capture starts only after _restoringSettings is cleared. Its result drives the status
        // text and _autoStartedCaptureAtBoot.
        var captureResult = false;
        if (videoIndex >= 0)
        {
            captureResult = await StartCaptureAsync(_videoDevices[videoIndex]);
            SetStatus(VideoStatusText, captureResult ? "" : "Could not start this device.",
                captureResult ? StatusKind.Success : StatusKind.Error);
        }

        // ApplyAudioOutput and ApplyAudioInput take list indexes, not combo indexes, so the input
        // index has its offset removed.
        if (outputIndex >= 0)
        {
            ApplyAudioOutput(outputIndex);
        }

        if (inputIndex >= 1)
        {
            ApplyAudioInput(inputIndex - 1);
        }

        // Both flags are set before ResolveStartupMenu runs.
        _startupDevicesLoaded = true;
        _autoStartedCaptureAtBoot = captureResult;
        ResolveStartupMenu();
    }

    private async Task LoadMenuBackgroundStillAsync()
    {
        if (_menuBackgroundLoaded)
        {
            return;
        }

        // The flag is set before loading, so a missing file or a failed load is not retried.
        _menuBackgroundLoaded = true;

        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "background.png");
            if (!File.Exists(path))
            {
                return;
            }

            var bytes = File.ReadAllBytes(path);
            using var ras = new InMemoryRandomAccessStream();
            // The file bytes are copied into an in-memory stream. DetachStream stops the writer
            // from closing ras when the writer is disposed.
            using (var writer = new DataWriter(ras.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                writer.DetachStream();
            }

            // Seek(0) makes the image decoder read from the start of the stream.
            ras.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(ras);
            MenuBackgroundStill.Source = image;
            MenuBackgroundStill.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
        }
    }
}
