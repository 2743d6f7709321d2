using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Playthru
{
    /// <summary>
    /// What App.xaml and its generated code would give: the controls' resources and type
    /// information, written in code because no XAML is compiled. Also the process-wide crash
    /// recording and the shutdown paths the window calls.
    /// </summary>
    public partial class App : Application, IXamlMetadataProvider
    {
        // A shutdown that has not ended the process this long after it began is ended by force.
        private const int ShutdownGraceMs = 5000;

        private readonly XamlControlsXamlMetaDataProvider _xamlMetadata = new();
        private static int _shutdownCountdownStarted;

        private void InitializeComponent()
        {
            Resources.MergedDictionaries.Add(new XamlControlsResources());

            // Every unhandled exception is written to the crash file with the last stage marker,
            // including the "Force crash (test)" throws on the UI thread.
            UnhandledException += (_, e) => CrashHandler.RecordCrash("UI thread", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashHandler.RecordCrash("process", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) => CrashHandler.RecordCrash("task", e.Exception);
        }

        public IXamlType GetXamlType(Type type) => _xamlMetadata.GetXamlType(type);

        public IXamlType GetXamlType(string fullName) => _xamlMetadata.GetXamlType(fullName);

        public XmlnsDefinition[] GetXmlnsDefinitions() => _xamlMetadata.GetXmlnsDefinitions();

        /// <summary>
        /// Ends the process at once, whatever state the UI thread is in.
        /// </summary>
        public static void KillTheProcess()
        {
            TerminateProcess(GetCurrentProcess(), 0);
        }

        /// <summary>
        /// Starts, once, a watchdog that kills the process if shutdown has not finished in time.
        /// </summary>
        public static void BeginShutdownCountdown()
        {
            if (Interlocked.Exchange(ref _shutdownCountdownStarted, 1) != 0)
                return;
            var watchdog = new Thread(() =>
            {
                Thread.Sleep(ShutdownGraceMs);
                CrashHandler.MarkStage("shutdown: watchdog kill");
                KillTheProcess();
            })
            {
                IsBackground = true,
                Name = "PlaythruShutdownWatchdog"
            };
            watchdog.Start();
        }

        /// <summary>
        /// Whether Windows power-throttles (EcoQoS) this process: "on" or "off" when the process
        /// set it, "auto" when Windows decides.
        /// </summary>
        public static string PowerThrottlingText()
        {
            var state = new ProcessPowerThrottlingState { Version = ProcessPowerThrottlingCurrentVersion };
            if (!GetProcessInformation(GetCurrentProcess(), ProcessPowerThrottling, ref state, Marshal.SizeOf<ProcessPowerThrottlingState>()))
                return "unknown";
            if ((state.ControlMask & ProcessPowerThrottlingExecutionSpeed) == 0)
                return "auto";
            return (state.StateMask & ProcessPowerThrottlingExecutionSpeed) != 0 ? "on" : "off";
        }

        private const int ProcessPowerThrottling = 4;
        private const uint ProcessPowerThrottlingCurrentVersion = 1;
        private const uint ProcessPowerThrottlingExecutionSpeed = 0x1;

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessPowerThrottlingState
        {
            public uint Version;
            public uint ControlMask;
            public uint StateMask;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessInformation(IntPtr process, int informationClass, ref ProcessPowerThrottlingState information, int size);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);
    }
}
