using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using static Playthru.NativeWindowApi;

namespace Playthru
{
    // ------------------------------------------------------------------
    //  VideoWindow
    //  A native child window of the main window that the video is presented in: the raw swap
    //  chain is created for its Handle.  It is created, moved and disposed on the UI thread, so
    //  its messages arrive through the main window's own message loop.  The input it receives is
    //  handed to the callbacks, which post the real work to the dispatcher.
    // ------------------------------------------------------------------
    internal sealed class VideoWindow : IDisposable
    {
        /// <summary>One entry of the native right-click menu.</summary>
        public sealed class MenuEntry
        {
            public string Text { get; init; } = string.Empty;
            /// <summary>The command id ShowNativeMenu returns when this entry is chosen.</summary>
            public int Id { get; init; }
            public bool Checked { get; init; }
            public bool Separator { get; init; }
            public bool Enabled { get; init; } = true;
            /// <summary>When set, the entry opens a submenu of these entries.</summary>
            public List<MenuEntry>? Children { get; init; }
        }

        private const string ClassName = "Playthru.VideoWindow";

        // Called from the window procedure on the UI thread; coordinates are client pixels.
        public Action? DoubleClicked { get; set; }
        public Action<int, int>? Clicked { get; set; }
        public Action<int, int>? RightClicked { get; set; }
        /// <summary>F11 pressed while the video window has the keyboard focus.</summary>
        public Action? ToggleFullscreen { get; set; }
        /// <summary>While true the pointer is hidden over the client area.</summary>
        public bool HideCursor { get; set; }

        public nint Handle { get; private set; }

        public bool IsAlive => Handle != nint.Zero && IsWindow(Handle);
        public bool IsVisible => IsAlive && IsWindowVisible(Handle);
        public int ClientWidth => GetClientRect(Handle, out RECT r) ? r.Right - r.Left : 0;
        public int ClientHeight => GetClientRect(Handle, out RECT r) ? r.Bottom - r.Top : 0;

        // The window procedure is static, so the delegate handed to RegisterClassEx is kept alive
        // for the life of the process; each message finds its window through the handle.
        private static readonly WndProc Procedure = WindowProcedure;
        private static readonly Dictionary<nint, VideoWindow> Windows = new();

        private nint _parent;

        public bool Create(nint parent, string title, int x, int y, int w, int h)
        {
            nint instance = GetModuleHandleW(null);
            WNDCLASSEX windowClass = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                style = CS_DBLCLKS,
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(Procedure),
                hInstance = instance,
                hCursor = LoadCursorW(nint.Zero, IDC_ARROW),
                lpszClassName = ClassName,
            };
            // A class left registered by a window that has not been disposed yet is reused.
            if (RegisterClassExW(ref windowClass) == 0 && Marshal.GetLastWin32Error() != ErrorClassAlreadyExists)
                return false;

            // A new child goes to the top of its siblings' z-order, above the XAML content.
            nint handle = CreateWindowExW(0, ClassName, title,
                WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN,
                x, y, w, h, parent, nint.Zero, instance, nint.Zero);
            if (handle == nint.Zero) return false;

            _parent = parent;
            Handle = handle;
            lock (Windows) Windows[handle] = this;
            return true;
        }

        public void Dispose()
        {
            nint handle = Handle;
            Handle = nint.Zero;
            if (handle != nint.Zero)
            {
                lock (Windows) Windows.Remove(handle);
                if (IsWindow(handle)) DestroyWindow(handle);
            }
            // Fails, harmlessly, while another window of the class still exists.
            UnregisterClassW(ClassName, GetModuleHandleW(null));
        }

        /// <summary>Hides or shows the pointer now when it is over the window, and from then on.</summary>
        public void ApplyCursor(bool hidden)
        {
            HideCursor = hidden;
            if (!IsAlive || !GetCursorPos(out POINT point) || WindowFromPoint(point) != Handle) return;
            SetCursor(hidden ? nint.Zero : LoadCursorW(nint.Zero, IDC_ARROW));
        }

        /// <summary>Moves and sizes the window in the parent's client pixels; the z-order is kept.</summary>
        public void Move(int x, int y, int w, int h)
        {
            if (!IsAlive) return;
            SetWindowPos(Handle, nint.Zero, x, y, w, h, SWP_NOZORDER | SWP_NOACTIVATE);
        }

        public void SetVisible(bool visible)
        {
            if (!IsAlive || IsWindowVisible(Handle) == visible) return;
            ShowWindow(Handle, visible ? SW_SHOWNA : SW_HIDE);
        }

        /// <summary>
        /// True when a visible sibling above the video window in the parent's z-order overlaps it.
        /// </summary>
        public bool IsCovered
        {
            get
            {
                if (!IsAlive || !GetWindowRect(Handle, out RECT own)) return false;
                for (nint sibling = GetWindow(Handle, GW_HWNDPREV); sibling != nint.Zero; sibling = GetWindow(sibling, GW_HWNDPREV))
                {
                    if (IsWindowVisible(sibling) && GetWindowRect(sibling, out RECT other) && IntersectRect(out _, ref own, ref other))
                        return true;
                }
                return false;
            }
        }

        /// <summary>Brings a shown, covered window back to the top of its siblings; true when it did.</summary>
        public bool RaiseIfCovered()
        {
            if (!IsVisible || !IsCovered) return false;
            return SetWindowPos(Handle, HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        /// <summary>
        /// The parent's child windows from top to bottom: class name, shown or hidden, and the
        /// rectangle in the parent's client pixels.  The video window is marked with '*'.
        /// </summary>
        public string SiblingSummary()
        {
            if (!IsAlive) return "-";
            StringBuilder text = new StringBuilder();
            StringBuilder name = new StringBuilder(256);
            for (nint child = GetWindow(_parent, GW_CHILD); child != nint.Zero; child = GetWindow(child, GW_HWNDNEXT))
            {
                name.Clear();
                GetClassNameW(child, name, name.Capacity);
                GetWindowRect(child, out RECT r);
                MapWindowPoints(nint.Zero, _parent, ref r, 2);
                if (text.Length > 0) text.Append(' ');
                text.Append('[').Append(child == Handle ? "*" : "").Append(name)
                    .Append(IsWindowVisible(child) ? " shown " : " hidden ")
                    .Append(r.Left).Append(',').Append(r.Top).Append(' ')
                    .Append(r.Right - r.Left).Append('x').Append(r.Bottom - r.Top).Append(']');
            }
            return text.ToString();
        }

        /// <summary>
        /// Shows a native popup menu at a client point and waits for it to close. Returns the
        /// chosen entry's id, or 0 when the menu was dismissed.
        /// </summary>
        public int ShowNativeMenu(List<MenuEntry> entries, int clientX, int clientY)
        {
            if (!IsAlive) return 0;
            nint menu = BuildMenu(entries);
            try
            {
                POINT point = new POINT { X = clientX, Y = clientY };
                ClientToScreen(Handle, ref point);
                return TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, point.X, point.Y, 0, Handle, nint.Zero);
            }
            finally
            {
                // Destroys the submenus with it.
                DestroyMenu(menu);
            }
        }

        private static nint BuildMenu(List<MenuEntry> entries)
        {
            nint menu = CreatePopupMenu();
            foreach (MenuEntry entry in entries)
            {
                if (entry.Separator)
                {
                    AppendMenuW(menu, MF_SEPARATOR, nint.Zero, null);
                    continue;
                }
                uint flags = (entry.Checked ? MF_CHECKED : 0) | (entry.Enabled ? 0 : MF_GRAYED);
                if (entry.Children is not null)
                    AppendMenuW(menu, flags | MF_POPUP, BuildMenu(entry.Children), entry.Text);
                else
                    AppendMenuW(menu, flags | MF_STRING, entry.Id, entry.Text);
            }
            return menu;
        }

        private static nint WindowProcedure(nint hwnd, uint message, nint wParam, nint lParam)
        {
            VideoWindow? window;
            lock (Windows) Windows.TryGetValue(hwnd, out window);
            if (window is not null)
            {
                int x = (short)(lParam & 0xFFFF);
                int y = (short)((lParam >> 16) & 0xFFFF);
                switch (message)
                {
                    case WM_LBUTTONDOWN:
                        // Takes the keyboard focus so F11 reaches this window.
                        SetFocus(hwnd);
                        return 0;
                    case WM_LBUTTONUP:
                        window.Clicked?.Invoke(x, y);
                        return 0;
                    case WM_LBUTTONDBLCLK:
                        window.DoubleClicked?.Invoke();
                        return 0;
                    case WM_RBUTTONUP:
                        window.RightClicked?.Invoke(x, y);
                        return 0;
                    case WM_KEYDOWN when wParam == VK_F11:
                        window.ToggleFullscreen?.Invoke();
                        return 0;
                    case WM_SETCURSOR when window.HideCursor && (lParam & 0xFFFF) == HTCLIENT:
                        SetCursor(nint.Zero);
                        return 1;
                }
            }
            // The swap chain covers the whole client area, so the background is never erased.
            if (message == WM_ERASEBKGND) return 1;
            return DefWindowProcW(hwnd, message, wParam, lParam);
        }

        // ------------------------------------------------------------------
        //  Win32
        // ------------------------------------------------------------------
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        private const uint CS_DBLCLKS = 0x0008;
        private const uint WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000;
        private const uint WS_CLIPSIBLINGS = 0x04000000, WS_CLIPCHILDREN = 0x02000000;
        private const uint WM_ERASEBKGND = 0x0014, WM_SETCURSOR = 0x0020, WM_KEYDOWN = 0x0100;
        private const uint WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONUP = 0x0205;
        private const int VK_F11 = 0x7A;
        private const int HTCLIENT = 1;
        private const uint GW_HWNDNEXT = 2, GW_HWNDPREV = 3, GW_CHILD = 5;
        private const nint HWND_TOP = 0;
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010;
        private const int SW_HIDE = 0, SW_SHOWNA = 8;
        private const uint MF_STRING = 0x0000, MF_GRAYED = 0x0001, MF_CHECKED = 0x0008, MF_POPUP = 0x0010, MF_SEPARATOR = 0x0800;
        private const uint TPM_RIGHTBUTTON = 0x0002, TPM_RETURNCMD = 0x0100;

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hwnd);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hwnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hwnd, out RECT rect);

        [DllImport("user32.dll")]
        private static extern int MapWindowPoints(nint from, nint to, ref RECT points, uint count);

        [DllImport("user32.dll")]
        private static extern bool IntersectRect(out RECT result, ref RECT a, ref RECT b);

        [DllImport("user32.dll")]
        private static extern nint GetWindow(nint hwnd, uint command);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(nint hwnd, StringBuilder name, int maxCount);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hwnd, int command);

        [DllImport("user32.dll")]
        private static extern nint SetFocus(nint hwnd);

        [DllImport("user32.dll")]
        private static extern nint SetCursor(nint cursor);

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT point);

        [DllImport("user32.dll")]
        private static extern nint WindowFromPoint(POINT point);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(nint hwnd, ref POINT point);

        [DllImport("user32.dll")]
        private static extern nint CreatePopupMenu();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenuW(nint menu, uint flags, nint idOrSubMenu, string? text);

        [DllImport("user32.dll")]
        private static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

        [DllImport("user32.dll")]
        private static extern bool DestroyMenu(nint menu);
    }

    /// <summary>
    /// The Win32 window-class and window calls that the video window and the native preview share.
    /// </summary>
    internal static class NativeWindowApi
    {
        internal delegate nint WndProc(nint hwnd, uint message, nint wParam, nint lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct WNDCLASSEX
        {
            public uint cbSize;
            public uint style;
            public nint lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            public string? lpszMenuName;
            public string lpszClassName;
            public nint hIconSm;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct RECT { public int Left, Top, Right, Bottom; }

        internal const int IDC_ARROW = 32512;
        internal const int ErrorClassAlreadyExists = 1410;
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern nint GetModuleHandleW(string? moduleName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern ushort RegisterClassExW(ref WNDCLASSEX windowClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool UnregisterClassW(string className, nint instance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
            int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool DestroyWindow(nint hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        internal static extern bool IsWindow(nint hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern nint LoadCursorW(nint instance, nint cursorName);
    }
}
