/*
 * Holds app settings and discovered devices; the Admin window reads them and writes custom WIM
 * URLs into WIMVersions.
 */
using System;
using System.Collections.Generic;

namespace ZENLAVO.SelvoLin.Models
{
    class Configuration
    {
        #region Public Properties
        internal bool IsAdmin { get; set; }

        internal bool AllowAllDevices { get; set; }

        internal String DataFolder { get; set; }

        internal String RemoteConfigURL { get; set; }

        /// <summary>
        /// Admin shows each entry as value then key in parentheses, and parses the key back as a
        /// WIMType.
        /// </summary>
        internal Dictionary<Enum, String> WIMVersions { get; set; }

        internal List<String> AllowedDevices { get; set; }

        internal Version LatestVersion { get; set; }

        internal List<Device> DiscoveredDevices { get; set; }

        internal String DownloadServer { get; set; }

        #endregion
        internal bool dev;
    }
}
