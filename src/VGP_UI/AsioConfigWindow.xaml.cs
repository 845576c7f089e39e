/*
 * Lets the user choose the ASIO driver and sample rate of the shared engine `App._vgpEngine`,
 * keeping both choices in `Settings.Default`. `Window_Loaded` fills the driver list and selects
 * the saved driver, or the first one if none matches. `UpdateStats` then shows the engine's
 * channel counts and latencies and lists only the rates the engine accepts. Picking a driver stops
 * the engine and restarts it on that driver with `_channelMap`. Picking a rate sets it on the
 * engine. In both cases the stats are refreshed and the settings saved. The `_updating` flag stops
 * the changes `UpdateStats` makes to the lists from feeding back into these handlers.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using VGP_UI.Properties;

namespace VGP_UI
{
    /// <summary>
    /// Interaction logic for AsioConfigWindow.xaml
    /// </summary>
    public partial class AsioConfigWindow : Window
    {
        /// <summary>
        /// Two arrays of one entry each, the first holding 0 and the second 1; passed to `Start`
        /// whenever the driver is switched.
        /// </summary>
        private int[][] _channelMap;
        /// <summary>
        /// Rate strings in kHz from settings, e.g. "48", which the code turns into 48000 Hz.
        /// </summary>
        private StringCollection supportedSampleRates;
        /// <summary>
        /// True only while `UpdateStats` rebuilds the controls, so the selection handlers ignore
        /// the changes it makes.
        /// </summary>
        private bool _updating;

        /// <summary>
        /// Constructor for window.
        /// </summary>
        public AsioConfigWindow()
        {
            InitializeComponent();

            // Assume default input and output channels
            _channelMap = new int[2][];
            _channelMap[0] = new int[1];
            _channelMap[1] = new int[1];
            _channelMap[0][0] = 0;
            _channelMap[1][0] = 1;

            // Rates are stored in kHz, written with a dot whatever the culture, and multiplied by
            // 1000 to get Hz, e.g. "44.1" becomes 44100.
            supportedSampleRates = Settings.Default.ASIOSampleRates;
            
            _updating = false;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            bool found = false;
            string savedDriver = Settings.Default.ASIODriver;

            // There is no early exit, so if several drivers match the saved name, the last match
            // stays selected.
            for (int i = 0; i < App._vgpEngine.AsioDrivers.Length; i++)
            {
                string driver = App._vgpEngine.AsioDrivers[i].ToString();
                cbAsioDrivers.Items.Add(driver);

                // The saved name was stored from the same `ToString` text, so this plain string
                // comparison finds it.
                if (driver == savedDriver)
                {
                    cbAsioDrivers.SelectedIndex = i;
                    found = true;
                }
            }

            if (!found)
            {
                cbAsioDrivers.SelectedIndex = 0;
            }

            UpdateStats();
        }

        /// <summary>
        /// Version of ShowDialog that takes the owner window as argument.
        /// </summary>
        /// <param name="owner">Window that will own this dialog</param>
        /// <returns>The result of calling ShowDialog</returns>
        public bool? ShowDialog(Window owner)
        {
            // Owner is set before the modal call, so the dialog opens tied to that window.
            Owner = owner;
            return base.ShowDialog();
        }

        /// <summary>
        /// Update statistics in the window.
        /// </summary>
        private void UpdateStats()
        {
            // Does nothing until the engine is initialized, leaving the fields and rate list as
            // they were.
            if (App._vgpEngine.Initialized && !_updating)
            {
                _updating = true;

                txtInputChannels.Text = App._vgpEngine.AsioInputChannelCount.ToString();
                txtOutputChannels.Text = App._vgpEngine.AsioOutputChannelCount.ToString();
                txtInputLatency.Text = App._vgpEngine.AsioInputLatency.ToString() + " ms";
                txtOutputLatency.Text = App._vgpEngine.AsioOutputLatency.ToString() + " ms";

                // Populate sample rates and select the one already in use
                cbSampleRate.Items.Clear();
                // Each configured rate appears only if the engine's check accepts it, so the list
                // can be shorter than the setting or empty.
                for (int i = 0; i < supportedSampleRates.Count; i++)
                {
                    if (App._vgpEngine.AsioCheckSampleRate(double.Parse(supportedSampleRates[i], CultureInfo.InvariantCulture) * 1000.0))
                    {
                        // Items hold Hz written in the current culture;
                        // `cbSampleRate_SelectionChanged` parses them back with the same culture.
                        cbSampleRate.Items.Add((double.Parse(supportedSampleRates[i], CultureInfo.InvariantCulture) * 1000.0).ToString());
                        // Exact double comparison: "48" gives 48000.0, which matches only if the
                        // engine reports exactly 48000.0.
                        if (App._vgpEngine.AsioSampleRate == (double.Parse(supportedSampleRates[i], CultureInfo.InvariantCulture) * 1000.0))
                        {
                            cbSampleRate.SelectedIndex = cbSampleRate.Items.Count - 1;
                            // The rate in use is written back to settings; it is saved where a
                            // rate or a driver is chosen.
                            Settings.Default.ASIOSampleRate = double.Parse(supportedSampleRates[i], CultureInfo.InvariantCulture) * 1000.0;
                        }
                    }
                }

                _updating = false;
            }

        }

        private void cbSampleRate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_updating)
            {
                if (App._vgpEngine.Initialized)
                {
                    // The rate is sent to the engine only when it is initialized; the stats and
                    // settings are refreshed and saved either way.
                    App._vgpEngine.AsioSampleRate = double.Parse(cbSampleRate.SelectedItem.ToString());
                }
                UpdateStats();
                Settings.Default.Save();
            }
        }

        private void btnControlPanel_Click(object sender, RoutedEventArgs e)
        {
            App._vgpEngine.AsioShowControlPanel();
        }

        private void cbAsioDrivers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_updating)
            {
                // Restarts the engine only when the selection differs from the stored driver
                // setting.
                if (Settings.Default.ASIODriver != App._vgpEngine.AsioDrivers[cbAsioDrivers.SelectedIndex])
                {
                    // The engine is stopped before the driver is changed, and then started again
                    // on the new one.
                    App._vgpEngine.Stop();
                    try
                    {
                        App._vgpEngine.AsioCurrentDriver =
                            App._vgpEngine.AsioDrivers[cbAsioDrivers.SelectedIndex];
                        App._vgpEngine.Start(_channelMap);
                    }
                    catch (TORVORIX.VGPEngine.VGPEngineException ex)
                    {
                        // A failed switch or start is reported to the user; the handler then goes
                        // on to refresh and save.
                        VGPMessageBox mb = new VGPMessageBox();

                        mb.ShowDialog(this,
                            Properties.Resources.VGPE_UNABLE_TO_START_ENGINE + "\r\n" + ex.Message,
                            Properties.Resources.VGPE_MB_ERROR_TITLE,
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }

                UpdateStats();

                // The chosen name is saved even when starting the engine failed, so the next load
                // selects it again.
                Settings.Default.ASIODriver = cbAsioDrivers.Items[cbAsioDrivers.SelectedIndex].ToString();
                Settings.Default.Save();
            }
        }
    }
}
