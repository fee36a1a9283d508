/*
 * Holds the startup and shared helpers the windows use, and every step writes into the same
 * Configuration object. Command-line flags set the admin options. The remote config URL comes from
 * the local settings. The remote XML supplies the WIM versions, allowed device models, download
 * server and latest version, which is then compared with the running assembly. Order matters:
 * LoadRemoteConfigs needs RemoteConfigURL and IsAdmin already set. The class also copies embedded
 * resources to a drive, appends log lines and shows modal message boxes owned by the calling
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

namespace ZENLAVO.SelvoLin.Services {

    using GUI;
    using Models;

    internal class AppServices {
        /// <summary>
        /// -allDevices only counts together with -admin, and neither flag ever resets a value that
        /// is already true.
        /// </summary>
        internal void SetExecutionType(Configuration configuration) {
            string[] args = Environment.GetCommandLineArgs();
            bool isAdmin = args.Contains("-admin");
            if(isAdmin) {
                configuration.IsAdmin = true;
                bool allowAllDevices = args.Contains("-allDevices");
                if(allowAllDevices) {
                    configuration.AllowAllDevices = true;
                }
            }
        }

        internal void LoadLocalConfigs(Configuration configuration) {
            string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
            // The path is relative, so the check looks for the .exe.config in the current working
            // directory; without it the method throws and RemoteConfigURL stays unset.
            if(File.Exists($@".\{assemblyName}.exe.config")) {
                configuration.RemoteConfigURL = Properties.Settings.Default.RemoteConfigURL;
                // In dev mode "https" becomes "http" and the public host name is swapped for a
                // fixed address; LoadRemoteConfigs applies the same rewrite to the download
                // server.
                if(configuration.dev) {
                    string url = configuration.RemoteConfigURL.Replace("https", "http");
                    url = url.Replace("installer.example", "203.0.113.10");
                    configuration.RemoteConfigURL = url;
                }
                return;
            }
            throw new Exception("The app's config file has not been found. " +
                "This could get solved by reinstalling the app.");
        }

        internal void LoadRemoteConfigs(Configuration configuration) {
            XDocument doc = XDocument.Load(configuration.RemoteConfigURL);
            // The first descendant is the document's root element. Each of the four children below
            // is required: a missing one throws the same corrupt-file message, and fields parsed
            // before it stay set on the configuration.
            XElement root = doc.Descendants().FirstOrDefault();
            string fileCorruptMsg =
                "The connection to the server was successful " +
                "but the file seems to be corrupt.";

            var element = root.Element("WIMVersions");
            if(element == null) {
                throw new Exception(fileCorruptMsg);
            }
            configuration.WIMVersions = ParseWIMVersions(element);

            element = root.Element("AllowedDevices");
            if(element == null) {
                throw new Exception(fileCorruptMsg);
            }
            // Admin and dev runs get two virtual disk model names appended, so virtual disks pass
            // the allow-list in DeviceServices.DiscoverDevices.
            bool addVirtual = configuration.IsAdmin || configuration.dev;
            configuration.AllowedDevices = ParseAllowedDevices(element, addVirtual);

            element = root.Element("DownloadServer");
            if(element == null) {
                throw new Exception(fileCorruptMsg);
            }
            configuration.DownloadServer = element.Value;
            if(configuration.dev) {
                string url = configuration.DownloadServer.Replace("https", "http");
                url = url.Replace("installer.example", "203.0.113.10");
                configuration.DownloadServer = url;
            }

            element = root.Element("LatestVersion");
            if(element == null) {
                throw new Exception(fileCorruptMsg);
            }
            // Version throws on a malformed string such as "1.x", failing the whole load.
            configuration.LatestVersion = new Version(element.Value);
        }

        /// <summary>
        /// Each WIM type is looked up as a child named after the enum, e.g. &lt;Release&gt;. The
        /// child must exist, but an empty one is left out of the dictionary, so indexing
        /// WIMVersions by that type later throws.
        /// </summary>
        private Dictionary<Enum, string> ParseWIMVersions(XElement element) {
            Enum tag;
            string element_name;
            string element_value;
            Dictionary<Enum, string> wims = new Dictionary<Enum, string>();

            tag = WIMType.Rollback;
            element_name = tag.ToString();
            element_value = element.Element(element_name).Value;
            if(!string.IsNullOrEmpty(element_value)) {
                wims.Add(tag, element_value);
            }

            tag = WIMType.Release;
            element_name = tag.ToString();
            element_value = element.Element(element_name).Value;
            if(!string.IsNullOrEmpty(element_value)) {
                wims.Add(tag, element_value);
            }

            tag = WIMType.Beta;
            element_name = tag.ToString();
            element_value = element.Element(element_name).Value;
            if(!string.IsNullOrEmpty(element_value)) {
                wims.Add(tag, element_value);
            }

            tag = WIMType.Alpha;
            element_name = tag.ToString();
            element_value = element.Element(element_name).Value;
            if(!string.IsNullOrEmpty(element_value)) {
                wims.Add(tag, element_value);
            }

            return wims;
        }

        private List<string> ParseAllowedDevices(XElement element, bool addVirtual) {
            List<string> devices = new List<string>();
            // Descendants yields every nested element, not only direct children; each text value
            // is later compared exactly with a disk's trimmed friendly name.
            foreach(var device in element.Descendants()) {
                devices.Add(device.Value);
            }

            if(addVirtual) {
                devices.Add("Microsoft Virtual Disk");
                devices.Add("Msft Virtual Disk");
            }

            return devices;
        }

        internal void CheckForUpdates(Configuration configuration) {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            Version currentAppVersion = new Version(version.Major, version.Minor, version.Build);

            bool isOutdated = currentAppVersion < configuration.LatestVersion;
            if(isOutdated) {
                throw new RetryableOperationException("There's an update available for this app.\n" +
                    "A browser will be launched to download it.");
            }
        }

        internal void OpenProcessWindow(Window caller, Configuration configuration) {
            // The admin flag alone decides which window opens; it is built from the same
            // Configuration before the caller closes.
            if(configuration.IsAdmin) {
                Admin adminWindow = new Admin(configuration);
                caller.Close();
                adminWindow.Show();
                adminWindow.Focus();
                return;
            }
            User userWindow = new User(configuration);
            caller.Close();
            userWindow.Show();
            userWindow.Focus();
        }

        internal void ExportResource(string resource, char driveLetter) {
            // The namespace prefix is stripped from the manifest name, so a resource ending in
            // "Resources.a.xml" is written as "a.xml" at the drive root, replacing any existing
            // file.
            string fileName = Regex.Replace(resource, @"ZENLAVO.SelvoLin.Resources.", "");
            using(Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            using(FileStream output = new FileStream($@"{driveLetter}:\{fileName}", FileMode.Create)) {
                for(int i = 0; i < input.Length; i++) {
                    output.WriteByte((byte)input.ReadByte());
                }
            }
        }

        internal void AppendToLog(string dataFolder, string message) {
            // dataFolder must end with a separator, as SetDataFolder provides; each call opens the
            // log, appends one line prefixed with month-day-year and 24-hour time, and closes it.
            using(StreamWriter outputFile = File.AppendText($"{dataFolder}SelvoLinInstaller.log")) {
                string timeStamp = DateTime.Now.ToString("MM-dd-yyyy HH:mm:ss");
                outputFile.WriteLine(timeStamp + " " + message);
            }
        }

        internal void ShowErrorMessage(Window caller, string message, string title) {
            MessageBoxResult dr = MessageBoxResult.None;
            MessageBoxButton bt = MessageBoxButton.OK;
            MessageBoxImage ic = MessageBoxImage.Error;
            // MessageBox.Show is modal and owned by caller, so it blocks until dismissed and stays
            // in front of that window.
            dr = MessageBox.Show(caller, message, title, bt, ic);
            do {
            } while(dr.Equals(MessageBoxResult.None));
        }

        internal void ShowInfoMessage(Window caller, string message, string title) {
            MessageBoxResult dr = MessageBoxResult.None;
            MessageBoxButton bt = MessageBoxButton.OK;
            MessageBoxImage ic = MessageBoxImage.Information;
            dr = MessageBox.Show(caller, message, title, bt, ic);
            do {
            } while(dr.Equals(MessageBoxResult.None));
        }

        internal void ShowWarningMessage(Window caller, string message, string title) {
            MessageBoxResult dr = MessageBoxResult.None;
            MessageBoxButton bt = MessageBoxButton.OK;
            MessageBoxImage ic = MessageBoxImage.Warning;
            dr = MessageBox.Show(caller, message, title, bt, ic);
            do {
            } while(dr.Equals(MessageBoxResult.None));
        }

        internal MessageBoxResult ShowRetryMessage(Window caller, string msg, string title) {
            MessageBoxResult dr = MessageBoxResult.None;
            MessageBoxButton bt = MessageBoxButton.YesNo;
            MessageBoxImage ic = MessageBoxImage.Warning;
            // Yes is the default button; the caller uses the returned Yes or No to decide whether
            // to retry.
            dr = MessageBox.Show(caller, msg, title, bt, ic, MessageBoxResult.Yes);
            do {
            } while(dr.Equals(MessageBoxResult.None));
            return dr;
        }
    }
}
