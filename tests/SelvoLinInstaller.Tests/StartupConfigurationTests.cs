/*
 * Checks the startup steps that load local and remote settings, compare the app version and
 * prepare the data folder. Remote settings are served by a FileServer as an XML document built by
 * RemoteConf. LoadRemote points a new Configuration at that document before calling
 * LoadRemoteConfigs. The data-folder tests work on fresh temporary folders and sort the surviving
 * file names in ordinal order, so the assertions do not depend on directory listing order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZENLAVO.SelvoLin.Models;
using ZENLAVO.SelvoLin.Services;

namespace ZENLAVO.SelvoLin.Tests
{
    public class StartupConfigurationTests
    {
        /// <summary>
        /// Builds a full remote settings document: wims supplies the children of WIMVersions, and
        /// latest can be passed as empty to drop LatestVersion.
        /// </summary>
        private static string RemoteConf(string wims, string latest = "<LatestVersion>1.0.0</LatestVersion>")
        {
            return "<?xml version=\"1.0\"?><SelvoLinInstaller>" +
                $"<WIMVersions>{wims}</WIMVersions>" +
                "<AllowedDevices><Device>Stick A</Device></AllowedDevices>" +
                "<DownloadServer>http://127.0.0.1/images/</DownloadServer>" +
                latest + "</SelvoLinInstaller>";
        }

        private static Configuration LoadRemote(FileServer server, bool isAdmin)
        {
            var configuration = new Configuration
            {
                IsAdmin = isAdmin,
                RemoteConfigURL = server.Url + "SelvoLinInstaller.conf"
            };
            new AppServices().LoadRemoteConfigs(configuration);
            return configuration;
        }

        [Fact]
        public void LoadLocalConfigsNeedsTheAppConfigInTheWorkingFolder()
        {
            string previous = Directory.GetCurrentDirectory();
            var configuration = new Configuration();
            try
            {
                // LoadLocalConfigs looks for its config in the current working folder. The test
                // switches to an empty folder and restores the previous one in finally, so other
                // tests are not affected.
                Directory.SetCurrentDirectory(TempFolder.Create());
                var error = Assert.Throws<Exception>(() => new AppServices().LoadLocalConfigs(configuration));
                Assert.Contains("config file has not been found", error.Message);

                // An empty configuration element is enough here, so the expected RemoteConfigURL
                // has to come from a default rather than from this file.
                File.WriteAllText("SelvoLinInstaller.exe.config", "<configuration />");
                new AppServices().LoadLocalConfigs(configuration);
                Assert.Equal("https://installer.example/azure/SelvoLinInstaller.conf", configuration.RemoteConfigURL);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        [Fact]
        public void LoadRemoteConfigsFillsTheConfigurationAndAddsVirtualDisksForAnAdmin()
        {
            using (var server = new FileServer())
            {
                server.Add("SelvoLinInstaller.conf",
                    RemoteConf("<Rollback></Rollback><Release>21 H2</Release><Beta>22</Beta><Alpha></Alpha>"));

                Configuration user = LoadRemote(server, false);
                var expected = new Dictionary<Enum, string> { { WIMType.Release, "21 H2" }, { WIMType.Beta, "22" } };
                Assert.Equal(expected, user.WIMVersions);
                Assert.Equal(new[] { "Stick A" }, user.AllowedDevices);
                Assert.Equal("http://127.0.0.1/images/", user.DownloadServer);
                Assert.Equal(new Version(1, 0, 0), user.LatestVersion);

                // Loading as an admin must append the two virtual-disk device names after the
                // listed device, in that order.
                Configuration admin = LoadRemote(server, true);
                Assert.Equal(new[] { "Stick A", "Microsoft Virtual Disk", "Msft Virtual Disk" }, admin.AllowedDevices);
            }
        }

        [Fact]
        public void LoadRemoteConfigsRejectsAFileWithAMissingElement()
        {
            using (var server = new FileServer())
            {
                server.Add("SelvoLinInstaller.conf",
                    RemoteConf("<Rollback/><Release>1</Release><Beta/><Alpha/>", latest: ""));
                var error = Assert.Throws<Exception>(() => LoadRemote(server, false));
                Assert.Contains("corrupt", error.Message);
            }
        }

        [Fact]
        public void CheckForUpdatesPassesTheAppsOwnVersionAndStopsForANewerOne()
        {
            var app = new AppServices();
            // The test treats 1.0.0 as the app's own version: that version must pass, while 1.0.1
            // must raise a retryable error.
            app.CheckForUpdates(new Configuration { LatestVersion = new Version(1, 0, 0) });
            Assert.Throws<RetryableOperationException>(() => app.CheckForUpdates(new Configuration { LatestVersion = new Version(1, 0, 1) }));
        }

        [Fact]
        public void SetDataFolderCreatesZenlavoUnderLocalAppData()
        {
            string localAppData = TempFolder.Create();
            // LocalAppData is pointed at a temp folder with its trailing separator trimmed, so
            // SetDataFolder creates its folders there rather than in the real profile.
            Environment.SetEnvironmentVariable("LocalAppData", localAppData.TrimEnd(Path.DirectorySeparatorChar));
            var configuration = new Configuration();

            new DataFolderServices().SetDataFolder(configuration);

            Assert.True(Directory.Exists(Path.Combine(localAppData, "ZENLAVO")));
            Assert.True(Directory.Exists(configuration.DataFolder));
        }

        [Fact]
        public void CleanRemovesOnlyTempAndXmlFiles()
        {
            string folder = TempFolder.Create();
            // Clean must delete two of these files by type (.temp and .xml) and keep the other
            // two.
            foreach (string name in new[] { "a.wim.temp", "Unattend.xml", "install1.wim", "SelvoLinInstaller.log" })
            {
                File.WriteAllText(folder + name, "x");
            }

            new DataFolderServices().Clean(folder);

            // Ordinal order puts uppercase S before lowercase i, which is why the log file name
            // comes first.
            Assert.Equal(new[] { "SelvoLinInstaller.log", "install1.wim" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void RemoveInvalidWIMFilesKeepsOnlyTheReleaseImage()
        {
            string folder = TempFolder.Create();
            // Release maps to version 2 and Beta to version 3; only the release image and its
            // checksum are expected to survive.
            foreach (string name in new[] { "install2.wim", "install2.wim.md5", "install3.wim", "install3.wim.md5" })
            {
                File.WriteAllText(folder + name, "x");
            }
            var configuration = new Configuration
            {
                DataFolder = folder,
                WIMVersions = new Dictionary<Enum, string> { { WIMType.Release, "2" }, { WIMType.Beta, "3" } }
            };

            new DataFolderServices().RemoveInvalidWIMFiles(configuration);

            Assert.Equal(new[] { "install2.wim", "install2.wim.md5" },
                Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
    }
}
