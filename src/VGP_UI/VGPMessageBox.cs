using System.Windows;

namespace VGP_UI
{
    /// <summary>
    /// A message box owned by a window when there is one to own it.
    /// </summary>
    public class VGPMessageBox
    {
        /// <summary>
        /// Shows the message; without an owner, or before the owner is shown, the box stands alone.
        /// </summary>
        public MessageBoxResult ShowDialog(Window owner, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            if (owner == null || !owner.IsLoaded)
            {
                return MessageBox.Show(text, caption, buttons, image);
            }
            return MessageBox.Show(owner, text, caption, buttons, image);
        }
    }
}
