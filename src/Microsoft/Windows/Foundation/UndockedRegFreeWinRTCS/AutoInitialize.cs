/*
 * Puts the app's base directory and the current process id, formatted culture-invariantly, into
 * two environment variables, then calls NativeMethods.WindowsAppRuntime_EnsureIsLoaded so the
 * native runtime side can start.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System;
    using System = global::System;
    using global::System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", System.AppContext.BaseDirectory);
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", System.Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
