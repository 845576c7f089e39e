/*
 * Edits the list of VST effects shown in a grid bound to the first table of `EffectList`'s data
 * set, with a category column whose choices come from settings. `EffectList` must be set before
 * the window loads, because loading, rescanning and closing all use it. The buttons edit the scan
 * folders or the category names through `ItemConfigWindow`, or rescan the folders and rebind the
 * grid. Closing the window saves the effect info.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Interop;
using System.Windows.Input;
using VGP_UI.Properties;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for VstConfigWindow.xaml
    /// </summary>
    public partial class VstConfigWindow : Window
    {
        public VstEffectList EffectList { set; get; }

        public VstConfigWindow()
        {
            InitializeComponent();

            // The grid stays unbound until `Window_Loaded` has the category choices ready.
            this.dgEffectList.DataContext = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The settings collection is copied into an array to serve as the column's item
            // source.
            string[] categories = new string[Settings.Default.VSTEffectCategories.Count];
            Settings.Default.VSTEffectCategories.CopyTo(categories, 0);

            this.colCategory.ItemsSource = null;
            this.colCategory.ItemsSource = categories;

            this.dgEffectList.DataContext = this.EffectList.VstEffectDataSet.Tables[0];
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.EffectList.SaveVstEffectInfo();
        }

        private void btnEditVstFolders_Click(object sender, RoutedEventArgs e)
        {
            ItemConfigWindow folderConfig = new ItemConfigWindow();
            folderConfig.Items = Settings.Default.VSTEffectPaths;
            folderConfig.IsFolders = true;

            bool? result = folderConfig.ShowDialog();
            // Only a true result counts as accepted; false or null leaves the settings unchanged.
            if (result.HasValue && result.Value)
            {
                Settings.Default.VSTEffectPaths = folderConfig.Items;
                Settings.Default.Save();
            }
        }

        private void btnRescanVstFolders_Click(object sender, RoutedEventArgs e)
        {
            Cursor savedCursor = Cursor;
            Cursor = Cursors.Wait;

            // The engine rescans the folders; the current info is then saved and reloaded, so the
            // grid reflects the scan.
            App._vgpEngine.RescanVstFolders(Settings.Default.VSTEffectPaths);
            this.EffectList.SaveVstEffectInfo();
            this.EffectList.LoadVstEffectInfo();

            // Clearing the data context before setting it again forces the grid to rebind, even if
            // the table is the same object.
            this.dgEffectList.DataContext = null;
            this.dgEffectList.DataContext = this.EffectList.VstEffectDataSet.Tables[0];
            
            Cursor = savedCursor;
        }

        private void btnEditVstCategories_Click(object sender, RoutedEventArgs e)
        {
            ItemConfigWindow categoryConfig = new ItemConfigWindow();
            categoryConfig.Title = Properties.Resources.WT_VST_CATEGORY_CONFIG;
            categoryConfig.Items = Settings.Default.VSTEffectCategories;
            categoryConfig.NewItemTitle = Properties.Resources.WT_VST_CATEGORY_NAME;
            categoryConfig.NewItemLabel = Properties.Resources.LABEL_VST_CATEGORY_NEW;
            categoryConfig.ErrorMessage = Properties.Resources.VGPE_EMPTY_CATEGORY_NAME;
            categoryConfig.IsFolders = false;

            bool? result = categoryConfig.ShowDialog();
            if (result.HasValue && result.Value)
            {
                Settings.Default.VSTEffectCategories = categoryConfig.Items;
                Settings.Default.Save();

                // The grid is unbound while the category list is swapped, then rebound so its rows
                // use the new choices.
                this.dgEffectList.DataContext = null;
                this.colCategory.ItemsSource = null;
                this.colCategory.ItemsSource = categoryConfig.Items;
                this.dgEffectList.DataContext = this.EffectList.VstEffectDataSet.Tables[0];
            }
        }
    }
}
