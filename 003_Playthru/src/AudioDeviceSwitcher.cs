using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Playthru
{
    /// <summary>
    /// The methods must stay in this order because COM calls go by vtable slot. Only
    /// SetDefaultEndpoint is called, but every earlier slot has to be declared.
    /// </summary>
    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        [PreserveSig] int GetMixFormat(
            string pszDeviceName,
            IntPtr ppFormat);

        [PreserveSig] int GetDeviceFormat(
            string pszDeviceName,
            bool bDefault,
            IntPtr ppFormat);

        [PreserveSig] int SetDeviceFormat(
            string pszDeviceName,
            IntPtr pEndpointFormat,
            IntPtr pMixFormat);

        [PreserveSig] int GetProcessingPeriod(
            string pszDeviceName,
            bool bDefault,
            IntPtr pmftDefaultPeriod,
            IntPtr pmftMinimumPeriod);

        [PreserveSig] int SetProcessingPeriod(
            string pszDeviceName,
            IntPtr pmftPeriod);

        [PreserveSig] int GetShareMode(
            string pszDeviceName,
            IntPtr pMode);

        [PreserveSig] int SetShareMode(
            string pszDeviceName,
            IntPtr mode);

        [PreserveSig] int GetPropertyValue(
            string pszDeviceName,
            IntPtr key,
            IntPtr pv);

        [PreserveSig] int SetPropertyValue(
            string pszDeviceName,
            IntPtr key,
            IntPtr pv);

        /// <summary>
        /// With PreserveSig the HRESULT comes back as an int instead of being thrown.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint(
            [MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId,
            ERole eRole);

        [PreserveSig] int SetEndpointVisibility(
            string pszDeviceName,
            bool bVisible);
    }

    /// <summary>
    /// These values follow the Core Audio ERole numbering: console 0, multimedia 1, communications
    /// 2.
    /// </summary>
    internal enum ERole
    {
        eConsole = 0,
        eMultimedia = 1,
        eCommunications = 2
    }

    public class AudioDeviceSwitcher
    {
        /// <summary>
        /// Each call creates a new policy object. The cast to IPolicyConfig queries the COM
        /// interface and throws InvalidCastException if it is not supported.
        /// </summary>
        public void SetDefaultPlaybackDevice(string deviceId)
        {
            var policyType = Type.GetTypeFromCLSID(new Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9"));
            if (policyType == null)
                throw new InvalidOperationException("PolicyConfigClient CLSID not found.");

            var policyObj = Activator.CreateInstance(policyType);
            if (policyObj == null)
                throw new InvalidOperationException("Failed to create PolicyConfigClient.");

            var policy = (IPolicyConfig)policyObj;

            // All three roles are set so apps that open the default device for any role get this
            // endpoint.
            policy.SetDefaultEndpoint(deviceId, ERole.eConsole);
            policy.SetDefaultEndpoint(deviceId, ERole.eMultimedia);
            policy.SetDefaultEndpoint(deviceId, ERole.eCommunications);
        }

        /// <summary>
        /// Reads the multimedia role only. Any error returns null, and the caller then skips
        /// switching.
        /// </summary>
        public static string? GetCurrentDefaultRenderId()
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                return device?.ID;
            }
            catch
            {
                return null;
            }
        }
    }
}
