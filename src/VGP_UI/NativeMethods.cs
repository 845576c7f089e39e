/*
 * Declares user32 calls and window style flags, among them those VstControlHost uses to create and
 * destroy the child window a plug-in's editor draws into.
 */
using System;
using System.Runtime.InteropServices;

namespace VGP_UI
{
    internal static class NativeMethods
    {
        /// <summary>
        /// WS_CHILD ties the window to its parent, and WS_CLIPCHILDREN keeps it from painting over
        /// its own child windows.
        /// </summary>
        internal const int WS_CHILD = 0x40000000;
        internal const int WS_VISIBLE = 0x10000000;
        internal const int WS_CLIPCHILDREN = 0x02000000;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DestroyWindow(IntPtr hWnd);
    }
}
