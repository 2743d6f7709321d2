using NAudio.Wave;
using NAudio.CoreAudioApi;
using System;

namespace Playthru
{
    /// <summary>
    /// Routes one capture device to the default render device and holds at most one
    /// capture/renderer pair.
    /// </summary>
    public class AudioInputRouter : IDisposable
    {
        private WasapiCapture? _capture;
        private WasapiOut? _renderer;
        private MMDevice? _inputDevice;

        public bool IsRunning => _capture != null && _renderer != null;

        public void Start(MMDevice inputDevice)
        {
            // Without this, a second Start would leave the previous pair open.
            Stop(); // make sure nothing is running before we start

            _inputDevice = inputDevice;
            _capture = new WasapiCapture(inputDevice)
            {
                ShareMode = AudioClientShareMode.Shared
            };

            // No device is passed, so WasapiOut opens whichever render endpoint is the default at
            // this moment, with 50 ms latency.
            _renderer = new WasapiOut(AudioClientShareMode.Shared, 50);
            _renderer.Init(new WaveInProvider(_capture));
            // Playback starts before capture, and the provider yields silence until capture data
            // arrives.
            _renderer.Play();
            _capture.StartRecording();
        }

        public void Stop()
        {
            _capture?.StopRecording();
            _renderer?.Stop();
            
            _capture?.Dispose();
            _renderer?.Dispose();

            // Clearing both fields makes IsRunning false and makes repeated Stop calls harmless.
            _capture = null! ;
            _renderer = null! ;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
