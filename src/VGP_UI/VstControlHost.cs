using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VGP_UI
{
    /// <summary>
    /// Hosts a child window in which a plug-in draws its editor. When the host's window is
    /// destroyed while CloseParent is set, the window holding the host is closed with it.
    /// </summary>
    public class VstControlHost : HwndHost
    {
        private readonly Window _parent;

        /// <summary>
        /// The child window handed to the plug-in's editor.
        /// </summary>
        public IntPtr hwndHostWindow;

        public bool CloseParent { get; set; }

        /// <summary>
        /// height and width are what the parent window adds around the host; the host itself takes
        /// the size its layout gives it.
        /// </summary>
        public VstControlHost(double height, double width, Window parent)
        {
            _parent = parent;
            CloseParent = true;
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            hwndHostWindow = NativeMethods.CreateWindowEx(0, "static", "", NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE | NativeMethods.WS_CLIPCHILDREN,
                0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, hwndHostWindow);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            NativeMethods.DestroyWindow(hwnd.Handle);
            hwndHostWindow = IntPtr.Zero;
            if (CloseParent)
            {
                CloseParent = false;
                _parent.Close();
            }
        }
    }
}
