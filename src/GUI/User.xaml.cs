using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZENLAVO.SelvoLin.Models;
using ZENLAVO.SelvoLin.Services;

namespace ZENLAVO.SelvoLin.GUI
{
    /// <summary>
    /// GUI for the User version of the app.
    /// </summary>
    public partial class User : Window
    {
        #region Private Variables
        private ProcessServices Process;
        #endregion

        #region Public Variables
        internal AppState State { get; set; }
        #endregion

        #region Default Constructor
        /// <summary>
        /// Expects at least one discovered device; an empty list throws on the index below.
        /// </summary>
        internal User(Configuration configuration)
        {
            InitializeComponent();
            State = AppState.Started;

            Process = new ProcessServices(new GUIProxy(this), configuration)
            {
                Device = configuration.DiscoveredDevices[0],
                WIM = WIMType.Release
            };
            // Runs after Process is set, since the label reads Process.Device.
            FillGUI();
            btnAction.Focus();
        }
        #endregion

        #region GUI Methods
        /// <summary>
        /// Disable all controls in the GUI.
        /// </summary>
        internal void DisableControls()
        {
            btnAction.IsEnabled = false;
        }

        /// <summary>
        /// Enable all controls in the GUI.
        /// </summary>
        internal void EnableControls()
        {
            btnAction.IsEnabled = true;
        }
        #endregion

        #region Local Methods
        /// <summary>
        /// Fill the GUI with the available data.
        /// </summary>
        private void FillGUI()
        {
            lblDeviceName.Content = Process.Device.Model;
        }

        /// <summary>
        /// Close the app if updating is done,
        /// or, ask permission before starting the process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnAction_Click(object sender, RoutedEventArgs e)
        {
            // If everything was done, close the app.
            if (State.Equals(AppState.Done))
            {
                // After completion the button acts as an exit.
                Close();
                return;
            }

            // Warn the user before proceeding.
            if (Process.StartProcessWarning(this) == false)
            {
                return;
            }

            // The button stays off so the process cannot start twice.
            DisableControls();

            // Start the process.
            Process.StartProcess();
        }

        private void frmUser_Closing(object sender, CancelEventArgs e)
        {
            // The process service decides, from the current state, whether closing is cancelled.
            e.Cancel = Process.TerminateApp(State);
        }
        #endregion
    }
}
