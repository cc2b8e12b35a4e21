/*
 * Hosts a plain Win32 child window of the given size inside WPF, so that a plug-in editor can be
 * opened into its Handle (Player/VstEditor.xaml.cs).
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace dalroren.CommonControl
{
    public class Win32Host : HwndHost
    {
        /// <summary>
        /// These styles make a visible child of the host's parent window. WS_CLIPCHILDREN keeps
        /// this window from painting over the windows created inside it.
        /// </summary>
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        /// <summary>
        /// The size is fixed when the host is constructed and used only when the window is created.
        /// </summary>
        private readonly int width_;
        private readonly int height_;

        public Win32Host(int width, int height)
        {
            width_ = width;
            height_ = height;
        }

        /// <summary>
        /// "static" is a system window class, so no class has to be registered. WPF passes the
        /// parent handle in, and the window fills width_ by height_ from its top-left corner.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            IntPtr hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                                         0, 0, width_, height_, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, hwnd);
        }

        /// <summary>
        /// DestroyWindow also destroys any child windows that were created inside this one.
        /// </summary>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }

        /// <summary>
        /// The W entry point with CharSet.Unicode passes the class and window names as UTF-16.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle,
                                                    int x, int y, int nWidth, int nHeight,
                                                    IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
