using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Playthru;

/// <summary>
/// Holds no state; each call creates and releases its own COM objects.
/// </summary>
public class AudioDeviceSwitcher
{
    // Sets the Windows default playback device for all three roles (console, multimedia, communications)
    // through the IPolicyConfig interface.
    public void SetDefaultPlaybackDevice(string deviceId)
    {
        // Each call sets one role; a failure part way leaves the earlier roles already switched,
        // and the exception still reaches the caller after the release.
        var policyConfig = (IPolicyConfig)new PolicyConfigClient();
        try
        {
            policyConfig.SetDefaultEndpoint(deviceId, ERole.eConsole);
            policyConfig.SetDefaultEndpoint(deviceId, ERole.eMultimedia);
            policyConfig.SetDefaultEndpoint(deviceId, ERole.eCommunications);
        }
        finally
        {
            // The cast may yield a runtime callable wrapper; releasing it here frees the COM
            // object now instead of at finalization.
            if (Marshal.IsComObject(policyConfig))
            {
                Marshal.FinalReleaseComObject(policyConfig);
            }
        }
    }

    // The endpoint id of the current default multimedia playback device.
    // This only reads the current default through CoreAudio; it changes nothing.
    public static string GetCurrentDefaultRenderId()
    {
        // Both the enumerator and the endpoint are released on return; only the id string outlives
        // them.
        using var enumerator = new MMDeviceEnumerator();
        using var endpoint = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        return endpoint.ID;
    }
}
