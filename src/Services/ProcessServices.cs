/*
 * Runs the install sequence for one chosen disk on a BackgroundWorker. The steps are: fetch and
 * check the WIM, download Unattend.xml, wipe and partition the disk, apply the image and extra
 * files, unmount, and, for non-admin runs, change host power and Windows To Go settings. The
 * worker thread sends ReportProgress calls whose percentage is either an EventCode command or a
 * real percentage, and Worker_ProgressChanged turns these into GUIProxy calls. State survives
 * between runs, so after a failure HandleException can move it and StartProcess resumes the chain
 * from that step. Device and WIM must be set before StartProcessWarning or StartProcess is called.
 */
using ZENLAVO.SelvoLin.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ZENLAVO.SelvoLin.Services
{
    class ProcessServices
    {
        private GUIProxy GUI;
        private Configuration Configuration;
        internal Device Device { set; get; }
        internal WIMType WIM { set; get; }
        /// <summary>
        /// The step the worker is at. It starts at PreparingWIM and is kept across runs, so a retry
        /// re-enters Worker_DoWork's switch at whatever value HandleException leaves here.
        /// </summary>
        private AppState State;
        /// <summary>
        /// Replaced by a new instance on every StartProcess call, including retries.
        /// </summary>
        private BackgroundWorker Worker;
        /// <summary>
        /// Carries a failure from the worker thread to the progress handler, because the
        /// ThrowException report itself sends no payload; HandleException reads it.
        /// </summary>
        private Exception GlobalException;

        internal ProcessServices(GUIProxy gui, Configuration configuration)
        {
            GUI = gui;
            Configuration = configuration;
            State = AppState.PreparingWIM;
        }

        /// <summary>
        /// Shows a modal Yes/No warning over caller naming the disk number and model, and returns
        /// true only for Yes. Device must already be set, or building the message throws
        /// NullReferenceException.
        /// </summary>
        internal bool StartProcessWarning(Window caller)
        {
            string caption = "Attention";
            string msg =
                "The application will erase all data on:\n" +
                $"Disk {Device.DiskNumber} \"{Device.Model}\".\n" +
                $"Are you sure you want to continue?";
            MessageBoxButton btns = MessageBoxButton.YesNo;
            MessageBoxImage img = MessageBoxImage.Warning;
            return MessageBox
                .Show(caller, msg, caption, btns, img)
                .Equals(MessageBoxResult.Yes);
        }

        /// <summary>
        /// Each call builds a fresh worker and runs Worker_DoWork from the current State. Progress
        /// events are raised through the synchronization context captured by RunWorkerAsync, which
        /// is the UI thread when called from the window or from the progress handler.
        /// </summary>
        internal void StartProcess()
        {
            Worker = new BackgroundWorker();
            Worker.WorkerReportsProgress = true;
            Worker.DoWork += Worker_DoWork;
            Worker.ProgressChanged += Worker_ProgressChanged;
            Worker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread. The switch is entered at State and each case jumps to the
        /// next with goto case, so a resumed run skips every step before the saved State. Each case
        /// records its own State before doing work, so an exception leaves State naming the step
        /// that failed.
        /// </summary>
        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var system = new SystemServices();
            // Sleep is blocked for the whole run, and AllowSleep is called on both the success
            // path and the catch path, on this same thread.
            system.PreventSleep();
            GUI.UpdateAppState(AppState.InProgress);
            try
            {
                switch (State)
                {
                    case AppState.PreparingWIM:
                        PrepareWIM();
                        goto case AppState.DownloadingUnattended;
                    case AppState.DownloadingUnattended:
                        State = AppState.DownloadingUnattended;
                        Worker.ReportProgress(
                            -1, 
                            StateToString(State) + ": Connecting"
                        );
                        new WebServices(Configuration).DownloadUnattendedFile(Worker);
                        goto case AppState.PreparingDevice;
                    case AppState.PreparingDevice:
                        State = AppState.PreparingDevice;
                        PrepareDevice();
                        goto case AppState.ApplyingImage;
                    case AppState.ApplyingImage:
                        State = AppState.ApplyingImage;
                        ImageDevice();
                        goto case AppState.FinalizingDevice;
                    case AppState.FinalizingDevice:
                        State = AppState.FinalizingDevice;
                        FinalizeDevice();
                        goto case AppState.TweakingSystem;
                    case AppState.TweakingSystem:
                        State = AppState.TweakingSystem;
                        // Host hibernation and Windows To Go settings are changed only when
                        // IsAdmin is false; in the admin case the completion message below tells
                        // the user these were left alone.
                        if (!Configuration.IsAdmin)
                        {
                            TweakSystem();
                        }
                        goto case AppState.Done;
                    case AppState.Done:
                        State = AppState.Done;
                        string msg = StateToString(State);
                        // The bar is set to 100 with the completion text, then the outcome and
                        // disk model are appended to the log in the data folder.
                        Worker.ReportProgress(100, msg);
                        string output = msg + "\n\tUsing: " + Device.Model;
                        new AppServices().AppendToLog(
                            Configuration.DataFolder,
                            output
                        );

                        msg = StateToString(State);
                        if (Configuration.IsAdmin)
                        {
                            msg += "\n\n" +
                            "  - System Hibernation wasn't modified by the app.\n" +
                            "  - Windows To Go startup wasn't modified by the app.";
                        }
                        // Completed carries the final message to the UI thread, where the data
                        // folder is cleaned and the message is shown.
                        Worker.ReportProgress((int)EventCode.Completed, msg);

                        break;
                    default:
                        throw new Exception("Invalid process step");
                }
                system.AllowSleep();
            }
            catch (Exception ex)
            {
                // The worker ends after this report; the UI-thread handler decides whether to
                // start a new worker from the State left here.
                system.AllowSleep();
                GlobalException = ex;
                Worker.ReportProgress((int)EventCode.ThrowException);
            }
        }

        /// <summary>
        /// Runs on the thread that started the worker. The percentage doubles as a command: values
        /// equal to an EventCode member trigger the matching UI action, and any other value is
        /// treated as a bar percentage with optional status text, as sent by WebServices during
        /// downloads.
        /// </summary>
        private void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            int percent = e.ProgressPercentage;
            string userState = e.UserState?.ToString();
            switch (percent)
            {
                case (int)EventCode.UpdateMessage:
                    if (!string.IsNullOrEmpty(userState))
                    {
                        GUI.UpdateStatusMessage(userState);
                    }
                    break;
                case (int)EventCode.ProgressbarIndeterminate:
                    GUI.ToggleProgressBarIndeterminate(true);
                    break;
                case (int)EventCode.ProgressbarNormal:
                    GUI.ToggleProgressBarIndeterminate(false);
                    break;
                case (int)EventCode.ThrowException:
                    // HandleException may move State, so when it returns true, StartProcess starts
                    // a new worker that resumes from the updated step.
                    bool retry = HandleException(GUI.GetWindow());
                    if (retry)
                    {
                        StartProcess();
                    }
                    else 
                    {
                        // On a final failure the UI is put in its finished state with a Close
                        // button and controls enabled, the same as after success.
                        GUI.UpdateAppState(AppState.Done);
                        GUI.UpdateStartButtonContent("Close");
                        GUI.ToggleControls(true);
                    }
                    break;
                case (int)EventCode.Completed:
                    // The data folder is cleaned before the completion message is shown, so this
                    // runs only after a fully successful run.
                    new DataFolderServices().Clean(Configuration.DataFolder);
                    new AppServices().ShowInfoMessage(
                        GUI.GetWindow(),
                        userState,
                        "SelvoLin Installer"
                    );
                    GUI.UpdateAppState(AppState.Done);
                    GUI.UpdateStartButtonContent("Close");
                    GUI.ToggleControls(true);
                    break;
                default:
                    // A real download percentage from WebServices or the final 100; the status
                    // text is updated only when one was sent.
                    GUI.UpdateProgressBarValue(percent);
                    if (!string.IsNullOrEmpty(userState))
                    {
                        GUI.UpdateStatusMessage(userState);
                    }
                    break;
            }
        }

        /// <summary>
        /// Downloads the selected WIM unless a local copy exists, then checks its integrity with
        /// the bar in indeterminate mode. Exceptions are rethrown without wrapping, so their type,
        /// such as RetryableOperationException, reaches HandleException, which has a PreparingWIM
        /// branch that depends on it.
        /// </summary>
        private void PrepareWIM()
        {
            try
            {
                Worker.ReportProgress((int)EventCode.UpdateMessage, StateToString(State));
                new WebServices(Configuration).DownloadWIM(
                    WIM,
                    Worker
                );
                // The integrity check reports no percentage, so the bar spins until it finishes.
                Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
                Worker.ReportProgress((int)EventCode.UpdateMessage, "Checking local WIM file integrity");
                new DataFolderServices().CheckWIMIntegrity(Configuration, WIM);
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
            }
            catch (Exception ex)
            {
                // The bar is restored before rethrowing so it is not left spinning while the error
                // dialog is shown.
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
                throw ex;
            }
        }

        /// <summary>
        /// Wipes the disk, initializes it as GPT, then creates and formats a FAT32 boot partition
        /// and an NTFS system partition, and mounts both. Each step works on the result of the one
        /// before. Any failure is rewrapped as a plain Exception with the original message, so
        /// HandleException treats it as non-retryable and shows an error.
        /// </summary>
        private void PrepareDevice()
        {
            string state = StateToString(State);
            try
            {
                var devices = new DeviceServices();
                int diskNumber = Device.DiskNumber;

                Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Cleaning");
                devices.CleanDisk(Device);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Initializing");
                // The disk is always initialized as GPT, whatever Device.PartitionStyle held.
                devices.InitDisk(Device, PartitionStyle.GPT);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Creating boot sector");
                devices.CreateBootPartition(Device);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Formatting boot sector");
                devices.FormatBootPartition(diskNumber, FileSystem.FAT32);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Creating system sector");
                devices.CreateSystemPartition(Device);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Formatting system sector");
                devices.FormatSystemPartition(diskNumber, FileSystem.NTFS);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Mounting boot sector");
                devices.MountBootPartition(Device);
                devices.MakeBootDriveLetterNonDefault(Device);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Mounting system sector");
                // Mounting the system partition gives the drive letter that ImageDevice later
                // reads from Device.SystemDriveLetter.
                devices.MountSystemPartition(Device);
                devices.MakeSystemDriveLetterNonDefault(diskNumber);

                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
            }
            catch (Exception ex)
            {
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Could not prepare the device");

                string msg = "There's been an error while preparing the device:\n"
                    + ex.Message;
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Applies the WIM version mapped from WIM to the system partition's drive letter, so
        /// PrepareDevice must have mounted it first. It then copies three embedded resources and
        /// the downloaded Unattend.xml to that drive's root, applies the policies, and makes the
        /// disk bootable. Failures become plain, non-retryable exceptions.
        /// </summary>
        private void ImageDevice()
        {
            string state = StateToString(State);
            try
            {
                var dism = new DISMServices();
                var app = new AppServices();
                string wimVersion = Configuration.WIMVersions[WIM];
                char driveLetter = Device.SystemDriveLetter;
                string fileName = "Unattend.xml";
                // Root of the system partition; for drive letter E this gives "E:\".
                string outputPath = $"{driveLetter}:\\";

                Worker.ReportProgress((int)EventCode.UpdateMessage, "Getting system image ready");
                Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
                dism.ApplyImage(Worker, Configuration.DataFolder, wimVersion, driveLetter);

                // The bar is set to indeterminate again, because ApplyImage receives the worker
                // and may have reported percentages while it ran.
                Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Copying policies");
                app.ExportResource("ZENLAVO.SelvoLin.Resources.San_Policy.xml", driveLetter);
                app.ExportResource("ZENLAVO.SelvoLin.Resources.AUTORUN.inf", driveLetter);
                app.ExportResource("ZENLAVO.SelvoLin.Resources.SelvoLinUSB.dll", driveLetter);
                // Unattend.xml is the file the DownloadingUnattended step saved into DataFolder.
                new DataFolderServices().ExportFile(fileName, Configuration.DataFolder, outputPath);
                dism.ApplyPolicies(driveLetter);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Making device bootable");
                new DeviceServices().MakeDeviceBootable(Device);
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
            }
            catch (Exception ex)
            {
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": failed");
                string msg = "There's been an error while trying to image the device:\n"
                    + ex.Message;
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Unmounts the boot partition and then the system partition. Errors are rewrapped as
        /// plain, non-retryable exceptions.
        /// </summary>
        private void FinalizeDevice()
        {
            string state = StateToString(State);
            try
            {
                var devices = new DeviceServices();
                Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Unmounting boot partition");
                devices.UnmountBootPartition(Device);

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Unmounting system partition");
                devices.UnmountSystemPartition(Device);

                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
            }
            catch (Exception ex)
            {
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Could not unmount device");
                string msg = "There's been an error while finalizing the device:\n"
                    + ex.Message;
                throw new Exception(msg);
            }
        }

        /// <summary>
        /// Disables hibernation and enables Windows To Go startup on the host. It is the only step
        /// here that converts every failure into a RetryableOperationException, which
        /// HandleException answers with a warning and a move to Done, so the retried run only logs
        /// and reports completion.
        /// </summary>
        private void TweakSystem()
        {
            string state = StateToString(State);
            try
            {
                var system = new SystemServices();
                Worker.ReportProgress((int)EventCode.ProgressbarIndeterminate);
                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Disabling system hibernation");
                system.DisableSystemHibernation();

                Worker.ReportProgress((int)EventCode.UpdateMessage, state + ": Enabling Windows To Go startup");
                system.EnableWindowsToGoStartup();
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
            }
            catch (Exception ex)
            {
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
                Worker.ReportProgress((int)EventCode.UpdateMessage, "Could not tweak the system");
                string msg = "There's been an error while tweaking the system:\n"
                    + ex.Message;
                throw new RetryableOperationException(msg);
            }
        }

        /// <summary>
        /// Returns true when the caller should cancel closing. While InProgress the user is asked
        /// to confirm; on Yes, or in any other state, KillAllSubProcesses ends the child processes
        /// and then this process itself. The ShowRetryMessage Yes answer means quit here.
        /// </summary>
        internal bool TerminateApp(AppState state)
        {
            bool cancel = false;
            if (state.Equals(AppState.InProgress))
            {
                string caption = "SelvoLin Installer";
                string msg = @"The SelvoLin creation is in progress." + "\n"
                    + "Are you sure you'd like to quit?";
                bool exit = new AppServices()
                    .ShowRetryMessage(GUI.GetWindow(), msg, caption)
                    .Equals(MessageBoxResult.Yes);
                if (exit)
                {
                    new SystemServices().KillAllSubProcesses();
                }
                else
                {
                    cancel = true;
                }
            }
            else
            {
                new SystemServices().KillAllSubProcesses();
            }
            return cancel;
        }

        /// <summary>
        /// Logs the failure with the step name and disk model, then returns whether to retry. Only
        /// RetryableOperationException retries. TweakingSystem moves to Done after a warning.
        /// PreparingWIM as admin lets the user choose: Yes deletes the WIM and fetches it again,
        /// and No keeps it and continues from DownloadingUnattended. As non-admin it warns and
        /// restarts the WIM step. Any other step rethrowing a retryable exception reruns that same
        /// step without a message. Non-retryable exceptions show an error and return false.
        /// </summary>
        internal bool HandleException(Window caller)
        {
            var app = new AppServices();
            // The step name is taken before State changes, so the log and dialogs name the step
            // that failed.
            string state = StateToString(State);
            bool retry = false;
            string msg = "Exception @ " + state + ":\n" +
                GlobalException.Message.Trim() +
                "\n\tUsing: " + Device.Model;
            app.AppendToLog(Configuration.DataFolder, msg);

            if (GlobalException is RetryableOperationException)
            {
                if (State.Equals(AppState.TweakingSystem))
                {
                    State = AppState.Done;
                    app.ShowWarningMessage(caller, GlobalException.Message, state);
                }
                else if (State.Equals(AppState.PreparingWIM))
                {
                    if (Configuration.IsAdmin)
                    {
                        if (app.ShowRetryMessage(caller, GlobalException.Message, state)
                        .Equals(MessageBoxResult.Yes))
                        {
                            new DataFolderServices()
                                .RemoveWIM(
                                    Configuration.DataFolder,
                                    Configuration.WIMVersions[WIM]
                                );
                            State = AppState.PreparingWIM;
                        }
                        else
                        {
                            // Skips PreparingWIM and continues with the WIM file already in the
                            // data folder.
                            State = AppState.DownloadingUnattended;
                        }
                    }
                    else
                    {
                        State = AppState.PreparingWIM;
                        app.ShowWarningMessage(caller, GlobalException.Message, state);
                    }
                }
                retry = true;

            }
            else
            {
                app.ShowErrorMessage(caller, GlobalException.Message, state);
            }
            return retry;
        }

        /// <summary>
        /// Maps a step to its status text; unlisted values give "Error".
        /// </summary>
        private string StateToString(AppState state)
        {
            string msg = "No state";
            switch (state)
            {
                case AppState.PreparingWIM:
                    msg = "Preparing WIM file";
                    break;
                case AppState.DownloadingUnattended:
                    msg = "Downloading unattended file";
                    break;
                case AppState.PreparingDevice:
                    msg = "Preparing device";
                    break;
                case AppState.ApplyingImage:
                    msg = "Applying image";
                    break;
                case AppState.FinalizingDevice:
                    msg = "Finalizing process";
                    break;
                case AppState.TweakingSystem:
                    msg = "Tweaking system";
                    break;
                case AppState.Done:
                    msg = "Process completed";
                    break;
                default:
                    msg = "Error";
                    break;
            }
            return msg;
        }
    }
}
