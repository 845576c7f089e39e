using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using VGP_UI.Properties;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for SavePatchWindow.xaml
    /// </summary>
    public partial class SavePatchWindow : Window
    {
        private PatchList _patchList;
        
        #region Drag Drop Goodies

        DragDropAdorner _adorner;
        int _dragDropSourceIndex;
        DateTime _beginTime;

        #endregion

        private bool _editOnly;

        public PatchList PatchList { get; set; }
        public PatchListItem PatchItem { get; set; }
        public int SelectedItem { get; set; }

        public SavePatchWindow(bool editOnly)
        {
            SelectedItem = -1;
            InitializeComponent();

            _editOnly = editOnly;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Edits go to a deep copy so that Cancel leaves the caller's PatchList untouched.
            // PatchList is replaced by this copy only on OK.
            _patchList = PatchList.DeepCopy();

            // In save mode a "(NEW)" placeholder is kept as the last item. The Count - 1 checks
            // below treat that index as the placeholder only when _editOnly is false.
            if (!_editOnly)
            {
                PatchListItem item = new PatchListItem();
                item.Name = Properties.Resources.ITEM_LIST_NEW;
                _patchList.Add(item);
            }
            
            lbPatchList.DataContext = _patchList;

            // -1 means the caller preselected nothing. The last item is chosen instead: the
            // placeholder when saving, or the last patch in edit-only mode (-1 again if that list
            // is empty).
            if (SelectedItem == -1)
            {
                SelectedItem = (_patchList.Count - 1);
            }
            lbPatchList.SelectedIndex = SelectedItem;
        }

        public bool? ShowDialog(Window owner)
        {
            // The owner must be set before showing, or WindowStartupLocation.CenterOwner has
            // nothing to centre on.
            Owner = owner;
            return base.ShowDialog();
        }

        private void SavePatchListWindow_Closed(object sender, EventArgs e)
        {
            // After OK, PatchList is the working copy and may still end with an unrenamed
            // placeholder. Stripping it hands back only real patches. Example: 3 patches plus
            // placeholder with SelectedItem 3 gives Count 3, so SelectedItem is clamped to 2.
            if (PatchList.Count > 0 && PatchList[PatchList.Count - 1].Name == Properties.Resources.ITEM_LIST_NEW)
            {
                PatchList.RemoveAt(PatchList.Count - 1);
                if (SelectedItem > PatchList.Count - 1)
                {
                    SelectedItem = PatchList.Count - 1;
                }
            }
        }
    
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (_editOnly)
            {
                PatchList = _patchList;
                DialogResult = true;
            }
            else
            {
                // The placeholder, or no selection, means saving as a new patch. The placeholder
                // itself is renamed and given the configuration, so it becomes the new entry and
                // no new placeholder is added here.
                if (lbPatchList.SelectedIndex == _patchList.Count - 1 || lbPatchList.SelectedIndex == -1)
                {
                    // new patch
                    NewItemWindow newItem = new NewItemWindow();
                    newItem.ItemName = "";
                    newItem.NewLabel = Properties.Resources.LABEL_PATCH_NAME;
                    newItem.ErrorMessage = Properties.Resources.VGPE_EMPTY_PATCH_NAME;

                    // only replace if a name was selected, otherwise return cancel
                    if (newItem.ShowDialog(this) == true)
                    {
                        if (lbPatchList.SelectedIndex == -1)
                        {
                            lbPatchList.SelectedIndex = (_patchList.Count - 1);
                        }
                        _patchList[lbPatchList.SelectedIndex].Name = newItem.ItemName;
                        _patchList[lbPatchList.SelectedIndex].PatchConfiguration = PatchItem.PatchConfiguration;
                        _patchList.ResequenceLocations();
                        SelectedItem = lbPatchList.SelectedIndex;
                        PatchList = _patchList;
                        DialogResult = true;
                    }                
                }
                else
                {
                    // Confirmation is asked only when the stored configuration differs. An
                    // identical one is just selected and returned.
                    if (PatchItem.PatchConfiguration != _patchList[lbPatchList.SelectedIndex].PatchConfiguration)
                    {
                        string patchName = ((PatchListItem)lbPatchList.SelectedValue).Name;
                        VGPMessageBox window = new VGPMessageBox();
                        if (window.ShowDialog(this, Properties.Resources.MB_MSG_OVERWRITE_PATCH + patchName, Properties.Resources.VGPE_MB_INFO_TITLE,
                                              MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            _patchList[lbPatchList.SelectedIndex].PatchConfiguration = PatchItem.PatchConfiguration;
                            SelectedItem = lbPatchList.SelectedIndex;
                            PatchList = _patchList;
                            DialogResult = true;
                        }
                    }
                    else
                    {
                        SelectedItem = lbPatchList.SelectedIndex;
                        PatchList = _patchList;
                        DialogResult = true;
                    }
                }
            }
        }

        private void btnEditPatchName_Click(object sender, RoutedEventArgs e)
        {
            PatchListItem item = (PatchListItem)((ListBoxItem)lbPatchList.ContainerFromElement((Button)sender)).Content;

            if (item != null)
            {
                // look up item in list
                int currentIndex = lbPatchList.Items.IndexOf(item);

                // select the configuration we are editing
                lbPatchList.SelectedIndex = currentIndex;

                NewItemWindow newItem = new NewItemWindow();

                // not on last item (always new) or unselected
                if (lbPatchList.SelectedIndex != lbPatchList.Items.Count - 1 && lbPatchList.SelectedIndex != -1)
                {
                    newItem.ItemName = item.Name;                            
                }
                newItem.NewLabel = Properties.Resources.LABEL_PATCH_NAME;
                newItem.ErrorMessage = Properties.Resources.VGPE_EMPTY_PATCH_NAME;
                newItem.Title = Properties.Resources.WT_PATCH_NEW;

                // only replace if a name was selected, otherwise return cancel
                if (newItem.ShowDialog(this) == true)
                {
                    item.Name = newItem.ItemName;
                    // In save mode, naming the placeholder turns it into a real patch holding the
                    // current configuration. A fresh placeholder is then appended so one always
                    // stays last.
                    if (lbPatchList.SelectedIndex == lbPatchList.Items.Count - 1 && _editOnly == false)
                    {
                        // update last item in list to current patch config
                        item.PatchConfiguration = PatchItem.PatchConfiguration;
                        _patchList.ResequenceLocations();

                        // add new item to end of list
                        PatchListItem newPatch = new PatchListItem();
                        newPatch.Name = Properties.Resources.ITEM_LIST_NEW;
                        _patchList.Add(newPatch);
                    }

                    // update item source
                    lbPatchList.DataContext = null;
                    // Setting DataContext to null first forces a rebind. Assigning the same
                    // instance again would not count as a change, so renamed and added items would
                    // not show.
                    lbPatchList.DataContext = _patchList;

                    // select the item we just modified
                    lbPatchList.SelectedIndex = currentIndex;
                }
            }
        }

        private void btnDeletePatch_Click(object sender, RoutedEventArgs e)
        {
            PatchListItem item = (PatchListItem)((ListBoxItem)lbPatchList.ContainerFromElement((Button)sender)).Content;

            // look up item in list
            int currentIndex = lbPatchList.Items.IndexOf(item);

            // select the configuration we are editing
            lbPatchList.SelectedIndex = currentIndex;

            // In save mode the placeholder cannot be deleted. In edit-only mode every row is a
            // real patch.
            if (currentIndex != _patchList.Count - 1 || _editOnly)
            {
                // prompt for deletion
                VGPMessageBox window = new VGPMessageBox();
                if (window.ShowDialog(this, string.Format(Properties.Resources.MB_MSG_DELETE_PATCH, item.Name),
                                      Properties.Resources.WT_PATCH_DELETE_CONFIM, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // delete the item from the collection
                    int oldIndex = lbPatchList.SelectedIndex;
                    _patchList.RemoveAt(currentIndex);

                    // remove the place holder add new patch
                    if (!_editOnly)
                    {
                        // The placeholder is taken off before ResequenceLocations and added back
                        // after, so only real patches are resequenced.
                        _patchList.RemoveAt(_patchList.Count - 1);
                    }

                    // fix the locations
                    _patchList.ResequenceLocations();

                    // always have a place holder after the list in order to allow appending to end
                    if (!_editOnly)
                    {
                        item = new PatchListItem();
                        item.Name = Properties.Resources.ITEM_LIST_NEW;
                        _patchList.Add(item);
                    }

                    // update item source
                    lbPatchList.DataContext = null;
                    lbPatchList.DataContext = _patchList;
                    // The same index now points at the item that moved up into the deleted slot.
                    lbPatchList.SelectedIndex = oldIndex;
                }
            }
        }

        private void dragDrop_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool clickedOnButton = false;
            // Walk up from the hit element. If any ancestor is a Button, no drag starts.
            // DoDragDrop blocks until the drag ends and would otherwise swallow the Edit or Delete
            // click.
            UIElement originalElement = lbPatchList.InputHitTest(e.GetPosition(lbPatchList)) as UIElement;
            while (originalElement != null)
            {
                if (originalElement.GetType() == typeof(Button))
                {
                    clickedOnButton = true;
                    break;
                }
                originalElement = VisualTreeHelper.GetParent(originalElement) as UIElement;
            }

            if (!clickedOnButton)
            {
                // Get the original element that was selected - since DataTemplate-wise, this is the Border, just use that to get the actual ListBoxItem
                originalElement = lbPatchList.InputHitTest(e.GetPosition(lbPatchList)) as UIElement;
                ListBoxItem lbi = (ListBoxItem)lbPatchList.ContainerFromElement(originalElement);
                if (lbi != null)
                {
                    // Get the ListBoxItem's associated data context - which is a PatchListItem
                    PatchListItem lbItem = lbi.Content as PatchListItem;

                    // Get the index in which the dragging item is in
                    _dragDropSourceIndex = lbPatchList.Items.IndexOf(lbItem);
                    lbPatchList.SelectedIndex = _dragDropSourceIndex;

                    // if this is not the place holder - create a DragDropAdorner and add it to the layer
                    if (_dragDropSourceIndex != _patchList.Count - 1 && _dragDropSourceIndex != -1 || _editOnly)
                    {
                        // Any earlier adorner is removed so only one follows the cursor.
                        RemoveAdorner();
                        _adorner = new DragDropAdorner(WindowGrid, lbi, true);
                        AdornerLayer.GetAdornerLayer(WindowGrid).Add(_adorner);

                        // Instantiate the beginning time to measure
                        // if the adorner should be moved or not (in DragOver).
                        _beginTime = DateTime.Now;

                        // Start the drag-drop using the ListBox as the information source and the current ListBoxItem
                        // content as the data.
                        DragDrop.DoDragDrop(lbPatchList, lbItem, DragDropEffects.Move);
                    }
                }
            }

            // The event is left unhandled so the ListBox still processes the click.
            e.Handled = false;

            // Small workaround to enable buttons when disabling mouse down
            base.OnPreviewMouseLeftButtonDown(e);
        }

        private void dragDrop_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();

            // Data of any other type, such as files from Explorer, gives null and is ignored.
            Object data = e.Data.GetData(typeof(PatchListItem));

            if (data != null)
            {
                int destinationIndex;

                UIElement originalElement = lbPatchList.InputHitTest(e.GetPosition(lbPatchList)) as UIElement;
                // A drop below the last row hits no container and counts as the end. In save mode
                // that index is the placeholder.
                ListBoxItem lbi = (ListBoxItem)lbPatchList.ContainerFromElement(originalElement);
                PatchListItem lbItem = null;

                if (lbi != null)
                {
                    lbItem = lbi.Content as PatchListItem;
                    destinationIndex = lbPatchList.Items.IndexOf(lbItem);
                }
                else
                {
                    // add to end
                    destinationIndex = (_patchList.Count - 1);
                }

                if (destinationIndex != _dragDropSourceIndex)
                {
                    PatchListItem sourceItem = (PatchListItem)data;

                    // Dragging up: removing the source first leaves every index before it
                    // unchanged. Example: source 3, destination 1 gives remove at 3, insert at 1.
                    if (_dragDropSourceIndex > destinationIndex)
                    {
                        _patchList.RemoveAt(_dragDropSourceIndex);
                        _patchList.Insert(destinationIndex, sourceItem);
                    }
                    else    // drag down
                    {
                        // Dragging down: the item is inserted after the destination first, then
                        // the source is removed. The source index is still valid because the
                        // insertion came after it. The removal moves the item up one, and the
                        // selection follows it. Example: A B C D, source 0, destination 2 gives
                        // insert at 3, then remove 0, giving B C A D with A at 2.
                        if (_editOnly)
                        {
                            if (destinationIndex == _patchList.Count - 1)
                            {
                                _patchList.Add(sourceItem);
                                _patchList.RemoveAt(_dragDropSourceIndex);
                            }
                            else
                            {
                                _patchList.Insert(++destinationIndex, sourceItem);
                                _patchList.RemoveAt(_dragDropSourceIndex);
                                destinationIndex--;
                            }
                        }
                        else
                        {
                            // When dropped on the placeholder, the item is inserted just before
                            // it. Once the placeholder is removed and re-added, the moved patch is
                            // the last real one.
                            if (destinationIndex != _patchList.Count - 1)
                            {
                                destinationIndex++;
                            }
                            _patchList.Insert(destinationIndex, sourceItem);
                            _patchList.RemoveAt(_dragDropSourceIndex);
                            destinationIndex--;
                        }
                    }

                    // remove the place holder
                    if (!_editOnly)
                    {
                        // After any move the placeholder is still last, so removing Count - 1
                        // removes only it.
                        _patchList.RemoveAt(_patchList.Count - 1);
                    }

                    // fix the locations
                    _patchList.ResequenceLocations();

                    // always have a place holder after the list in order to allow appending to end
                    if (!_editOnly)
                    {
                        lbItem = new PatchListItem();
                        lbItem.Name = Properties.Resources.ITEM_LIST_NEW;
                        _patchList.Add(lbItem);
                    }

                    // update item source
                    lbPatchList.DataContext = null;
                    lbPatchList.DataContext = _patchList;           
        
                    lbPatchList.SelectedIndex = destinationIndex;
                }
            }
        }

        private void dragDrop_DragOver(object sender, DragEventArgs e)
        {
            // The adorner is positioned in WindowGrid coordinates, the element it was created on.
            // There is none while other data, such as files, is dragged before any patch was.
            if (_adorner != null)
            {
                _adorner.UpdatePosition(e.GetPosition(WindowGrid));
            }

            // Measure the time that has been elapsed, to avoid too fast process.
            // You may have to reduce or enlarge times to get best result.
            if ((DateTime.Now - _beginTime).TotalMilliseconds > 200.0)
            {
                _beginTime = DateTime.Now;

                // Get actual position over target list
                Point position = e.GetPosition(lbPatchList);
                // Above the inner top edge scrolls up and below the rendered height scrolls down.
                // Scrolling stops at the first or last item, and does not go up without a selection.
                if (position.Y - lbPatchList.BorderThickness.Top < 0 && lbPatchList.SelectedIndex > 0)
                {
                    lbPatchList.SelectedIndex--;
                    lbPatchList.ScrollIntoView(lbPatchList.SelectedItem);
                }
                else if (position.Y > lbPatchList.RenderSize.Height && lbPatchList.SelectedIndex != lbPatchList.Items.Count - 1)
                {
                    lbPatchList.SelectedIndex++;
                    lbPatchList.ScrollIntoView(lbPatchList.SelectedItem);
                }
            }
        }

        private void dragDrop_InvalidDrop(object sender, DragEventArgs e)
        {
            // A drop outside the ListBox only clears the adorner and leaves the list unchanged.
            RemoveAdorner();
        }

        // note: keep this in the structure as it is very dependent on the above code
        #region DRAG_N_DROP
        private void RemoveAdorner()
        {
            if (_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(WindowGrid).Remove(_adorner);
            }
        }
        #endregion

    }
}
