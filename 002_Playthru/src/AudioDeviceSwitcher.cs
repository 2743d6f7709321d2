using System;
using System.Runtime.InteropServices;

namespace Playthru
{
    // ERole definition needed to call the undocumented IPolicyConfig interface
    internal enum ERole
    {
        /// <summary>
        /// Passed to COM as a plain integer, so the values must stay 0, 1 and 2 in this order.
        /// </summary>
        eConsole = 0,
        eMultimedia = 1,
        eCommunications = 2
    }

    /// <summary>
    /// Undocumented Windows COM interface (IPolicyConfig) used to change the system's default audio device.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        /// <summary>
        /// A ComImport interface is called by slot position, so these methods must keep their order
        /// and count even though only SetDefaultEndpoint is called.
        /// </summary>
        [PreserveSig] int GetMixFormat(string pszDeviceName, IntPtr ppFormat);
        [PreserveSig] int GetDeviceFormat(string pszDeviceName, bool bDefault, IntPtr ppFormat);
        [PreserveSig] int SetDeviceFormat(string pszDeviceName, IntPtr pEndpointFormat, IntPtr pMixFormat);
        [PreserveSig] int GetProcessingPeriod(string pszDeviceName, bool bDefault, IntPtr pmftDefaultPeriod, IntPtr pmftMinimumPeriod);
        [PreserveSig] int SetProcessingPeriod(string pszDeviceName, IntPtr pmftPeriod);
        [PreserveSig] int GetShareMode(string pszDeviceName, IntPtr pMode);
        [PreserveSig] int SetShareMode(string pszDeviceName, IntPtr mode);
        [PreserveSig] int GetPropertyValue(string pszDeviceName, IntPtr key, IntPtr pv);
        [PreserveSig] int SetPropertyValue(string pszDeviceName, IntPtr key, IntPtr pv);
        /// <summary>
        /// With PreserveSig a failure comes back as the HRESULT return value instead of being
        /// thrown.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId, ERole eRole);
        [PreserveSig] int SetEndpointVisibility(string pszDeviceName, bool bVisible);
    }

    /// <summary>
    /// Provides a simple interface for changing the target playback device used by AudioInputRouter.
    /// This lets the AudioInputRouter match the user's current default playback device.
    /// </summary>
    public class AudioDeviceSwitcher
    {
        /// <summary>
        /// Makes one endpoint the default for all three roles. deviceId is an endpoint ID string in
        /// the same form as MMDevice.ID.
        /// </summary>
        public void SetDefaultPlaybackDevice(string deviceId)
        {
            // The cast queries the COM object for the interface GUID above and throws
            // InvalidCastException if the object does not provide it.
            var policyConfig = (IPolicyConfig)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9"))!)!;
            policyConfig.SetDefaultEndpoint(deviceId, ERole.eConsole);
            policyConfig.SetDefaultEndpoint(deviceId, ERole.eMultimedia);
            policyConfig.SetDefaultEndpoint(deviceId, ERole.eCommunications);
        }

        /// <summary>
        /// Reads the default render endpoint for the multimedia role only.
        /// </summary>
        public static string? GetCurrentDefaultRenderId()
        {
            var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var device = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);

            return device?.ID; // Use 'ID' here (capital ID)
        }
    }
}
