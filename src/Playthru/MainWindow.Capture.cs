using System;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Graphics.Imaging;
using Windows.Devices.Enumeration;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Graphics.Canvas;
using NAudio.CoreAudioApi;

namespace Playthru
{
    public sealed partial class MainWindow : Window
    {
        private enum IntroPhase
        {
            BootSplash,
            MainMenu,
            Hidden
        }

        private MediaCapture? mediaCapture;
        private MediaFrameReader? _frameReader;

        private CanvasDevice? canvasDevice;
        private CanvasBitmap? latestCanvasBitmap;

        private DispatcherTimer? renderTimer;

        // video capture device picked from the Video dropdown
        private DeviceInformation? selectedVideoDevice;

        // state for the boot splash to main menu animation
        private IntroPhase _introPhase = IntroPhase.BootSplash;
        private double introProgress = 0.0;
        /// <summary>
        /// 120 ticks at the 16 ms interval is about 1.9 s.
        /// </summary>
        private const int IntroFramesHold = 120;     // about 2 seconds at 60 fps
        /// <summary>
        /// 80 px times 0.04 is 3.2 px per tick, so the slide takes 25 ticks, about 0.4 s.
        /// </summary>
        private const double IntroSlideStep = 0.04;  // panel slide-in speed
        /// <summary>
        /// 0.08 per tick reaches full opacity on the 13th tick, where it is clamped.
        /// </summary>
        private const double IntroFadeStep = 0.08;   // logo fade speed

        private AudioInputRouter audioInputRouter = new AudioInputRouter();

        // window load
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The intro starts before any device setup, so the splash animates even if audio or
            // video setup fails below.
            StartIntroIfNotShown();

            var settings = SettingsService.Load();

            // restore which mic is played through
            if (!string.IsNullOrWhiteSpace(settings.SelectedAudioInputDeviceId))
            {
                // A saved mic that is unplugged or gone makes GetDevice throw; that is swallowed
                // and no passthrough runs.
                try
                {
                    var enumerator = new MMDeviceEnumerator();
                    var inputDevice = enumerator.GetDevice(settings.SelectedAudioInputDeviceId);
                    audioInputRouter.Start(inputDevice);
                }
                catch
                {
                    // ignore routing errors so splash still works
                }
            }

            // output device: prefer saved choice, else current default
            string? outputDeviceId =
                !string.IsNullOrWhiteSpace(settings.SelectedAudioOutputDeviceId)
                    ? settings.SelectedAudioOutputDeviceId
                    : AudioDeviceSwitcher.GetCurrentDefaultRenderId();

            // The default is applied again to all three roles even when nothing was saved, so
            // console, multimedia and communications all point to one device.
            if (!string.IsNullOrWhiteSpace(outputDeviceId))
            {
                try
                {
                    new AudioDeviceSwitcher().SetDefaultPlaybackDevice(outputDeviceId);
                }
                catch
                {
                    // ignore switching errors
                }
            }

            // start video capture so splash has video
            await EnableVideoCaptureAsync();
        }

        // INTRO STATE MACHINE
        // boot splash to main menu animation

        private void StartIntroIfNotShown()
        {
            // Only one timer is ever created, whether by this or by EnsureRenderTimer, so Tick is
            // subscribed once.
            if (renderTimer != null)
                return;

            _introPhase = IntroPhase.BootSplash;
            introProgress = 0.0;

            MenuCard.Opacity = 0.0;
            MenuCardTransform.X = 0.0;
            // The panel starts 80 px low and invisible. The slide in the main menu phase moves it
            // back to 0 in fixed steps.
            MenuCardTransform.Y = 80.0;

            StartupCanvas.Opacity = 1.0;

            renderTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16) // about 60 fps
            };
            renderTimer.Tick += RenderTimer_Tick;
            renderTimer.Start();
        }

        private void RenderTimer_Tick(object? sender, object? e)
        {
            // Hidden stops all animation work while the timer keeps ticking.
            if (_introPhase == IntroPhase.Hidden)
                return;

            if (_introPhase == IntroPhase.BootSplash)
            {
                // After 120 steps of 1/120, rounding can leave the value just under 1.0. The >=
                // check and clamp then finish one tick later at most.
                introProgress += 1.0 / IntroFramesHold;
                if (introProgress >= 1.0)
                {
                    introProgress = 1.0;
                    _introPhase = IntroPhase.MainMenu;
                }
                return;
            }

            if (_introPhase == IntroPhase.MainMenu)
            {
                // hide logo a little before panel fully seen
                double panelProgress = MenuCard.Opacity;
                // The logo reaches 0 once panel opacity passes 1/1.3, about 0.77, so by the 10th
                // fade tick. It reads opacity before this tick's fade step, so it trails the panel
                // by one tick.
                double logoOpacity = 1.0 - panelProgress * 1.3;
                StartupCanvas.Opacity = Math.Max(0.0, logoOpacity);

                // panel slides up and fades in
                if (MenuCardTransform.Y > 0.0)
                {
                    MenuCardTransform.Y -= 80.0 * IntroSlideStep;
                    if (MenuCardTransform.Y < 0.0)
                        MenuCardTransform.Y = 0.0;
                }

                if (MenuCard.Opacity < 1.0)
                {
                    MenuCard.Opacity += IntroFadeStep;
                    if (MenuCard.Opacity > 1.0)
                        MenuCard.Opacity = 1.0;
                }
                
                return;
            }
        }

        private void BindFrameReader(MediaFrameReader reader)
        {
            _frameReader = reader;
            _frameReader.FrameArrived += OnFrameArrived;
        }

        /// <summary>
        /// Frames arrive off the UI thread, and frames that come in while this handler awaits are
        /// skipped by TryAcquireLatestFrame.
        /// </summary>
        private async void FrameReader_FrameArrived(
            MediaFrameReader sender,
            MediaFrameArrivedEventArgs args)
        {
            // Returns null when no new frame is ready since the last acquire; frameRef is disposed
            // when the method exits.
            using var frameRef = sender.TryAcquireLatestFrame();
            if (frameRef == null)
                return;

            var videoFrame = frameRef.VideoMediaFrame;
            if (videoFrame == null)
                return;

            SoftwareBitmap? sourceBitmap = videoFrame.SoftwareBitmap;
            // A copy made from a GPU surface belongs to this handler and is disposed below.
            bool ownsSource = sourceBitmap == null && videoFrame.Direct3DSurface != null;
            if (ownsSource)
            {
                // GPU frames carry no software bitmap; copy the surface first
                sourceBitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(
                    videoFrame.Direct3DSurface,
                    BitmapAlphaMode.Premultiplied);
            }

            if (sourceBitmap == null)
                return;

            try
            {
                // Win2D only accepts BGRA8, so convert NV12 frames first
                using (var softwareBitmap = SoftwareBitmap.Convert(
                    sourceBitmap,
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Premultiplied))
                {
                    // Created lazily on the first frame that converts.
                    if (canvasDevice is null)
                        canvasDevice = CanvasDevice.GetSharedDevice();

                    // use overload without format
                    CanvasBitmap canvasBmp =
                        CanvasBitmap.CreateFromSoftwareBitmap(
                            canvasDevice,
                            softwareBitmap);

                    // The previous bitmap is disposed as it is replaced, so only the newest frame
                    // is held, even when two frame events overlap.
                    System.Threading.Interlocked.Exchange(ref latestCanvasBitmap, canvasBmp)?.Dispose();
                }
            }
            catch
            {
                // ignore conversion errors
            }
            finally
            {
                if (ownsSource) sourceBitmap.Dispose();
            }
        }

        private async Task EnableVideoCaptureAsync()
        {
            // The timer is ensured before the early returns, so the intro still animates with no
            // camera or with capture already running.
            EnsureRenderTimer();

            // A non-null mediaCapture means capture is already running. Switching devices must
            // clear it first, as StopCaptureAsync does.
            if (mediaCapture != null)
                return;

            var devices = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            if (devices.Count == 0)
                return;

            // prefer the saved device, else the first one found
            var settings = SettingsService.Load();
            // A null, stale or unplugged saved id matches nothing and falls back to index 0.
            int selectedIndex = 0;
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i].Id == settings.SelectedVideoDeviceId)
                {
                    selectedIndex = i;
                    break;
                }
            }

            selectedVideoDevice = devices[selectedIndex];
            // A camera that is in use, refused or without a colour source leaves the window
            // without video instead of ending the program.
            try
            {
                await StartVideoCaptureAsync(selectedVideoDevice);
            }
            catch (Exception)
            {
                // no video from this device
            }
        }

        private async Task<bool> StartVideoCaptureAsync(DeviceInformation device)
        {
            var capture = new Windows.Media.Capture.MediaCapture();
            try
            {
                var settings = new MediaCaptureInitializationSettings
                {
                    VideoDeviceId = device.Id,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Auto,
                    MediaCategory = MediaCategory.Communications,
                    AudioProcessing = Windows.Media.AudioProcessing.Default
                };

                await capture.InitializeAsync(settings);

                MediaFrameSource? frameSource = null;
                foreach (var source in capture.FrameSources.Values)
                {
                    // The first color VideoRecord source is used; depth, infrared and preview sources
                    // are passed over.
                    if (source.Info.MediaStreamType == MediaStreamType.VideoRecord &&
                        source.Info.SourceKind == MediaFrameSourceKind.Color)
                    {
                        frameSource = source;
                        break;
                    }
                }

                if (frameSource == null)
                    throw new InvalidOperationException("No color frame source found for this device.");

                // NV12 is preferred, then BGRA8. If neither is offered, the source keeps its current
                // format, and the frame handler converts whatever arrives to BGRA8.
                var format =
                    FindFormat(frameSource, MediaEncodingSubtypes.Nv12) ??
                    FindFormat(frameSource, MediaEncodingSubtypes.Bgra8);

                if (format != null)
                    await frameSource.SetFormatAsync(format);

                var reader = await capture.CreateFrameReaderAsync(frameSource);

                // mediaCapture is set only after the reader exists. A failed initialize leaves the
                // field null, so a later start is not blocked.
                mediaCapture = capture;
                // The handler is attached before StartAsync so the first frames are not missed.
                BindFrameReader(reader);

                return await reader.StartAsync() == MediaFrameReaderStartStatus.Success;
            }
            catch (Exception)
            {
                // A capture that never reached the field is released here; the caller still
                // sees the failure.
                if (!ReferenceEquals(mediaCapture, capture)) capture.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Starts capture on a device in place of any capture already running: true once its frame
        /// reader runs, false when the device cannot be opened.
        /// </summary>
        private async Task<bool> StartCaptureAsync(DeviceInformation device)
        {
            await StopCaptureAsync();
            try
            {
                if (!await StartVideoCaptureAsync(device)) return false;
            }
            catch (Exception)
            {
                return false;
            }
            // The threads that convert and draw the frames; both return when already running.
            StartRenderThread();
            StartConverterThread();
            PreventSleepWhileCapturing(true);
            return true;
        }

        private static MediaFrameFormat? FindFormat(MediaFrameSource source, string subtype)
        {
            foreach (var f in source.SupportedFormats)
            {
                // Returns the first match in the source's listed order, or null if no format has
                // this subtype.
                if (f.Subtype == subtype)
                    return f;
            }

            return null;
        }

        // CLEANUP FOR NEW VIDEO DEVICE
        private async Task StopCaptureAsync()
        {
            // Runs on the UI thread, the thread that asked for the display to stay on.
            PreventSleepWhileCapturing(false);
            try
            {
                // stop reading new frames
                if (_frameReader != null)
                {
                    // The reader is stopped before FrameArrived is detached and it is disposed, so
                    // no frame event runs against a disposed reader. It goes before the
                    // MediaCapture that created it.
                    await _frameReader.StopAsync();
                    _frameReader.FrameArrived -= OnFrameArrived;
                    _frameReader.Dispose();
                    _frameReader = null;
                }

                // release first camera capture runtime
                if (mediaCapture != null)
                {
                    mediaCapture.Dispose();
                    // Clearing the field lets StartCaptureAsync set it again for the new
                    // device.
                    mediaCapture = null;
                }

                // force WinRT GC so old capture artifacts are finalized
                GC.Collect(0, GCCollectionMode.Forced, true, true);
                GC.WaitForPendingFinalizers();
            }
            catch
            {
                // ignore cleanup issues
            }
        }

        // RENDER TIMER
        private void EnsureRenderTimer()
        {
            if (renderTimer != null)
                return;

            renderTimer = new Microsoft.UI.Xaml.DispatcherTimer();
            renderTimer.Interval = TimeSpan.FromMilliseconds(16);
            renderTimer.Tick += RenderTimer_Tick;
            renderTimer.Start();
        }

        // VIDEO DEVICE COMBO CHANGED

        private async void VideoDeviceCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            var combo = (ComboBox)sender;

            if (combo.SelectedItem is not DeviceInformation device)
                return;

            // store chosen device for capture
            selectedVideoDevice = device;

            // The choice is saved before the restart, so it persists even if the new device fails
            // to start.
            var settings = SettingsService.Load();
            settings.SelectedVideoDeviceId = device.Id;
            SettingsService.Save(settings);

            // dispose everything from first camera cleanly
            await StopCaptureAsync();

            // now start capture for the chosen device; a device that cannot be opened leaves no
            // video instead of ending the program
            try
            {
                await StartVideoCaptureAsync(device);
            }
            catch (Exception)
            {
                // no video from this device
            }
        }

        // AUDIO OUTPUT COMBO CHANGED

        private async void AudioOutputCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo)
                return;

            if (combo.SelectedItem is not MMDevice device)
                return;

            // Switching errors are swallowed, and the choice below is saved whether or not the
            // switch worked.
            try
            {
                new AudioDeviceSwitcher().SetDefaultPlaybackDevice(device.ID);
            }
            catch
            {
                // ignore switching errors
            }

            var settings = SettingsService.Load();
            settings.SelectedAudioOutputDeviceId = device.ID;
            SettingsService.Save(settings);

            // The handler completes synchronously.
            await Task.CompletedTask;
        }

        // AUDIO INPUT COMBO CHANGED

        private void AudioInputCombo_SelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox combo)
                return;

            // if nothing chosen, do nothing
            if (combo.SelectedItem is not MMDevice device)
                return;

            // save to settings so the bridge is restored on next start
            var settings = SettingsService.Load();
            settings.SelectedAudioInputDeviceId = device.ID;
            SettingsService.Save(settings);

            // restart the bridge on the chosen mic
            try
            {
                // Stop must come before Start, because Start returns early while the bridge is
                // running.
                audioInputRouter.Stop();
                audioInputRouter.Start(device);
            }
            catch
            {
                // ignore bridge errors
            }
        }
    }
}
