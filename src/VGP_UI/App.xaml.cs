using System.Windows;
using TORVORIX.VGPEngine;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The audio engine, created by MainWindow and shared with the configuration windows.
        /// </summary>
        public static VGPEngine _vgpEngine;
    }
}
