/*
 * Runs the main window of an effects host. It starts the audio engine on two effect chains, a pre
 * chain and an fx chain, binds the VST effect catalogue and both chains to list boxes, and keeps a
 * list of named patches, each a byte array snapshot of the engine's state. Choosing a patch in
 * cbPatchName goes through cbPatchName_SelectionChanged, which may offer to save edits, closes
 * open effect editors and calls LoadPatch to push the bytes into the engine and refresh the lists,
 * sliders and pedal display. Edits are found by comparing the engine's current patch with
 * _currentPatch byte by byte. Pedalboard key presses come in through a driver callback, are sent
 * to the window as character messages and become clicks on the on-screen pedal buttons, while a 50
 * ms timer polls the pedals and draws the tuner. Several handlers set cbPatchName.SelectedIndex on
 * purpose to run the save prompt, and _patchChanging stops that handler from re-entering.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Serialization;
using TORVORIX.PedalboardDriver;
using TORVORIX.VGPEngine;
using Microsoft.Win32;
using VGP_UI.Properties;

namespace VGP_UI
{
    public partial class MainWindow : Window
    {
        #region Fields (28) 

        /// <summary>
        /// These constants index both the engine's chains and _channelMap.
        /// </summary>
        private const int PRE_CHANNEL = 0;
        private const int FX_CHANNEL = 1;
        private VGPEngine _vgpEngine;
        private VstEffectList _vstEffectList;
        private VGPHelpWindow _helpWindow;
        private PedalboardDriver _pbd;
        private DispatcherTimer _dispatcherTimer;
        private DragDropAdorner _adorner;
        private IntPtr _windowHandle;
        /// <summary>
        /// Built in the constructor only when a saved ASIO driver name is set, and handed to the
        /// engine's Start.
        /// </summary>
        private int[][] _channelMap;
        /// <summary>
        /// Chain index of the last effect added by AddVstEffectToChannel.
        /// </summary>
        private int _channel;
        /// <summary>
        /// List position of the patch loaded in the engine, or -1 when there is none, as before the
        /// first load or after another list is opened.
        /// </summary>
        private int _currentPatchIndex = -1;
        private int _currentLED = -1;
        private bool _promptOverwritePatch = true;
        private string _patchListFilename;
        private string _vstInfoFilename;
        /// <summary>
        /// Bytes of the patch last loaded or saved. The engine's patch is compared with it to find
        /// unsaved edits, and null means there is nothing to compare.
        /// </summary>
        private byte[] _currentPatch;
        /// <summary>
        /// While true, no drag can start from any list.
        /// </summary>
        private bool _modActive;
        /// <summary>
        /// While true, the timer draws the tuner on the pedal display in place of the patch name.
        /// </summary>
        private bool _tuningActive;
        /// <summary>
        /// Set while code changes cbPatchName's selection, so that cbPatchName_SelectionChanged
        /// does nothing.
        /// </summary>
        private bool _patchChanging;
        private bool _showPedalboard;
        private PromptSavePatchOptions _promptSavePatch;
        private PatchList _patchList;
        /// <summary>
        /// Instance ids of effects whose editors were opened, kept so the editors can be closed
        /// when the patch changes or the window closes.
        /// </summary>
        private List<int> _openWindowList;
        /// <summary>
        /// Time of the last drag-scroll step, used to keep the steps at least 200 ms apart.
        /// </summary>
        private DateTime _beginTime;
        #endregion Fields 
        #region Constructors (1) 

        /// <summary>
        /// Creates the pedalboard driver first so that startup messages can reach its display. It
        /// then builds the engine from the configured VST paths, starts it on the saved ASIO driver
        /// and reads file locations and prompt options from settings. InitializeComponent runs
        /// last, so until then pedalboardUpdateDisplay sees viewFootpedal as null and writes only
        /// to the hardware.
        /// </summary>
        public MainWindow()
        {
            _pbd = new PedalboardDriver();
            
            pedalboardUpdateDisplay(0, 0, "Initializing         ");
            pedalboardUpdateDisplay(1, 0, "Audio Engine...      ");
            App._vgpEngine = new VGPEngine(Settings.Default.VSTEffectPaths);
            _vgpEngine = App._vgpEngine;

            // With no ASIO driver at all, a critical message is shown with no owner window and
            // construction stops.
            if (_vgpEngine.AsioDrivers.Length == 0)
            {
                VGPMessageBox mb = new VGPMessageBox();
                mb.ShowDialog(null, Properties.Resources.VGPE_NO_ASIO_DRIVERS, Properties.Resources.VGPE_MB_CRITICAL_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand);
                // The window closed here is never shown, so nothing more is set up for it.
                Close();
                return;
            }
            string defaultAsio = Settings.Default.ASIODriver;
            // An empty saved driver name leaves the engine unstarted, and the user is told so.
            if (defaultAsio.Length > 0)
            {
                try
                {
                    _vgpEngine.AsioCurrentDriver = defaultAsio;
                    _vgpEngine.AsioSampleRate = Settings.Default.ASIOSampleRate;
                    // Each chain gets a one-element map, entry 0 for the pre chain and entry 1 for
                    // the fx chain, indexed by PRE_CHANNEL and FX_CHANNEL. Start receives it only
                    // after the driver and sample rate are set.
                    _channelMap = new int[2][];
                    _channelMap[PRE_CHANNEL] = new int[1];
                    _channelMap[FX_CHANNEL] = new int[1];
                    _channelMap[PRE_CHANNEL][0] = 0;
                    _channelMap[FX_CHANNEL][0] = 1;

                    _vgpEngine.Start(_channelMap);
                }
                catch (VGPEngineException vgpException)
                {
                    VGPMessageBox mb = new VGPMessageBox();
                    mb.ShowDialog(this, Properties.Resources.VGPE_UNABLE_TO_START_ENGINE + "\r\n" + vgpException.Message, Properties.Resources.VGPE_MB_ERROR_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                VGPMessageBox mb = new VGPMessageBox();
                mb.ShowDialog(this, Properties.Resources.VGPE_NO_DEFAULT_ASIO_DRIVER, Properties.Resources.VGPE_MB_INFO_TITLE, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            _patchListFilename = Settings.Default.DefaultPatchList;
            // An empty setting falls back to VGP.patches in a fixed subfolder of the user's
            // Personal folder.
            if (_patchListFilename == "")
            {
                _patchListFilename = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Welvilor Technology\\" + "VGP.patches";
            }

            // On a run with no VSTInfoDBPath, the same subfolder is stored, created if it is
            // absent, and the settings are saved so later runs reuse it.
            if (Settings.Default.VSTInfoDBPath == "")
            {
                Settings.Default.VSTInfoDBPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) +
                    "\\Welvilor Technology\\";
                if (!Directory.Exists(Settings.Default.VSTInfoDBPath))
                {
                    Directory.CreateDirectory(Settings.Default.VSTInfoDBPath);
                }
                Settings.Default.Save();
            }
            _vstInfoFilename = Settings.Default.VSTInfoDBPath + "\\VstInfo.config";

            // These cached options are read again in configVGP_Click after the settings dialog is
            // accepted.
            _promptOverwritePatch = Settings.Default.PromptOverwritePatch;
            _promptSavePatch = (PromptSavePatchOptions) Settings.Default.PromptSavePatch;
            _showPedalboard = Settings.Default.ShowPedalboard;

            InitializeComponent();
        }
        #endregion Constructors 

        #region Event Handlers and Related Functions (42) 
        /// <summary>
        /// Finishes setup once the visual tree exists. It loads the effect catalogue and the patch
        /// list, then hooks the window procedure and the driver callback, which need the window
        /// handle, and starts the polling timer.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _adorner = null;
            // _openWindowList must exist before LoadPatchList runs, because selecting the first
            // patch there runs cbPatchName_SelectionChanged, which walks this list.
            _openWindowList = new List<int>();

            _patchList = new PatchList();
            
            pedalboardUpdateDisplay(0, 0, "Initializing        ");
            pedalboardUpdateDisplay(1, 0, "VST Effects...      ");
            _vstEffectList = new VstEffectList(_vgpEngine, _vstInfoFilename);
            lbEffects.DataContext = _vstEffectList.VstEffectDataSet.Tables[0];
            // Index 0 of the filter is the fixed "All Effects" entry and the configured categories
            // follow from index 1. cbEffectFilter_SelectionChanged relies on this and treats index
            // 0 as no filter.
            string[] categories = new string[Settings.Default.VSTEffectCategories.Count + 1]; 
            categories[0] = "All Effects";
            Settings.Default.VSTEffectCategories.CopyTo(categories, 1);
            cbEffectFilter.DataContext = categories;
            cbEffectFilter.SelectedIndex = 0;
            LoadPatchList();

            // The hook lets pedalboardWndProc see the character messages that
            // pedalboadKeypressCallback sends to this handle.
            _windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            System.Windows.Interop.HwndSource.FromHwnd(_windowHandle).AddHook(pedalboardWndProc);
            _pbd.SetKeypressCallback(new KeypressCallbackDelegate(pedalboadKeypressCallback));

            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Every 50 ms the timer reads the pedal levels and, in tuning mode, redraws the tuner.
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 50);
            _dispatcherTimer.Start();

            // show the footpedal window if the option is set
            if (_pbd.Attached || _showPedalboard == true)
                this.viewFootpedal.IsChecked = true;
           
        }

        /// <summary>
        /// Runs two prompts in order, and either can cancel the close: first for unsaved edits to
        /// the current patch, then for the unsaved patch list. Answering Yes to the first stores
        /// the edits in the list and marks it dirty, so the second prompt then follows.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Byte[] patch = _vgpEngine.VstPatch;

            if (_currentPatch != null && !ComparePatches(patch, _currentPatch))
            {
                VGPMessageBox mb = new VGPMessageBox();
                string patchName = "<untitled>";
                // The name falls back to <untitled> when no valid patch position is recorded.
                if (_currentPatchIndex != -1 && _currentPatchIndex < _patchList.Count)
                {
                    patchName = _patchList[_currentPatchIndex].Name;
                }
                MessageBoxResult result = mb.ShowDialog(this, String.Format(Properties.Resources.MB_MSG_PATCH_SAVE_CHANGES, patchName),
                    Properties.Resources.VGPE_MB_INFO_TITLE, MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (result == MessageBoxResult.Yes)
                {
                    SavePatch(_currentPatchIndex);
                }
            }
            if (!e.Cancel && _patchList.IsDirty)
            {
                VGPMessageBox mb = new VGPMessageBox();
                MessageBoxResult result = mb.ShowDialog(this, String.Format(Properties.Resources.MB_MSG_PATCH_LIST_SAVE_CHANGES, System.IO.Path.GetFileName(_patchListFilename)),
                    Properties.Resources.WT_PATCH_LIST_SAVE_CHANGES, MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (result == MessageBoxResult.Yes)
                {
                    // Null arguments make SaveExecuted write to the current file name without a
                    // Save As dialog.
                    SaveExecuted(null, null);
                }
            }
            if (!e.Cancel)
            {

                pedalboardUpdateDisplay(0, 0, "Shutting down...     ");
                pedalboardUpdateDisplay(1, 0, "One moment, please.  ");
                // close any open vst effects
                for (int i = 0; i < _openWindowList.Count; i++)
                {
                    _vgpEngine.VstEditEffectClose(_openWindowList[i]);
                }
            }
        }

        /// <summary>
        /// Runs only once the close was not cancelled. The engine is shut down and both references
        /// to it are cleared, including the static one on App.
        /// </summary>
        private void VGPMainWindow_Closed(object sender, EventArgs e)
        {
            _vgpEngine.ShutDown();
            _vgpEngine = null;
            App._vgpEngine = null;
        }

        private void OpenCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Lets the user pick another patch list and loads it in place of the current one, once the
        /// patch edits and the list changes are settled.
        /// </summary>
        private void OpenExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.AddExtension = false;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = "patches";
            dlg.Filter = "VGP Patch List Files (*.patches)|*.patches|All Files (*.*)|*.*";
            dlg.Multiselect = false;
            if (dlg.ShowDialog(this) == true)
            {
                // Before another list replaces this one, deselecting the current patch asks about
                // its edits against this list, as a patch change does, and then this list's own
                // changes are offered for saving. Cancel on either keeps this list and its patch.
                int selectedPatchIndex = cbPatchName.SelectedIndex;
                cbPatchName.SelectedIndex = -1;
                // cbPatchName_SelectionChanged puts the selection back on the current patch when
                // its prompt is cancelled, so a selection that is no longer -1 means Cancel.
                MessageBoxResult result = cbPatchName.SelectedIndex == -1 ? MessageBoxResult.No : MessageBoxResult.Cancel;
                if (result != MessageBoxResult.Cancel && _patchList.IsDirty)
                {
                    VGPMessageBox mb = new VGPMessageBox();
                    result = mb.ShowDialog(this, String.Format(Properties.Resources.MB_MSG_PATCH_LIST_SAVE_CHANGES, System.IO.Path.GetFileName(_patchListFilename)),
                        Properties.Resources.WT_PATCH_LIST_SAVE_CHANGES, MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk);
                    if (result == MessageBoxResult.Yes)
                    {
                        SaveExecuted(null, null);
                    }
                }
                if (result == MessageBoxResult.Cancel)
                {
                    // The selection is put back without loading the patch again.
                    _patchChanging = true;
                    cbPatchName.SelectedIndex = selectedPatchIndex;
                    _patchChanging = false;
                }
                else
                {
                    // The edits are settled, so nothing is compared until a patch of the new list
                    // is loaded.
                    _currentPatch = null;
                    _currentPatchIndex = -1;
                    _patchListFilename = dlg.InitialDirectory + dlg.FileName;
                    LoadPatchList();
                }
            }
        }

        /// <summary>
        /// Save needs a list that was read from a file and holds patches, while Save As needs only
        /// patches.
        /// </summary>
        private void SaveCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (_patchList.Loaded)
            {
                SaveAsCanExecute(sender, e);
            }
            else
            {
                e.CanExecute = false;
            }
        }

        private void SaveAsCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (_patchList.Count > 0)
            {
                e.CanExecute = true;
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Serves Save, Save As and the internal calls made with null arguments. Save As is
        /// recognised by the command's text, and only it asks for a file name, which then stays the
        /// current one for later saves. A cancelled dialog saves nothing.
        /// </summary>
        private void SaveExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            bool performSave = true;
            if (e != null && ((RoutedUICommand)e.Command).Text.ToString() == ApplicationCommands.SaveAs.Text)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = "VGP Patch List Files (*.patches)|*.patches|All Files (*.*)|*.*";
                dlg.AddExtension = true;
                dlg.CheckFileExists = false;
                dlg.CheckPathExists = true;
                dlg.CreatePrompt = true;
                dlg.DefaultExt = "patches";
                dlg.FileName = _patchListFilename;
                dlg.OverwritePrompt = true;
                if (dlg.ShowDialog(this) == true)
                {
                    _patchListFilename = dlg.InitialDirectory + dlg.FileName;
                }
                else
                {
                    performSave = false;
                }
            }
            if (performSave)
            {
                _patchList.Save(_patchListFilename);
            }
        }

        private void CloseCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }

        private void HelpCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Keeps a single help window. A new one is made when none exists or the old one has been
        /// closed; otherwise the open one is brought forward.
        /// </summary>
        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (_helpWindow == null || !_helpWindow.IsLoaded)
            {
                _helpWindow = new VGPHelpWindow();
                _helpWindow.Show();
            }
            else
            {
                _helpWindow.Activate();
            }
        }

        /// <summary>
        /// Reads one patch from a Unicode XML file, lets the user rename it and appends it to the
        /// list. Setting the selection to it then runs the normal patch-change path, which may ask
        /// about current edits before loading it.
        /// </summary>
        private void fileImportPatch_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.AddExtension = false;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = "patch";
            dlg.Filter = "VGP Patch Files (*.patch)|*.patch|All Files (*.*)|*.*";
            dlg.Multiselect = false;
            if (dlg.ShowDialog(this) == true)
            {
                StreamReader reader = new StreamReader(dlg.InitialDirectory + dlg.FileName, System.Text.Encoding.Unicode);
                XmlSerializer xmlPatch = new XmlSerializer(typeof(PatchListItem));
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // DTDs are refused and no external resources are resolved while the file is read.
                readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                readerSettings.XmlResolver = null;
                XmlReader xmlReader = XmlReader.Create(reader, readerSettings);
                PatchListItem tempPatchItem;
                try
                {
                    tempPatchItem = (PatchListItem) xmlPatch.Deserialize(xmlReader);
                }
                catch (InvalidOperationException importException)
                {
                    // A file that is not a patch, or holds a DTD, is reported and nothing is
                    // imported.
                    VGPMessageBox mb = new VGPMessageBox();
                    mb.ShowDialog(this, importException.Message, Properties.Resources.VGPE_MB_ERROR_TITLE, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                finally
                {
                    // The file is closed whether or not it could be read.
                    xmlReader.Close();
                    reader.Close();
                    reader.Dispose();
                }

                // The dialog starts with the name stored in the file, and cancelling it discards
                // the import.
                NewItemWindow nw = new NewItemWindow();
                nw.ItemName = tempPatchItem.Name;
                nw.Title = Properties.Resources.WT_PATCH_NEW;
                nw.NewLabel = Properties.Resources.LABEL_PATCH_NAME;
                nw.ErrorMessage = Properties.Resources.VGPE_EMPTY_PATCH_NAME;
                nw.ShowDialog(this);
                if (nw.DialogResult == true)
                {
                    tempPatchItem.Name = nw.ItemName;
                    _patchList.Add(tempPatchItem);
                    _patchList.IsDirty = true;
                    _patchList.ResequenceLocations();
                    cbPatchName.SelectedIndex = _patchList.Count - 1;
                }
            }
        }

        /// <summary>
        /// Export is enabled only while the list holds at least one patch, checked each time the
        /// menu item's visibility changes.
        /// </summary>
        private void fileExport_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_patchList.Count == 0)
                fileExport.IsEnabled = false;
            else
                fileExport.IsEnabled = true;
        }

        /// <summary>
        /// Writes the engine's live patch, not the stored one, under the selected patch's name, so
        /// unsaved edits are exported too. The Unicode encoding matches what fileImportPatch_Click
        /// reads.
        /// </summary>
        private void fileExportPatch_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "VGP Patch Files (*.patch)|*.patch|All Files (*.*)|*.*";
            dlg.AddExtension = true;
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            dlg.CreatePrompt = false;
            dlg.DefaultExt = "patch";
            dlg.FileName = _patchList[_currentPatchIndex].Name;
            dlg.OverwritePrompt = true;
            if (dlg.ShowDialog(this) == true)
            {
                StreamWriter writer = new StreamWriter(dlg.InitialDirectory + dlg.FileName, false, System.Text.Encoding.Unicode);
                XmlSerializer xmlPatch = new XmlSerializer(typeof(PatchListItem));
                PatchListItem tempPatchItem = new PatchListItem();
                tempPatchItem.Name = _patchList[_currentPatchIndex].Name;
                tempPatchItem.PatchConfiguration = _vgpEngine.VstPatch;
                xmlPatch.Serialize(writer, tempPatchItem);
                writer.Close();
                writer.Dispose();
            }
        }

        private void configAsio_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            AsioConfigWindow ac = new AsioConfigWindow();
            ac.ShowDialog(this);
        }

        private void configVst_MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Need to save the index of the selected filter, cause it will reset
            int currentFilter = cbEffectFilter.SelectedIndex;
            // Both bindings are cleared while the dialog edits the effect list. Afterwards they
            // are rebuilt from reloaded info and the current category setting.
            VstConfigWindow vc = new VstConfigWindow();
            vc.EffectList = _vstEffectList;
            cbEffectFilter.DataContext = null;
            lbEffects.DataContext = null;
            // open dialog
            vc.ShowDialog();

            string[] categories = new string[Settings.Default.VSTEffectCategories.Count + 1];
            categories[0] = "All Effects";
            Settings.Default.VSTEffectCategories.CopyTo(categories, 1);

            _vstEffectList.LoadVstEffectInfo();
            lbEffects.DataContext = _vstEffectList.VstEffectDataSet.Tables[0];
            cbEffectFilter.DataContext = categories;
            // The old filter index is kept only if it still exists; a category list that shrank
            // falls back to All Effects. Setting the index reruns cbEffectFilter_SelectionChanged,
            // which applies the filter again.
            if (currentFilter < cbEffectFilter.Items.Count)
            {
                cbEffectFilter.SelectedIndex = currentFilter;
            }
            else
            {
                cbEffectFilter.SelectedIndex = 0;
            }
            
        }

        private void configPatchList_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits a copy of the list, so the current patch's edits are settled first:
            // deselecting it asks about them, as a patch change does. Cancel opens no dialog.
            int selectedPatchIndex = cbPatchName.SelectedIndex;
            cbPatchName.SelectedIndex = -1;
            if (cbPatchName.SelectedIndex != -1)
            {
                return;
            }
            SavePatchWindow pw = new SavePatchWindow(true);
            pw.PatchList = _patchList;
            pw.ShowDialog(this);
            if (pw.DialogResult == true)
            {
                // The dialog's list replaces the current one. The old index is reselected by
                // position, so it may now point at a different patch; this raises
                // SelectionChanged, which loads it with nothing compared, the edits being settled.
                _patchList = pw.PatchList;
                _patchList.IsDirty = true;
                _currentPatch = null;
                _currentPatchIndex = -1;
                // Clearing the binding before setting it again makes the combo box rebuild its
                // items from the new list.
                cbPatchName.DataContext = null;
                cbPatchName.DataContext = _patchList;
                // now reselect your old patch
                cbPatchName.SelectedIndex = selectedPatchIndex;
                
            }
            else
            {
                // The selection is put back without loading the patch again.
                _patchChanging = true;
                cbPatchName.SelectedIndex = selectedPatchIndex;
                _patchChanging = false;
            }
        }

        /// <summary>
        /// Refreshes the cached prompt and pedalboard options only when the dialog is accepted. The
        /// footpedal view is switched on when its option is set, but it is never switched off here.
        /// </summary>
        private void configVGP_Click(object sender, RoutedEventArgs e)
        {
            VgpConfigWindow vgpconfig = new VgpConfigWindow();
            vgpconfig.ShowDialog(this);
            if (vgpconfig.DialogResult == true)
            {
                _promptOverwritePatch = Settings.Default.PromptOverwritePatch;
                _promptSavePatch = (PromptSavePatchOptions) Settings.Default.PromptSavePatch;
                _showPedalboard = Settings.Default.ShowPedalboard;
                if (_showPedalboard)
                    viewFootpedal.IsChecked = true;
            }
        }

        private void helpAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow dlg = new AboutWindow(this);
            dlg.ShowDialog();
        }

        /// <summary>
        /// Replaces _patchList with the list read from _patchListFilename and rebinds cbPatchName.
        /// When the load succeeds and the list has patches, selecting index 0 runs
        /// cbPatchName_SelectionChanged, which loads that patch into the engine.
        /// </summary>
        private void LoadPatchList()
        {
            _patchList = PatchList.Load(_patchListFilename);
            // On failure an empty list is kept so that later Count checks still work, and the
            // combo box shows it in place of the old patches.
            if (_patchList == null || _patchList.Loaded == false)
            {
                sbiStatusMessage.Content = "Unable to open default patch file: " + _patchListFilename;
                _patchList = new PatchList();
                cbPatchName.DataContext = _patchList;
            }
            else
            {
                // The binding is cleared first so the combo box rebuilds its items even when it
                // was already bound.
                cbPatchName.DataContext = null;
                cbPatchName.DataContext = _patchList;
                if (_patchList.Count > 0)
                {
                    cbPatchName.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Pushes a patch into the engine, then rebuilds every view that depends on it: the pedal
        /// display, the LEDs, the status line, both effect lists and both volume sliders.
        /// _currentPatch becomes the loaded bytes, the baseline that the engine's state is later
        /// compared with to spot edits.
        /// </summary>
        private void LoadPatch(Byte[] patchConfig)
        {
            // you need to close any open editors, as the patch will change
            for (int i = 0; i < _openWindowList.Count; i++)
            {
                _vgpEngine.VstEditEffectClose(_openWindowList[i]);
            }
            _openWindowList.Clear();

            _vgpEngine.VstPatch = patchConfig;
            _currentPatch = patchConfig;
            // The index is read from the combo box, so callers set the selection before calling.
            _currentPatchIndex = cbPatchName.SelectedIndex;

            string sp = "                     ";
            string name = "<untitled>";
            int bank = 1;
            int patch = 1;

            // Bank and patch are 1-based for display. With 4 patches per bank, index 5 gives bank
            // 2, patch 2; with nothing selected, both stay 1.
            if (_currentPatchIndex >= 0)
            {
                name = _patchList[_currentPatchIndex].Name;
                bank = (_currentPatchIndex / _patchList.PatchesPerBank) + 1;
                patch = (_currentPatchIndex % _patchList.PatchesPerBank) + 1;
            }

            pedalboardUpdateDisplay(0, 0, name + sp);
            pedalboardUpdateDisplay(1, 0, "Bank: " + bank.ToString() + " Patch: " + patch.ToString() + sp);
            
            if (_currentLED != patch)
            {
                // Subtraction binds tighter than the shift, so one bit is lit per patch position:
                // patch 1 gives 1 and patch 3 gives 4.
                int led = (1 << patch - 1);
                _pbd.SetLEDStatus((Byte)led);
            }

            // The engine's error text from this load replaces the status line, shown in red.
            sbiStatusMessage.Foreground = Brushes.Red;
            sbiStatusMessage.Content = _vgpEngine.ErrorMessage;

            // Each list's binding is cleared and set again so it shows the engine's new chain, and
            // the sliders read the chain volumes back from the engine.
            lbPreChannel.DataContext = null;
            lbPreChannel.DataContext = _vgpEngine.VstGetEffectList(PRE_CHANNEL);
            sldPreChannel.Value = _vgpEngine.AsioGetOutputChannelVolume(PRE_CHANNEL);
            
            lbFxChannel.DataContext = null;
            lbFxChannel.DataContext = _vgpEngine.VstGetEffectList(FX_CHANNEL);
            sldFxChannel.Value = _vgpEngine.AsioGetOutputChannelVolume(FX_CHANNEL);

            // The tuner is pointed back at the pre chain's input on every patch load.
            _vgpEngine.TunerChannel = PRE_CHANNEL;
        }

        /// <summary>
        /// Stores the engine's current patch in the list entry at index, marks the list dirty and
        /// makes that patch the baseline, so the edits no longer count as unsaved. index must be a
        /// valid position in the list.
        /// </summary>
        private void SavePatch(int index)
        {
            _patchList[index].PatchConfiguration = _vgpEngine.VstPatch;
            _patchList.IsDirty = true;
            _currentPatch = _patchList[index].PatchConfiguration;
        }

        // Start of Drag and Drop
        private void dragDrop_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_modActive == false)
            {
                bool skip = false;
                ListBox fromListBox = (ListBox)sender;
                // dont process the drag if a bypass is clicked
                UIElement o = fromListBox.InputHitTest(e.GetPosition(fromListBox)) as UIElement;
                while (o != null)
                {
                    if (o.GetType() == typeof(Button))
                    {
                        skip = true;
                        break;
                    }
                    o = VisualTreeHelper.GetParent(o) as UIElement;
                }
                if (skip == false)
                {
                    // The hit element is looked up again because the walk above moved o up to its
                    // ancestors.
                    o = fromListBox.InputHitTest(e.GetPosition(fromListBox)) as UIElement;
                    ListBoxItem from = (ListBoxItem)fromListBox.ContainerFromElement(o);
                    if (from != null)
                    {
                        // The dragged object is the row content: a DataRowView from the effect
                        // catalogue or a VstEffectListItem from a chain list, which dragDrop_Drop
                        // tells apart by type.
                        object dragData = from.Content;
                        RemoveAdorner();
                        _adorner = new DragDropAdorner(MainWindowGrid, from, true);
                        AdornerLayer.GetAdornerLayer(MainWindowGrid).Add(_adorner);
                        _beginTime = DateTime.Now;
                        // DoDragDrop returns only when the drag ends, after the drop or cancel
                        // handlers have run.
                        DragDrop.DoDragDrop(fromListBox, dragData, DragDropEffects.Move);
                    }
                }
            }
            // The event is left unhandled so the list's normal click and selection still happen.
            e.Handled = false;
            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Places the dropped effect in the target list before the row under the pointer, or at the
        /// end when no row is under it. A catalogue row adds a new effect, while a chain row moves
        /// the existing one.
        /// </summary>
        private void dragDrop_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();

            ListBox destBox = (ListBox)sender;
            UIElement o = destBox.InputHitTest(e.GetPosition(destBox)) as UIElement;
            ListBoxItem to = (ListBoxItem)destBox.ContainerFromElement(o);
            int index;
            if (to != null)
            {
                VstEffectListItem sortedItem = to.Content as VstEffectListItem;
                index = destBox.Items.IndexOf(sortedItem);
            }
            else
            {
                index = destBox.Items.Count;
            }

            // See if it is comming from the VST effect list
            Object data = e.Data.GetData(typeof(DataRowView));
            if (data != null)
            {
                DataRowView effectItem = (DataRowView)data;
                // The catalogue's EffectStoreId column tells the engine which effect to create.
                AddVstEffectToChannel(destBox, effectItem["EffectStoreId"].ToString(), index);
            }
            else
            {
                // or the vst effect channel
                data = e.Data.GetData(typeof(VstEffectListItem));
                if (data != null)
                {
                    VstEffectListItem effect = (VstEffectListItem)data;
                    MoveVstEffectToChannel(destBox, index, effect);
                }
            }
        }

        /// <summary>
        /// Moves the drag image with the pointer. At most every 200 ms, it also scrolls a chain
        /// list by stepping its selection when the pointer is in the list's top border or below its
        /// rendered height.
        /// </summary>
        private void dragDrop_DragOver(object sender, DragEventArgs e)
        {
            if (_adorner != null)
            {
                _adorner.UpdatePosition(e.GetPosition(MainWindowGrid));
            }

            // scroll list with drag and drop
            if ((DateTime.Now - _beginTime).TotalMilliseconds > 200)
            {
                _beginTime = DateTime.Now;
                ListBox dest = null;

                // look for a listbox under the mouse
                UIElement o = lbPreChannel.InputHitTest(e.GetPosition(lbPreChannel)) as UIElement;
                // if we are not over a listbox from the main window, check the effect channel list box
                if (o == null)
                    o = lbFxChannel.InputHitTest(e.GetPosition(lbFxChannel)) as UIElement;
                while (o != null)
                {
                    if (o.GetType() == typeof(ListBox))
                    {
                        dest = (ListBox)o;
                        break;
                    }
                    o = VisualTreeHelper.GetParent(o) as UIElement;
                }
                if (dest != null)
                {
                    Point mousepos = e.GetPosition(dest);
                    if (mousepos.Y - dest.BorderThickness.Top < 0)
                    {
                        // With no selection (-1, as after a drop) there is nothing to step up from.
                        if (dest.SelectedIndex > 0)
                        {
                            dest.SelectedIndex--;
                            dest.ScrollIntoView(dest.SelectedItem);
                        }
                    }
                    else if (mousepos.Y > dest.RenderSize.Height)
                    {
                        // Stepping down stops at the last item; with no selection, SelectedIndex
                        // goes from -1 to 0.
                        if (dest.SelectedIndex != dest.Items.Count - 1)
                        {
                            dest.SelectedIndex++;
                            dest.ScrollIntoView(dest.SelectedItem);
                        }
                    }
                }
            }
        }

        private void dragDrop_InvalidDrop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
        }

        /// <summary>
        /// Removes the drag image if there is one and always clears the field, so a repeated call
        /// finds nothing left to remove.
        /// </summary>
        private void RemoveAdorner()
        {
            if (_adorner != null)
            {
                AdornerLayer.GetAdornerLayer(MainWindowGrid).Remove(_adorner);
            }
            _adorner = null;
        }
        // End of Drag and Drop

        private void cbPatchName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _patchChanging blocks re-entry, since this handler sets SelectedIndex itself, and it
            // lets other code change the selection without loading a patch.
            if (_patchChanging == false)
            {
                _patchChanging = true;
                Byte[] checkPatch = _vgpEngine.VstPatch;
                // Yes is the default so that, with no edits or no prompt, the change goes ahead. A
                // No answer also goes ahead and drops the edits.
                MessageBoxResult saveStatus = MessageBoxResult.Yes;
                // The target index is read before any dialog so it can be set again afterwards.
                int newIndex = cbPatchName.SelectedIndex;

                if (_currentPatch != null && !ComparePatches(checkPatch, _currentPatch))
                {
                    // The prompt appears when PromptSavePatch is Yes, or when it is Pedalboard and
                    // the footpedal view is off; otherwise edits are dropped without asking.
                    if (_promptSavePatch == PromptSavePatchOptions.Yes || 
                        (_promptSavePatch == PromptSavePatchOptions.Pedalboard && viewFootpedal.IsChecked == false))
                    {
                        VGPMessageBox w = new VGPMessageBox();
                        string patchName = "<untitled>";
                        if (_currentPatchIndex != -1 && _currentPatchIndex < _patchList.Count)
                        {
                            patchName = _patchList[_currentPatchIndex].Name;
                        }
                        saveStatus = w.ShowDialog(this, String.Format(Properties.Resources.MB_MSG_PATCH_SAVE_CHANGES, patchName),
                            Properties.Resources.VGPE_MB_INFO_TITLE, MessageBoxButton.YesNoCancel, MessageBoxImage.Asterisk);

                        if (saveStatus == MessageBoxResult.Yes)
                        {
                            SavePatch(_currentPatchIndex);
                        }
                    }
                }
                if (saveStatus != MessageBoxResult.Cancel)
                {
                    // you need to close any open editors, as the patch will change
                    for (int i = 0; i < _openWindowList.Count; i++)
                    {
                        _vgpEngine.VstEditEffectClose(_openWindowList[i]);
                    }
                    _openWindowList.Clear();
                    // A selection of -1 closes the editors but loads nothing and leaves the
                    // baseline as it was. OpenExecuted and configPatchList_Click use this to
                    // settle edits.
                    cbPatchName.SelectedIndex = newIndex;
                    if (cbPatchName.SelectedIndex != -1)
                    {
                        LoadPatch(_patchList[cbPatchName.SelectedIndex].PatchConfiguration);
                    }
                }
                else
                {
                    // Cancel puts the selection back on the patch still loaded, and the guard
                    // stops that from running this handler again.
                    cbPatchName.SelectedIndex = _currentPatchIndex;
                }
                _patchChanging = false;
            }
        }

        /// <summary>
        /// Shows every catalogue row for All Effects or when nothing is selected. Otherwise it
        /// copies the rows whose Category equals the chosen name into a new DataSet. Single quotes
        /// are doubled so the name can sit inside the quoted filter expression, so Lead's becomes
        /// Lead''s.
        /// </summary>
        private void cbEffectFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataSet ds = null;
            if (cbEffectFilter.SelectedIndex <= 0)
            {
                ds = _vstEffectList.VstEffectDataSet;
            }
            else
            {
                ds = new DataSet();
                DataRow[] dr = _vstEffectList.VstEffectDataSet.Tables[0].Select("Category='" + cbEffectFilter.SelectedItem.ToString().Replace("'", "''") + "'");
                if (dr.Length > 0)
                {
                    ds.Merge(dr);
                }
                else
                {
                    // With no match, an empty table is added so that Tables[0] exists for the
                    // binding.
                    ds.Tables.Add();
                }
            }
            lbEffects.DataContext = null;
            lbEffects.DataContext = ds.Tables[0];
        }

        private void sldPreChannel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to an int before it reaches the engine. LoadPatch also
            // sets these sliders, which passes the loaded volume back through this handler.
            _vgpEngine.AsioSetOutputChannelVolume(PRE_CHANNEL, (int)e.NewValue);
        }

        private void sldFxChannel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _vgpEngine.AsioSetOutputChannelVolume(FX_CHANNEL, (int)e.NewValue);
        }

        // Patch Functions
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // With no patches there is nothing to overwrite, so Save acts as New.
            if (_patchList.Count == 0)
            {
                btnNew_Click(sender, e);
                return;
            }
            // The selected patch is the one overwritten, and the optional confirmation names it.
            int index = cbPatchName.SelectedIndex;
            MessageBoxResult result = MessageBoxResult.Yes;
            if (_promptOverwritePatch)
            {
                VGPMessageBox w = new VGPMessageBox();
                result = w.ShowDialog(this, Properties.Resources.MB_MSG_OVERWRITE_PATCH + _patchList[index].Name,
                        Properties.Resources.VGPE_MB_INFO_TITLE, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            }
            if (result == MessageBoxResult.Yes)
            {
                SavePatch(index);
            }
            
        }

        /// <summary>
        /// Stores the engine's current state as a new patch at the end of the list. Setting
        /// _currentPatch and _currentPatchIndex before reselecting makes
        /// cbPatchName_SelectionChanged find no edits, so it loads the patch again without a
        /// prompt.
        /// </summary>
        private void btnNew_Click(object sender, RoutedEventArgs e)
        {
            NewItemWindow nw = new NewItemWindow();
            nw.ErrorMessage = Properties.Resources.VGPE_EMPTY_PATCH_NAME;
            nw.Title = Properties.Resources.WT_PATCH_NEW;
            nw.NewLabel = Properties.Resources.LABEL_PATCH_NAME;
            if (nw.ShowDialog(this) == true)
            {
                PatchListItem newPatch = new PatchListItem();
                newPatch.Name = nw.ItemName;
                newPatch.PatchConfiguration = _vgpEngine.VstPatch;
                _patchList.Add(newPatch);
                _patchList.ResequenceLocations();
                _patchList.IsDirty = true;
                _currentPatch = newPatch.PatchConfiguration;
                _currentPatchIndex = _patchList.Count - 1;
                // The binding is cleared and set again so the new entry appears before it is
                // selected.
                cbPatchName.DataContext = null;
                cbPatchName.DataContext = _patchList;
                cbPatchName.SelectedIndex = _currentPatchIndex;
            }
        }
        // End of Patch Functions

        // Effect Context Menu Handlers
        /// <summary>
        /// The element whose row a handler acts on: the button in the row, or for an item of the
        /// effect context menu, which lies in the menu's popup outside the list, the row the menu
        /// was opened on.
        /// </summary>
        private DependencyObject EffectRowElement(object sender)
        {
            MenuItem menuItem = sender as MenuItem;
            return menuItem != null ? ((ContextMenu)menuItem.Parent).PlacementTarget : (DependencyObject)sender;
        }

        private void btnVstEditEffect_Click(object sender, RoutedEventArgs e)
        {
            // The pre list is asked first, and a row that is not in it is looked up in the fx
            // list.
            ListBoxItem itemSelected = (ListBoxItem)lbPreChannel.ContainerFromElement(EffectRowElement(sender));
            if (itemSelected == null)
            {
                itemSelected = (ListBoxItem)lbFxChannel.ContainerFromElement(EffectRowElement(sender));
            }
            VstEffectListItem currentEffect = (VstEffectListItem)itemSelected.Content;
            // An effect whose editor the engine reports as open is not opened a second time.
            if (currentEffect != null && _vgpEngine.VstIsEditEffectOpen(currentEffect.InstanceId) == false)
            {
                // Remote effects are edited through the engine itself; any other effect gets a
                // VstEffectEditWindow for its instance.
                if (_vgpEngine.VstIsEffectRemote(currentEffect.InstanceId))
                {
                    _vgpEngine.VstEditEffect(0, currentEffect.InstanceId);
                }
                else
                {
                    VstEffectEditWindow w = new VstEffectEditWindow(currentEffect.InstanceId);
                    w.Title = "Editing Effect: " + currentEffect.Name;
                    w.Show();   
                }

                // Tracked editors are closed when the patch changes or the window closes, and an
                // entry is dropped when its effect is deleted.
                _openWindowList.Add(currentEffect.InstanceId);
            }
        }

        private void btnVstMuteEffect_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem itemSelected = (ListBoxItem)lbPreChannel.ContainerFromElement(EffectRowElement(sender));
            if (itemSelected == null)
            {
                itemSelected = (ListBoxItem)lbFxChannel.ContainerFromElement(EffectRowElement(sender));
            }
            if (itemSelected != null)
            {
                VstEffectListItem currentEffect = (VstEffectListItem)itemSelected.Content;

                if (currentEffect != null)
                {
                    // The bypass flag is flipped from the row's current value, and both lists are
                    // rebound so the rows show the engine's new state.
                    _vgpEngine.VstBypassEffect(currentEffect.InstanceId, !(currentEffect.Bypassed));
                    lbPreChannel.DataContext = null;
                    lbPreChannel.DataContext = _vgpEngine.VstGetEffectList(PRE_CHANNEL);
                    lbFxChannel.DataContext = null;
                    lbFxChannel.DataContext = _vgpEngine.VstGetEffectList(FX_CHANNEL);
                }
            }
        }

        private void mnuVstDeleteEffect_Click(object sender, RoutedEventArgs e)
        {
            ListBoxItem itemSelected = (ListBoxItem)lbPreChannel.ContainerFromElement(EffectRowElement(sender));
            if (itemSelected == null)
            {
                itemSelected = (ListBoxItem)lbFxChannel.ContainerFromElement(EffectRowElement(sender));
            }
            VstEffectListItem currentEffect = (VstEffectListItem)itemSelected.Content;
            if (currentEffect != null)
            {
                if (_vgpEngine.VstDeleteEffect(currentEffect.InstanceId))
                {
                    // The first entry for this instance is removed from the tracked editors.
                    for (int i = 0; i < _openWindowList.Count; i++)
                    {
                        if (_openWindowList[i] == currentEffect.InstanceId)
                        {
                            // remove from tracking list
                            _openWindowList.RemoveAt(i);
                            break;
                        }
                    }
                    lbPreChannel.DataContext = null;
                    lbPreChannel.DataContext = _vgpEngine.VstGetEffectList(PRE_CHANNEL);
                    lbFxChannel.DataContext = null;
                    lbFxChannel.DataContext = _vgpEngine.VstGetEffectList(FX_CHANNEL);
                }
                else
                {
                    VGPMessageBox w = new VGPMessageBox();
                    w.ShowDialog(this, Properties.Resources.VGPE_UNABLE_TO_DELETE_EFFECT, Properties.Resources.VGPE_MB_INFO_TITLE, 
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        // End of Effect Context Menu Handlers

        private void AddVstEffectToChannel(ListBox box, String effectId, int location = -1)
        {
            // The chain that received the effect is recorded in _channel.
            if (box == lbPreChannel)
                _channel = PRE_CHANNEL;
            else
                _channel = FX_CHANNEL;
            // -1 means append after the current last item.
            if (location == -1)
                location = box.Items.Count;
            _vgpEngine.VstAddEffect(Int32.Parse(effectId), _channel, location);
            box.DataContext = null;
            box.DataContext = _vgpEngine.VstGetEffectList(_channel);
            box.SelectedIndex = -1;
        }

        private void MoveVstEffectToChannel(ListBox destChannel, int location, VstEffectListItem effect)
        {
            int channel;
            if (destChannel == lbPreChannel)
                channel = PRE_CHANNEL;
            else
                channel = FX_CHANNEL;
            _vgpEngine.VstMoveEffect(effect.InstanceId, channel, location);
            // have to reset the datacontext of both lists in case the source list is 
            // affected by indexes of the new list
            lbPreChannel.DataContext = null;
            lbPreChannel.DataContext = _vgpEngine.VstGetEffectList(PRE_CHANNEL);
            lbFxChannel.DataContext = null;
            lbFxChannel.DataContext = _vgpEngine.VstGetEffectList(FX_CHANNEL);
        }

        /// <summary>
        /// True only when both arrays have the same length and the same bytes in the same order.
        /// Neither array may be null.
        /// </summary>
        private bool ComparePatches(Byte[] p1, Byte[] p2)
        {
            if (p1.Length != p2.Length)
                return false;
            for (int i = 0; i < p1.Length; i++)
            {
                if (p1[i] != p2[i])
                    return false;
            }
            return true;
        }

        private void pedalboardUpdateDisplay(int line, int pos, string text)
        {
            if (_pbd.Attached)
            {
                _pbd.SetText(line, pos, text);
            }
            // update the display in the optional window
            if (viewFootpedal != null && viewFootpedal.IsChecked)
            {
                switch (line)
                {
                    case 0:
                        txtPedalLine0.Text = text;
                        break;
                    case 1:
                        txtPedalLine1.Text = text;
                        break;
                }
            }
        }

        /// <summary>
        /// Combines the two driver values into one number, i1 in the high 16 bits and i2 in the low
        /// bits. Each listed combination maps to a character that is sent to this window, where
        /// pedalboardWndProc turns it into a pedal click. Zero, negative and unlisted combinations
        /// send nothing.
        /// </summary>
        private void pedalboadKeypressCallback(int i1, int i2)
        {
            i1 = i1 << 16;
            i1 = i1 | i2;

            if (i1 > 0)
            {
                IntPtr key = IntPtr.Zero;
                switch (i1)
                {
                    case 65536: key = (IntPtr)0x31; break;
                    case 262144: key = (IntPtr)0x32; break;
                    case 458752: key = (IntPtr)0x33; break;
                    case 655360: key = (IntPtr)0x34; break;
                    case 524288: key = (IntPtr)0x2D; break;
                    case 720896: key = (IntPtr)0x2B; break;
                    case 327680: key = (IntPtr)0x41; break;
                    case 131072: key = (IntPtr)0x42; break;
                }
                if (key != IntPtr.Zero)
                {
                    // The message is processed by the window's thread before SendMessage returns.
                    NativeMethods.SendMessage(_windowHandle, 0x0102, key, IntPtr.Zero);
                }
            }
        }

        /// <summary>
        /// Receives the characters pedalboadKeypressCallback sends and presses the on-screen pedal
        /// whose label ends in that character ("P1" for '1', "A", "+", ...).
        /// </summary>
        private IntPtr pedalboardWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0102)
            {
                // wParam holds a character code. The first button whose label ends with that
                // character is clicked, and only then is the message marked handled.
                string key = ((char)wParam.ToInt32()).ToString();
                foreach (Button pedal in new Button[] { btnPedal1, btnPedal2, btnPedal3, btnPedal4, btnPedalA, btnPedalB, btnPedalUp, btnPedalDown })
                {
                    if (pedal.Content.ToString().EndsWith(key))
                    {
                        pedal.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        handled = true;
                        break;
                    }
                }
            }
            // Returning zero with handled left false lets every other message go on to normal
            // processing.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs every 50 ms. The pedal levels are read each time, and in tuning mode the pedal
        /// display shows the detected note and how far off it is.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            int pedal1, pedal2;
            _pbd.GetPedalLevels(out pedal1, out pedal2);
            if (_tuningActive)
            {
                string[] tuningNote = {"C ", "C#", "D ", "D#", "E ", "F ", "F#", "G ", "G#", "A ", "A#", "B "};
                int note = _vgpEngine.TunerNote;
                int tuning = _vgpEngine.TunerNoteTuning;
                // -1 means the tuner found no note, so an X and an empty scale are shown.
                if (note == -1)
                {
                    pedalboardUpdateDisplay(0, 0, "         X          ");
                    pedalboardUpdateDisplay(1, 0, " ........|........  ");
                }
                else
                {
                    // The note number indexes the twelve names starting at C.
                    pedalboardUpdateDisplay(0, 0, String.Format("         {0}         ", tuningNote[note]));
                    string tune = " ........|........  ";

                    // tuning is a position on the scale string, drawn one character to its right
                    // because of the leading space. 8 puts O on the centre bar at character 9, 3
                    // puts > at character 4, and 12 puts < at character 13.
                    if (tuning == 8)
                    {
                        tune = tune.Remove(tuning+1, 1);
                        tune = tune.Insert(tuning+1, "O");
                    }
                    else if (tuning < 8)
                    {
                        tune = tune.Remove(tuning+1, 1);
                        tune = tune.Insert(tuning+1, ">");
                    }
                    else
                    {
                        tune = tune.Remove(tuning+1, 1);
                        tune = tune.Insert(tuning+1, "<");
                    }
                    pedalboardUpdateDisplay(1, 0, tune);
                }
            }
        }

        /// <summary>
        /// The pedal's label is a letter followed by its position, so "P3" gives position 2 within
        /// the current bank; in bank 1 with 4 patches per bank that is index 6. A position past the
        /// end of the list is ignored.
        /// </summary>
        private void btnPatchPedal_Click(object sender, RoutedEventArgs e)
        {
            if (this.cbPatchName.SelectedIndex != -1)
            {
                int bank = (this.cbPatchName.SelectedIndex / _patchList.PatchesPerBank);
                int increment = Int32.Parse(((Button) sender).Content.ToString().Substring(1)) - 1;
                increment = ((bank)*_patchList.PatchesPerBank) + increment;
                if (increment < _patchList.Count)
                {
                    this.cbPatchName.SelectedIndex = increment;                    
                }
            }
        }

        /// <summary>
        /// When the mod checkbox itself is clicked it has already toggled, so only the pedal button
        /// toggles it here. _modActive then follows the box and blocks drag starts.
        /// </summary>
        private void btnPedalA_Click(object sender, RoutedEventArgs e)
        {
            if (sender != chbMod)
                this.chbMod.IsChecked = !this.chbMod.IsChecked;
            _modActive = this.chbMod.IsChecked == true;
        }

        /// <summary>
        /// Toggles tuning mode. Leaving it redraws the patch name, bank and patch the way LoadPatch
        /// does, while entering it leaves the display to the timer.
        /// </summary>
        private void btnPedalB_Click(object sender, RoutedEventArgs e)
        {
            _tuningActive = !_tuningActive;
            if (!_tuningActive)
            {
                string sp = "                     ";
                string name = "<untitled>";
                int bank = 1;
                int patch = 1;

                if (_currentPatchIndex >= 0)
                {
                    name = _patchList[_currentPatchIndex].Name;
                    bank = (_currentPatchIndex / _patchList.PatchesPerBank) + 1;
                    patch = (_currentPatchIndex % _patchList.PatchesPerBank) + 1;
                }

                pedalboardUpdateDisplay(0, 0, name + sp);
                pedalboardUpdateDisplay(1, 0, "Bank: " + bank.ToString() + " Patch: " + patch.ToString() + sp);
            }
        }

        private void btnBankPedal_Click(object sender, RoutedEventArgs e)
        {
            if (cbPatchName.SelectedIndex != -1)
            {
                // Banks are 0-based here. The current position within the bank is kept. Stepping
                // down from bank 0 wraps to the last bank, the one holding the last patch, and
                // stepping up past it wraps to 0. With 10 patches and 4 per bank, the banks run 0
                // to 2, and position 3 in bank 2 would be index 11, so the last patch (index 9) is
                // chosen. With 8 patches the banks run 0 to 1.
                int bank = (cbPatchName.SelectedIndex / _patchList.PatchesPerBank);
                // Both bank pedals land here and are told apart by the sender.
                if (sender == btnPedalDown)
                {
                    bank--;
                    if (bank < 0)
                        bank = (_patchList.Count - 1) / _patchList.PatchesPerBank;
                }
                else
                {
                    bank++;
                    if (bank > (_patchList.Count - 1) / _patchList.PatchesPerBank)
                        bank = 0;
                }

                int increment = cbPatchName.SelectedIndex % _patchList.PatchesPerBank;
                increment = ((bank) * _patchList.PatchesPerBank) + increment;
                if (increment < _patchList.Count)
                {
                    cbPatchName.SelectedIndex = increment;
                }
                else
                {
                    cbPatchName.SelectedIndex = _patchList.Count - 1;
                }
            }
        }

        /// <summary>
        /// Used by cbPatchName_SelectionChanged: Yes always prompts about unsaved edits, No never
        /// does, and Pedalboard prompts only while the footpedal view is off. Closing the window
        /// prompts regardless of this option.
        /// </summary>
        public enum PromptSavePatchOptions {Yes, No, Pedalboard}
    }
        #endregion Event Handlers and Related Functions
}
