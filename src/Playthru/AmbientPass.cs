/*
 * Turns video frames into a small blurred, darkened backdrop texture on a Direct3D 11 device.
 * Ensure builds a downscaled render target, an upload texture, a window-sized texture and three
 * CPU-readable staging copies. Each frame, Stage has the converter blit into the small target and
 * reads back an older staging copy, Process box-blurs those pixels on the CPU, and Upload writes
 * them to the GPU and optionally scales them to window size. All steps share the pixel buffers and
 * sizes that Ensure sets and ReleaseTextures clears.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Playthru;

internal sealed class AmbientPass : IDisposable
{
    /// <summary>
    /// Downscale the blur spread is calibrated to; also the fallback when Process gets no frame
    /// width.
    /// </summary>
    public const float ReferenceDownscale = 14f;
    public const int FrameDownscale = 12;

    private ID3D11Device? _device;
    private ID3D11Texture2D? _source;
    private ID3D11Texture2D? _upload;
    private ID3D11Texture2D? _upscaled;
    /// <summary>
    /// Staging ring, so a readback maps a copy made two Stage calls earlier.
    /// </summary>
    private ID3D11Texture2D[]? _staging;

    private int _width, _height;

    private int _targetWidth, _targetHeight;

    private bool _upscaleWorked;

    /// <summary>
    /// Last ring slot written; _queuedFrames counts copies until the ring is full, _busyStreak
    /// counts consecutive failed maps.
    /// </summary>
    private int _newest;
    private int _queuedFrames;
    private int _busyStreak;
    private int _skips;
    private bool _emptyChecked;
    private bool _blitWarned;
    /// <summary>
    /// Set after one failed scale; stops further upscale attempts until a full rebuild.
    /// </summary>
    private bool _upscaleGaveUp;

    private byte[]? _gpuPixels;
    private byte[]? _scratchPixels;
    private byte[]? _resultPixels;

    public int Width => _width;
    public int Height => _height;
    public bool HasImage { get; private set; }
    public int SkippedReadbacks => _skips;

    public int RebuiltCount { get; private set; }

    public ID3D11Texture2D? UploadTexture => HasImage ? _upload : null;

    public ID3D11Texture2D? SmallTexture => HasImage ? _upload : null;

    public ID3D11Texture2D? WindowTexture => HasImage && _upscaleWorked ? _upscaled : null;

    public int TargetWidth => _targetWidth;
    public int TargetHeight => _targetHeight;

    /// <summary>
    /// Uses the window-sized texture only when the last Upload scaled into it.
    /// </summary>
    public ID3D11Texture2D? DrawTexture =>
        HasImage ? (_upscaleWorked ? _upscaled : _upload!) : null;

    public bool DrawnUpscaled => _upscaleWorked;

    public double LastBlitMs { get; private set; }
    public double LastReadMs { get; private set; }
    public double LastBlurMs { get; private set; }
    public double LastUploadMs { get; private set; }
    public double LastUpscaleMs { get; private set; }

    public bool Ensure(ID3D11Device device, int frameWidth, int frameHeight,
        int targetWidth, int targetHeight)
    {
        if (frameWidth < 16 || frameHeight < 16) return false;

        // For 1920x1080: (1920+11)/12 = 160 and (1080+11)/12 = 90; tiny frames get at least 32x18,
        // and Even rounds odd sizes down.
        int width = Even(Math.Max(32, (frameWidth + FrameDownscale - 1) / FrameDownscale));
        int height = Even(Math.Max(18, (frameHeight + FrameDownscale - 1) / FrameDownscale));

        // A non-positive target falls back to 1280x720, and any target is raised to at least 16.
        int targetW = Math.Max(16, targetWidth > 0 ? targetWidth : 1280);
        int targetH = Math.Max(16, targetHeight > 0 ? targetHeight : 720);

        // Same device and small size: keep small textures and readback state, rebuilding only the
        // window-sized texture when the target changed.
        if (_source is not null && ReferenceEquals(_device, device) &&
            _width == width && _height == height)
        {
            if (_targetWidth == targetW && _targetHeight == targetH) return true;

            try
            {
                _upscaled?.Dispose();
                _upscaled = null;
                // Cleared so DrawTexture never hands out the new, unfilled texture before Upload
                // scales into it.
                _upscaleWorked = false;
                _upscaled = device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)targetW,
                    Height = (uint)targetH,
                    MipLevels = 1,
                    ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                    CPUAccessFlags = CpuAccessFlags.None,
                    MiscFlags = ResourceOptionFlags.None
                });
                _targetWidth = targetW;
                _targetHeight = targetH;
                RebuiltCount = RebuiltCount + 1;
                return true;
            }
            catch (Exception)
            {
                // Any failure drops every resource, so the next call does a full rebuild.
                ReleaseTextures();
                return false;
            }
        }

        ReleaseTextures();

        try
        {
            var small = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None
            };

            // Render target only: the converter blits into it, then it is copied into a staging
            // slot.
            _source = device.CreateTexture2D(small);

            small.BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget;
            _upload = device.CreateTexture2D(small);

            small.Width = (uint)targetW;
            small.Height = (uint)targetH;
            _upscaled = device.CreateTexture2D(small);

            // Staging copies keep the small size and allow CPU reads only.
            var staging = small;
            staging.Width = (uint)width;
            staging.Height = (uint)height;
            staging.Usage = ResourceUsage.Staging;
            staging.BindFlags = BindFlags.None;
            staging.CPUAccessFlags = CpuAccessFlags.Read;

            _staging = new[]
            {
                device.CreateTexture2D(staging),
                device.CreateTexture2D(staging),
                device.CreateTexture2D(staging)
            };

            int pixelBytes = width * height * 4;
            _gpuPixels = new byte[pixelBytes];
            _scratchPixels = new byte[pixelBytes];
            _resultPixels = null;

            _device = device;
            _width = width;
            _height = height;
            _targetWidth = targetW;
            _targetHeight = targetH;
            _newest = 0;
            _queuedFrames = 0;
            _busyStreak = 0;
            _emptyChecked = false;
            _upscaleWorked = false;
            _upscaleGaveUp = false;
            HasImage = false;
            RebuiltCount = RebuiltCount + 1;
            return true;
        }
        catch (Exception)
        {
            ReleaseTextures();
            return false;
        }
    }

    public bool Stage(Nv12ToBgraConverter converter, ID3D11DeviceContext context)
    {
        LastBlitMs = 0;
        LastReadMs = 0;

        var source = _source;
        var staging = _staging;

        if (source is null || staging is null || !converter.Ready) return false;

        if (!converter.BlitToTexture(source, out double blit))
        {
            LastBlitMs = blit;

            if (!_blitWarned)
            {
                _blitWarned = true;
            }

            return false;
        }
        LastBlitMs = blit;

        // Advance the ring first, so _newest always names the slot that was written last.
        _newest = (_newest + 1) % staging.Length;
        context.CopyResource(staging[_newest], source);
        _queuedFrames = _queuedFrames + 1;

        // The first two calls only fill the ring: slots 1, 2, 0 are written on calls 1 to 3, and
        // call 3 reads slot 1, giving each copy two frames to finish before mapping.
        if (_queuedFrames < staging.Length) return false;

        long start = System.Diagnostics.Stopwatch.GetTimestamp();

        // The slot after _newest is the oldest copy in the ring.
        bool ok = ReadBack(context, staging[(_newest + 1) % staging.Length]);

        LastReadMs = MsSince(start);

        // Only a successful map resets the streak that makes ReadBack block.
        if (ok)
        {
            _busyStreak = 0;
            CheckFirstFrame();
        }

        return ok;
    }

    public bool Process(float blurSpread, int frameWidth, float darken)
    {
        LastBlurMs = 0;

        byte[]? read = _gpuPixels;
        byte[]? write = _scratchPixels;
        if (read is null || write is null || _width < 1 || _height < 1) return false;

        long start = System.Diagnostics.Stopwatch.GetTimestamp();

        // E.g. 1920/160 = 12 gives sigma = spread*14/12, so sigma times scale, the blur width in
        // frame pixels, stays spread*14.
        float scaleFromReference = frameWidth > 0 ? (float)frameWidth / _width : ReferenceDownscale;
        float sigma = blurSpread * (ReferenceDownscale / scaleFromReference);

        int radius = AmbientBlur.RadiusFor(sigma, AmbientBlur.Passes);

        radius = Math.Min(radius, Math.Max(_width, _height));

        byte[] source = read;
        byte[] buffer = write;

        // Three horizontal and three vertical passes alternate; darkening runs only on the last
        // pass, so it is applied once.
        for (int pass = 0; pass < AmbientBlur.Passes * 2; pass++)
        {
            bool horizontal = (pass & 1) == 0;
            bool last = pass == AmbientBlur.Passes * 2 - 1;
            AmbientBlur.Blur(source, buffer, _width, _height,
                radius, horizontal, darken, last);
            (source, buffer) = (buffer, source);
        }

        // Passes write scratch, gpu, scratch, gpu, scratch, gpu, so the result sits in _gpuPixels
        // and the next ReadBack overwrites it.
        _resultPixels = source;
        HasImage = true;
        LastBlurMs = MsSince(start);
        return true;
    }

    public bool Upload(ID3D11DeviceContext context, Nv12ToBgraConverter converter, bool wantWindowSized)
    {
        LastUploadMs = 0;
        LastUpscaleMs = 0;
        // Reset first so DrawTexture falls back to the small texture unless scaling succeeds now.
        _upscaleWorked = false;

        var upload = _upload;
        var window = _upscaled;
        var pixels = _resultPixels;

        if (upload is null || pixels is null || !HasImage) return false;

        try
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            // Pixels are tightly packed, so the row pitch is width*4.
            context.UpdateSubresource(pixels, upload, 0, (uint)(_width * 4), 0, null);
            LastUploadMs = MsSince(start);
        }
        catch (Exception)
        {
            return false;
        }

        if (!wantWindowSized || window is null || _upscaleGaveUp) return true;

        if (converter.ScaleTexture(upload, window, out double scaleMs))
        {
            _upscaleWorked = true;
            LastUpscaleMs = scaleMs;
        }
        else
        {
            // The resize-only path of Ensure does not clear this, so only a full rebuild retries
            // scaling.
            _upscaleGaveUp = true;
        }
        return true;
    }

    private bool ReadBack(ID3D11DeviceContext context, ID3D11Texture2D staging)
    {
        byte[]? pixels = _gpuPixels;
        if (pixels is null) return false;

        // Non-blocking maps first; after four failures in a row it waits, so a persistently busy
        // GPU still yields frames.
        MapFlags probeFlags = _busyStreak >= 4 ? MapFlags.None : MapFlags.DoNotWait;

        MappedSubresource map;
        try
        {
            context.Map(staging, 0, MapMode.Read, probeFlags, out map);
        }
        catch (Exception)
        {
            // A busy or failed map counts as a skipped readback and leaves the pixels unchanged.
            _busyStreak = _busyStreak + 1;
            _skips = _skips + 1;
            return false;
        }

        if (map.DataPointer == IntPtr.Zero)
        {
            _busyStreak = _busyStreak + 1;
            _skips = _skips + 1;
            return false;
        }

        try
        {
            // Mapped rows may be padded past width*4, so each row is copied at the mapped pitch.
            int rowPitch = (int)map.RowPitch;
            int rowBytes = _width * 4;

            for (int row = 0; row < _height; row++)
            {
                System.Runtime.InteropServices.Marshal.Copy(map.DataPointer + row * rowPitch,
                    pixels, row * rowBytes, rowBytes);
            }
        }
        finally
        {
            // Unmap always runs, errors ignored, so the slot is released even if a copy throws.
            try { context.Unmap(staging, 0); } catch { }
        }
        return true;
    }

    /// <summary>
    /// Runs once per rebuild, on the first successful readback, sampling about 64 pixels for any
    /// non-zero colour channel.
    /// </summary>
    private void CheckFirstFrame()
    {
        if (_emptyChecked) return;
        _emptyChecked = true;

        byte[]? pixels = _gpuPixels;
        if (pixels is null) return;

        int total = pixels.Length;
        // Step is a multiple of 4 so samples start on pixels; 160x90x4 = 57600 bytes gives 900.
        int step = Math.Max(4, (total / 64) & ~3);
        for (int i = 0; i + 3 < total; i += step)
        {
            if (pixels[i] != 0 || pixels[i + 1] != 0 || pixels[i + 2] != 0)
                return;
        }
    }

    private static int Even(int value) => value & ~1;

    private static double MsSince(long startTicks)
    {
        return (System.Diagnostics.Stopwatch.GetTimestamp() - startTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }

    /// <summary>
    /// Dispose errors are swallowed so every field is still reset; _skips, _blitWarned and
    /// RebuiltCount survive, and only Dispose clears the first two.
    /// </summary>
    private void ReleaseTextures()
    {
        try { _source?.Dispose(); } catch { }
        try { _upload?.Dispose(); } catch { }
        try { _upscaled?.Dispose(); } catch { }
        if (_staging is not null)
            foreach (var texture in _staging) try { texture?.Dispose(); } catch { }

        _source = null;
        _upload = null;
        _upscaled = null;
        _staging = null;
        _device = null;
        _width = _height = 0;
        _targetWidth = _targetHeight = 0;
        _queuedFrames = 0;
        _newest = 0;
        _busyStreak = 0;
        _emptyChecked = false;
        _upscaleWorked = false;
        _upscaleGaveUp = false;
        HasImage = false;
        _gpuPixels = null;
        _scratchPixels = null;
        _resultPixels = null;
    }

    public void Dispose()
    {
        ReleaseTextures();
        _skips = 0;
        _blitWarned = false;
    }
}
