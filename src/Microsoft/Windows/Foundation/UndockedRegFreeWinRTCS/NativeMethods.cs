namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    internal static class NativeMethods
    {
        /// <summary>
        /// Loads the Windows App SDK runtime beside the app, so its WinRT types resolve without
        /// registration.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
