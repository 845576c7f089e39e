using System.Windows;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for NewItemWindow.xaml: asks for the name of a new or renamed item.
    /// </summary>
    public partial class NewItemWindow : Window
    {
        public NewItemWindow()
        {
            InitializeComponent();
        }

        public string ItemName
        {
            get { return txtItemName.Text; }
            set { txtItemName.Text = value; }
        }

        public string NewLabel
        {
            get { return (string)lblNewItem.Content; }
            set { lblNewItem.Content = value; }
        }

        /// <summary>
        /// Shown when OK is pressed with an empty name; the window then stays open.
        /// </summary>
        public string ErrorMessage { get; set; }

        public bool? ShowDialog(Window owner)
        {
            Owner = owner;
            return ShowDialog();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (ItemName.Trim().Length == 0)
            {
                VGPMessageBox mb = new VGPMessageBox();
                mb.ShowDialog(this, ErrorMessage, Properties.Resources.VGPE_MB_ERROR_TITLE, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            DialogResult = true;
        }
    }
}
