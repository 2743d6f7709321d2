using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D11;
using static Playthru.NativeWindowApi;

namespace Playthru
{
    // ------------------------------------------------------------------
    //  NativePreview
    //  The "Native preview window (test)": a top-level window of its own, on its own thread,
    //  with a swap chain on the converter's device.  Each pass pumps the window's messages, hands
    //  the back buffer to the draw callback and presents when the callback drew.
    //
    //  The callback takes the draw and device locks itself, and while the preview runs the main
    //  window's converter and render paths stand aside, so nothing here locks the device.
    // ------------------------------------------------------------------
    internal sealed class NativePreview : IDisposable
    {
        private const string ClassName = "Playthru.NativePreview";
        private const int FrameMs = 16;
        /// <summary>How long Dispose waits for the thread to finish and tear its window down.</summary>
        private const int StopWaitMs = 2000;

        // Kept alive for the life of the process: the class holds a pointer to it.
        private static readonly WndProc Procedure = WindowProcedure;

        private readonly string _title;
        private readonly int _width;
        private readonly int _height;

        private ID3D11Device? _device;
        private Func<ID3D11Texture2D, bool>? _drawFrame;
        private Thread? _thread;
        private volatile bool _stop;
        private volatile bool _failed;
        private volatile string _failureMessage = string.Empty;

        /// <summary>Set when the preview stopped on its own: an error, or its window was closed.</summary>
        public bool Failed => _failed;
        public string FailureMessage => _failureMessage;

        /// <summary>The swap chain is width x height; the window's client area starts at that size.</summary>
        public NativePreview(string title, int width, int height)
        {
            _title = title;
            _width = width;
            _height = height;
        }

        public void Start(ID3D11Device device, Func<ID3D11Texture2D, bool> drawFrame)
        {
            // A reference of its own, taken on the caller's thread, so the device outlives a
            // converter that lets go of its copy while the preview thread is still starting.
            _device = device.QueryInterface<ID3D11Device>();
            _drawFrame = drawFrame;
            _thread = new Thread(Run) { IsBackground = true, Name = "Playthru native preview" };
            _thread.Start();
        }

        public void Dispose()
        {
            _stop = true;
            Thread? thread = _thread;
            if (thread is null)
            {
                _device?.Dispose();
                _device = null;
                return;
            }
            // The thread releases the chain and the device and destroys its window on the way out.
            if (thread != Thread.CurrentThread) thread.Join(StopWaitMs);
        }

        private void Run()
        {
            nint instance = GetModuleHandleW(null);
            nint window = nint.Zero;
            RawVideoSurface? surface = null;
            try
            {
                WNDCLASSEX windowClass = new WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Procedure),
                    hInstance = instance,
                    hCursor = LoadCursorW(nint.Zero, IDC_ARROW),
                    lpszClassName = ClassName,
                };
                if (RegisterClassExW(ref windowClass) == 0 && Marshal.GetLastWin32Error() != ErrorClassAlreadyExists)
                    throw new InvalidOperationException($"RegisterClassEx failed ({Marshal.GetLastWin32Error()})");

                RECT frame = new RECT { Right = _width, Bottom = _height };
                AdjustWindowRectEx(ref frame, WS_OVERLAPPEDWINDOW, false, 0);
                window = CreateWindowExW(0, ClassName, _title, WS_OVERLAPPEDWINDOW | WS_VISIBLE,
                    CW_USEDEFAULT, CW_USEDEFAULT, frame.Right - frame.Left, frame.Bottom - frame.Top,
                    nint.Zero, nint.Zero, instance, nint.Zero);
                if (window == nint.Zero)
                    throw new InvalidOperationException($"CreateWindowEx failed ({Marshal.GetLastWin32Error()})");

                // The same window swap chain the main window presents the video through.
                surface = RawVideoSurface.TryCreateForWindow(_device!, window, _width, _height, out string failure)
                    ?? throw new InvalidOperationException(failure);

                Stopwatch clock = new Stopwatch();
                while (!_stop)
                {
                    clock.Restart();
                    while (PeekMessageW(out MSG message, nint.Zero, 0, 0, PM_REMOVE))
                    {
                        if (message.message == WM_QUIT) break;
                        TranslateMessage(ref message);
                        DispatchMessageW(ref message);
                    }
                    if (!IsWindow(window))
                    {
                        // Reported as a failure so the main window stops the preview and draws
                        // the video itself again.
                        Fail("the preview window was closed");
                        break;
                    }
                    if (_stop) break;

                    bool drawn;
                    using (ID3D11Texture2D? backBuffer = surface.WaitForRoom() ? surface.GetBackBuffer() : null)
                    {
                        drawn = backBuffer is not null && _drawFrame!(backBuffer);
                    }
                    if (drawn) surface.Present();

                    int left = FrameMs - (int)clock.ElapsedMilliseconds;
                    if (left > 0) Thread.Sleep(left);
                }
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
            }
            finally
            {
                surface?.Dispose();
                try { _device?.Dispose(); } catch { }
                _device = null;
                if (window != nint.Zero && IsWindow(window)) DestroyWindow(window);
                UnregisterClassW(ClassName, instance);
            }
        }

        private void Fail(string message)
        {
            // The message is written first: the main window reads it once it sees Failed.
            _failureMessage = message;
            _failed = true;
        }

        private static nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam)
        {
            // Closing the window ends the thread's loop.
            if (message == WM_DESTROY) { PostQuitMessage(0); return 0; }
            return DefWindowProcW(hwnd, message, wParam, lParam);
        }

        // ------------------------------------------------------------------
        //  Win32
        // ------------------------------------------------------------------
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public nint hwnd;
            public uint message;
            public nint wParam;
            public nint lParam;
            public uint time;
            public int ptX;
            public int ptY;
            public uint lPrivate;
        }

        private const uint WS_OVERLAPPEDWINDOW = 0x00CF0000, WS_VISIBLE = 0x10000000;
        private const int CW_USEDEFAULT = unchecked((int)0x80000000);
        private const uint WM_DESTROY = 0x0002, WM_QUIT = 0x0012;
        private const uint PM_REMOVE = 0x0001;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AdjustWindowRectEx(ref RECT rect, uint style, bool menu, uint exStyle);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int exitCode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PeekMessageW(out MSG message, nint hwnd, uint filterMin, uint filterMax, uint remove);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG message);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint DispatchMessageW(ref MSG message);
    }
}
