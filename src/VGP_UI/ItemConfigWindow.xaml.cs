/*
 * Lets the user edit a list of strings, either folder paths picked with a folder browser or names
 * typed into a NewItemWindow, working on a private copy so the caller's Items changes only when OK
 * succeeds. The copy always ends in an ITEM_LIST_NEW placeholder row; editing that row turns it
 * into a real entry and appends a fresh placeholder. Items must be set before the window loads,
 * and OK strips the placeholder before handing the copy back.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;
using VGP_UI.Properties;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for ItemConfigWindow.xaml
    /// </summary>
    public partial class ItemConfigWindow : Window
    {
        private StringCollection _items;

        public System.Collections.Specialized.StringCollection Items { get; set; }
        public bool IsFolders { get; set; }
        public string NewItemLabel { get; set; }
        public string ErrorMessage { get; set; }
        public string NewItemTitle { get; set; }

        public ItemConfigWindow()
        {
            InitializeComponent();
            IsFolders = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Copying into a new collection keeps edits away from the caller's Items, so closing
            // without OK leaves it as it was.
            string[] tempItems = new string[Items.Count];
            Items.CopyTo(tempItems, 0);
            _items = new StringCollection();
            _items.AddRange(tempItems);
            // The trailing placeholder is the row the user edits to append an entry.
            _items.Add(Properties.Resources.ITEM_LIST_NEW);
            lbItemList.DataContext = _items;
        }

        private void btnEditItemName_Click(object sender, RoutedEventArgs e)
        {
            if (IsFolders)
            {
                VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
                dialog.ShowNewFolderButton = false;
                dialog.RootFolder = Environment.SpecialFolder.MyComputer; 
                // Starts the browser at the folder chosen last time, which is saved below.
                dialog.SelectedPath = Settings.Default.LastSelectedFolder;

                if (dialog.ShowDialog(this) == true)
                {
                    string tempDirectory = dialog.SelectedPath;

                    // add back slash if it doesnt exist
                    if (tempDirectory[tempDirectory.Length - 1] != '\\')
                    {
                        tempDirectory += "\\";
                    }
                    // Saved with the trailing backslash, so the next dialog opens at this folder.
                    Settings.Default.LastSelectedFolder = tempDirectory;
                    Settings.Default.Save();
                    _items[lbItemList.SelectedIndex] = tempDirectory;
                    // Editing the placeholder row appends a new one, e.g. [A, new] with row 1 set
                    // to C:\X\ becomes [A, C:\X\, new].
                    if (lbItemList.SelectedIndex == lbItemList.Items.Count - 1)
                    {
                        // add new item
                        _items.Add(Properties.Resources.ITEM_LIST_NEW);
                    }

                    // update item source
                    lbItemList.DataContext = null;
                    // StringCollection raises no change notifications, so the binding is cleared
                    // and reassigned to make the list box show the edits.
                    lbItemList.DataContext = _items;
                }
            }
            else
            {
                NewItemWindow newItem = new NewItemWindow();

                // not on last item (always new) or unselected
                if (lbItemList.SelectedIndex != lbItemList.Items.Count - 1 && lbItemList.SelectedIndex != -1)
                {
                    // Prefills the dialog with the current text; for the placeholder the name
                    // field keeps whatever NewItemWindow starts with.
                    newItem.ItemName = _items[lbItemList.SelectedIndex];                            
                }
                newItem.NewLabel = NewItemLabel;
                newItem.ErrorMessage = ErrorMessage;
                newItem.Title = NewItemTitle;

                // only replace if a name was selected, otherwise return cancel
                if (newItem.ShowDialog(this) == true)
                {
                    // Same append rule as the folder branch: naming the placeholder row adds a new
                    // placeholder after it.
                    _items[lbItemList.SelectedIndex] = newItem.ItemName;
                    if (lbItemList.SelectedIndex == lbItemList.Items.Count - 1)
                    {
                        // add new item
                        _items.Add(Properties.Resources.ITEM_LIST_NEW);
                    }

                    // update item source
                    lbItemList.DataContext = null;
                    lbItemList.DataContext = _items;
                }
            }
        }

        private void btnDeleteItem_Click(object sender, RoutedEventArgs e)
        {
            _items.RemoveAt(lbItemList.SelectedIndex);

            // update item source
            lbItemList.DataContext = null;
            lbItemList.DataContext = _items;
        }

        private void dragDrop_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement originalElement = lbItemList.InputHitTest(e.GetPosition(lbItemList)) as UIElement;
            // ContainerFromElement gives null when the press is not over a row, and then the
            // selection is left alone.
            ListBoxItem lbi = (ListBoxItem)lbItemList.ContainerFromElement(originalElement);
            if (lbi != null)
            {
                // Selecting the row under the pointer on mouse down means the edit and delete
                // handlers, which use SelectedIndex, act on the row that was pressed.
                lbItemList.SelectedIndex = lbItemList.Items.IndexOf(lbi.Content);
            }
            e.Handled = false;

            // Small workaround to enable buttons when disabling mouse down
            base.OnPreviewMouseLeftButtonDown(e);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // The list is empty when nothing but the placeholder row is left, or not even that.
            if (_items.Count < 1 || (_items.Count == 1 && _items[0] == Properties.Resources.ITEM_LIST_NEW))
            {
                VGPMessageBox window = new VGPMessageBox();
                window.ShowDialog(this, Properties.Resources.VGPE_EMPTY_VST_FOLDER_LIST, Properties.Resources.VGPE_MB_ERROR_TITLE,
                                  MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // remove place holder item
                if (_items[_items.Count - 1] == Properties.Resources.ITEM_LIST_NEW)
                {
                    _items.RemoveAt(_items.Count - 1);
                }

                // The caller reads Items only after DialogResult is true, so it sees the edited
                // list without the placeholder.
                Items = _items;
                // Setting DialogResult closes the modal window and makes ShowDialog return true.
                DialogResult = true;
            }
        }
    }
}
