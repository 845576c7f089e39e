// Stand-in for the Ookii.Dialogs.Wpf package (not served here): its folder browser dialog, shown
// through WinForms' FolderBrowserDialog.
using System;
using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public bool ShowNewFolderButton { get; set; }
        public Environment.SpecialFolder RootFolder { get; set; }
        public string SelectedPath { get; set; }

        /// <summary>
        /// True when a folder was chosen; SelectedPath then holds it.
        /// </summary>
        public bool? ShowDialog(Window owner)
        {
            // Always shows the WinForms folder browser. Ookii uses the Vista-style folder picker
            // where the system supports it, and falls back to this dialog only otherwise.
            using (Forms.FolderBrowserDialog dialog = new Forms.FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = ShowNewFolderButton;
                dialog.RootFolder = RootFolder;
                dialog.SelectedPath = SelectedPath;
                Forms.DialogResult result = owner == null
                    ? dialog.ShowDialog()
                    : dialog.ShowDialog(new OwnerWindow(new WindowInteropHelper(owner).Handle));
                if (result != Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }

        private class OwnerWindow : Forms.IWin32Window
        {
            private readonly IntPtr _handle;

            public OwnerWindow(IntPtr handle)
            {
                _handle = handle;
            }

            public IntPtr Handle
            {
                get { return _handle; }
            }
        }
    }
}
