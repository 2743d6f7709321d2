using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Playthru
{
    public class AudioInputRouter : IDisposable
    {
        private WasapiCapture? _capture;
        private WasapiOut? _playback;
        private BufferedWaveProvider? _buffer;

        /// <summary>
        /// True only while both capture and playback exist; Stop clears both.
        /// </summary>
        public bool IsRunning => _capture != null && _playback != null;

        public void Start(MMDevice inputDevice)
        {
            // Start is a no-op while running, so switching mics needs Stop first.
            if (IsRunning)
                return;

            // mic capture at default sample rate using shared mode (no exclusive)
            _capture = new WasapiCapture(inputDevice);

            // set up rolling buffer for PCM
            _buffer = new BufferedWaveProvider(_capture.WaveFormat)
            {
                BufferDuration = TimeSpan.FromMilliseconds(250),
                DiscardOnBufferOverflow = true
            };

            // playback to the default output with shared mode
            _playback = new WasapiOut(
                AudioClientShareMode.Shared,
                200); // latency in ms

            _playback.Init(_buffer);

            // Capture pushes into the buffer that playback pulls from; the buffer links the two
            // device clocks.
            _capture.DataAvailable += (sender, e) =>
            {
                _buffer!.AddSamples(e.Buffer, 0, e.BytesRecorded);
            };

            // Playback starts before recording, so the buffer is already being drained when the
            // first samples arrive.
            _playback.Play();
            _capture.StartRecording();
        }

        public void Stop()
        {
            // Each part is null-checked, so Stop can run when nothing is running or run twice.
            // Capture stops first so no new samples are queued while playback is torn down.
            if (_capture != null)
            {
                _capture.StopRecording();
                _capture.Dispose();
                _capture = null;
            }

            if (_playback != null)
            {
                _playback.Stop();
                _playback.Dispose();
                _playback = null;
            }

            _buffer = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
