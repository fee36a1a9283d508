using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZENLAVO.SelvoLin.Models;
using ZENLAVO.SelvoLin.Services;

namespace ZENLAVO.SelvoLin.GUI
{
    /// <summary>
    /// GUI for the Admin version of the app.
    /// </summary>
    public partial class Admin : Window
    {
        #region Private Variables
        private Configuration Configuration;
        private ProcessServices Process;
        #endregion

        #region Public Variables
        internal AppState State { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor taking the app configuration.
        /// </summary>
        /// <param name="configuration"></param>
        internal Admin(Configuration configuration)
        {
            // Controls must exist before State, FillGUI or focus use them.
            InitializeComponent();
            State = AppState.Started;

            Configuration = configuration;
            FillGUI();

            // Built after FillGUI, so filling the lists never depends on the process service.
            Process = new ProcessServices(new GUIProxy(this), configuration);
            cbDevices.Focus();
        }
        #endregion

        #region GUI Methods
        /// <summary>
        /// Disable all controls in the GUI.
        /// </summary>
        internal void DisableControls()
        {
            cbDevices.IsEnabled = false;
            cbWims.IsEnabled = false;
            ckbCustom.IsEnabled = false;
            btnAction.IsEnabled = false;
        }

        /// <summary>
        /// Enable all controls in the GUI.
        /// </summary>
        internal void EnableControls()
        {
            cbDevices.IsEnabled = true;
            cbWims.IsEnabled = true;
            ckbCustom.IsEnabled = true;
            btnAction.IsEnabled = true;
        }
        #endregion

        #region Local Methods
        /// <summary>
        /// Fill the GUI with the data in the configuration file.
        /// </summary>
        private void FillGUI()
        {
            foreach (Device device in Configuration.DiscoveredDevices)
            {
                // The item index mirrors DiscoveredDevices, which the click handler relies on.
                cbDevices.Items.Add(device.Model);
            }

            foreach (KeyValuePair<Enum, String> wim in Configuration.WIMVersions)
            {
                // The key goes last in parentheses so the click handler can parse it back to a
                // WIMType.
                String displayWim = String.Format("{0} ({1})", wim.Value, wim.Key);
                cbWims.Items.Add(displayWim);
            }
        }

        /// <summary>
        /// Close the app if updating is done,
        /// or, ask permission before starting the process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // Fresh helper per click; it holds no state between clicks.
            AppServices app = new AppServices();

            // If everything was done, close the app.
            if (State.Equals(AppState.Done))
            {
                // After completion the button acts as an exit, so no further checks run.
                Close();
                return;
            }

            // Check if a device was selected.
            if (cbDevices.SelectedIndex == -1)
            {
                String message = "A device hasn't been selected.\n" +
                    "Please, select one and try again";
                app.ShowInfoMessage(this, message, "No device selected");
                return;
            }

            // Set the variable that will be used in the process.
            Process.Device = Configuration.DiscoveredDevices[cbDevices.SelectedIndex];

            // Check if a non-custom wim was specified.
            if (cbWims.IsEditable == false)
            {
                if (cbWims.SelectedIndex == -1)
                {
                    String message = "A WIM version hasn't been selected.\n" +
                        "Please, select one and try again";
                    app.ShowInfoMessage(this, message, "Missing WIM version");
                    return;
                }

                // Takes the last space-separated word of the text, e.g. "21 H2 (Beta)" gives
                // "Beta", as FillGUI puts the key last.
                WIMType chosenWIM;
                String[] words = cbWims.Text.Split(' ');
                if (Enum.TryParse(words[words.Length - 1].Replace("(", "").Replace(")", ""), out chosenWIM) == false)
                {
                    String message = "Could not enumerate the selected WIM.";
                    app.ShowErrorMessage(this, message, "SelvoLin Installer");
                    return;
                }

                // Set the WIM to the chosen one.
                Process.WIM = chosenWIM;
            }

            // Check if the user wants to use a custom WIM URL
            if (cbWims.IsEditable)
            {
                // In custom mode the typed text itself is the WIM value, so only emptiness is
                // checked.
                if (String.IsNullOrEmpty(cbWims.Text))
                {
                    String message = "A WIM version hasn't been specified.\n" +
                        "Please, type in a value and try again";
                    app.ShowInfoMessage(this, message, "Missing WIM version");
                    return;
                }

                // Add custom WIM URL to the configuration and set it as the WIM
                Configuration.WIMVersions[WIMType.Custom] = cbWims.Text;
                Process.WIM = WIMType.Custom;
            }

            // Warn the user before proceeding.
            if (Process.StartProcessWarning(this) == false)
            {
                return;
            }

            // Disable all GUI controls.
            DisableControls();

            // Start the process.
            Process.StartProcess();
        }

        /// <summary>
        /// Custom mode turns the list into free text; clearing first keeps a listed entry from
        /// being read as custom input.
        /// </summary>
        private void CkbCustom_Checked(object sender, RoutedEventArgs e)
        {
            cbWims.Text = "";
            cbWims.SelectedIndex = -1;
            cbWims.IsTextSearchEnabled = false;
            cbWims.IsEditable = true;
        }

        /// <summary>
        /// Clears typed text so it is not taken as a list selection.
        /// </summary>
        private void CkbCustom_Unchecked(object sender, RoutedEventArgs e)
        {
            cbWims.Text = "";
            cbWims.SelectedIndex = -1;
            cbWims.IsTextSearchEnabled = true;
            cbWims.IsEditable = false;
        }

        private void frmAdmin_Closing(object sender, CancelEventArgs e)
        {
            // The process service decides, from the current state, whether closing is cancelled.
            e.Cancel = Process.TerminateApp(State);
        }
        #endregion
    }
}
