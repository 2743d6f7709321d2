/*
 * Converts decoded YUV frames, NV12 or YUY2, into BGRA8 textures on a single D3D11 hardware
 * device. Initialize builds the device, a video processor sized to the frame, one shared input
 * texture and four output slots. UploadInput copies a SoftwareBitmap into that input texture;
 * Convert, ConvertToTexture and BlitToTexture then run the processor from it into a slot or into a
 * caller's texture, so an upload must come before each blit. ConvertCpu skips the processor and
 * uploads a CPU-converted BGRA copy straight into a slot. A second, lazily created processor
 * serves the display blit with scaling and the device's own filters, and Dispose tears everything
 * down, which Initialize also calls before any rebuild.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Vortice;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT;
using SD = System.Diagnostics.Debug;

namespace Playthru;

/// <summary>
/// Converts a decoded video frame into BGRA8 on the GPU, using the D3D11
/// video processor.
/// </summary>
public sealed partial class Nv12ToBgraConverter : IDisposable
{
    /// <summary>
    /// Created by Initialize and released by Dispose, so it is null before a successful Initialize
    /// and after any rebuild that fails.
    /// </summary>
    public ID3D11Device? Device { get; private set; }

    // Diagnostics.
    public uint LastFrameHash { get; private set; }
    /// <summary>
    /// Set by UploadInput and ConvertCpu from Elapsed, in milliseconds; BlitDisplay, BlitToTexture
    /// and ScaleTexture report their time through out parameters instead.
    /// </summary>
    public double LastCopyMs { get; private set; }
    public double LastHashMs { get; private set; }
    public double LastUploadMs { get; private set; }
    /// <summary>
    /// Written by Blt, and set to zero by ConvertCpu because that path runs no blit.
    /// </summary>
    public double LastBltMs { get; private set; }

    // Video processor plumbing, shared by the output slots and the display blit.
    private ID3D11VideoDevice? _videoDevice;
    /// <summary>
    /// Both video interfaces are queried from Device in Initialize and released before Device in
    /// Dispose.
    /// </summary>
    private ID3D11VideoContext? _videoContext;
    private ID3D11VideoProcessorEnumerator? _enumerator;
    private ID3D11VideoProcessor? _processor;
    /// <summary>
    /// The only input surface for the main processor: each upload overwrites it, so a blit always
    /// draws the most recent upload.
    /// </summary>
    private ID3D11Texture2D? _inputTexture;
    private ID3D11VideoProcessorInputView? _inputView;
    /// <summary>
    /// Reused across frames; the IBuffer wrapper is dropped whenever the array is reallocated so it
    /// never wraps a stale array.
    /// </summary>
    private byte[]? _pixelBuffer;
    private IBuffer? _pixelBufferAsBuffer;

    /// <summary>Filter ranges read from the display enumerator, keyed by filter.
    /// The last value pushed for each filter is cached, so an unchanged call
    /// does not cost a round trip.</summary>
    private readonly VideoProcessorFilterRange[] _filterRanges = new VideoProcessorFilterRange[8];
    /// <summary>
    /// Parallel to _filterRanges and indexed by the filter enum value cast to int, so only filters
    /// whose value is below 8 can be cached.
    /// </summary>
    private readonly bool[] _filterRangesKnown = new bool[8];
    /// <summary>
    /// Starts at int.MinValue so the first SetFilter call for each filter sends its value; Dispose
    /// puts it back.
    /// </summary>
    private int _filterSaturation = int.MinValue;
    private int _filterContrast = int.MinValue;
    private int _filterDenoise = int.MinValue;
    private int _filterSharpen = int.MinValue;

    /// <summary>
    /// Convert, ConvertCpu and GetBgraSurface index the slot arrays directly, so callers pass 0 to
    /// SlotCount - 1; GetOutputTexture is the only accessor that range-checks.
    /// </summary>
    public const int SlotCount = 4;
    private ID3D11Texture2D[]? _outputTextures;
    private ID3D11VideoProcessorOutputView[]? _outputViews;
    /// <summary>
    /// Filled lazily by GetBgraSurface and released in Dispose before the textures they wrap.
    /// </summary>
    private IDirect3DSurface[]? _bgraSurfaces;   // GPU-only WinRT wrappers, cached

    /// <summary>
    /// Allocated once and refilled on every Blt so the per-frame path does not allocate a new
    /// array.
    /// </summary>
    private VideoProcessorStream[]? _streamArray; // reused per Blt call

    private int _width;
    private int _height;
    private Format _inputFormat;
    private bool _initialized;
    /// <summary>
    /// Starts true and is set again by Initialize and by the colour setters; only a successful
    /// ApplyColorSpace clears it, so a failed apply is retried on the next upload.
    /// </summary>
    private bool _colorSpaceDirty = true;
    private ColorRangeMode _colorRange;
    private ColorMatrixMode _colorMatrix;

    // --- CPU conversion path ---
    private byte[]? _cpuBgraBuffer;
    /// <summary>
    /// Wraps _cpuBgraBuffer and is reset to null whenever that array is reallocated.
    /// </summary>
    private IBuffer? _cpuBgraBufferAsBuffer;

    /// <summary>Output views over borrowed target textures, cached in a small
    /// ring keyed by the texture's native pointer.</summary>
    private readonly ID3D11VideoProcessorOutputView?[] _borrowedViews = new ID3D11VideoProcessorOutputView?[8];
    /// <summary>
    /// Holds the native pointer of the texture each ring entry was made for; a match on pointer is
    /// what counts as a cache hit.
    /// </summary>
    private readonly IntPtr[] _borrowedViewTargets = new IntPtr[8];
    /// <summary>
    /// Only ever grows; taken modulo the ring length it picks the entry to replace, so the oldest
    /// view goes first.
    /// </summary>
    private int _borrowedViewNext;

    /// <summary>
    /// A single-entry cache: ScaleTexture reuses this view while the same input texture comes back
    /// and replaces it otherwise.
    /// </summary>
    private ID3D11VideoProcessorInputView? _borrowedInputView;
    private IntPtr _borrowedInputViewTarget;
    /// <summary>
    /// These once-only flags stop a failing path from logging every frame; Dispose clears them so a
    /// rebuilt converter reports again.
    /// </summary>
    private bool _scaleWarned;
    private VideoProcessorStream[]? _ambientStreamArray;
    /// <summary>
    /// Shared by ScaleTexture and BlitDisplay; each fills its one entry just before its own blit.
    /// </summary>
    private VideoProcessorStream[]? _scaleStreamArray;
    private bool _ambientBltWarned;

    // --- A second video processor for the display blit, with its own scaler
    //     and output, sized for output up to 3840x2160. ---
    private ID3D11VideoProcessorEnumerator? _displayEnumerator;
    private ID3D11VideoProcessor? _displayProcessor;
    /// <summary>
    /// Four input views over display sources, matched by native pointer the same way as the output
    /// rings.
    /// </summary>
    private readonly ID3D11VideoProcessorInputView?[] _displayInputViews = new ID3D11VideoProcessorInputView?[4];
    private readonly IntPtr[] _displayInputViewTargets = new IntPtr[4];
    private int _displayInputViewNext;
    private readonly ID3D11VideoProcessorOutputView?[] _displayOutputViews = new ID3D11VideoProcessorOutputView?[4];
    private readonly IntPtr[] _displayOutputViewTargets = new IntPtr[4];
    private int _displayOutputViewNext;
    /// <summary>
    /// Once set, later display failures leave DisplayFailure as it is until Dispose clears both.
    /// </summary>
    private bool _displayWarned;
    /// <summary>The first display blit failure, for diagnostics.</summary>
    public string DisplayFailure { get; private set; } = string.Empty;

    /// <summary>True once the converter has been initialised.</summary>
    public bool Ready => _initialized;

    /// <summary>Scale a frame into <paramref name="target"/> through the display
    /// video processor, optionally restricted to <paramref name="destination"/>.
    /// </summary>
    public bool BlitDisplay(
        ID3D11Texture2D input,
        ID3D11Texture2D target,
        RawRect? destination,
        out double blitMs)
    {
        // Every failure below returns false and records at most one message, through
        // WarnDisplayOnce.
        blitMs = 0;
        if (!_initialized || _videoContext is null || _videoDevice is null)
        {
            WarnDisplayOnce("the display blit was asked to run before the converter was ready");
            return false;
        }
        // The display processor is built on first use, so the first call can fail here if creation
        // throws.
        if (!EnsureDisplayProcessor()) return false;
        try
        {
            var inputView = GetOrCreateDisplayInputView(input);
            if (inputView is null)
            {
                WarnDisplayOnce("the video processor would not give an input view for the blit source");
                return false;
            }

            // With no destination nothing is set, so whatever rectangles an earlier call gave this
            // processor stay in effect.
            if (destination.HasValue)
            {
                _videoContext.VideoProcessorSetStreamDestRect(_displayProcessor!, 0, true, destination);
                _videoContext.VideoProcessorSetOutputTargetRect(_displayProcessor!, true, destination);
            }
            
            // Only the single entry is replaced each call; the array itself lives until Dispose.
            _scaleStreamArray ??= new VideoProcessorStream[1];
            _scaleStreamArray[0] = new VideoProcessorStream
            {
                Enable = true,
                InputSurface = inputView
            };

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            // The output view comes from the display ring, built against the display enumerator,
            // because a view must match the enumerator of the processor that draws to it.
            var result = _videoContext.VideoProcessorBlt(_displayProcessor!, GetOrCreateDisplayOutputView(target), 0, 1, _scaleStreamArray);
            // This times the Blt call on the CPU, not the GPU work it queues.
            blitMs = Elapsed(start);
            if (result.Failure)
            {
                WarnDisplayOnce($"the video processor would not draw to the display ({result.Code})");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            WarnDisplayOnce("drawing to the display threw: " + ex.Message);
            return false;
        }
    }

    /// <summary>Drive the device's own saturation, contrast, denoise and sharpen
    /// filters. <paramref name="saturationDelta"/> is signed and centred on the
    /// device's default.</summary>
    public void SetDisplayColor(float saturationDelta, float contrast, float denoise, float sharpen)
    {
        // Nothing happens when the display processor cannot be made, so settings sent before it
        // exists are not kept.
        if (!EnsureDisplayProcessor()) return;
        // Reads the four filter ranges once per display processor; ScaleFilter still retries any
        // filter that failed to read.
        ReadAllFilterRanges();
        SetFilter(VideoProcessorFilter.Saturation, saturationDelta, ref _filterSaturation);
        SetFilter(VideoProcessorFilter.Contrast, contrast, ref _filterContrast);
        SetFilter(VideoProcessorFilter.NoiseReduction, denoise, ref _filterDenoise);
        SetFilter(VideoProcessorFilter.EdgeEnhancement, sharpen, ref _filterSharpen);
    }

    private void SetFilter(VideoProcessorFilter filter, float amount, ref int cached)
    {
        // Only the raw value is cached, so a new amount that rounds to the same raw value sends
        // nothing, even if it would change the enable flag below.
        var raw = ScaleFilter(filter, amount);
        if (raw == cached) return;
        // The cache takes the new value before the call, so if the call throws the same value is
        // not sent again.
        cached = raw;
        try
        {
            // A zero amount sends the device default with the filter disabled; any other amount
            // enables it.
            _videoContext!.VideoProcessorSetStreamFilter(_displayProcessor!, 0, filter, amount != 0, raw);
        }
        catch (Exception ex)
        {
            WarnDisplayOnce($"setting the {filter} filter threw: {ex.Message}");
        }
    }

    /// <summary>Map a signed offset onto the device's own filter range.</summary>
    private int ScaleFilter(VideoProcessorFilter filter, float amount)
    {
        // The enum value indexes the range tables; the bounds test comes first so the flag array
        // is never read out of range.
        var index = (int)filter;
        if (index < 0 || index >= _filterRanges.Length || !_filterRangesKnown[index])
        {
            // With no known range, and none readable, the result is 0 rather than a device value.
            if (!ReadFilterRange(filter, index)) return 0;
        }
        var range = _filterRanges[index];
        // Zero maps exactly to the default, whatever the range.
        if (amount == 0) return range.Default;
        // The full travel reaches the nearer extreme: a boost spans the
        // default to the maximum, a cut the default to the minimum.
        var travel = amount > 0 ? range.Maximum - range.Default : range.Default - range.Minimum;
        // When the default already sits at the extreme in the chosen direction, for example
        // Default equal to Maximum with a positive amount, there is no travel and the default is
        // returned.
        if (travel <= 0) return range.Default;
        // Example: Minimum 0, Default 50, Maximum 100; amount 0.5 gives travel 50 and raw 75,
        // while amount -0.2 gives travel 50 and raw 50 - 10 = 40.
        var raw = range.Default + (int)Math.Round(amount * travel);
        // Amounts beyond ±1 are clamped: 1.5 with the range above gives 125, cut back to 100.
        if (raw > range.Maximum) raw = range.Maximum;
        if (raw < range.Minimum) raw = range.Minimum;
        return raw;
    }

    private bool ReadFilterRange(VideoProcessorFilter filter, int index)
    {
        // Needs the display enumerator, so it can only succeed after EnsureDisplayProcessor has
        // created it.
        if (_displayEnumerator is null || index < 0 || index >= _filterRanges.Length) return false;
        try
        {
            _displayEnumerator.GetVideoProcessorFilterRange(filter, out var range);
            _filterRanges[index] = range;
            _filterRangesKnown[index] = true;
            return true;
        }
        catch (Exception ex)
        {
            WarnDisplayOnce($"reading the {filter} filter range threw: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reset by Dispose, so a rebuilt display processor reads its ranges again.
    /// </summary>
    private bool _filterRangesRead;

    /// <summary>Read every filter's range once the display enumerator exists.</summary>
    private void ReadAllFilterRanges()
    {
        // The flag is set before reading, so a read that fails is not retried here.
        if (_filterRangesRead) return;
        _filterRangesRead = true;
        foreach (var filter in new[] { VideoProcessorFilter.Saturation, VideoProcessorFilter.Contrast, VideoProcessorFilter.NoiseReduction, VideoProcessorFilter.EdgeEnhancement })
        {
            if (ReadFilterRange(filter, (int)filter)) _ = _filterRanges[(int)filter];
        }
    }

    private bool EnsureDisplayProcessor()
    {
        // Once the processor exists the call is cheap, which is why BlitDisplay and
        // SetDisplayColor can call it every time.
        if (_displayProcessor is not null) return true;
        // A null main enumerator means Initialize has not succeeded, and the display processor
        // takes its input size from that frame.
        if (!_initialized || _videoDevice is null || _videoContext is null || _enumerator is null)
            return false;
        try
        {
            // The output side is sized for at least 3840x2160.
            var outputWidth = Math.Max(_width, 3840);
            // Example: a 1920x1080 frame gives 3840x2160 output, while a 4096x2160 frame keeps its
            // own width, giving 4096x2160.
            var outputHeight = Math.Max(_height, 2160);
            // The ??= keeps an enumerator from an earlier attempt in which processor creation
            // threw, so only the processor is retried.
            _displayEnumerator ??= _videoDevice.CreateVideoProcessorEnumerator(new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputFrameRate = new Rational(30, 1),
                InputWidth = (uint)_width,
                InputHeight = (uint)_height,
                OutputFrameRate = new Rational(30, 1),
                OutputWidth = (uint)outputWidth,
                OutputHeight = (uint)outputHeight,
                Usage = VideoUsage.PlaybackNormal,
            });
            _displayProcessor ??= _videoDevice.CreateVideoProcessor(_displayEnumerator, 0);
            if (_displayProcessor is null)
            {
                WarnDisplayOnce("the video processor would not give a second processor for the display");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            WarnDisplayOnce("creating the display processor threw: " + ex.Message);
            return false;
        }
    }

    private ID3D11VideoProcessorInputView? GetOrCreateDisplayInputView(ID3D11Texture2D texture)
    {
        // The texture's native pointer is the cache key, searched linearly across the four
        // entries.
        var target = texture.NativePointer;
        for (var i = 0; i < _displayInputViewTargets.Length; i++)
        {
            if (_displayInputViews[i] is not null && _displayInputViewTargets[i] == target)
                return _displayInputViews[i];
        }

        var viewDescription = new VideoProcessorInputViewDescription
        {
            FourCC = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView
            {
                MipSlice = 0,
                ArraySlice = 0,
            },
        };
        // Built against the display enumerator, so EnsureDisplayProcessor must have succeeded
        // first.
        var view = _videoDevice!.CreateVideoProcessorInputView(texture, _displayEnumerator!, viewDescription);
        // With four entries, the fifth distinct texture replaces the first, after the old view is
        // disposed.
        var slot = _displayInputViewNext % _displayInputViews.Length;
        _displayInputViews[slot]?.Dispose();
        _displayInputViews[slot] = view;
        _displayInputViewTargets[slot] = target;
        _displayInputViewNext++;
        return view;
    }

    private void WarnDisplayOnce(string message)
    {
        // Only the first message survives, so DisplayFailure shows the original cause, not the
        // later failures that follow it.
        if (_displayWarned) return;
        _displayWarned = true;
        DisplayFailure = message;
    }

    public ColorRangeMode ColorRange
    {
        get => _colorRange;
        set
        {
            // Setting the same value does nothing; a real change takes effect at the next
            // UploadInput, which applies the colour space after the pixel upload.
            if (_colorRange != value)
            {
                _colorRange = value;
                _colorSpaceDirty = true;
            }
        }
    }

    public ColorMatrixMode ColorMatrix
    {
        get => _colorMatrix;
        set
        {
            // Auto chooses by frame height when ApplyColorSpace runs, so a change here and a new
            // frame height both matter.
            if (_colorMatrix != value)
            {
                _colorMatrix = value;
                _colorSpaceDirty = true;
            }
        }
    }

    /// <summary>
    /// Every pixel format other than Nv12 maps to YUY2, the only other input layout UploadInput
    /// sizes its buffers for.
    /// </summary>
    public static Format ToDxgiFormat(Windows.Graphics.Imaging.BitmapPixelFormat pixelFormat)
        => pixelFormat == Windows.Graphics.Imaging.BitmapPixelFormat.Nv12
            ? Format.NV12
            : Format.YUY2;

    /// <summary>
    /// (Re)creates the device, video processor enumerator/processor, input
    /// texture+view and BGRA output textures+views for a given frame size
    /// and decoded pixel format.
    /// </summary>
    public bool Initialize(int width, int height, Format inputFormat)
    {
        // Same size and format keeps every existing resource, including views and surfaces callers
        // may hold.
        if (_initialized && _width == width && _height == height && _inputFormat == inputFormat)
            return true;

        // A rebuild releases the previous device, output textures and surface wrappers, so
        // anything got from GetOutputTexture or GetBgraSurface must be dropped first.
        Dispose();

        try
        {
            // Hardware driver at feature level 11_1 only; if creation throws, the catch below
            // disposes and returns false.
            Device = D3D11.D3D11CreateDevice(
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
                [FeatureLevel.Level_11_1]);

            try
            {
                // Limits queued frames to one; a failure here is logged and does not stop
                // initialisation.
                using var dxgiDevice = Device.QueryInterface<IDXGIDevice1>();
                dxgiDevice.MaximumFrameLatency = 1;
            }
            catch (Exception ex)
            {
                SD.WriteLine($"[Playthru] IDXGIDevice1.SetMaximumFrameLatency failed: {ex.Message}");
            }

            _videoDevice = Device.QueryInterface<ID3D11VideoDevice>();
            _videoContext = Device.ImmediateContext.QueryInterface<ID3D11VideoContext>();

            // Size and format are stored before resources are made; on failure _initialized stays
            // false, so the early-return check cannot match a half-built state.
            _width = width;
            _height = height;
            _inputFormat = inputFormat;

            // Input and output are the same size, so Convert converts format without scaling.
            var contentDescription = new VideoProcessorContentDescription
            {
                InputFrameFormat = VideoFrameFormat.Progressive,
                InputFrameRate = new Rational(30, 1),
                InputWidth = (uint)width,
                InputHeight = (uint)height,
                OutputFrameRate = new Rational(30, 1),
                OutputWidth = (uint)width,
                OutputHeight = (uint)height,
                Usage = VideoUsage.PlaybackNormal,
            };

            _enumerator = _videoDevice.CreateVideoProcessorEnumerator(contentDescription);
            _processor = _videoDevice.CreateVideoProcessor(_enumerator, 0);

            // No bind flags and no CPU access: the texture is filled only through
            // UpdateSubresource in UploadInput.
            var inputTextureDescription = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = inputFormat,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None,
            };
            _inputTexture = Device.CreateTexture2D(inputTextureDescription);

            var inputViewDescription = new VideoProcessorInputViewDescription
            {
                FourCC = 0,
                ViewDimension = VideoProcessorInputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorInputView
                {
                    MipSlice = 0,
                    ArraySlice = 0,
                },
            };
            _inputView = _videoDevice.CreateVideoProcessorInputView(_inputTexture, _enumerator, inputViewDescription);

            _outputTextures = new ID3D11Texture2D[SlotCount];
            _outputViews = new ID3D11VideoProcessorOutputView[SlotCount];
            _bgraSurfaces = new IDirect3DSurface[SlotCount];

            var outputTextureDescription = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                // RenderTarget required for CreateVideoProcessorOutputView; ShaderResource
                // required for CanvasBitmap.CreateFromDirect3D11Surface.
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None,
            };

            var outputViewDescription = new VideoProcessorOutputViewDescription
            {
                ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
                Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
            };

            // Each slot gets its own texture and output view against the main enumerator, so up to
            // four converted frames can be held at once.
            for (var i = 0; i < SlotCount; i++)
            {
                _outputTextures[i] = Device.CreateTexture2D(outputTextureDescription);
                _outputViews[i] = _videoDevice.CreateVideoProcessorOutputView(_outputTextures[i], _enumerator, outputViewDescription);
            }

            _initialized = true;
            // Marks the colour space dirty so the first upload on the new processor applies it.
            _colorSpaceDirty = true;
            return true;
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] Nv12ToBgraConverter.Initialize failed: {ex.Message}");
            Dispose();
            return false;
        }
    }

    /// <summary>
    /// GPU path: decoded SoftwareBitmap -> BGRA output texture at
    /// <paramref name="slot"/>.
    /// </summary>
    public bool Convert(SoftwareBitmap yuvBitmap, int slot)
    {
        // A size mismatch or failed upload stops here before any blit.
        if (!UploadInput(yuvBitmap)) return false;

        try
        {
            // An out-of-range slot throws inside the try and is reported as a logged false.
            return Blt(_outputViews![slot]);
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] Nv12ToBgraConverter.Convert (slot {slot}) failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Same input upload as Convert, but blits directly into a caller-supplied
    /// BGRA8 texture instead of one of this converter's own slots.
    /// </summary>
    public bool ConvertToTexture(SoftwareBitmap yuvBitmap, ID3D11Texture2D target)
    {
        if (!UploadInput(yuvBitmap)) return false;

        try
        {
            // The target's output view lives in the eight-entry borrowed ring shared with
            // BlitToTexture and ScaleTexture, keyed by native pointer.
            return Blt(GetOrCreateBorrowedView(target));
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] Nv12ToBgraConverter.ConvertToTexture failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>The output texture at <paramref name="slot"/>. Null when there
    /// are no output textures or the slot is out of range.</summary>
    public ID3D11Texture2D? GetOutputTexture(int slot)
    {
        // The texture stays owned by the converter and is released by Dispose or a rebuilding
        // Initialize.
        if (_outputTextures is null || slot < 0 || slot >= _outputTextures.Length) return null;
        return _outputTextures[slot];
    }

    /// <summary>
    /// Blit the frame currently sitting in the <c>_inputTexture</c> into the
    /// supplied Direct3D 11 texture <paramref name="target"/>. Caller must
    /// have already called <see cref="UploadInput"/>.
    /// </summary>
    public bool BlitToTexture(ID3D11Texture2D target, out double blitMs)
    {
        // No upload happens here: this draws whichever frame the last UploadInput left in the
        // input texture.
        blitMs = 0;
        if (!_initialized || _processor is null || _videoContext is null ||
            _inputView is null || _enumerator is null || _videoDevice is null)
            return false;

        try
        {
            _ambientStreamArray ??= new VideoProcessorStream[1];
            _ambientStreamArray[0] = new VideoProcessorStream
            {
                Enable = true,
                InputSurface = _inputView
            };

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            // Uses the main processor and the borrowed output ring, the same pair ConvertToTexture
            // uses.
            var result = _videoContext.VideoProcessorBlt(_processor, GetOrCreateBorrowedView(target), 0, 1, _ambientStreamArray);
            blitMs = Elapsed(start);

            if (result.Failure)
            {
                // Logged once until Dispose resets the flag; later failures still return false,
                // silently.
                if (!_ambientBltWarned)
                {
                    _ambientBltWarned = true;
                    SD.WriteLine($"[Playthru] Nv12ToBgraConverter.BlitToTexture video processor unavailable ({result.Code}) - ambient lighting is off");
                }
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            if (!_ambientBltWarned)
            {
                _ambientBltWarned = true;
                SD.WriteLine($"[Playthru] Nv12ToBgraConverter.BlitToTexture failed: {ex.Message}");
            }
            return false;
        }
    }

    /// <summary>
    /// Upload the decoded software bitmap into the shared input texture and,
    /// when needed, apply the stream/output colorspace flags. Shared by
    /// <see cref="Convert"/> and <see cref="ConvertToTexture"/>.
    /// </summary>
    public bool UploadInput(SoftwareBitmap yuvBitmap)
    {
        // A bitmap of another size is rejected without logging, so a resolution change needs a new
        // Initialize first.
        if (!_initialized || yuvBitmap.PixelWidth != _width || yuvBitmap.PixelHeight != _height)
            return false;

        try
        {
            // Row pitch: NV12 luma is one byte per pixel, YUY2 two bytes per pixel.
            var byteWidth = (uint)(_inputFormat == Format.NV12
                ? _width
                : _width * 2);
            // Example at 1920x1080: NV12 needs 1920*1080*3/2 = 3,110,400 bytes, a full Y plane
            // plus half-height interleaved UV, while YUY2 needs 1920*1080*2 = 4,147,200 bytes.
            var expectedSize = _inputFormat == Format.NV12
                ? _width * _height * 3 / 2
                : _width * _height * 2;

            // The buffer assumes tightly packed rows at the pitch above and is reallocated only
            // when the expected size changes.
            if (_pixelBuffer is null || _pixelBuffer.Length != expectedSize)
            {
                _pixelBuffer = new byte[expectedSize];
                _pixelBufferAsBuffer = null;
            }
            _pixelBufferAsBuffer ??= _pixelBuffer.AsBuffer();

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            yuvBitmap.CopyToBuffer(_pixelBufferAsBuffer);
            LastCopyMs = Elapsed(start);

            start = System.Diagnostics.Stopwatch.GetTimestamp();
            // Hashes only every 4096th byte as a cheap change indicator; 3,110,400 bytes give 760
            // samples, so frames that differ only between samples hash alike.
            var hash = 0x811C9DC5u; // FNV-1a
            for (var i = 0; i < _pixelBuffer.Length; i += 4096)
                hash = (hash ^ _pixelBuffer[i]) * 0x01000193u;
            LastFrameHash = hash;
            LastHashMs = Elapsed(start);

            start = System.Diagnostics.Stopwatch.GetTimestamp();
            // One call uploads the whole buffer with row pitch byteWidth; depth pitch is unused
            // for a 2D texture.
            Device!.ImmediateContext.UpdateSubresource<byte>(_pixelBuffer, _inputTexture!, 0, byteWidth, 0);
            LastUploadMs = Elapsed(start);

            // Applied after the upload and before any blit, so the next blit already uses the new
            // range and matrix.
            if (_colorSpaceDirty)
                ApplyColorSpace();

            return true;
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] Nv12ToBgraConverter.UploadInput failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// CPU path: converts the decoded bitmap to premultiplied BGRA8 and uploads
    /// it straight into the output texture at <paramref name="slot"/>.
    /// </summary>
    public bool ConvertCpu(SoftwareBitmap yuvBitmap, int slot)
    {
        // Needs only the device and output textures, not the video processor.
        if (!_initialized || Device is null || _outputTextures is null)
            return false;

        try
        {
            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            // Conversion and the copy below are timed together as LastCopyMs.
            using var bgraBitmap = SoftwareBitmap.Convert(yuvBitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            // Four bytes per pixel, tightly packed: 1920x1080 gives 8,294,400 bytes and a row
            // pitch of 7,680.
            var expectedSize = _width * _height * 4;
            if (_cpuBgraBuffer is null || _cpuBgraBuffer.Length != expectedSize)
            {
                _cpuBgraBuffer = new byte[expectedSize];
                _cpuBgraBufferAsBuffer = null;
            }
            _cpuBgraBufferAsBuffer ??= _cpuBgraBuffer.AsBuffer();

            bgraBitmap.CopyToBuffer(_cpuBgraBufferAsBuffer);
            LastCopyMs = Elapsed(start);

            start = System.Diagnostics.Stopwatch.GetTimestamp();
            var hash = 0x811C9DC5u; // FNV-1a
            for (var i = 0; i < _cpuBgraBuffer.Length; i += 4096)
                hash = (hash ^ _cpuBgraBuffer[i]) * 0x01000193u;
            LastFrameHash = hash;
            LastHashMs = Elapsed(start);

            start = System.Diagnostics.Stopwatch.GetTimestamp();
            // Writes directly into the slot texture that Convert would otherwise blit to, so
            // GetOutputTexture and GetBgraSurface see the result either way.
            Device.ImmediateContext.UpdateSubresource<byte>(_cpuBgraBuffer, _outputTextures[slot], 0, (uint)(_width * 4), 0);
            LastUploadMs = Elapsed(start);
            LastBltMs = 0;
            return true;
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] Nv12ToBgraConverter.ConvertCpu (slot {slot}) failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Performs the actual <see cref="ID3D11VideoContext.VideoProcessorBlt"/>
    /// blit from the already-uploaded input texture into a destination output
    /// view supplied by the caller.
    /// </summary>
    private bool Blt(ID3D11VideoProcessorOutputView outputView)
    {
        // The timing includes filling the stream array as well as the Blt call.
        var start = System.Diagnostics.Stopwatch.GetTimestamp();

        _streamArray ??= new VideoProcessorStream[1];
        _streamArray[0] = new VideoProcessorStream
        {
            Enable = true,
            InputSurface = _inputView,
        };

        // Draws output frame 0 from one stream, the shared input view; a failure returns false
        // without logging.
        var result = _videoContext!.VideoProcessorBlt(_processor!, outputView, 0, 1, _streamArray);
        LastBltMs = Elapsed(start);

        if (result.Failure)
        {
            return false;
        }

        return true;
    }

    private ID3D11VideoProcessorInputView? GetOrCreateBorrowedInputView(ID3D11Texture2D texture)
    {
        var target = texture.NativePointer;
        // A hit needs both a live view and the same native pointer as last time.
        if (_borrowedInputView is not null && _borrowedInputViewTarget == target) return _borrowedInputView;

        // The old view is released before the new one is made, so at most one borrowed input view
        // exists.
        _borrowedInputView?.Dispose();
        _borrowedInputView = null;
        _borrowedInputViewTarget = IntPtr.Zero;

        var description = new VideoProcessorInputViewDescription
        {
            FourCC = 0,
            ViewDimension = VideoProcessorInputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorInputView
            {
                MipSlice = 0,
                ArraySlice = 0,
            },
        };
        // Made against the main enumerator, because ScaleTexture draws with the main processor.
        _borrowedInputView = _videoDevice!.CreateVideoProcessorInputView(texture, _enumerator!, description);
        _borrowedInputViewTarget = target;
        return _borrowedInputView;
    }

    /// <summary>
    /// Eight entries, built against the main enumerator for use with the main processor.
    /// </summary>
    private ID3D11VideoProcessorOutputView GetOrCreateBorrowedView(ID3D11Texture2D texture)
        => GetOrCreateOutputView(texture, _enumerator!, _borrowedViews, _borrowedViewTargets, ref _borrowedViewNext);

    /// <summary>
    /// Four entries, built against the display enumerator for use with the display processor only.
    /// </summary>
    private ID3D11VideoProcessorOutputView GetOrCreateDisplayOutputView(ID3D11Texture2D texture)
        => GetOrCreateOutputView(texture, _displayEnumerator!, _displayOutputViews, _displayOutputViewTargets, ref _displayOutputViewNext);

    /// <summary>
    /// The cached output view for a target texture, or a new one in the next slot of the ring,
    /// releasing the view that was there.
    /// </summary>
    private ID3D11VideoProcessorOutputView GetOrCreateOutputView(
        ID3D11Texture2D texture,
        ID3D11VideoProcessorEnumerator enumerator,
        ID3D11VideoProcessorOutputView?[] views,
        IntPtr[] targets,
        ref int next)
    {
        // Linear search by native pointer across the whole ring, skipping empty entries.
        var target = texture.NativePointer;
        for (var i = 0; i < targets.Length; i++)
        {
            if (views[i] is not null && targets[i] == target)
                return views[i]!;
        }

        var description = new VideoProcessorOutputViewDescription
        {
            ViewDimension = VideoProcessorOutputViewDimension.Texture2D,
            Texture2D = new Texture2DVideoProcessorOutputView { MipSlice = 0 },
        };
        var view = _videoDevice!.CreateVideoProcessorOutputView(texture, enumerator, description);
        // Example with four entries: when next is 5, slot 1 is replaced and next becomes 6.
        var slot = next % views.Length;
        views[slot]?.Dispose();
        views[slot] = view;
        targets[slot] = target;
        next++;
        return view;
    }

    /// <summary>
    /// Scale a texture into <paramref name="output"/> through the video
    /// processor's own scaler; used for the ambient downscale.
    /// </summary>
    public bool ScaleTexture(ID3D11Texture2D input, ID3D11Texture2D output, out double scaleMs)
    {
        // Uses the main processor, the single borrowed input view and the borrowed output ring, so
        // it shares view caches with ConvertToTexture and BlitToTexture.
        scaleMs = 0;
        if (!_initialized || _processor is null || _videoContext is null || _enumerator is null || _videoDevice is null)
        {
            return false;
        }

        try
        {
            // Only the most recent input texture keeps a cached view; alternating inputs rebuild
            // it each call.
            var inputView = GetOrCreateBorrowedInputView(input);
            if (inputView is null) return false;

            _scaleStreamArray ??= new VideoProcessorStream[1];
            _scaleStreamArray[0] = new VideoProcessorStream
            {
                Enable = true,
                InputSurface = inputView
            };

            var start = System.Diagnostics.Stopwatch.GetTimestamp();
            var result = _videoContext.VideoProcessorBlt(_processor, GetOrCreateBorrowedView(output), 0, 1, _scaleStreamArray);
            scaleMs = Elapsed(start);

            if (result.Failure)
            {
                WarnScaleOnce($"the video processor would not scale the ambient texture ({result.Code})");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            WarnScaleOnce("scaling the ambient texture threw: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Logs the first failure only until Dispose clears the flag.
    /// </summary>
    private void WarnScaleOnce(string message)
    {
        if (_scaleWarned) return;
        _scaleWarned = true;
        SD.WriteLine($"[Playthru] Nv12ToBgraConverter.ScaleTexture (ambient downscale) failed: {message}");
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds: at a frequency of 10,000,000 ticks per second,
    /// 25,000 ticks gives 2.5.
    /// </summary>
    private static double Elapsed(long startTicks)
        => (System.Diagnostics.Stopwatch.GetTimestamp() - startTicks) * 1000d / System.Diagnostics.Stopwatch.Frequency;

    private void ApplyColorSpace()
    {
        // Without a main processor there is nothing to set, and the dirty flag stays set.
        if (_videoContext is null || _processor is null) return;

        // Only Full selects 0-255; Auto and Limited both read the input as 16-235.
        var nominalRange = _colorRange == ColorRangeMode.Full
            ? (uint)VideoProcessorNominalRange.Range_0_255
            : (uint)VideoProcessorNominalRange.Range_16_235;
        // Auto picks BT.709 above 576 lines: 720x576 keeps BT.601, while 1280x720 uses BT.709.
        var useBt709 = (_colorMatrix == ColorMatrixMode.Bt709)
                     || (_colorMatrix == ColorMatrixMode.Auto && _height > 576);

        var inputColorSpace = new VideoProcessorColorSpace
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = useBt709 ? (uint)1 : 0,
            YCbCr_xvYCC = 0,
            Nominal_Range = nominalRange,
        };

        // Output is full-range RGB, 0-255, whatever the input range.
        var outputColorSpace = new VideoProcessorColorSpace
        {
            Usage = 0,
            RGB_Range = 0,
            YCbCr_Matrix = 0,
            YCbCr_xvYCC = 0,
            Nominal_Range = (uint)VideoProcessorNominalRange.Range_0_255,
        };

        try
        {
            _videoContext.VideoProcessorSetStreamColorSpace(_processor, 0, inputColorSpace);
            _videoContext.VideoProcessorSetOutputColorSpace(_processor, outputColorSpace);
            // Cleared only after both calls succeed, so a throw leaves the flag set for a retry on
            // the next upload.
            _colorSpaceDirty = false;
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] Nv12ToBgraConverter.ApplyColorSpace failed: {ex.Message}");
        }
    }

    /// <summary>
    /// WinRT IDirect3DSurface wrapper over the output texture at
    /// <paramref name="slot"/>, created once and cached for the slot's lifetime.
    /// </summary>
    public IDirect3DSurface? GetBgraSurface(int slot)
    {
        // Slot is not range-checked here, so an index outside 0 to SlotCount - 1 throws to the
        // caller.
        if (!_initialized || _outputTextures is null || _bgraSurfaces is null) return null;
        if (_bgraSurfaces[slot] is not null) return _bgraSurfaces[slot];

        try
        {
            using var dxgiSurface = _outputTextures[slot].QueryInterface<IDXGISurface>();
            // Wraps the DXGI surface as a WinRT object; a negative HRESULT or a null pointer is
            // treated as failure.
            var hr = CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out var surfacePointer);
            if (hr < 0 || surfacePointer == IntPtr.Zero)
            {
                SD.WriteLine($"[Playthru] CreateDirect3D11SurfaceFromDXGISurface (slot {slot}) failed: 0x{hr:X8}");
                return null;
            }
            // Cached for the slot, so later calls return this same wrapper until Dispose.
            _bgraSurfaces[slot] = MarshalInterface<IDirect3DSurface>.FromAbi(surfacePointer);
            // The wrapper holds its own reference; the one the native call returned is ours to release.
            Marshal.Release(surfacePointer);
            return _bgraSurfaces[slot];
        }
        catch (Exception ex)
        {
            SD.WriteLine($"[Playthru] WrapForWinRT_ (slot {slot}) failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns an HRESULT and, on success, a pointer that carries one reference the caller must
    /// release.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true, EntryPoint = "CreateDirect3D11SurfaceFromDXGISurface")]
    private static extern int CreateDirect3D11SurfaceFromDXGISurface(IntPtr dxgiSurface, out IntPtr surface);

    public void Dispose()
    {
        // Each release below is null-conditional and nulls its field, so Dispose can run again, as
        // Initialize does on its failure path, without a second release.
        _pixelBuffer = null;
        _pixelBufferAsBuffer = null;
        _streamArray = null;
        _ambientStreamArray = null;
        _scaleStreamArray = null;
        _inputView?.Dispose();
        _inputView = null;
        _inputTexture?.Dispose();
        _inputTexture = null;

        _borrowedInputView?.Dispose();
        _borrowedInputView = null;
        _borrowedInputViewTarget = IntPtr.Zero;
        // Borrowed views are dropped with their target pointers and the ring counter restarts at
        // zero.
        for (var i = 0; i < _borrowedViews.Length; i++)
        {
            _borrowedViews[i]?.Dispose();
            _borrowedViews[i] = null;
            _borrowedViewTargets[i] = IntPtr.Zero;
        }
        _borrowedViewNext = 0;
        _ambientBltWarned = false;
        _scaleWarned = false;
        // Filter caches go back to the sentinel so a new display processor gets every value again.
        _filterSaturation = int.MinValue;
        _filterContrast = int.MinValue;
        _filterDenoise = int.MinValue;
        _filterSharpen = int.MinValue;

        // The processor is rebuilt per frame size: its input views leave with it.
        for (var i = 0; i < _displayInputViews.Length; i++)
        {
            _displayInputViews[i]?.Dispose();
            _displayInputViews[i] = null;
            _displayInputViewTargets[i] = IntPtr.Zero;
        }
        _displayInputViewNext = 0;
        for (var i = 0; i < _displayOutputViews.Length; i++)
        {
            _displayOutputViews[i]?.Dispose();
            _displayOutputViews[i] = null;
            _displayOutputViewTargets[i] = IntPtr.Zero;
        }
        _displayOutputViewNext = 0;
        // The display processor and enumerator go after all of their views.
        _displayProcessor?.Dispose();
        _displayProcessor = null;
        _displayEnumerator?.Dispose();
        _displayEnumerator = null;
        _displayWarned = false;
        _filterRangesRead = false;
        DisplayFailure = string.Empty;

        // Release cached surface wrappers BEFORE disposing the textures
        // they wrap, so no live WinRT interface outlives its backing
        // D3D11 resource even transiently.
        if (_bgraSurfaces is not null)
        {
            for (var i = 0; i < _bgraSurfaces.Length; i++)
            {
                _bgraSurfaces[i]?.Dispose();
                _bgraSurfaces[i] = null;
            }
            _bgraSurfaces = null;
        }

        if (_outputViews is not null)
        {
            for (var i = 0; i < _outputViews.Length; i++)
                _outputViews[i]?.Dispose();
            _outputViews = null;
        }

        if (_outputTextures is not null)
        {
            for (var i = 0; i < _outputTextures.Length; i++)
                _outputTextures[i]?.Dispose();
            _outputTextures = null;
        }

        // Processor and enumerator go after the main input and output views that were made against
        // them.
        _processor?.Dispose();
        _processor = null;
        _enumerator?.Dispose();
        _enumerator = null;
        // Video interfaces are released before the device they were queried from.
        _videoContext?.Dispose();
        _videoContext = null;
        _videoDevice?.Dispose();
        _videoDevice = null;
        Device?.Dispose();
        Device = null;

        // Cleared last, so Ready reports false from here until a later Initialize succeeds.
        _initialized = false;
    }
}

/// <summary>How the input's luma range is read; the settings keep these names as text.</summary>
public enum ColorRangeMode { Auto, Full, Limited }

/// <summary>Which YUV matrix converts the input; the settings keep these names as text.</summary>
public enum ColorMatrixMode { Auto, Bt601, Bt709 }
