using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace Elvozo.DirectX.Controls
{
    /// <summary>
    /// D3DHost hosts a child Win32 window inside WPF; DXView renders into it through a swap chain (DirectXOverlay presentation type).
    /// HandleCreated is raised when the window is created, Painting when Windows asks the window to paint and SizeChanging when its size changes.
    /// </summary>
    public class D3DHost : HwndHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        private const int WM_SIZE = 0x0005;
        private const int WM_PAINT = 0x000F;

        private IntPtr _hwnd;

        public event EventHandler<HandleCreatedEventArgs> HandleCreated;
        public event EventHandler Painting;
        public event EventHandler SizeChanging;

        /// <summary>True after the hosted window got its first paint request.</summary>
        public bool IsInitiallyPainted { get; private set; }

        /// <summary>Size of the client area of the hosted window in pixels.</summary>
        public SharpDX.Size2 ClientWindowSize
        {
            get
            {
                RECT rect;
                if (_hwnd == IntPtr.Zero || !GetClientRect(_hwnd, out rect))
                    return new SharpDX.Size2(0, 0);

                return new SharpDX.Size2(rect.Right - rect.Left, rect.Bottom - rect.Top);
            }
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            _hwnd = CreateWindowEx(0, "static", string.Empty,
                                   WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN,
                                   0, 0, Math.Max(1, (int)Width), Math.Max(1, (int)Height),
                                   hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            if (_hwnd == IntPtr.Zero)
                throw new InvalidOperationException("Cannot create D3DHost window");

            HandleCreated?.Invoke(this, new HandleCreatedEventArgs(_hwnd));

            return new HandleRef(this, _hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
            _hwnd = IntPtr.Zero;
        }

        protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_PAINT)
            {
                IsInitiallyPainted = true;
                Painting?.Invoke(this, EventArgs.Empty);
            }
            else if (msg == WM_SIZE)
            {
                SizeChanging?.Invoke(this, EventArgs.Empty);
            }

            // The default window procedure validates the window after WM_PAINT
            return base.WndProc(hwnd, msg, wParam, lParam, ref handled);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
                                                    int x, int y, int width, int height,
                                                    IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
    }
}
