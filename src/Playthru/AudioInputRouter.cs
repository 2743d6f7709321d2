using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Playthru;

/// <summary>
/// Routes a chosen capture device ("Line in") straight to the system default playback
/// device with low latency. Keep the buffer shallow so the delay stays inaudible.
/// </summary>
public class AudioInputRouter : IDisposable
{
    private WasapiCapture? _capture;
    private WasapiOut? _output;
    private BufferedWaveProvider? _buffer;
    private float _volume = 1.0f;

    public bool IsRunning => _capture != null;

    public void SetVolume(float volume)
    {
        // Out-of-range values are pinned, e.g. 1.5 becomes 1.
        _volume = Math.Clamp(volume, 0f, 1f);
        if (_output != null)
        {
            try { _output.Volume = _volume; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Start capturing from <paramref name="inputDevice"/> and play it on the system
    /// default output. Replaces any existing route first.
    /// </summary>
    public void Start(MMDevice inputDevice)
    {
        // Releases the previous devices before opening new ones.
        Stop();

        WasapiCapture? capture = null;
        WasapiOut? output = null;
        try
        {
            capture = new WasapiCapture(inputDevice);
            // Overflow drops incoming samples instead of throwing, so a stalled output caps the
            // backlog at 500 ms rather than growing delay.
            var buffer = new BufferedWaveProvider(capture.WaveFormat)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromMilliseconds(500)
            };

            capture.DataAvailable += (s, e) =>
            {
                buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            };
            capture.RecordingStopped += (s, e) =>
            {
                // Device was unplugged or lost underneath us. Don't blow up the app.
                _ = e.Exception;
            };

            // Shared mode lets other applications keep playing alongside; 50 ms latency keeps the
            // delay short.
            output = new WasapiOut(AudioClientShareMode.Shared, 50);
            output.Init(buffer);
            output.Volume = _volume;

            capture.StartRecording();
            output.Play();

            // Fields are set only after both devices started, so IsRunning is true only for a
            // fully started route.
            _capture = capture;
            _output  = output;
            _buffer  = buffer;
        }
        catch (Exception)
        {
            // The half-opened devices are not in the fields yet, so they are released here.
            try { output?.Dispose(); capture?.StopRecording(); capture?.Dispose(); } catch (Exception) { }
            Stop();
        }
    }

    public void Stop()
    {
        try { _output?.Stop(); _output?.Dispose(); } catch (Exception) { }
        _output = null;

        try { _capture?.StopRecording(); _capture?.Dispose(); } catch (Exception) { }
        _capture = null;

        _buffer = null;
    }

    public void Dispose() => Stop();
}
