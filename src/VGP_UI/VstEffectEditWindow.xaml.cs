using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for VstEffectEditWindow.xaml
    /// </summary>
    public partial class VstEffectEditWindow : Window
    {
        private int _instanceId;
        private double _height;
        private double _width;
        private VstControlHost _vstWindow;

        /// <summary>
        /// Constructor for the window.
        /// </summary>
        /// <param name="instanceId">Id of the effect instance to edit</param>
        public VstEffectEditWindow(int instanceId)
        {
            InitializeComponent();

            _instanceId = instanceId;
 
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Measured in Loaded, once ActualHeight and ActualWidth are valid. The result is the
            // size the window adds around the grid, e.g. width 316 with a grid of 300 gives 16.
            _height = this.Height - WindowGrid.ActualHeight;
            _width = this.Width - WindowGrid.ActualWidth;
            _vstWindow = new VstControlHost(_height, _width, this);
            WindowGrid.Children.Add(_vstWindow);

            // ControlMsgFilter passes every host message on unhandled.
            _vstWindow.MessageHook += new HwndSourceHook(ControlMsgFilter);

            if (_vstWindow != null)
            {
                // The effect's editor is placed in the host's window handle. Its reported size
                // drives the grid, and SizeToContent then fits the window around it.
                System.Windows.Size size = App._vgpEngine.VstEditEffect((int)_vstWindow.hwndHostWindow, _instanceId);
                WindowGrid.Height = size.Height;
                WindowGrid.Width = size.Width;
            }
        }

        /// <summary>
        /// Version of Show that accepts the owner window as a parameter.
        /// </summary>
        public void Show(Window owner)
        {
            this.Owner = owner;
            base.Show();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Set the close parent flag to false while shutting down, as we're closing the parent
            // and don't want to be involved in recursive dispose events
            this._vstWindow.CloseParent = false;
            // Tells the engine that this instance's editor is gone once the window closes.
            App._vgpEngine.VstEditEffectClose(_instanceId);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// <see cref="IntPtr"/> returning event handler to expose internal messages
        /// </summary>
        private IntPtr ControlMsgFilter(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            handled = false;

            return IntPtr.Zero;
        }
    }
}
