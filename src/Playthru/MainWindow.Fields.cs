using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Vortice.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Media.Playback;

namespace Playthru
{
    public sealed partial class MainWindow
    {
        // Render device, swap chains, targets and windows
        private CanvasDevice? _renderDevice;
        private CanvasSwapChain? _swapChain;
        private CanvasSwapChain? _retiredSwapChain;
        private float _swapChainW;
        private float _swapChainH;
        private RawVideoSurface? _rawSurface;
        private CanvasRenderTarget? _rawTarget;
        private ID3D11Texture2D? _rawTargetTexture;
        private int _rawTargetWidth;
        private int _rawTargetHeight;
        private ID3D11Device? _rawChainRebuildDevice;
        private ID3D11Texture2D? _filteredTexture;
        private int _filteredWidth;
        private int _filteredHeight;
        private CanvasBitmap? _filteredBitmap;
        private ID3D11Texture2D? _filteredBitmapSource;
        private CanvasBitmap? _cpuFeedBitmap;
        private Vortice.RawRect _lastDestination;
        private ID3D11Texture2D? _probeTexture;
        private bool _probePending;
        private long _probeNextTicks;
        private int _detailHistoryCount;
        private int _detailHistoryIndex;
        private volatile bool _gpuPipeActive;
        private volatile bool _nativePreviewActive;
        private NativePreview? _nativePreview;
        private ID3D11Device? _nativePreviewDevice;
        private VideoWindow? _videoWindow;

        // Effect chain and ambient background
        private ScaleEffect? _ambientScaleEffect;
        private GaussianBlurEffect? _ambientBlurEffect;
        private ColorMatrixEffect? _ambientDarkenEffect;
        private ICanvasImage? _ambientGraphSource;
        private CanvasBitmap? _ambientBitmap;
        private ID3D11Texture2D? _ambientBitmapSource;
        private bool _ambientPassReady;
        private BlendEffect? _aaDiffBlend;
        private ColorMatrixEffect? _aaDiffScale;
        private ConvolveMatrixEffect? _sharpenEffect;
        private SaturationEffect? _saturationEffect;
        private ContrastEffect? _contrastEffect;
        private ShaderFilter? _denoiseFilter;
        private ShaderFilter? _edgeAaFilter;
        private ShaderFilter? _colorGradeFilter;
        private SmaaFilter? _smaaFilter;
        private CanvasDevice? _shaderFilterDevice;
        private ICanvasImage? _effectSource;
        private ICanvasImage? _effectResult;
        private ICanvasImage? _effectResultBeforeAa;
        private volatile bool _effectsBypassed;
        private int _antiAliasingChainState;

        // Diagnostic test switches (off unless toggled from the Debug menu)
        private volatile bool _diagAaDiff;
        private volatile bool _diagCpuConvert;
        private volatile bool _diagCpuPipeline;
        private volatile bool _diagSynthetic;

        // Picture settings (slider values as fractions)
        private float _vibrance;
        private float _contrast;
        private float _noiseReduction;
        private float _sharpen;
        private float _edgeAa;

        // Threads, timers, dispatcher
        private DispatcherQueue? _dispatcherQueue;
        private Thread? _renderThread;
        private Thread? _converterThread;
        private Thread? _canaryThread;
        private Thread? _watchdogThread;
        private Thread? _quitHotkeyThread;
        private uint _quitHotkeyThreadId;
        private DispatcherTimer? _animTimer;
        private DispatcherTimer? _quoteCycler;
        private DispatcherTimer? _phaseTransition;
        private DispatcherTimer? _statsTimer;
        private DispatcherTimer? _discordPresenceTimer;
        private DispatcherQueueTimer? _renderSafetyTimer;
        private DispatcherQueueTimer? _videoEaseTimer;
        private DispatcherQueueTimer? _settingsCollapseTimer;
        private DispatcherQueueTimer? _windowSettleTimer;
        private Storyboard? _dotsStoryboard;
        private volatile bool _renderStopRequested;
        private int _renderRequested;
        private long _renderQueuedAtTicks;

        // Capture and frames
        private SoftwareBitmap? _pendingNv12Frame;
        private SoftwareBitmap? _pendingSoftwareFrame;
        private int _lastFrameWidth;
        private int _lastFrameHeight;
        private int _lastFramePixelFormatCode;
        private bool _formatLogged;
        private int _frameSerial;
        private int _converterWriteSlot;
        private uint _lastFrameHash;
        private bool _lastFrameHashValid;
        private volatile bool _reopeningFeed;
        // Set when a reopen could not start the device, which leaves _frameReader null.
        private volatile bool _feedReopenFailed;
        private volatile bool _closed;
        private long _lastFeedArrivalTicks;
        private long _lastFrameDrawnTicks;
        private long _lastArrivalTicks;

        // Settings, startup and UI state
        private bool _restoringSettings;
        private bool _syncingStartupChecks;
        private SettingsTab _settingsTab = SettingsTab.Video;
        private bool _settingsClosing;
        private bool _settingsBackdropTried;
        private MediaPlayer? _settingsBackdropPlayer;
        private bool _menuBackdropTried;
        private MediaPlayer? _menuBackdropPlayer;
        private bool _menuBackgroundLoaded;
        private bool _justUpdated;
        private UpdateInfo? _pendingUpdate;
        private bool _updateCheckRunning;
        private DiscordPresence? _discordPresence;
        private bool _startupIntroDone;
        private bool _startupDevicesLoaded;
        private bool _startupMenuResolved;
        private bool _autoStartedCaptureAtBoot;
        private int _quoteIndex;
        private double _quoteChangeAt;
        private float _spinAngle;
        private bool _isFullScreen;
        private bool _statsVisible;
        private bool _testPreviewShown;
        private CanvasBitmap? _startupIcon;
        private CanvasRenderTarget? _orbPurple;
        private CanvasRenderTarget? _orbTeal;
        private CanvasRenderTarget? _orbBlue;
        private CanvasTextFormat? _noticeTextFormat;
        private CanvasTextFormat? _statsTextFormat;
        private int _matrixGlyphCursor;
        private string? _originalDefaultAudioDeviceId;
        private string? _currentDefaultAudioDeviceId;

        // Banner and on-video notice
        private int _bannerGeneration;
        private bool _bannerShown;
        private bool _bannerTarget;
        private volatile bool _noticeBusy;
        private volatile bool _noticeHasDownload;
        private int _noticeLeft;
        private int _noticeTop;
        private int _noticeRight;
        private int _noticeBottom;

        // Menu preview thumbnail
        private CanvasRenderTarget? _menuPreviewTarget;
        private byte[]? _menuPreviewPixels;
        private int _menuPreviewGeneration;
        private int _menuPreviewApplied;
        private bool _menuPreviewSettingInFlight;
        private SoftwareBitmapSource? _menuPreviewBitmapSource;
        private volatile bool _menuPreviewWanted;
        private long _lastMenuPreviewTicks;

        // Video window placement, pointer and ease
        private bool _pointerHidden;
        private long _lastPointerMoveTicks;
        private int _lastPointerX;
        private int _lastPointerY;
        private volatile bool _videoWindowHidden;
        private int _videoWindowRaises;
        private long _lastVideoWindowStateTicks;
        private bool _nativeMenuOpen;
        private int _windowSettleTicksLeft;
        private bool _videoEaseActive;
        private int _videoEaseFromWidth;
        private int _videoEaseFromHeight;
        private int _videoEaseMs;
        private bool _videoEaseOvershoot;
        private long _videoEaseStartTicks;

        // Recovery and health
        private volatile bool _pipelineRebuildPending;
        private bool _pipelineNeedsRebuild;
        private int _rebuildRetries;
        private int _rebuildCount;
        private int _teardownSkips;
        private int _gpuInitAttempts;
        private bool _gpuInitExhausted;
        private long _lastEffectChainDropTicks;
        private long _lastThrownHealTicks;
        private int _thrownFrameFailures;
        private long _thrownFailureRunStart;
        private int _rawFrameFailures;
        private long _rawFailureRunStart;
        private long _lastRawHealTicks;
        private bool _rawFrameWarned;
        private long _lastBypassRecoveryTicks;
        private int _bypassRecoveries;
        private bool _freezeArmed;
        private int _uiHeartbeatTicks = Environment.TickCount;
        private long _lastDrawRecoveryTicks;
        private long _lastFeedRecoveryTicks;
        private long _lastRawSurfaceTryTicks;
        private long _lastRawChainResizeTicks;
        private long _lastSwapChainResizeTicks;

        // Stats counters
        private int _advanceHistoryIndex;
        private bool _advanceHistoryPrimed;
        private int _advances;
        private int _arrivalIntervalCount;
        private int _arrivalsOver20Ms;
        private int _arrivalsOver33Ms;
        private int _canaryLateCount;
        private int _convertedTotal;
        private int _disposedFrames;
        private int _drawCount;
        private int _drawFailures;
        private int _drawSkips;
        private int _drawTimed;
        private int _drawsOver20Ms;
        private int _drawsOver33Ms;
        private int _duplicateFrames;
        private int _ensureCalls;
        private int _ensureSkips;
        private int _fpsFrames;
        private int _noDataFrames;
        private int _sizeChangedCalls;
        private int _xamlSkips;
        private int _lastConversionTotal;
        private int _lastGen2Count;
        private long _lastAllocatedBytes;
        private TimeSpan _lastGcPause;
        private float _statsBoxWidth;
        private float _statsBoxHeight;
        private long _lastDrawStartTicks;
        private long _lastStatsTickTimestamp;
        private long _lastXamlFrameTicks;
        private bool _lastPresentSkipped;

        // Stats timings (ms)
        private double _ambientBuildWorstMs;
        private double _ambientWorstMs;
        private double _arrivalIntervalSumMs;
        private double _arrivalIntervalSumSqMs;
        private double _arrivalWorstEverMs;
        private double _canaryWorstMs;
        private double _convBltWorstMs;
        private double _convCopyWorstMs;
        private double _convHashWorstMs;
        private double _convLockWorstMs;
        private double _convUploadWorstMs;
        private double _convWorstFrameBltMs;
        private double _convWorstFrameCopyMs;
        private double _convWorstFrameHashMs;
        private double _convWorstFrameLockMs;
        private double _convWorstFrameMs;
        private double _convWorstFrameUploadMs;
        private double _converterWorstMs;
        private double _drawTotalMs;
        private double _drawWorstEverMs;
        private double _drawWorstMs;
        private double _ensureWorstEverMs;
        private double _lastAcquireMs;
        private double _lastAmbientBuildMs;
        private double _lastAmbientMs;
        private double _lastColorFxMs;
        private double _lastConvBltMs;
        private double _lastConvCopyMs;
        private double _lastConvHashMs;
        private double _lastConvUploadMs;
        private double _lastConvertMs;
        private double _lastDrawCallsMs;
        private double _lastFrameCpuMs;
        private double _lastPresentMs;
        private double _lastSessionCloseMs;
        private double _lastStatsMs;
        private double _lastVblankMs;
        private double _lastVideoMs;
        private double _presentWorstMs;
        private double _sourceWorstGapMs;
        private double _worstEnsureTargetsMs;
        private double _worstEnsureWaitMs;
        private double _worstGapMs;
        private double _worstQueueLatencyMs;
        private double _worstRebuildMs;
        private double _worstSafetyTickMs;
        private double _worstStatsTickLateMs;
        private double _worstStatsTickMs;
        private double _worstStatsUpdateMs;
        private double _worstXamlGapMs;
        private double _wstAcquireMs;
        private double _wstAmbBltMs;
        private double _wstAmbBlurMs;
        private double _wstAmbReadMs;
        private double _wstAmbScaleMs;
        private double _wstAmbUploadMs;
        private double _wstAmbientBuildMs;
        private double _wstAmbientMs;
        private double _wstColorFxMs;
        private double _wstConvBltMs;
        private double _wstConvCopyMs;
        private double _wstConvHashMs;
        private double _wstConvUploadMs;
        private double _wstConvertMs;
        private double _wstDrawCallsMs;
        private double _wstFrameCpuMs;
        private double _wstGcQueryMs;
        private double _wstNamesMs;
        private double _wstPresentMs;
        private double _wstPrioMs;
        private double _wstRestMs;
        private double _wstSessionCloseMs;
        private double _wstStatsMs;
        private double _wstUnaccountedMs;
        private double _wstVblankMs;
        private double _wstVideoMs;

        // Constants.
        private const int MenuPreviewIntervalMs = 200;
        private const int ProbeRunLength = 64;
        private const double BannerFadeInSeconds = 0.3;
        private const double BannerFadeOutSeconds = 0.22;
        private const int SettingsOpenMs = 420;
        private const int StripReturnMs = 360;
        private const int MatrixTailMs = 600;
        private const string MatrixGlyphs = "ｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝ0123456789";
        private const int RecoveryFastMs = 2000;
        private const int RecoverySlowMs = 30000;
        private const int FreezeThresholdMs = 2000;
        private const int ThrownFailureHealMs = 250;
        private const int RawFailureHealMs = 1000;
        private const int BypassRecoveryRepeatMs = 5000;
        private const int QuitHotkeyId = 0x5154;

        private enum SettingsTab
        {
            Video,
            Quality,
            Audio
        }

        // Idle, Success and Fault are the same states as Neutral, Ok and Error.
        private enum StatusKind
        {
            Neutral,
            Ok,
            Error,
            Idle = Neutral,
            Success = Ok,
            Fault = Error
        }
    }
}
