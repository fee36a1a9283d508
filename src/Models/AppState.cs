using System;

namespace ZENLAVO.SelvoLin.Models
{
    /// <summary>
    /// Enum used to share the state of the app with others.
    /// </summary>
    enum AppState : int
    {
        /// <summary>
        /// The members up to TweakingSystem name steps in order; Started, InProgress and Done are
        /// the window states.
        /// </summary>
        CheckWindowsVersion,
        KillOtherInstancesOfApp,
        SetExecutionType,
        SetDataFolder,
        LoadLocalConfigs,
        CheckForUpdates,
        LoadRemoteConfigs,
        CleanDataFolder,
        DiscoverDevices,
        PreparingWIM,
        DownloadingUnattended,
        PreparingDevice,
        ApplyingImage,
        FinalizingDevice,
        TweakingSystem,
        /// <summary>
        /// Set by both windows at start; Done turns the action button into a close button.
        /// </summary>
        Started,
        InProgress,
        Done
    }
}
