/*
 * Fills the options form from the saved settings; in this window only OK writes the values back
 * and saves them.
 */
using System.Windows;
using VGP_UI.Properties;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for VgpConfigWindow.xaml: the program's options, saved on OK.
    /// </summary>
    public partial class VgpConfigWindow : Window
    {
        public VgpConfigWindow()
        {
            InitializeComponent();

            chkPromptOverwritePatch.IsChecked = Settings.Default.PromptOverwritePatch;
            // The items are in the order of MainWindow.PromptSavePatchOptions.
            cbPromptSavePatch.SelectedIndex = Settings.Default.PromptSavePatch;
            chkShowPedalboard.IsChecked = Settings.Default.ShowPedalboard;
        }

        public bool? ShowDialog(Window owner)
        {
            Owner = owner;
            return ShowDialog();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true turns an unset (null) check
            // state into false.
            Settings.Default.PromptOverwritePatch = chkPromptOverwritePatch.IsChecked == true;
            Settings.Default.PromptSavePatch = cbPromptSavePatch.SelectedIndex;
            Settings.Default.ShowPedalboard = chkShowPedalboard.IsChecked == true;
            Settings.Default.Save();
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
