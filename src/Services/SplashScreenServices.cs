/*
 * Runs the startup checks on a BackgroundWorker as soon as it is constructed. It checks the
 * Windows version and other instances, sets the execution type and data folder, loads local and
 * remote configuration, checks for updates, cleans the data folder and discovers devices, all
 * written into one Configuration. As in the install sequence, each step records State before
 * running, so HandleException can pick a retry point and the same worker is rerun from there. On
 * success the process window is opened with the filled Configuration; on a final failure the start
 * screen closes.
 */
using System;
using System.ComponentModel;
using ZENLAVO.SelvoLin.GUI;
using System.Windows;
using System.Diagnostics;
using ZENLAVO.SelvoLin.Models;

namespace ZENLAVO.SelvoLin.Services
{
    class SplashScreenServices
    {
        /// <summary>
        /// Created here and filled in step by step by the worker, then handed to the process window
        /// on completion.
        /// </summary>
        private Configuration Configuration;
        private Exception GlobalException;
        private StartScreen Start;
        /// <summary>
        /// Starts at CheckWindowsVersion and is kept across retries, so a rerun re-enters the
        /// switch at the step HandleException chose.
        /// </summary>
        private AppState State;

        private BackgroundWorker Worker;

        /// <summary>
        /// The worker starts before the constructor returns, so start's lblStatus and ProgressBar
        /// must already exist to receive updates on this thread's context.
        /// </summary>
        internal SplashScreenServices(StartScreen start)
        {
            Start = start;
            Configuration = new Configuration();
            State = AppState.CheckWindowsVersion;
            InitWorker();
        }

        private void InitWorker()
        {
            Worker = new BackgroundWorker();
            Worker.WorkerReportsProgress = true;
            Worker.DoWork += Worker_DoWork;
            Worker.ProgressChanged += Worker_ProgressChanged;
            Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Enters the switch at State and falls through each later step with goto case. State
        /// becomes Done only after device discovery succeeds, and only then is Completed reported.
        /// Any exception is stored and reported as ThrowException.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            AppServices app = new AppServices();
            DataFolderServices dataFolders = new DataFolderServices();
            DeviceServices devices = new DeviceServices();
            SystemServices system = new SystemServices();

            // The bar stays indeterminate for the whole startup; nothing in this sequence switches
            // it back.
            Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
            
            try
            {
                switch (State)
                {
                    case AppState.CheckWindowsVersion:
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        system.CheckWindowsVersion();
                        goto case AppState.KillOtherInstancesOfApp;
                    case AppState.KillOtherInstancesOfApp:
                        State = AppState.KillOtherInstancesOfApp;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        system.LookForOtherInstancesOfApp();
                        goto case AppState.SetExecutionType;
                    case AppState.SetExecutionType:
                        State = AppState.SetExecutionType;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        app.SetExecutionType(Configuration);
                        goto case AppState.SetDataFolder;
                    case AppState.SetDataFolder:
                        State = AppState.SetDataFolder;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        dataFolders.SetDataFolder(Configuration);
                        goto case AppState.LoadLocalConfigs;
                    case AppState.LoadLocalConfigs:
                        State = AppState.LoadLocalConfigs;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        app.LoadLocalConfigs(Configuration);
                        goto case AppState.LoadRemoteConfigs;
                    case AppState.LoadRemoteConfigs:
                        State = AppState.LoadRemoteConfigs;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        app.LoadRemoteConfigs(Configuration);
                        goto case AppState.CheckForUpdates;
                    case AppState.CheckForUpdates:
                        State = AppState.CheckForUpdates;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        app.CheckForUpdates(Configuration);
                        goto case AppState.CleanDataFolder;
                    case AppState.CleanDataFolder:
                        State = AppState.CleanDataFolder;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        dataFolders.Clean(Configuration.DataFolder);
                        // Invalid WIM files are removed only when IsAdmin is false; admin runs
                        // keep every WIM in the data folder.
                        if (!Configuration.IsAdmin)
                        {
                            dataFolders.RemoveInvalidWIMFiles(Configuration);
                        }
                        goto case AppState.DiscoverDevices;
                    case AppState.DiscoverDevices:
                        State = AppState.DiscoverDevices;
                        Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                        devices.DiscoverDevices(Configuration);
                        State = AppState.Done;
                        break;
                    default:
                        throw new Exception(
                            "Invalid process state. This should be\nreported to the developers."
                        );
                }
                if (State.Equals(AppState.Done))
                {
                    Worker.ReportProgress((int)EventCode.Completed);
                }
            }
            catch (Exception ex)
            {
                GlobalException = ex;
                Worker.ReportProgress((int)EventCode.ThrowException);
            }
        }

        /// <summary>
        /// Progress values here are read only as EventCode commands; a value matching no handled
        /// code does nothing.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            EventCode code = (EventCode)e.ProgressPercentage;
            string userState = e.UserState?.ToString();
            
            switch (code)
            {
                case EventCode.Completed:
                    // Hands the filled Configuration to the process window once every startup step
                    // has passed.
                    new AppServices().OpenProcessWindow(Start, Configuration);
                    break;
                case EventCode.UpdateMessage:
                    if (!string.IsNullOrEmpty(userState))
                    {
                        Start.lblStatus.Content = userState;
                    }
                    break;
                case EventCode.ProgressbarIndeterminate:
                    Start.ProgressBar.IsIndeterminate = true;
                    break;
                case EventCode.ProgressbarNormal:
                    Start.ProgressBar.IsIndeterminate = false;
                    break;
                case EventCode.ThrowException:
                    bool retry = HandleException();
                    if (retry)
                    {
                        // Reruns the same worker from the State that HandleException left.
                        Worker.RunWorkerAsync();
                    }
                    else
                    {
                        // Closing the start screen is the outcome of any failure that is not
                        // retried.
                        Start.Close();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns whether to rerun, based on the failed step and exception type. Another instance,
        /// on Yes, kills the other copies and resumes at SetExecutionType, skipping the instance
        /// check. Device discovery, on Yes, clears earlier results and rediscovers. The update
        /// check warns, opens the setup package address and returns false. Anything else, including
        /// non-retryable exceptions at these steps, shows an error and returns false.
        /// </summary>
        internal bool HandleException()
        {
            AppServices app = new AppServices();
            SystemServices system = new SystemServices();
            
            bool retry = false;
            
            string state = StateToString(State);
            
            switch (State)
            {
                case AppState.KillOtherInstancesOfApp:
                    if (GlobalException is RetryableOperationException)
                    {
                        var response = app.ShowRetryMessage(Start, GlobalException.Message, state);
                        if (response.Equals(MessageBoxResult.Yes))
                        {
                            // The other copies are killed here on the UI thread, and the rerun
                            // starts after the instance check so it is not repeated.
                            system.KillOtherInstancesOfApp();
                            State = AppState.SetExecutionType;
                            retry = true;
                        }
                        return retry;
                    }
                    goto default;
                case AppState.DiscoverDevices:
                    if (GlobalException is RetryableOperationException)
                    {
                        var response = app.ShowRetryMessage(Start, GlobalException.Message, state);
                        if (response.Equals(MessageBoxResult.Yes))
                        {
                            // Clears results from the failed pass so rediscovery starts from an
                            // empty list.
                            Configuration.DiscoveredDevices.Clear();
                            State = AppState.DiscoverDevices;
                            retry = true;
                        }
                        return retry;
                    }
                    goto default;
                case AppState.CheckForUpdates:
                    if (GlobalException is RetryableOperationException)
                    {
                        app.ShowWarningMessage(Start, GlobalException.Message, state);
                        // Passes the setup package address on DownloadServer to Process.Start, and
                        // still returns false, so the start screen closes.
                        Process.Start(Configuration.DownloadServer + "SelvoLin-Setup.msi");
                        return retry;
                    }
                    goto default;
                default:
                    app.ShowErrorMessage(Start, GlobalException.Message, state);
                    break;
            }
            return retry;
        }

        /// <summary>
        /// Maps a startup step to its status text; unlisted values keep "No state".
        /// </summary>
        private string StateToString(AppState state)
        {
            string msg = "No state";
            switch (state)
            {
                case AppState.CheckWindowsVersion:
                    msg = "Checking Windows version";
                    break;
                case AppState.KillOtherInstancesOfApp:
                    msg = "Closing other instances of the app";
                    break;
                case AppState.SetExecutionType:
                    msg = "Setting execution type";
                    break;
                case AppState.SetDataFolder:
                    msg = "Setting data folder";
                    break;
                case AppState.LoadLocalConfigs:
                    msg = "Loading local configuration";
                    break;
                case AppState.LoadRemoteConfigs:
                    msg = "Loading remote configuration";
                    break;
                case AppState.CheckForUpdates:
                    msg = "Checking for updates";
                    break;
                case AppState.CleanDataFolder:
                    msg = "Removing unnecessary files";
                    break;
                case AppState.DiscoverDevices:
                    msg = "Discovering system devices";
                    break;
                case AppState.Done:
                    msg = "The process completed successfully";
                    break;
                default:
                    break;
            }
            return msg;
        }
    }
}
