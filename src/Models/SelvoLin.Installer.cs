using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using ZENLAVO.SelvoLin.Models;
using ZENLAVO.SelvoLin.Services;

namespace ZENLAVO.SelvoLin.Models {

	class Configurations {
		internal static bool IsAdmin { get; set; }
		internal static bool AllowAllDevices { get; set; }
		internal static bool dev = false;

		internal static string DataFolder { get; set; }

		internal static string RemoteConfigURL { get; set; }
		internal static int LatestVersion { get; set; }
		internal static string DownloadServer { get; set; }

		/// <summary>
		/// The dictionary is keyed by enum values, and the WIM combo is filled from it. The Custom
		/// key is added only when a custom WIM is submitted.
		/// </summary>
		internal static Dictionary<Enum, string> WIMVersions = new Dictionary<Enum, string>();

		internal static List<string> AllowedDevices = new List<string>();
		internal static List<Device> DiscoveredDevices = new List<Device>();

	}

	enum ProcessState {
		PreppingWIM,
		DownloadingUnattended,
		PreppingDevice,
		ApplyingImage,
		FinalizingDevice,
		TweakingSystem,
		Done,
		Cancelled,
		OK,
		Exception
	}

	enum SplashScreenState {
		CheckingWindowsVersion,
		KillOtherInstancesOfApp,
		SetExecutionType,
		SetDataFolder,
		LoadLocalConfigs,
		CheckForUpdates,
		LoadRemoteConfigs,
		CleanDataFolder,
		DiscoverDevices,
		Done,
	}
}

namespace ZENLAVO.SelvoLin {

    /// <summary>
    /// Clase Admin
    /// </summary>
    public partial class Admin : Window {

		private BackgroundWorker Worker;
		private bool completed;

		public Admin() {
			InitializeComponent();

			//Cargar los dipositivos en el combo
			AppServices.FeedComboBox(this.cbDevices, Configurations.DiscoveredDevices);

			//Cargar las versiones de WIM en el combo
			AppServices.FeedComboBox(this.cbWims, Configurations.WIMVersions);

			//Tracker showing if we can close the app
			this.completed = false;

			//Set focus no the combobox
			this.cbDevices.Focus();

		}

		private void BtnAction_Click(object sender, RoutedEventArgs e) {

			//Let's check if we are done with the good initiative
			if (this.completed) {
				this.Close();
				return;
			}

			//Check if we selected a device
			if (this.cbDevices.SelectedIndex == -1) {
				String info = "A device hasn't been selected.\nPlease, select one and try again";
				AppServices.ShowInfoMessage(this, info, "No device selected");
				return;
			}

			//Set Device
			ProcessServices.Device = Configurations.DiscoveredDevices[this.cbDevices.SelectedIndex];

			#region WIM

			//Check if we must use a custom WIM
			if (!this.cbWims.IsEditable) {

				//Check if we selected a WIM
				if (this.cbWims.SelectedIndex == -1) {
					String info = "A WIM version hasn't been selected.\nPlease, select one and try again";
					AppServices.ShowInfoMessage(this, info, "Missing WIM version");
					return;
				}

				//Set the WIM
				ProcessServices.WIM = (WIMType) this.cbWims.SelectedIndex;
			}

			//Check if we must use a custom WIM
			if (this.cbWims.IsEditable) {

				//Check if we selected a WIM
				if (String.IsNullOrEmpty(this.cbWims.Text)) {
					String info = "A WIM version hasn't been specified.\nPlease, specify one and try again";
					AppServices.ShowInfoMessage(this, info, "Missing WIM version");
					return;
				}

				//Add the text to the dictionary
				Configurations.WIMVersions[WIMType.Custom] = this.cbWims.Text;

				//Set the WIM
				ProcessServices.WIM = WIMType.Custom;
			}

			#endregion

			//Let's make the process
			if (ProcessServices.StartProcessWarning(this)) {
				//Init worker
				InitWorker();
				//Disable Controls
				DisableControls();
			}
		}

		private void InitWorker() {
			Worker = new BackgroundWorker();
			Worker.WorkerReportsProgress = true;
			Worker.DoWork += Worker_DoWork;
			Worker.ProgressChanged += Worker_ProgressChanged;
			// ProgressChanged is raised on the thread that started the worker, which is the UI
			// thread here, so those handlers can update controls directly.
			Worker.RunWorkerAsync();
		}

		private void Worker_DoWork(object sender, DoWorkEventArgs e) {
			ProcessServices.StartProcess(sender as BackgroundWorker);
		}

		private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {

			int progress = e.ProgressPercentage;
			string message = e.UserState?.ToString();

			// Negative progress values are control signals from the worker, not percentages: -1
			// sets the status text, -2 and -4 switch the bar into and out of indeterminate mode,
			// -3 reports an exception and -5 reports that the install finished. Any other value is
			// a percentage for the bar.
			switch (progress) {
				case -1:
					//Show message
					if (!string.IsNullOrEmpty(message)) {
						this.lblStatus.Content = message;
					}
					break;
				case -2:
					//Set intermediate operation in progress bar
					this.ProgressBar.IsIndeterminate = true;
					break;
				case -3:
					//Exception handling
					if (ProcessServices.HandleException(this)) {
						// When HandleException returns true, the whole StartProcess runs again
						// from the beginning on the same worker.
						Worker.RunWorkerAsync();
					} else {
						// When the process is not retried, it stops here, and the button changes
						// to Close instead of starting another run.
						this.completed = true;
						this.btnAction.Content = "Close";
						EnableControls();
					}
					break;
				case -4:
					//Remove intermediate operation in progress bar
					this.ProgressBar.IsIndeterminate = false;
					this.ProgressBar.Value = 0;
					break;
				case -5:
					//Remove Temp Files
					DataFolderServices.RemoveTempFiles();
					//Remove xml files
					DataFolderServices.RemoveXmlFiles();
					//Show message
					AppServices.ShowInfoMessage(this, message, "SelvoLin Installer");
					//Set completed true to close the app
					this.completed = true;
					this.btnAction.Content = "Close";
					EnableControls();
					break;
				default:
					//Update progress
					this.ProgressBar.Value = progress;
					//Update message
					if (!string.IsNullOrEmpty(message)) {
						this.lblStatus.Content = message;
					}
					break;
			}

		}

		private void DisableControls() {
			this.cbDevices.IsEnabled = false;
			this.cbWims.IsEnabled = false;
			this.ckbCustom.IsEnabled = false;
			this.btnAction.IsEnabled = false;
		}

		private void EnableControls() {
			this.cbDevices.IsEnabled = true;
			this.cbWims.IsEnabled = true;
			this.ckbCustom.IsEnabled = true;
			this.btnAction.IsEnabled = true;
		}

		private void CkbCustom_Checked(object sender, RoutedEventArgs e) {
			// Text and selection are cleared so that a value picked in one mode does not carry
			// over into the other mode's validation.
			this.cbWims.Text = "";
			this.cbWims.SelectedIndex = -1;
			// Text search is turned off while the combo is editable, so typing a custom name does
			// not autocomplete to an existing version.
			this.cbWims.IsTextSearchEnabled = false;
			this.cbWims.IsEditable = true;
		}

		private void CkbCustom_Unchecked(object sender, RoutedEventArgs e) {
			this.cbWims.Text = "";
			this.cbWims.SelectedIndex = -1;
			this.cbWims.IsTextSearchEnabled = true;
			this.cbWims.IsEditable = false;
		}
	}
}

namespace ZENLAVO.SelvoLin {

    /// <summary>
    /// Clase User
    /// </summary>
    public partial class User : Window {

		private BackgroundWorker Worker;
		private bool completed;

		public User() {
			InitializeComponent();
			// ProcessServices.Device must already be set before this window is built, because
			// ordinary users get no device choice here.
			this.lblDeviceName.Content = ProcessServices.Device.Model;
			
			//Tracker showing if we can close the app
			this.completed = false;

			//Set focus on the action button
			this.btnAction.Focus();
		}

		private void BtnAction_Click(object sender, RoutedEventArgs e) {

			//Let's check if we are done with the good initiative
			if (this.completed) {
				this.Close();
				return;
			}

			//Let's make the process
			if (ProcessServices.StartProcessWarning(this)) {
				//Init worker
				InitWorker();

				//Disable Controls
				this.btnAction.IsEnabled = false;
			}
		}

		private void InitWorker() {
			Worker = new BackgroundWorker();
			Worker.WorkerReportsProgress = true;
			Worker.DoWork += Worker_DoWork;
			Worker.ProgressChanged += Worker_ProgressChanged;
			Worker.RunWorkerAsync();
		}

		private void Worker_DoWork(object sender, DoWorkEventArgs e) {
			ProcessServices.StartProcess(sender as BackgroundWorker);
		}

		private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {

			int progress = e.ProgressPercentage;
			string message = e.UserState?.ToString();

			switch (progress) {
				case -1:
					//Show message
					if (!string.IsNullOrEmpty(message)) {
						this.lblStatus.Content = message;
					}
					break;
				case -2:
					//Set intermediate operation in progress bar
					this.ProgressBar.IsIndeterminate = true;
					break;
				case -3:
					//Exception handling
					if (ProcessServices.HandleException(this)) {
						Worker.RunWorkerAsync();
					} else {
						this.completed = true;
						this.btnAction.Content = "Close";
						this.btnAction.IsEnabled = true;
					}
					break;
				case -4:
					//Remove intermediate operation in progress bar
					this.ProgressBar.IsIndeterminate = false;
					this.ProgressBar.Value = 0;
					break;
				case -5:
					//Remove Temp Files
					DataFolderServices.RemoveTempFiles();
					//Remove xml files
					DataFolderServices.RemoveXmlFiles();
					//Show message
					AppServices.ShowInfoMessage(this, message, "SelvoLin Installer");
					//Set completed true to close the app
					this.completed = true;
					this.btnAction.Content = "Close";
					this.btnAction.IsEnabled = true;
					break;
				default:
					//Update progress
					this.ProgressBar.Value = progress;
					//Update message
					if (!string.IsNullOrEmpty(message)) {
						this.lblStatus.Content = message;
					}
					break;
			}

		}
	}
}

namespace ZENLAVO.SelvoLin {

    /// <summary>
    /// Clase SplashScreen
    /// </summary>
	public partial class SplashScreen : Window {

		private BackgroundWorker Worker;

		public SplashScreen() {
			InitializeComponent();
		}

		/// <summary>
		/// The worker starts only after the splash content has been drawn, so its first status
		/// messages are visible.
		/// </summary>
		private void FrmSplashScreen_ContentRendered(object sender, EventArgs e) {
			//Init worker
			InitWorker();
		}

		#region Worker

		private void InitWorker() {
			Worker = new BackgroundWorker();
			Worker.WorkerReportsProgress = true;
			Worker.DoWork += Worker_DoWork;
			Worker.ProgressChanged += Worker_ProgressChanged;
			Worker.RunWorkerAsync();
		}

		private void Worker_DoWork(object sender, DoWorkEventArgs e) {
			SplashScreenServices.StartSplashScreenProcess(sender as BackgroundWorker);
		}

		private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
		
			int progress = e.ProgressPercentage;
			string message = e.UserState?.ToString();
		
			switch (progress) {
				case -1:
					//Show message
					if (!string.IsNullOrEmpty(message)) {
						this.lblStatus.Content = message;
					}
					break;
				case -2:
					//Set intermediate operation in progress bar
					this.ProgressBar.IsIndeterminate = true;
					break;
				case -3:
					//Exception handling
					if (SplashScreenServices.HandleException(this)) {
						Worker.RunWorkerAsync();
					} else {
						this.Close();
					}
					break;
				case -4:
					//Remove intermediate operation in progress bar
					this.ProgressBar.IsIndeterminate = false;
					break;
				// On the -5 signal the splash chooses and opens the next window itself, and the -4
				// signal here leaves the bar value unchanged.
				case -5:
					//Open appropriate window
					AppServices.OpenProcessWindow(this);
					break;
				default:
					break;
			}

		}

		#endregion Worker
	}
}
