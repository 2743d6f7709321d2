/*
 * Measures and reports how well the capture-to-screen pipeline keeps up. A background canary
 * thread times 1 ms sleeps to expose scheduling delays. A converter thread takes the newest
 * pending NV12 frame and converts it into a rotating set of slots, timing each phase, and the draw
 * path picks the newest finished slot through SelectDrawSlot. SampleStats reads counters that
 * other threads bump with Interlocked, zeroes them for the next period, derives rates, jitter and
 * GC figures, and publishes a block of text lines. The XAML overlay shows that block, or DrawStats
 * paints it when the video has its own window; the rest handles diagnostics text and setup-wizard
 * navigation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using Windows.System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using WinRT;

namespace Playthru;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Repeats a 1 ms sleep until _canaryStop is set and records how long each sleep really took. A
    /// sleep that returns after 7.3 ms raises the worst to 7.3 and counts as late, because it is
    /// over 5 ms. Both figures are zeroed when the loop starts, so each canary run reports fresh
    /// numbers.
    /// </summary>
    private void CanaryLoop()
    {
        _canaryWorstMs = 0;
        _canaryLateCount = 0;
        while (!_canaryStop)
        {
            long start = Stopwatch.GetTimestamp();
            Thread.Sleep(1);
            // Converts timestamp ticks to milliseconds; with a Frequency of 10,000,000, a
            // difference of 15,000 ticks gives 1.5 ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (ms > _canaryWorstMs) _canaryWorstMs = ms;
            if (ms > 5) _canaryLateCount++;
        }
    }

    private void StartCanary()
    {
        // The guard comes before timeBeginPeriod, so repeated calls neither request the resolution
        // again nor start a second canary.
        if (_canaryThread is not null) return;
        // Request 1 ms scheduler resolution for the whole process.
        _ = timeBeginPeriod(1);
        // Cleared before the start, otherwise a true left by an earlier StopCanary would make the
        // new loop exit at once.
        _canaryStop = false;
        _canaryThread = new Thread(CanaryLoop)
        {
            IsBackground = true,
            Name = "PlaythruScheduleCanary",
            Priority = ThreadPriority.Normal
        };
        _canaryThread.Start();
    }

    /// <summary>
    /// Does not wait for the thread; the loop sees the flag after its current sleep and ends.
    /// Dropping the reference lets a later StartCanary create a new thread.
    /// </summary>
    private void StopCanary()
    {
        _canaryStop = true;
        _canaryThread = null;
    }

    /// <summary>
    /// No combo reports -2 as SelectedIndex (-1 means no selection), so the next call to each name
    /// helper misses its cache and reads the device lists again.
    /// </summary>
    private void InvalidateDeviceNameCache()
    {
        _readoutVideoIndex = -2;
        _readoutAudioInIndex = -2;
        _readoutAudioOutIndex = -2;
    }

    private string CurrentVideoName()
    {
        // The name is looked up only when the selection changed since the last call. A -1 or
        // out-of-range index gives an empty string, which SampleStats shows as "(none)".
        int index = MenuVideoCombo.SelectedIndex;
        if (index != _readoutVideoIndex)
        {
            _readoutVideoIndex = index;
            _readoutVideoName = index >= 0 && index < _videoDevices.Count
                ? _videoDevices[index].Name
                : string.Empty;
        }

        return _readoutVideoName;
    }

    private static string CurrentProcessPriorityText()
    {
        // Any exception while reading the priority class becomes "unknown", so a stats pass never
        // fails here.
        try
        {
            return SelfProcess.PriorityClass.ToString();
        }
        catch
        {
            return "unknown";
        }
    }

    private string RenderThreadPriorityText()
    {
        try
        {
            // Copied to a local so the null check and the Priority read use the same thread object
            // even if the field changes meanwhile. Reading Priority of a thread that has finished
            // throws, and the catch turns that into "unknown".
            Thread? thread = _renderThread;
            return thread is null ? "not running" : thread.Priority.ToString();
        }
        catch
        {
            return "unknown";
        }
    }

    private string CurrentAudioInName()
    {
        int index = MenuAudioInputCombo.SelectedIndex;
        if (index != _readoutAudioInIndex)
        {
            // Index 0 is the synthetic "None" entry.
            _readoutAudioInIndex = index;
            // The device list is offset by one from the combo: combo index 3 maps to
            // _audioInputDevices[2]. Index 0, -1 or any index past the list gives "None".
            _readoutAudioInName = index is > 0 && (index - 1) < _audioInputDevices.Count
                ? _audioInputDevices[index - 1].FriendlyName
                : "None";
        }

        return _readoutAudioInName;
    }

    private string CurrentAudioOutName()
    {
        int index = MenuAudioOutputCombo.SelectedIndex;
        if (index != _readoutAudioOutIndex)
        {
            // Index 0 is the synthetic Windows default entry.
            _readoutAudioOutIndex = index;
            // Index 0 gives the default label. A positive index past the end of the list fails the
            // when clause and, like -1, falls to the empty string, which SampleStats shows as
            // "(default)".
            _readoutAudioOutName = index switch
            {
                > 0 when (index - 1) < _audioOutputDevices.Count =>
                    _audioOutputDevices[index - 1].FriendlyName,
                0 => _audioOutputDefaultLabel,
                _ => string.Empty
            };
        }

        return _readoutAudioOutName;
    }

    // ---------------------------------------------------------------------
    // Frame conversion. Runs off the UI thread on its own above-normal
    // priority thread.
    // ---------------------------------------------------------------------
    private void ConverterLoop()
    {
        // Runs until StopConverterThread sets _converterStop. Every wait has a short timeout, so
        // the flag is rechecked at least every 8 ms even when no signal arrives.
        while (!_converterStop)
        {
            // The CPU pipeline and the native preview bypass the converter.
            if (_diagCpuPipeline || _nativePreviewActive)
            {
                // While another path owns the frames, any pending frame is left where it is and
                // not consumed.
                _frameReadyEvent.WaitOne(8);
                continue;
            }

            // The atomic swap takes whatever frame is pending at this moment and empties the
            // field, so each frame is handed to this loop at most once. From here on this loop
            // owns the frame and must dispose it.
            SoftwareBitmap? frame = Interlocked.Exchange(ref _pendingNv12Frame, null);
            if (frame is null)
            {
                // Nothing is pending, so the loop waits up to 4 ms or until the producer signals.
                _frameReadyEvent.WaitOne(4);
                continue;
            }

            try
            {
                ConvertOneFrame(frame);
            }
            catch (Exception)
            {
                // A single bad frame must not kill conversion.
            }
            finally
            {
                // Runs after success, after an early return inside ConvertOneFrame, and after an
                // exception, so every taken frame is released.
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Needs both the render device and a ready converter; without them the frame is dropped and no
    /// counter moves. The conversion runs inside the device lock, so it cannot overlap other code
    /// holding that same lock.
    /// </summary>
    private void ConvertOneFrame(SoftwareBitmap nv12)
    {
        CanvasDevice? device = _renderDevice;
        if (device is null || !_nv12Converter.Ready)
        {
            return;
        }

        long frameStart = Stopwatch.GetTimestamp();
        // The write slot advances only after a successful conversion, so a failed attempt writes
        // into the same slot next time.
        int slot = _converterWriteSlot;
        bool converted;
        long lockStart = Stopwatch.GetTimestamp();
        double lockMs = 0;
        using (device.Lock())
        {
            // Lock wait is measured apart from the frame total, so a slow frame can be blamed on
            // contention rather than on the conversion itself.
            lockMs = MsSince(lockStart); // time waited on the device lock
            if (lockMs > _convLockWorstMs) _convLockWorstMs = lockMs;
            // _diagCpuConvert switches to the CPU conversion path, which the PIPE line then marks
            // as "(cpu convert)".
            converted = _diagCpuConvert
                ? _nv12Converter.ConvertCpu(nv12, slot)
                : _nv12Converter.Convert(nv12, slot);
        }

        // On failure nothing is published: no slot advance, no count, no signal and no timing.
        if (!converted)
        {
            return;
        }

        // The write slot moves on before the slot is published, so the slot the drawer reads is
        // not the converter's next target; after the last slot it wraps to 0.
        _converterWriteSlot = (slot + 1) % Nv12ToBgraConverter.SlotCount;
        // Published only after the conversion finished, so a reader of _newestConvertedSlot never
        // sees a half-written slot. The increment of _convertedTotal after it is what
        // SelectDrawSlot uses to tell that a new frame arrived.
        Volatile.Write(ref _newestConvertedSlot, slot);
        Interlocked.Increment(ref _convertedTotal);
        // Signal that a newly converted frame is ready.
        _frameConvertedEvent.Set();

        // The total includes the lock wait, so lock plus the phases plus "rest" on the CONV
        // breakdown line add up to it.
        double ms = (Stopwatch.GetTimestamp() - frameStart) *
            1000.0 / Stopwatch.Frequency;
        if (ms > _converterWorstMs)
        {
            _converterWorstMs = ms;
        }

        // Every part of the worst frame is saved together, so the CONV breakdown line describes
        // one real frame, and its rest term is the time that no named phase accounts for.
        if (ms > _convWorstFrameMs)
        {
            _convWorstFrameMs = ms;
            _convWorstFrameLockMs = lockMs;
            _convWorstFrameCopyMs = _nv12Converter.LastCopyMs;
            _convWorstFrameHashMs = _nv12Converter.LastHashMs;
            _convWorstFrameUploadMs = _nv12Converter.LastUploadMs;
            _convWorstFrameBltMs = _nv12Converter.LastBltMs;
        }

        // These per-phase worsts are kept independently and may each come from a different frame.
        double copyMs = _nv12Converter.LastCopyMs;
        if (copyMs > _convCopyWorstMs) _convCopyWorstMs = copyMs;
        double hashMs = _nv12Converter.LastHashMs;
        if (hashMs > _convHashWorstMs) _convHashWorstMs = hashMs;
        double uploadMs = _nv12Converter.LastUploadMs;
        if (uploadMs > _convUploadWorstMs) _convUploadWorstMs = uploadMs;
        double bltMs = _nv12Converter.LastBltMs;
        if (bltMs > _convBltWorstMs) _convBltWorstMs = bltMs;
        uint hash = _nv12Converter.LastFrameHash;
        // Compares each converted frame with the one before it. The valid flag keeps the very
        // first frame from being compared against an empty value.
        if (_lastFrameHashValid && hash == _lastFrameHash)
        {
            // The capture produced byte-identical pixels back to back.
            Interlocked.Increment(ref _duplicateFrames);
        }
        _lastFrameHash = hash;
        _lastFrameHashValid = true;
    }

    private void StartConverterThread()
    {
        // Prevents a second converter while one is still referenced, including one that failed to
        // stop in time.
        if (_converterThread is not null)
        {
            return;
        }

        // Reset before the start so a stop request left from earlier does not end the new loop at
        // once.
        _converterStop = false;
        _converterThread = new Thread(ConverterLoop)
        {
            IsBackground = true,
            Name = "PlaythruConvert",
            Priority = ThreadPriority.AboveNormal
        };
        _converterThread.Start();
    }

    // Stops the converter and waits for it, up to the recovery timeout.
    private bool StopConverterThread()
    {
        _converterStop = true;
        // Signalling the event wakes the loop from its timed wait, so it sees the stop flag
        // without waiting out the timeout.
        _frameReadyEvent.Set();
        Thread? thread = _converterThread;
        // If the thread does not exit within RecoveryFastMs, the method returns false and keeps
        // the reference, so StartConverterThread will not start a second converter beside it.
        if (thread is not null && !thread.Join(RecoveryFastMs))
        {
            return false;
        }

        _converterThread = null;
        return true;
    }

    private int SelectDrawSlot()
    {
        // Newest complete slot; counts an advance when a new one arrived.
        int slot = Volatile.Read(ref _newestConvertedSlot);
        // A negative value means no slot has been published yet, so there is nothing to draw.
        if (slot < 0)
        {
            return -1;
        }

        int total = Volatile.Read(ref _convertedTotal);
        // One advance is counted per change in the total, not per converted frame. If the total
        // moves from 41 to 43 between two draws, that counts as one advance, because one of the
        // two frames was never shown.
        if (total != _lastAdvancedTotal)
        {
            _lastAdvancedTotal = total;
            Interlocked.Increment(ref _advances);
        }
        return slot;
    }

    // Records the time elapsed since startTicks if it is the worst so far.
    private static void NotePhaseCost(ref double worst, long startTicks)
    {
        // The worst value is passed by ref, so this one helper can update any of the phase fields.
        double ms = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
        if (ms > worst) worst = ms;
    }

    /// <summary>
    /// Clears the all-time worst figures and over-threshold counts. The per-period figures are
    /// zeroed inside SampleStats instead, and the canary figures restart only when its loop starts.
    /// </summary>
    private void ResetCumulativeStats()
    {
        _sourceWorstGapMs = 0;
        _worstGapMs = 0;
        _drawWorstMs = 0;
        _worstXamlGapMs = 0;
        _arrivalsOver20Ms = 0;
        _arrivalsOver33Ms = 0;
        _arrivalWorstEverMs = 0;
        _converterWorstMs = 0;
        _ambientWorstMs = 0;
        _presentWorstMs = 0;
        _drawWorstEverMs = 0;
        _drawsOver20Ms = 0;
        _drawsOver33Ms = 0;
        _convLockWorstMs = 0;
        _convCopyWorstMs = 0;
        _convHashWorstMs = 0;
        _convUploadWorstMs = 0;
        _convBltWorstMs = 0;
        _convWorstFrameMs = 0;
        _convWorstFrameLockMs = 0;
        _convWorstFrameCopyMs = 0;
        _convWorstFrameHashMs = 0;
        _convWorstFrameUploadMs = 0;
        _convWorstFrameBltMs = 0;
    }

    // Names every diagnostic toggle that changes or bypasses a pipeline
    // stage, so every stats capture says what was off. Shown at the top of
    // the stats overlay.
    private string TestModeText()
    {
        // With no toggle active the result is empty and SampleStats adds no line. With the CPU
        // pipeline on and audio off it reads "TEST  CPU-PIPELINE (no converter) | audio-off", in
        // the order of the checks below.
        List<string> off = new();
        if (CaptureOnlyMode) off.Add("no-ui");
        if (!AmbientBlurEnabled) off.Add("BLUR-REMOVED");
        if (CheapVideoScale) off.Add("bilinear");
        if (_diagCpuPipeline) off.Add("CPU-PIPELINE (no converter)");
        if (_diagCpuConvert) off.Add("cpu-convert");
        if (_diagSynthetic) off.Add("PATTERN-ONLY (feed hidden)");
        if (!_diagAudio) off.Add("audio-off");
        if (!_diagBlur) off.Add("blur-off");
        if (!_diagDarken) off.Add("darken-off");
        if (!_diagEffects) off.Add("effects-off");
        if (!_diagReadout) off.Add("readout-off");
        if (!_diagStatsTimer) off.Add("stats-off");
        if (!_diagSafetyTimer) off.Add("targetcheck-off");
        if (!_diagXamlMetrics) off.Add("xamlmetrics-off");

        return off.Count == 0 ? "" : "TEST  " + string.Join(" | ", off);
    }

    private static double MsSince(long startTimestamp)
    {
        return (Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
    }

    // CPU the calling thread has actually consumed, in ms.
    private static double CurrentThreadCpuMs()
    {
        // GetCurrentThread returns a pseudo-handle for the calling thread; if GetThreadTimes
        // fails, the result is 0 rather than an error.
        if (!GetThreadTimes(GetCurrentThread(),
                out _, out _, out long kernel, out long user))
        {
            return 0;
        }
        // With 120,000 kernel ticks and 30,000 user ticks, the result is 150,000 / 10,000 = 15 ms.
        return (kernel + user) / 10_000.0; // 100 ns ticks → ms
    }

    private void SampleStats()
    {
        // While the overlay is hidden, nothing is read or reset and _fpsClock keeps running, so
        // the first sample after it is shown again averages over the whole hidden span.
        if (!_statsVisible)
        {
            return;
        }

        long statsStart = Stopwatch.GetTimestamp();
        // Each counter is read and zeroed in one atomic step, so an increment made by another
        // thread between the read and the reset is not lost.
        int fps = Interlocked.Exchange(ref _fpsFrames, 0); // XAML ticks/sec (shows gaps)
        int drawn = Interlocked.Exchange(ref _drawCount, 0);
        int advanced = Interlocked.Exchange(ref _advances, 0);
        // Time since _fpsClock was last restarted at the end of the previous sample, which is the
        // divisor for every rate.
        double seconds = _fpsClock.Elapsed.TotalSeconds;
        int conversions = Volatile.Read(ref _convertedTotal);
        // _convertedTotal is never reset, so the period count is its difference from the previous
        // sample: 3000 then 3060 over 1.0 s gives 60/s.
        int convertedNow = conversions - _lastConversionTotal;
        _lastConversionTotal = conversions;
        // Every rate below is averaged over the whole sample period.
        double convertedPerSecond = seconds > 0 ? convertedNow / seconds : 0;
        double avgDrawMs = _drawTimed > 0 ? _drawTotalMs / _drawTimed : 0;
        double drawWorstMs = _drawWorstMs;
        double gapWorstMs = _worstGapMs;
        double sourceWorstMs = _sourceWorstGapMs;
        int arrivalsOver20 = _arrivalsOver20Ms;
        int arrivalsOver33 = _arrivalsOver33Ms;
        double arrivalEverMs = _arrivalWorstEverMs;

        int arrivalSamples = _arrivalIntervalCount;
        double arrivalSum = _arrivalIntervalSumMs;
        double arrivalSq = _arrivalIntervalSumSqMs;
        _arrivalIntervalSumMs = 0;
        _arrivalIntervalSumSqMs = 0;
        _arrivalIntervalCount = 0;
        double arrivalAvg = arrivalSamples > 0 ? arrivalSum / arrivalSamples : 0;
        // Jitter = std deviation of the frame arrival intervals;
        // source Hz = how fast new frames arrived.
        double arrivalVariance = arrivalSamples > 1
            ? (arrivalSq / arrivalSamples) - (arrivalAvg * arrivalAvg)
            : 0;
        // Max with 0 guards against rounding leaving a tiny negative variance, which Math.Sqrt
        // would turn into NaN.
        double arrivalJitterMs = Math.Sqrt(Math.Max(0, arrivalVariance));
        double sourceFps = arrivalAvg > 0 ? 1000.0 / arrivalAvg : 0;
        // _drawSkips is copied here and zeroed further down, together with the other draw totals.
        int drawSkips = _drawSkips;
        int noData = Interlocked.Exchange(ref _noDataFrames, 0);
        int duplicates = Interlocked.Exchange(ref _duplicateFrames, 0);
        double xamlGapWorst = _worstXamlGapMs;
        int xamlSkips = _xamlSkips;
        _worstXamlGapMs = 0;
        _xamlSkips = 0;
        // Each period worst is copied first and then zeroed below, so the lines show the previous
        // period while the next one starts accumulating from zero.
        double worstStatsUpdateMs = _worstStatsUpdateMs;
        double worstStatsTickMs = _worstStatsTickMs;
        double worstStatsTickLateMs = _worstStatsTickLateMs; // to-tick lateness
        double worstSafetyTickMs = _worstSafetyTickMs;
        // Update breakdown: names / GC / priorities / rest.
        double updNamesMs = _wstNamesMs;
        double updGcMs = _wstGcQueryMs;
        double updPrioMs = _wstPrioMs;
        double updRestMs = _wstRestMs;
        double worstEnsureMs = _worstEnsureTargetsMs;
        double worstEnsureWait = _worstEnsureWaitMs;
        double ensureEverMs = _ensureWorstEverMs;
        int ensureSkips = Interlocked.Exchange(ref _ensureSkips, 0);
        int rebuilds = Interlocked.Exchange(ref _rebuildCount, 0);
        int disposedNow = Interlocked.Exchange(ref _disposedFrames, 0);
        int failures = Interlocked.Exchange(ref _drawFailures, 0);
        double worstRebuildMs = _worstRebuildMs;
        _worstRebuildMs = 0;
        _worstStatsUpdateMs = 0;
        _worstStatsTickMs = 0;
        _worstStatsTickLateMs = 0;
        _worstSafetyTickMs = 0;
        _wstNamesMs = 0;
        _wstGcQueryMs = 0;
        _wstPrioMs = 0;
        _wstRestMs = 0;
        _worstEnsureTargetsMs = 0;
        _worstEnsureWaitMs = 0;
        int ensureCalls = Interlocked.Exchange(ref _ensureCalls, 0);
        int sizeChangedCalls = Interlocked.Exchange(ref _sizeChangedCalls, 0);
        double ensureCallsPerSec = seconds > 0 ? ensureCalls / seconds : 0;
        double sizeChangedPerSec = seconds > 0 ? sizeChangedCalls / seconds : 0;
        // Garbage-collector pressure.
        long gcStart = Stopwatch.GetTimestamp();
        int gen2Now = GC.CollectionCount(2);
        // The GC figures are deltas from the values stored by the previous sample, so each shows
        // what happened during this period only.
        int gen2Delta = gen2Now - _lastGen2Count;
        _lastGen2Count = gen2Now;
        TimeSpan pauseNow = GC.GetTotalPauseDuration();
        double pauseDeltaMs = (pauseNow - _lastGcPause).TotalMilliseconds;
        _lastGcPause = pauseNow;
        long allocNow = GC.GetTotalAllocatedBytes();
        double allocMBps = (allocNow - _lastAllocatedBytes) / (1024.0 * 1024.0); // per period
        _lastAllocatedBytes = allocNow;
        GCMemoryInfo gcInfo = GC.GetGCMemoryInfo();
        double gcHeapMb = gcInfo.HeapSizeBytes / (1024.0 * 1024.0);
        double memLoadGb = gcInfo.MemoryLoadBytes / (1024.0 * 1024.0 * 1024.0);
        double memTotalGb = gcInfo.TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0);
        double workingSetMb = Environment.WorkingSet / (1024.0 * 1024.0);
        // The time spent on these GC queries becomes the "gc" part of the update breakdown on the
        // UI line.
        double gcQueryMs = MsSince(gcStart);
        double queueLatencyMs = _worstQueueLatencyMs;
        _drawTotalMs = 0;
        _worstQueueLatencyMs = 0;
        _drawSkips = 0;
        _drawTimed = 0;
        // Restarted after every counter has been read, so the next period starts here.
        _fpsClock.Restart();

        double tickRate = seconds > 0 ? fps / seconds : 0;
        double drawRate = seconds > 0 ? drawn / seconds : 0;
        // ADVMIN: the minimum advancement rate over the recent sample
        // periods, so a brief advancement collapse stays visible.
        double advanceRate = seconds > 0 ? advanced / seconds : 0;
        // A ring of recent advance rates. Before the first wrap only the filled entries are
        // scanned, so unwritten zeros cannot drag ADVMIN down; the current rate is already stored,
        // so it takes part in the minimum.
        _advanceHistory[_advanceHistoryIndex] = advanceRate;
        _advanceHistoryIndex = (_advanceHistoryIndex + 1) % _advanceHistory.Length;
        if (_advanceHistoryIndex == 0) _advanceHistoryPrimed = true;
        double advminNow = advanceRate;
        int historyCount = _advanceHistoryPrimed ? _advanceHistory.Length : _advanceHistoryIndex;
        for (int i = 0; i < historyCount; i++)
        {
            if (_advanceHistory[i] < advminNow) advminNow = _advanceHistory[i];
        }

        // Device names come from a cache that is rebuilt only when the
        // combo index changed.
        long nameStart = Stopwatch.GetTimestamp();
        string videoNow = CurrentVideoName();
        string audioInNow = CurrentAudioInName();
        string audioOutNow = CurrentAudioOutName();
        double namesMs = MsSince(nameStart);
        if (videoNow.Length == 0) videoNow = "(none)";
        if (audioOutNow.Length == 0) audioOutNow = "(default)";
        // Audio names are cut to 52 characters to keep the overlay lines short.
        string audioIn = audioInNow.Length > 52 ? audioInNow[..52] : audioInNow;
        string audioOut = audioOutNow.Length > 52 ? audioOutNow[..52] : audioOutNow;

        // Process and thread priorities, and whether Windows power-throttled
        // the process.
        long prioStart = Stopwatch.GetTimestamp();
        string processPriority = CurrentProcessPriorityText();
        string renderThreadPriority = RenderThreadPriorityText();
        string powerText = App.PowerThrottlingText();
        double prioMs = MsSince(prioStart);

        // The _wst fields describe the worst draw frame and are read here as they stand, not
        // reset. Each "rest" term subtracts the named phases from their total, so a large rest
        // means time spent outside those phases.
        string[] lines =
        [
            "RATE  src " + tickRate.ToString("0.0")
                + " → draw " + drawRate.ToString("0.0") + " → adv " + advanceRate.ToString("0.0")
                + "   ADVMIN " + advminNow.ToString("0.0"),
            "WORST " + drawWorstMs.ToString("0.0") + "ms (" + _wstFrameDraw
                + ") = acq " + _wstAcquireMs.ToString("0.0")
                + " → draw " + _wstDrawCallsMs.ToString("0.0")
                + " → close " + _wstSessionCloseMs.ToString("0.0")
                + " → pres " + _wstPresentMs.ToString("0.0")
                + " → conv " + _wstConvertMs.ToString("0.0")
                + " → blur " + _wstAmbientMs.ToString("0.0")
                + " → amb " + _wstAmbientBuildMs.ToString("0.0"),
            "      └→ amb: blit " + _wstAmbBltMs.ToString("0.0")
                + " → read " + _wstAmbReadMs.ToString("0.0")
                + " → blur " + _wstAmbBlurMs.ToString("0.0")
                + " → up " + _wstAmbUploadMs.ToString("0.0")
                + " → scale " + _wstAmbScaleMs.ToString("0.0")
                + " → rest "
                + (_wstAmbientBuildMs - _wstAmbBltMs - _wstAmbReadMs - _wstAmbBlurMs
                   - _wstAmbUploadMs - _wstAmbScaleMs).ToString("0.0")
                + "   skipped " + _ambientPass.SkippedReadbacks.ToString(),
            "      └→ unaccounted " + _wstUnaccountedMs.ToString("0.0")
                + "   (should be near zero)",
            "      └→ conv: lock " + _convWorstFrameLockMs.ToString("0.0")
                + " → copy " + _convWorstFrameCopyMs.ToString("0.0")
                + " → hash " + _convWorstFrameHashMs.ToString("0.0")
                + " → upload " + _convWorstFrameUploadMs.ToString("0.0")
                + " → blt " + _convWorstFrameBltMs.ToString("0.0")
                + " → rest "
                + (_convWorstFrameMs - _convWorstFrameLockMs - _convWorstFrameCopyMs
                   - _convWorstFrameHashMs - _convWorstFrameUploadMs
                   - _convWorstFrameBltMs).ToString("0.0"),
            "      └→ draw: color " + _wstColorFxMs.ToString("0.0")
                + " → amb " + _wstAmbientMs.ToString("0.0")
                + " → video " + _wstVideoMs.ToString("0.0")
                + " → stats " + _wstStatsMs.ToString("0.0")
                + " → rest "
                + (_wstDrawCallsMs - _wstAmbientMs - _wstVideoMs - _wstStatsMs).ToString("0.0"),
            "      └→ cpu " + _wstFrameCpuMs.ToString("0.0") + "ms of "
                + drawWorstMs.ToString("0.0") + "ms, off "
                + (drawWorstMs - _wstFrameCpuMs).ToString("0.0") + "ms",
            "CONV  " + convertedPerSecond.ToString("0.0") + "/s by converter thread   worst "
                + _converterWorstMs.ToString("0.0") + "ms   (adv should match this)",
            "      └→ wait for frame " + _wstVblankMs.ToString("0.0")
                + "   avg frame " + avgDrawMs.ToString("0.0")
                + "   worst gap " + gapWorstMs.ToString("0.0")
                + "   queue lat " + queueLatencyMs.ToString("0.0"),
            "FRAMES skips " + drawSkips.ToString() + "   nodata " + noData.ToString()
                + "   dupes " + duplicates.ToString() + "/" + fps.ToString()
                + "   jitter " + arrivalJitterMs.ToString("0.00")
                + "   LATE >20ms " + _drawsOver20Ms + "  >33ms " + _drawsOver33Ms,
            "SOURCE " + sourceFps.ToString("0.000") + "Hz  mean " + arrivalAvg.ToString("0.00")
                + "ms  worst " + sourceWorstMs.ToString("0.0")
                + "ms  >20 " + arrivalsOver20 + "  >33 " + arrivalsOver33
                + "  ever " + arrivalEverMs.ToString("0.0"),
            "XAML  gap " + xamlGapWorst.ToString("0.0") + "  skip " + xamlSkips.ToString()
                + "   |  upd " + worstStatsUpdateMs.ToString("0.0")
                + "  target " + worstEnsureMs.ToString("0.0") + "/"
                + ensureEverMs.ToString("0.0")
                + "  wait " + worstEnsureWait.ToString("0.0") + "  skip " + ensureSkips.ToString()
                + "  n/s " + ensureCallsPerSec.ToString("0.0") + "  size/s " + sizeChangedPerSec.ToString("0.0"),
            "PIPE  " + videoNow + "  " + _lastFrameWidth + "x" + _lastFrameHeight + " "
                + (_lastFrameFormat.Length > 0 ? _lastFrameFormat : "-")
                + "  " + (_gpuPipeActive ? "GPU" : "CPU")
                + (_diagCpuConvert ? " (cpu convert)" : "")
                + "   chain " + (_diagRawChain
                    ? (_rawSurface != null && _rawSurface.IsWindowOwned ? "ours-window" : "ours")
                    : "win2d")
                + "  frame " + _lastFrameDraw
                + (_nv12Converter.DisplayFailure.Length > 0
                    ? " (" + _nv12Converter.DisplayFailure + ")" : string.Empty)
                + "  bg " + _lastAmbientDraw + "/" + _ambientPass.RebuiltCount
                + "   rebuild " + rebuilds.ToString()
                + " (" + worstRebuildMs.ToString("0.0") + "ms)"
                + "  disposed " + disposedNow.ToString()
                + "  fail " + failures.ToString(),
            "GEOM  panel " + _swapChainW.ToString("0") + "x" + _swapChainH.ToString("0")
                + "  chain " + (_rawSurface != null
                    ? _rawSurface.Width + "x" + _rawSurface.Height : "-")
                + "  frame " + _lastFrameWidth + "x" + _lastFrameHeight
                + "  dest " + _lastDestination.Left + "," + _lastDestination.Top
                + "," + _lastDestination.Right + "," + _lastDestination.Bottom
                + "  ambient " + _ambientPass.TargetWidth + "x" + _ambientPass.TargetHeight
                + "  dpi " + _panelDpi.ToString("0"),
            "PRIO  process " + processPriority + "   render thread " + renderThreadPriority
                + "   power " + powerText
                + "   canary worst " + _canaryWorstMs.ToString("0.0")
                + "ms  over 5ms " + _canaryLateCount,
            // Garbage-collector load.
            "GC    gen2 " + gen2Delta + "  pause " + pauseDeltaMs.ToString("0.0")
                + "ms  alloc " + allocMBps.ToString("0.0")
                + "MB  heap " + gcHeapMb.ToString("0") + "MB  ws " + workingSetMb.ToString("0")
                + "MB  load " + memLoadGb.ToString("0.0") + "/" + memTotalGb.ToString("0.0") + "GB",
            "UI    tick " + worstStatsTickMs.ToString("0.0")
                + "  late " + worstStatsTickLateMs.ToString("0.0")
                + "  safety " + worstSafetyTickMs.ToString("0.0")
                + "   |  upd " + worstStatsUpdateMs.ToString("0.0")
                + " = names " + updNamesMs.ToString("0.0")
                + " + gc " + updGcMs.ToString("0.0")
                + " + prio " + updPrioMs.ToString("0.0")
                + " + rest " + updRestMs.ToString("0.0"),
            "COLOR sat " + _appSettings.Saturation.ToString("0")
                + " vib " + _appSettings.Vibrance.ToString("0")
                + " con " + _appSettings.Contrast.ToString("0")
                + " denoise " + _appSettings.NoiseReduction.ToString("0")
                + " sharp " + _appSettings.Sharpen.ToString("0")
                + " vol " + _appSettings.Volume.ToString("0")
                + (_probeText.Length > 0 ? "   |  BACK BUFFER " + _probeText : string.Empty),
            "GRADE  shadows " + _appSettings.GradeShadows.ToString("0")
                + " mids " + _appSettings.GradeMidtones.ToString("0")
                + " highs " + _appSettings.GradeHighlights.ToString("0")
                + " temp " + _appSettings.GradeTemperature.ToString("0")
                + " tint " + _appSettings.GradeTint.ToString("0")
                + " sat " + _appSettings.GradeSaturation.ToString("0"),
            "SIZE  " + CompositeSizeSummary(),
            "AUDIO in  " + audioIn,
            "      out " + audioOut,
            "RPC   " + DiscordPresenceText()
        ];

        string testMode = TestModeText();
        string nativeFailure = _nativePreviewFailure;
        // Up to two lines go in front of the block, test mode first and then the preview failure;
        // with both present, the regular lines move down by two.
        int extra = (testMode.Length > 0 ? 1 : 0) + (nativeFailure.Length > 0 ? 1 : 0);
        if (extra > 0)
        {
            string[] withExtra = new string[lines.Length + extra];
            int idx = 0;
            if (testMode.Length > 0)
            {
                withExtra[idx++] = testMode;
            }
            if (nativeFailure.Length > 0)
            {
                withExtra[idx++] = "PREVIEW FAILED  " + nativeFailure;
            }
            Array.Copy(lines, 0, withExtra, idx, lines.Length);
            lines = withExtra;
        }

        // Publish the finished block for the overlay.
        _statsLines = lines;
        UpdateStatsOverlay(lines);

        // Cost of assembling the breakdown itself — display work, not capture
        // work.
        double statsUpdateMs = (Stopwatch.GetTimestamp() - statsStart) *
            1000.0 / Stopwatch.Frequency;
        // The field was zeroed earlier in this same pass, so unless something else raised it
        // meanwhile, this records this pass's own cost. The figure and its split appear on the
        // XAML and UI lines of the next pass.
        if (statsUpdateMs > _worstStatsUpdateMs)
        {
            _worstStatsUpdateMs = statsUpdateMs;
            _wstNamesMs = namesMs;
            _wstGcQueryMs = gcQueryMs;
            _wstPrioMs = prioMs;
            // Everything else between entry and here.
            _wstRestMs = statsUpdateMs - namesMs - gcQueryMs - prioMs;
        }
    }

    private void UpdateStatsOverlay(string[] lines)
    {
        // Returns while the overlay elements do not exist yet.
        if (StatsOverlay is null || StatsText is null)
        {
            return;
        }

        // The overlay collapses when stats are hidden, when the readout toggle is off, when there
        // are no lines, or in video-window mode, where DrawStats paints the block instead.
        if (!_statsVisible || !_diagReadout || _diagVideoWindow || lines.Length == 0)
        {
            StatsOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        StatsText.Text = string.Join("\n", lines);
        StatsOverlay.Visibility = Visibility.Visible;
    }

    // Paints the stats block into a Win2D drawing session; used only when
    // the video runs in its own window.
    private void DrawStats(CanvasDrawingSession ds)
    {
        // Paints only in video-window mode, which is the case where UpdateStatsOverlay collapses
        // the XAML overlay.
        if (!_diagVideoWindow || !_statsVisible || !_diagReadout)
        {
            return;
        }

        // The diagnostics text from the last SampleStats pass.
        string[] lines = _statsLines;
        if (lines.Length == 0)
        {
            return;
        }

        // The text format is created on the first paint and reused after that.
        _statsTextFormat ??= new CanvasTextFormat
        {
            FontFamily = "Consolas",
            FontSize = 12,
            WordWrapping = CanvasWordWrapping.NoWrap
        };

        int maxLen = 0;
        foreach (string line in lines)
        {
            if (line.Length > maxLen)
            {
                maxLen = line.Length;
            }
        }

        // About 7 px per character and 17 px per line, with minimums of 132 characters and 24
        // lines plus 24 px of padding. A longest line of 150 characters gives 150 × 7 + 24 = 1074
        // px; any shorter line gives 948 px, and up to 24 lines give 24 × 17 + 24 = 432 px.
        float boxWidth = Math.Max(maxLen, 132) * 7.0f + 24;
        float boxHeight = Math.Max(lines.Length, 24) * 17.0f + 24;

        // Only ever grow the box.
        if (boxWidth > _statsBoxWidth)
        {
            _statsBoxWidth = boxWidth;
        }
        if (boxHeight > _statsBoxHeight)
        {
            _statsBoxHeight = boxHeight;
        }

        Rect statsBox = new(14, 14, _statsBoxWidth, _statsBoxHeight);
        ds.FillRectangle(statsBox, Windows.UI.Color.FromArgb(0xE0, 10, 10, 18));
        ds.DrawRectangle(
            statsBox,
            Windows.UI.Color.FromArgb(0xFF, 0x28, 0x44, 0x5F),
            1.0f);

        // Text starts 12 px inside the box, which sits at 14,14, and steps 17 px per line, the
        // same pitch used for the box height.
        float lineY = 26f;
        foreach (string line in lines)
        {
            ds.DrawText(line, 26f, lineY, Windows.UI.Color.FromArgb(0xFF, 0xE2, 0xEB, 0xF3), _statsTextFormat);
            lineY += 17f;
        }
    }

    private string BuildDiagnosticsText()
    {
        // Plain text that lists every tunable setting alongside the device names; the name helpers
        // also refresh their caches as a side effect.
        return "playthru diagnostics " + AppInfo.DisplayVersion + "\n" +
            "capture: " + CurrentVideoName() + "\n" +
            "resolution: " + _lastFrameWidth + "x" + _lastFrameHeight + "\n" +
            "format: " + _lastFrameFormat + "\n" +
            "audio in: " + CurrentAudioInName() + "\n" +
            "audio out: " + CurrentAudioOutName() + "\n" +
            // Every tunable setting, so a support log shows the full state.
            "volume: " + _appSettings.Volume + "\n" +
            "saturation: " + _appSettings.Saturation + "\n" +
            "vibrance: " + _appSettings.Vibrance + "\n" +
            "contrast: " + _appSettings.Contrast + "\n" +
            "noise reduction: " + _appSettings.NoiseReduction + "\n" +
            "sharpen: " + _appSettings.Sharpen + "\n" +
            "anti-aliasing: " + _appSettings.AntiAliasing + "\n" +
            "background blur: " + _appSettings.BlurSpread + "\n" +
            "background darken: " + _appSettings.DarkenPercent + "\n" +
            "discord presence: " + DiscordPresenceText();
    }

    private void ReturnToMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ReturnToMenu();
    }

    private void ReturnToMenu()
    {
        ShowMenuOverlay();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // The wizard has steps 1 to 3; Next on step 3 finishes setup instead of moving on.
        if (_wizardStep < 3)
        {
            GoToStep(_wizardStep + 1, animate: true);
            return;
        }

        FinishSetup();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // On step 1, Back does nothing.
        if (_wizardStep > 1)
        {
            GoToStep(_wizardStep - 1, animate: true);
        }
    }

    private void FinishSetup()
    {
        // Marks setup as done and queues a save before hiding the menu overlay.
        _appSettings.HasCompletedSetup = true;
        QueueSettingsSave();
        HideMenuOverlay();
    }
}
