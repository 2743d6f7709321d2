/*
 * Starts the WinUI application only in the first process that registers under the key "Playthru".
 * Main asks DecideRedirection first; if another running instance already holds the key, Main
 * returns without starting any UI. Otherwise Application.Start runs the callback on the new UI
 * thread, which installs a dispatcher-based synchronization context and then constructs App.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Playthru
{
    public static class Program
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::System.STAThreadAttribute]
        private static void Main(string[] args)
        {
            WinRT.ComWrappersSupport.InitializeComWrappers();
            bool isRedirect = DecideRedirection();
            if (!isRedirect)
            {
                global::Microsoft.UI.Xaml.Application.Start((p) => {
                    // Installed before App is constructed so awaited continuations resume on this
                    // UI thread's dispatcher queue.
                    var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
                    global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                    new global::Playthru.App();
                });
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2608")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        private static bool DecideRedirection()
        {
            bool isRedirect = false;
            Microsoft.Windows.AppLifecycle.AppActivationArguments args = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
            Microsoft.Windows.AppLifecycle.ExtendedActivationKind kind = args.Kind;
            // Registers this process for the key if no instance holds it yet; IsCurrent is false
            // when another instance owns it.
            Microsoft.Windows.AppLifecycle.AppInstance keyInstance = Microsoft.Windows.AppLifecycle.AppInstance.FindOrRegisterForKey("Playthru");

            if (!keyInstance.IsCurrent)
            {
               isRedirect = true;
            }

            return isRedirect;
        }
    }
}
