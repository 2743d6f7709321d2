/*
 * Runs as a module initializer when the assembly loads, handing off straight to
 * AccessWindowsAppSDK for runtime setup.
 */
namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    using global::System.Runtime.CompilerServices;

    internal class AutoInitialize
    {
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
