/*
 * Builds and runs the app's main window: the constructor loads settings, notes whether the version
 * changed since the last run, and starts timers for the intro animation, quote cycling, intro
 * dismissal, a 100 ms housekeeping tick and a 250 ms render safety tick, plus a watchdog thread.
 * The startup menu opens only after two flags are set, one when the intro finishes or is skipped
 * and one when device loading completes, so ResolveStartupMenu can be reached from either side.
 * Overlays, a looping backdrop video, full screen switching and diagnostic switches are driven
 * from UI events on the dispatcher thread. An optional native preview pulls the newest pending
 * NV12 frame and converts it into its back buffer under the same locks the render path holds. In
 * capture-only mode the intro timers and frame metrics are never started and the startup menu is
 * marked as already resolved.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT;

namespace Playthru
{
    public sealed partial class MainWindow : Window
    {
        // Set true to stop the canary loop for shutdown.
        private volatile bool _canaryStop = true;

        /// <summary>
        /// Starts at NaN, which compares unequal to every float, itself included.
        /// </summary>
        private float _ambientGraphBlurSpread = float.NaN;

        private float _ambientGraphDarken = float.NaN;

        private float _ambientDownscale = 14f;

        private readonly AmbientPass _ambientPass = new AmbientPass();

        private volatile string _lastAmbientDraw = "off";

        private volatile string _lastFrameDraw = "d2d";

        private volatile string _probeText = string.Empty;

        private int _probeDetailTenths = -1;

        private int _probeScaleThousandths = -1;

        private readonly double[] _detailHistory = new double[8];

        private string _wstFrameDraw = "d2d";

        private bool _usingSharedRenderDevice = true;

        private readonly Nv12ToBgraConverter _nv12Converter = new Nv12ToBgraConverter();

        /// <summary>
        /// Both arrays are sized to the converter's slot count, so every converter slot index has a
        /// bitmap entry and a surface entry.
        /// </summary>
        private readonly CanvasBitmap[] _feedBitmaps = new CanvasBitmap[Nv12ToBgraConverter.SlotCount];
        private readonly IDirect3DSurface[] _feedBitmapSurfaces = new IDirect3DSurface[Nv12ToBgraConverter.SlotCount];

        /// <summary>
        /// The converted slot last drawn to the window, or -1 when none has been
        /// drawn yet.
        /// </summary>
        private int _lastDrawnSlot = -1;

        private volatile bool _converterStop = true;

        /// <summary>
        /// AutoResetEvent releases a single waiting thread per Set and then resets on its own, so
        /// repeated Sets before a wait collapse into one wakeup.
        /// </summary>
        private readonly AutoResetEvent _frameReadyEvent = new AutoResetEvent(false);

        private readonly AutoResetEvent _frameConvertedEvent = new AutoResetEvent(false);

        private int _newestConvertedSlot = -1;
        private int _lastAdvancedTotal = -1;
        private readonly double[] _advanceHistory = new double[20];

        /// <summary>
        /// Diagnostic switches, toggled by name from the Debug menu.
        /// </summary>
        private volatile bool _diagBlur = true;
        private volatile bool _diagDarken = true;

        private volatile bool _diagReadout = true;

        private volatile bool _diagXamlMetrics = true;
        private volatile bool _diagStatsTimer = true;
        private volatile bool _diagSafetyTimer = true;

        private volatile bool _diagEffects = true;
        private volatile bool _diagAudio = true;

        private string _rawSurfaceFailure = string.Empty;

        private volatile bool _diagRawChain = true;
        private volatile bool _diagRawComposite = true;
        private volatile bool _diagVideoWindow = true;

        /// <summary>
        /// Started when the window is constructed, so its elapsed time counts from window creation.
        /// </summary>
        private readonly Stopwatch _syntheticClock = Stopwatch.StartNew();
        private float _smaaStrength = 1.5f;
        private readonly float[] _denoiseValues = new float[2];
        private readonly float[] _edgeAaValues = new float[2];
        private readonly float[] _colorGradeValues = new float[3];
        /// <summary>Labels of the shader filters that have been built.</summary>
        private readonly HashSet<string> _shaderFiltersReported =
            new HashSet<string>(StringComparer.Ordinal);
        private string _antiAliasingChainDetail = string.Empty;
        private volatile string _chainedFilters = string.Empty;
        private int _antiAliasingChainShown = -1;
        private string _antiAliasingChainShownDetail = string.Empty;
        private int _antiAliasingDetailShown = -2;
        private int _effectShape = -1;
        private float _saturationApplied = float.NaN;
        private float _contrastApplied = float.NaN;
        private float _sharpenKernelFor = float.NaN;
        private readonly float[] _sharpenKernel = new float[9];
        private int _effectShapeChained = -1;
        private readonly Stopwatch _drawClock = Stopwatch.StartNew();
        /// <summary>
        /// Render loop wakeup. A redraw request sets it.
        /// </summary>
        private readonly AutoResetEvent _renderWake = new AutoResetEvent(false);
        private readonly object _drawLock = new object();
        private volatile string _nativePreviewFailure = string.Empty;
        private string[] _statsLines = Array.Empty<string>();

        private float _panelDpi = 96f;

        private float _blurSpread = 12f;
        private float _darken = 0.85f;
        private float _saturation = 1f;
        private List<DeviceInformation> _videoDevices = new List<DeviceInformation>();
        private List<MMDevice> _audioOutputDevices = new List<MMDevice>();
        private readonly AudioDeviceSwitcher _audioSwitcher = new AudioDeviceSwitcher();
        private readonly AudioInputRouter _audioInputRouter = new AudioInputRouter();
        private List<MMDevice> _audioInputDevices = new List<MMDevice>();
        private AppSettings _appSettings = new AppSettings();
        /// <summary>
        /// The tick saves once and stops the timer, so each start of this timer produces at most
        /// one save, 500 ms later.
        /// </summary>
        private readonly DispatcherTimer _saveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500d) };
        private readonly Stopwatch _fpsClock = Stopwatch.StartNew();
        private string _lastFrameFormat = "";
        private bool _introVisible = true;
        private bool _windowActive = true;
        private int _wizardStep = 1;
        private readonly List<string> _quotes = new List<string>
        {
            "Talk is cheap. Show me the code. - Linus Torvalds",
            "Free software is a matter of liberty, not price. - Richard Stallman",
            "Given enough eyeballs, all bugs are shallow. - Linus's Law",
            "Value your freedom or you will lose it. - Richard Stallman",
            "Open source means you can read it, fix it, and keep it yours.",
            "Code you can read is code you can trust.",
            "None of us is as smart as all of us.",
            "Sharing code turns strangers into a team."
        };
        private readonly Stopwatch _introClock = Stopwatch.StartNew();
        private int _readoutVideoIndex = -2;
        private string _readoutVideoName = string.Empty;
        private int _readoutAudioInIndex = -2;
        private string _readoutAudioInName = "None";
        private int _readoutAudioOutIndex = -2;
        private string _readoutAudioOutName = string.Empty;
        private readonly List<TextBlock> _matrixGlyphs = new List<TextBlock>();
        private volatile string _noticeText = string.Empty;

        private string _audioOutputDefaultLabel = "Default";

        private volatile string _videoWindowOverlayReason = string.Empty;
        private string _lastVideoWindowShape = string.Empty;
        private string _lastVideoWindowState = string.Empty;

        /// <summary>
        /// Both recovery backoffs begin at the fast interval.
        /// </summary>
        private int _drawRecoveryBackoffMs = RecoveryFastMs;
        private int _feedRecoveryBackoffMs = RecoveryFastMs;

        public MainWindow()
        {
            // Must run first: every named XAML element used below, such as MenuTitleText, RootGrid
            // and FeedPanel, exists only after this call.
            InitializeComponent();
            Title = "Playthru";
            // Captured on the constructing UI thread; HideBackdropElement uses it to get back onto
            // this thread from media callbacks.
            _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            Closed += MainWindow_Closed;
            // A failed Closing subscription is ignored so the window still opens; the Closed
            // handler above stays attached either way.
            try
            {
                AppWindow.Closing += MainWindow_Closing;
            }
            catch (Exception)
            {
            }
            Activated += MainWindow_Activated;

            // Read before Load and before the save below, so it shows whether a settings file was
            // present at launch.
            bool settingsExisted = SettingsService.Exists;
            _appSettings = SettingsService.Load();
            bool sameVersion = string.Equals(_appSettings.LastRunVersion, AppInfo.Version, StringComparison.OrdinalIgnoreCase);
            // Counts as an update only when the stored version differs and this is not a first
            // run. Example: stored "1.2" and current "1.3" gives true, while no file plus an empty
            // stored version gives false.
            _justUpdated = !sameVersion && (settingsExisted || !string.IsNullOrEmpty(_appSettings.LastRunVersion));
            // The new version is written at once, so the update notice is shown on one launch
            // only.
            if (!sameVersion)
            {
                _appSettings.LastRunVersion = AppInfo.Version;
                SettingsService.Save(_appSettings);
            }
            ApplyDiscordPresenceSetting();
            MenuTitleText.Text = "PLAYTHRU  " + AppInfo.DisplayVersion;
            SettingsTitleText.Text = "SETTINGS  " + AppInfo.DisplayVersion;
            BeginUpdateCheck(false);

            // One-shot save: writes the current settings, then stops until something starts the
            // timer again.
            _saveDebounceTimer.Tick += (s, e) =>
            {
                SettingsService.Save(_appSettings);
                _saveDebounceTimer.Stop();
            };

            // At 16 ms per tick the angle rises 0.05 per tick, so one full turn of 2π takes about
            // 126 ticks, roughly 2 seconds, or longer if ticks arrive late.
            _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16d) };
            _animTimer.Tick += (s, e) =>
            {
                _spinAngle += 0.05f;
                // Subtracting 2π instead of resetting to zero keeps the overshoot, so the spin
                // stays smooth across the wrap.
                if (_spinAngle > 6.2831855f)
                {
                    _spinAngle -= 6.2831855f;
                }
                SafeInvalidateStartup();
            };
            // Capture-only mode shows no intro, so the intro timers are created but never started.
            if (!CaptureOnlyMode)
            {
                _animTimer.Start();
            }

            _quoteCycler = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2d) };
            _quoteCycler.Tick += (s, e) =>
            {
                // Wraps through the list: with eight quotes, index 7 advances to 0.
                _quoteIndex = (_quoteIndex + 1) % _quotes.Count;
                // Records when the quote changed in intro-clock seconds, so drawing can measure
                // how long the current quote has been up.
                _quoteChangeAt = _introClock.Elapsed.TotalSeconds;
                // Redraws only while the intro is still showing; the index keeps advancing while
                // hidden.
                if (_introPhase != IntroPhase.Hidden)
                {
                    SafeInvalidateStartup();
                }
            };
            if (!CaptureOnlyMode)
            {
                _quoteCycler.Start();
            }

            // Single shot after 4 seconds: it stops itself, fades the intro, marks it done, then
            // asks ResolveStartupMenu, which still waits for devices if they have not loaded.
            _phaseTransition = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4d) };
            _phaseTransition.Tick += (s, e) =>
            {
                _phaseTransition.Stop();
                DismissIntro();
                _startupIntroDone = true;
                ResolveStartupMenu();
            };
            if (!CaptureOnlyMode)
            {
                _phaseTransition.Start();
            }

            // Housekeeping tick every 100 ms. It positions and logs the video window, tracks
            // pointer idle, updates the menu preview and anti-aliasing status, measures its own
            // lateness and duration, checks the native preview, and samples stats when that switch
            // is on.
            _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100d) };
            _statsTimer.Tick += (s, e) =>
            {
                long tickStart = Stopwatch.GetTimestamp();
                PositionVideoWindow();
                LogVideoWindowState();
                TrackPointerIdle();
                ApplyMenuPreview();
                RefreshAntiAliasingStatus();
                if (_lastStatsTickTimestamp != 0L)
                {
                    // Lateness is the gap since the previous tick's start minus the 100 ms
                    // interval. Example: a 130 ms gap records 30 ms late, and only the worst value
                    // is kept.
                    double lateMs = MsSince(_lastStatsTickTimestamp) - _statsTimer.Interval.TotalMilliseconds;
                    if (lateMs > _worstStatsTickLateMs)
                    {
                        _worstStatsTickLateMs = lateMs;
                    }
                }
                // Stored after the comparison, so the next tick measures from this tick's start.
                _lastStatsTickTimestamp = tickStart;
                StampUiHeartbeat();
                CheckNativePreviewHealth();
                if (_diagStatsTimer)
                {
                    SampleStats();
                }
                double tickMs = MsSince(tickStart);
                if (tickMs > _worstStatsTickMs)
                {
                    _worstStatsTickMs = tickMs;
                }
            };
            if (!CaptureOnlyMode)
            {
                _statsTimer.Start();
            }

            // Created and started in every mode, capture-only included, firing every 250 ms on the
            // UI dispatcher.
            _renderSafetyTimer = _dispatcherQueue.CreateTimer();
            _renderSafetyTimer.Interval = TimeSpan.FromMilliseconds(250);
            _renderSafetyTimer.IsRepeating = true;
            _renderSafetyTimer.Tick += (s, e) =>
            {
                if (!_diagSafetyTimer)
                {
                    return;
                }
                long tickStart = Stopwatch.GetTimestamp();
                EnsureRenderTargets();
                // In capture-only mode, once a swap chain exists, the timer stops for good when
                // rendering is not on the shared device or GPU initialisation has given up.
                if (CaptureOnlyMode && _swapChain != null)
                {
                    if (!_usingSharedRenderDevice || _gpuInitExhausted)
                    {
                        _renderSafetyTimer.Stop();
                    }
                }
                // While a render request is still pending, the loop's wake event is signalled
                // again on every tick, so a pending request gets another wakeup at least every 250
                // ms.
                if (Volatile.Read(ref _renderRequested) != 0)
                {
                    _renderWake.Set();
                }
                double tickMs = MsSince(tickStart);
                if (tickMs > _worstSafetyTickMs)
                {
                    _worstSafetyTickMs = tickMs;
                }
            };
            _renderSafetyTimer.Start();

            if (FeedPanel != null && !CaptureOnlyMode)
            {
                // Each panel resize is counted and makes sure the render targets match the new
                // size.
                FeedPanel.SizeChanged += (s, e) =>
                {
                    Interlocked.Increment(ref _sizeChangedCalls);
                    EnsureRenderTargets();
                };
            }
            if (_statsTimer != null)
            {
                // A second handler on the same timer, so render targets are also checked on every
                // 100 ms tick.
                _statsTimer.Tick += (s, e) => EnsureRenderTargets();
            }
            // A root resize refits the settings card, moves the video window and starts a settle
            // period of 10.
            RootGrid.SizeChanged += (s, e) =>
            {
                FitSettingsCard();
                PositionVideoWindow();
                BeginWindowSettle(10);
            };

            if (!CaptureOnlyMode)
            {
                // Runs once per XAML frame. A gap over 25 ms counts as a skip; at 60 Hz a frame is
                // about 16.7 ms, so a 34 ms gap, one missed frame, is counted.
                CompositionTarget.Rendering += (s, e) =>
                {
                    if (!_diagXamlMetrics)
                    {
                        return;
                    }
                    long now = Stopwatch.GetTimestamp();
                    if (_lastXamlFrameTicks != 0L)
                    {
                        double gapMs = (now - _lastXamlFrameTicks) * 1000d / Stopwatch.Frequency;
                        if (gapMs > _worstXamlGapMs)
                        {
                            _worstXamlGapMs = gapMs;
                        }
                        if (gapMs > 25d)
                        {
                            _xamlSkips++;
                        }
                    }
                    _lastXamlFrameTicks = now;
                };
            }

            // A background thread, so it never keeps the process alive after the window closes.
            _watchdogThread = new Thread(FreezeWatchdogLoop) { IsBackground = true, Name = "PlaythruFreezeWatchdog" };
            _watchdogThread.Start();
            StartCanary();
            StartEmergencyQuitHotkey();
            SetWindowIcon();

            // F11 arrives here only if the grid can hold focus, hence IsTabStop and the
            // programmatic focus once the grid has loaded.
            RootGrid.KeyDown += RootGrid_KeyDown;
            RootGrid.IsTabStop = true;
            RootGrid.Loaded += (s, e) => RootGrid.Focus(FocusState.Programmatic);
            StartupCanvas.CreateResources += StartupCanvas_CreateResources;
            // Started without awaiting; its completion is the second condition ResolveStartupMenu
            // waits for.
            LoadDevicesAsync();
            // Capture-only mode skips the intro and marks the menu resolved, so no later
            // ResolveStartupMenu call opens the menu; the user's skip setting is not consulted.
            if (CaptureOnlyMode)
            {
                SkipStartupIntro();
                _startupMenuResolved = true;
                return;
            }
            if (_appSettings.SkipStartupIntro)
            {
                SkipStartupIntro();
            }
        }

        /// <summary>
        /// Hides the intro at once with no fade: all three intro timers stop, the overlay collapses
        /// directly, and the intro counts as done so the menu can resolve.
        /// </summary>
        private void SkipStartupIntro()
        {
            _animTimer?.Stop();
            _quoteCycler?.Stop();
            _phaseTransition?.Stop();
            _introVisible = false;
            _introPhase = IntroPhase.Hidden;
            if (StartupOverlay != null)
            {
                StartupOverlay.Visibility = Visibility.Collapsed;
            }
            _startupIntroDone = true;
            ResolveStartupMenu();
        }

        /// <summary>
        /// Does its work once, and only after both the intro and device loading are done; each side
        /// calls this, so whichever finishes last opens the menu.
        /// </summary>
        private void ResolveStartupMenu()
        {
            if (_startupMenuResolved)
            {
                return;
            }
            if (!_startupIntroDone || !_startupDevicesLoaded)
            {
                return;
            }
            _startupMenuResolved = true;
            // The menu is held back only when the user asked to hide it on auto-start and capture
            // was actually auto-started at boot.
            if (!(_appSettings.HideMenuOnAutoStart && _autoStartedCaptureAtBoot))
            {
                ShowMenuOverlay();
            }
            // After an update the notice and the settings overlay are shown as well, outside
            // capture-only mode.
            if (_justUpdated && !CaptureOnlyMode)
            {
                ShowUpdatedNotice();
                ShowSettingsOverlay();
            }
        }

        /// <summary>
        /// A missing icon file or a failure while setting it leaves the window's default icon in
        /// place.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
                if (File.Exists(iconPath))
                {
                    AppWindow.SetIcon(iconPath);
                }
            }
            catch
            {
            }
        }

        private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.F11)
            {
                ToggleFullScreen();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Does nothing when the window has no AppWindow; otherwise it switches between the full
        /// screen and default presenters.
        /// </summary>
        private void ToggleFullScreen()
        {
            var appWindow = AppWindow;
            if (appWindow == null)
            {
                return;
            }
            VideoWindow videoWindow = _videoWindow;
            // The video window's client size is read before the presenter changes, clamped to at
            // least 1, or -1 when there is no live video window; the 420 ms ease below starts from
            // it.
            int fromWidth = videoWindow != null && videoWindow.IsAlive ? Math.Max(1, videoWindow.ClientWidth) : -1;
            int fromHeight = videoWindow != null && videoWindow.IsAlive ? Math.Max(1, videoWindow.ClientHeight) : -1;
            if (!_isFullScreen)
            {
                appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
                _isFullScreen = true;
            }
            else
            {
                appWindow.SetPresenter(AppWindowPresenterKind.Default);
                _isFullScreen = false;
            }
            ApplyTopmostState();
            BeginWindowSettle();
            BeginVideoEase(420, true, fromWidth, fromHeight);
        }

        private async void StartupCanvas_CreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args)
        {
            await LoadStartupIconAsync();
        }

        // The spinning startup icon is the app's own icon (the one SetWindowIcon gives the
        // window). Without the file it stays null and the canvas draws the name instead.
        private async Task LoadStartupIconAsync()
        {
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // Loads only once: an icon already loaded, or a missing file, returns at once, and a
            // failed load leaves the icon null.
            if (_startupIcon is not null || !File.Exists(iconPath))
            {
                return;
            }
            try
            {
                _startupIcon = await CanvasBitmap.LoadAsync(StartupCanvas, iconPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing if the intro is already hidden, so timer, tap and context menu calls can
        /// all dismiss it safely; StartupFadeOut_Completed finishes the job.
        /// </summary>
        private void DismissIntro()
        {
            if (!_introVisible || _introPhase == IntroPhase.Hidden)
            {
                return;
            }
            _introVisible = false;
            _introPhase = IntroPhase.Hidden;
            StartupFadeOut.Begin();
        }

        /// <summary>
        /// Timers can still tick after the startup canvas is disposed, so that exception is
        /// ignored.
        /// </summary>
        private void SafeInvalidateStartup()
        {
            try
            {
                StartupCanvas?.Invalidate();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Runs when the fade finishes: only then is the overlay collapsed and the intro timers
        /// stopped.
        /// </summary>
        private void StartupFadeOut_Completed(object sender, object e)
        {
            StartupOverlay.Visibility = Visibility.Collapsed;
            _animTimer?.Stop();
            _quoteCycler?.Stop();
            _phaseTransition?.Stop();
        }

        /// <summary>
        /// Returns if the menu is already visible, so the step reset and show animation do not
        /// restart. Showing it turns the preview on, plays the backdrop loop and resets the wizard
        /// to step 1.
        /// </summary>
        private void ShowMenuOverlay()
        {
            if (MenuOverlay.Visibility == Visibility.Visible)
            {
                return;
            }
            MenuOverlay.Visibility = Visibility.Visible;
            _menuPreviewWanted = true;
            StartBackdropLoop(MenuBackgroundLoop, ref _menuBackdropTried, ref _menuBackdropPlayer);
            LoadMenuBackgroundStillAsync();
            GoToStep(1, false);
            MenuShowStoryboard.Begin();
        }

        /// <summary>
        /// Returns null when the loop file is missing or creating the player fails. The player is
        /// muted and does not autoplay; StartBackdropLoop starts it.
        /// </summary>
        private MediaPlayer CreateBackdropPlayer(MediaPlayerElement element)
        {
            try
            {
                string loopPath = Path.Combine(AppContext.BaseDirectory, "Assets", "menu_loop.mp4");
                if (!File.Exists(loopPath))
                {
                    return null;
                }
                MediaPlayer player = new MediaPlayer { IsLoopingEnabled = true, IsMuted = true, AutoPlay = false };
                // A playback failure hides the backdrop element instead of leaving a blank area.
                player.MediaFailed += (_, args) => HideBackdropElement(element);
                player.Source = MediaSource.CreateFromUri(new Uri(loopPath));
                return player;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Media events can be raised off the UI thread, so the hide is queued onto the dispatcher;
        /// without one the element is changed directly.
        /// </summary>
        private void HideBackdropElement(MediaPlayerElement element)
        {
            if (_dispatcherQueue == null)
            {
                element.Visibility = Visibility.Collapsed;
                return;
            }
            _dispatcherQueue.TryEnqueue(() =>
            {
                element.Visibility = Visibility.Collapsed;
            });
        }

        /// <summary>
        /// The tried flag limits creation to one attempt per flag and player pair, even when it
        /// fails; later calls only make the element visible and resume playback.
        /// </summary>
        private void StartBackdropLoop(MediaPlayerElement element, ref bool tried, ref MediaPlayer player)
        {
            if (!tried)
            {
                tried = true;
                player = CreateBackdropPlayer(element);
                if (player != null)
                {
                    element.SetMediaPlayer(player);
                }
            }
            if (player == null)
            {
                return;
            }
            element.Visibility = Visibility.Visible;
            try
            {
                player.Play();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pauses rather than disposes, so the same player can resume when the menu opens again.
        /// </summary>
        private void PauseBackdropLoop(ref MediaPlayer player)
        {
            if (player == null)
            {
                return;
            }
            try
            {
                player.Pause();
            }
            catch (Exception)
            {
            }
        }

        private void HideMenuOverlay()
        {
            MenuOverlay.Visibility = Visibility.Collapsed;
            _menuPreviewWanted = false;
            PauseBackdropLoop(ref _menuBackdropPlayer);
        }

        /// <summary>
        /// Dismisses the intro first, then opens the context menu at the pointer and marks the tap
        /// handled.
        /// </summary>
        private void FeedPanel_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                DismissIntro();
                ContextMenu.ShowAt(element, new FlyoutShowOptions { Position = e.GetPosition(element) });
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ignored while the intro is still in any phase other than hidden.
        /// </summary>
        private void FeedPanel_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (_introPhase != IntroPhase.Hidden)
            {
                return;
            }
            ShowSettingsOverlay();
        }

        private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsOverlay();
        }

        /// <summary>
        /// The toggle item has already flipped IsChecked by the time Click fires, so the new state
        /// decides start or stop.
        /// </summary>
        private void NativePreviewMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (NativePreviewMenuItem.IsChecked)
            {
                StartNativePreview();
                return;
            }
            StopNativePreview();
        }

        private void StartNativePreview()
        {
            if (_nativePreview != null)
            {
                return;
            }
            // A converter device and a frame seen at least once are both required; otherwise the
            // item is unchecked again so the menu matches reality.
            if (_nv12Converter.Device == null || _lastFrameWidth <= 0)
            {
                SetStatus(VideoStatusText, "Native preview needs a live capture with hardware conversion. Start the feed first.", StatusKind.Error);
                NativePreviewMenuItem.IsChecked = false;
                return;
            }
            try
            {
                NativePreview preview = new NativePreview(
                    "Playthru native preview (test)",
                    _lastFrameWidth > 0 ? _lastFrameWidth : 1920,
                    _lastFrameHeight > 0 ? _lastFrameHeight : 1080);
                // Records the converter device the preview was started with.
                _nativePreviewDevice = _nv12Converter.Device;
                preview.Start(_nv12Converter.Device, DrawNativePreviewFrame);
                _nativePreview = preview;
                _nativePreviewActive = true;
            }
            catch (Exception)
            {
                SetStatus(VideoStatusText, "Could not start the native preview.", StatusKind.Error);
                NativePreviewMenuItem.IsChecked = false;
            }
        }

        /// <summary>
        /// Polled from the 100 ms housekeeping tick. The failure message is read before
        /// StopNativePreview disposes the preview.
        /// </summary>
        private void CheckNativePreviewHealth()
        {
            NativePreview preview = _nativePreview;
            if (preview == null || !preview.Failed)
            {
                return;
            }
            string failure = preview.FailureMessage;
            StopNativePreview();
            NativePreviewMenuItem.IsChecked = false;
            _nativePreviewFailure = failure;
            SetStatus(VideoStatusText, "Native preview stopped: " + failure, StatusKind.Error);
        }

        /// <summary>
        /// The field is cleared before disposing, so other readers see no preview while disposal
        /// runs. A dispose failure is ignored, and a render is requested so the window draws the
        /// feed again.
        /// </summary>
        private void StopNativePreview()
        {
            _nativePreviewActive = false;
            NativePreview preview = _nativePreview;
            _nativePreview = null;
            if (preview != null)
            {
                try
                {
                    preview.Dispose();
                }
                catch
                {
                }
            }
            RequestRender();
        }

        /// <summary>
        /// Called by the native preview with its back buffer; returns true only when a frame was
        /// converted into it.
        /// </summary>
        private bool DrawNativePreviewFrame(Vortice.Direct3D11.ID3D11Texture2D backBuffer)
        {
            // Takes the pending frame and leaves null in its place, so each frame is consumed
            // once. With nothing pending no draw happens.
            SoftwareBitmap frame = Interlocked.Exchange(ref _pendingNv12Frame, null);
            if (frame == null)
            {
                return false;
            }
            try
            {
                // Takes the draw lock and then the render device lock, and gives up while a
                // pipeline rebuild is pending or the converter is not ready.
                lock (_drawLock)
                {
                    if (_pipelineRebuildPending)
                    {
                        return false;
                    }
                    Nv12ToBgraConverter converter = _nv12Converter;
                    CanvasDevice renderDevice = _renderDevice;
                    if (converter.Device == null || renderDevice == null || !converter.Ready)
                    {
                        return false;
                    }
                    using (renderDevice.Lock())
                    {
                        CrashHandler.MarkStage("preview: convert frame");
                        // Stamped as the render loop does, so the picture check sees the preview drawing.
                        Volatile.Write(ref _lastFrameDrawnTicks, Environment.TickCount64);
                        return converter.ConvertToTexture(frame, backBuffer);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The frame taken above is disposed on every path, early returns and exceptions
                // included.
                frame.Dispose();
            }
        }

        private void DiagToggle_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is ToggleMenuFlyoutItem item))
            {
                return;
            }
            // A missing tag becomes "?", which matches no case but still produces a status line.
            ApplyDiagnosticToggle(item.Tag as string ?? "?", item.IsChecked);
        }

        /// <summary>
        /// Sets the switch whose name matches and always reports the new state in the video status
        /// text.
        /// </summary>
        private void ApplyDiagnosticToggle(string name, bool on)
        {
            switch (name)
            {
                case "blur":
                    _diagBlur = on;
                    break;
                case "darken":
                    _diagDarken = on;
                    break;
                case "readout":
                    _diagReadout = on;
                    break;
                case "effects":
                    _diagEffects = on;
                    break;
                case "aadiff":
                    _diagAaDiff = on;
                    break;
                case "xamlmetrics":
                    _diagXamlMetrics = on;
                    break;
                case "statstimer":
                    _diagStatsTimer = on;
                    break;
                case "safetytimer":
                    _diagSafetyTimer = on;
                    break;
                case "synthetic":
                    _diagSynthetic = on;
                    break;
                case "stages":
                    CrashHandler.EchoToDebugger = on;
                    break;
                case "cpuconvert":
                    _diagCpuConvert = on;
                    break;
                case "cpupipeline":
                    _diagCpuPipeline = on;
                    break;
                case "rawchain":
                    // Changing the raw chain or the video window switch requests a pipeline
                    // rebuild.
                    _diagRawChain = on;
                    RequestPipelineRebuild();
                    break;
                case "rawdraw":
                    _diagRawComposite = on;
                    break;
                case "videowindow":
                    _diagVideoWindow = on;
                    RequestPipelineRebuild();
                    break;
                case "audio":
                    _diagAudio = on;
                    if (on)
                    {
                        // The combo's first entry maps to -1 and routes nothing. Example: selected
                        // index 3 reapplies input device 2.
                        int inputIndex = MenuAudioInputCombo.SelectedIndex - 1;
                        if (inputIndex >= 0 && inputIndex < _audioInputDevices.Count)
                        {
                            ApplyAudioInput(inputIndex);
                        }
                    }
                    else
                    {
                        // Turning audio off stops input routing; the selected input stays in the
                        // combo.
                        _audioInputRouter.Stop();
                    }
                    break;
            }
            SetStatus(VideoStatusText, "Diagnostic: " + name + (on ? " on." : " off."), StatusKind.Neutral);
        }

        private void StatsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ApplyStatsVisible(StatsMenuItem.IsChecked);
        }

        /// <summary>
        /// Showing stats resets the frame counter, the FPS clock and the cumulative stats, then
        /// samples at once; hiding pushes an empty line list to the overlay.
        /// </summary>
        private void ApplyStatsVisible(bool visible)
        {
            _statsVisible = visible;
            if (_statsVisible)
            {
                _fpsFrames = 0;
                _fpsClock.Restart();
                ResetCumulativeStats();
                SampleStats();
                return;
            }
            _statsLines = Array.Empty<string>();
            UpdateStatsOverlay(_statsLines);
        }

        private void ResetSettingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            ResetSettingsToDefaults();
        }

        /// <summary>
        /// The fresh defaults keep the current version so the next launch shows no update notice.
        /// Devices are reloaded and the menu reopened against the new settings.
        /// </summary>
        private void ResetSettingsToDefaults()
        {
            _appSettings = new AppSettings();
            _appSettings.LastRunVersion = AppInfo.Version;
            SettingsService.Save(_appSettings);
            LoadDevicesAsync();
            ShowMenuOverlay();
        }

        private void ForceCrashMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Throws on purpose from a menu click.
            throw new InvalidOperationException("Test crash triggered from the Debug menu.");
        }

        private void CopyDiagnosticsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopyDiagnostics();
        }

        /// <summary>
        /// Puts the diagnostics text on the clipboard; any failure is ignored.
        /// </summary>
        private void CopyDiagnostics()
        {
            try
            {
                DataPackage package = new DataPackage();
                package.SetText(BuildDiagnosticsText());
                Clipboard.SetContent(package);
            }
            catch (Exception)
            {
            }
        }
    }
}
