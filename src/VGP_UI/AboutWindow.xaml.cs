/*
 * Shows the about box over its owner window, with the version number read from the running
 * assembly's name.
 */
using System.Reflection;
using System.Windows;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            txtVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
