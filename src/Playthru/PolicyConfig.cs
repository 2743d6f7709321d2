/*
 * Declares COM interop for changing the default audio endpoint: an interface bound by GUID, a role
 * enum, and an empty coclass whose created instance is cast to the interface. The runtime builds
 * the native object and dispatches each call by interface slot.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Playthru
{
    [ComImport]
    [Guid("f8679f50-850a-41cf-9c72-430f290290c8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPolicyConfig
    {
        /// <summary>
        /// PreserveSig makes each method return its HRESULT as an int instead of throwing, so
        /// callers must check it.
        /// </summary>
        [PreserveSig] int GetMixFormat(
            string pszDeviceName,
            IntPtr ppFormat);

        [PreserveSig] int GetDeviceFormat(
            string pszDeviceName,
            bool bDefault,
            IntPtr ppFormat);

        [PreserveSig] int ResetDeviceFormat(
            string pszDeviceName);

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
        /// COM dispatches by position, so the methods declared above must keep their order and
        /// count, or this call lands in another slot.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint(
            [MarshalAs(UnmanagedType.LPWStr)] string wszDeviceId,
            ERole eRole);

        [PreserveSig] int SetEndpointVisibility(
            string pszDeviceName,
            bool bVisible);
    }

    /// <summary>
    /// These numbers cross to native code unchanged and must not be renumbered.
    /// </summary>
    internal enum ERole
    {
        eConsole = 0,
        eMultimedia = 1,
        eCommunications = 2
    }

    /// <summary>
    /// The PolicyConfigClient coclass that implements IPolicyConfig; AudioDeviceSwitcher creates it.
    /// </summary>
    [ComImport]
    [Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9")]
    internal class PolicyConfigClient
    {
    }
}
