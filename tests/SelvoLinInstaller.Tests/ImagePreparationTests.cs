/*
 * Exercises the download, integrity-check and logging services against a local FileServer and
 * temporary data folders. Each test builds a Configuration whose DownloadServer points at the
 * server and whose only WIM version is Release "7". The image under test is therefore
 * install7.wim, and its checksum file is install7.wim.md5. Progress reported through the
 * BackgroundWorker is collected in Reports, which the download tests search for the percentages
 * and status texts they expect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZENLAVO.SelvoLin.Models;
using ZENLAVO.SelvoLin.Services;

namespace ZENLAVO.SelvoLin.Tests
{
    public class ImagePreparationTests
    {
        /// <summary>
        /// Filled by ProgressChanged handlers; the lock is needed because reports may arrive on
        /// thread-pool threads rather than the test's own thread.
        /// </summary>
        private readonly List<ProgressChangedEventArgs> Reports = new List<ProgressChangedEventArgs>();

        private BackgroundWorker Worker()
        {
            // WorkerReportsProgress must be true, or calling ReportProgress on this worker throws
            // InvalidOperationException.
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (sender, e) => { lock (Reports) { Reports.Add(e); } };
            return worker;
        }

        private static Configuration Configuration(FileServer server, bool isAdmin = false)
        {
            // Every call creates its own data folder, so tests and loop iterations never see each
            // other's files.
            return new Configuration
            {
                IsAdmin = isAdmin,
                DataFolder = TempFolder.Create(),
                DownloadServer = server.Url,
                WIMVersions = new Dictionary<Enum, string> { { WIMType.Release, "7" } }
            };
        }

        private static string Md5(string content)
        {
            using (var md5 = MD5.Create())
            {
                // The hash is taken over the ASCII bytes and rendered as lowercase hex without
                // dashes, the form written into the .md5 files below.
                byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(content));
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        [Fact]
        public void DownloadWIMFetchesTheImageAndReportsProgress()
        {
            using (var server = new FileServer())
            {
                // The image is 300000 'w' characters, and the downloaded copy must match it
                // exactly.
                string image = new string('w', 300000);
                server.Add("install7.wim", image);
                Configuration configuration = Configuration(server);

                new WebServices(configuration).DownloadWIM(WIMType.Release, Worker());

                Assert.Equal(image, File.ReadAllText(configuration.DataFolder + "install7.wim"));
                // No *.temp file may be left in the data folder after a successful download.
                Assert.Empty(Directory.GetFiles(configuration.DataFolder, "*.temp"));
                Assert.Contains(Reports, r => r.ProgressPercentage == 100);
                // A percentage of -1 carries a status text; the test expects one such report
                // ending in Done.
                Assert.Contains(Reports, r => r.ProgressPercentage == -1 && r.UserState.ToString().EndsWith("Done"));
            }
        }

        [Fact]
        public void DownloadWIMKeepsALocalImageAndFailsCleanlyForAMissingOne()
        {
            using (var server = new FileServer())
            {
                Configuration configuration = Configuration(server);
                // An image already present under the expected name must be kept rather than
                // fetched, since the server holds no image here.
                File.WriteAllText(configuration.DataFolder + "install7.wim", "local");

                new WebServices(configuration).DownloadWIM(WIMType.Release, Worker());
                Assert.Equal("local", File.ReadAllText(configuration.DataFolder + "install7.wim"));
                Assert.Contains(Reports, r => (string)r.UserState == "Local WIM file found");

                File.Delete(configuration.DataFolder + "install7.wim");
                // With the local copy gone and the server answering 404, the download must throw
                // and leave the data folder completely empty.
                Assert.ThrowsAny<Exception>(() => new WebServices(configuration).DownloadWIM(WIMType.Release, Worker()));
                Assert.Empty(Directory.GetFiles(configuration.DataFolder));
            }
        }

        [Fact]
        public void CheckWIMIntegrityPassesAMatchingImage()
        {
            using (var server = new FileServer())
            {
                Configuration configuration = Configuration(server);
                File.WriteAllText(configuration.DataFolder + "install7.wim", "image");
                // The checksum file uses the md5sum layout: the hex digest, two spaces, the file
                // name and a newline.
                server.Add("install7.wim.md5", Md5("image") + "  install7.wim\n");

                new DataFolderServices().CheckWIMIntegrity(configuration, WIMType.Release);

                Assert.True(File.Exists(configuration.DataFolder + "install7.wim"));
            }
        }

        [Fact]
        public void CheckWIMIntegrityOnAMismatchDeletesTheImageForAUserOnly()
        {
            using (var server = new FileServer())
            {
                server.Add("install7.wim.md5", Md5("other") + "  install7.wim\n");
                // The same mismatch runs once as a user and once as an admin: both must throw a
                // retryable error, but only the user's image is deleted.
                foreach (bool isAdmin in new[] { false, true })
                {
                    Configuration configuration = Configuration(server, isAdmin);
                    File.WriteAllText(configuration.DataFolder + "install7.wim", "image");

                    Assert.Throws<RetryableOperationException>(
                        () => new DataFolderServices().CheckWIMIntegrity(configuration, WIMType.Release));
                    Assert.Equal(isAdmin, File.Exists(configuration.DataFolder + "install7.wim"));
                }
            }
        }

        [Fact]
        public async Task DownloadUnattendedFileReplacesAnEarlierUnattendXml()
        {
            using (var server = new FileServer())
            {
                server.Add("Unattend.xml", "<unattend />");
                Configuration configuration = Configuration(server);
                // A stale Unattend.xml already sits in the folder and must be overwritten by the
                // server's copy.
                File.WriteAllText(configuration.DataFolder + "Unattend.xml", "<stale />");

                // The download runs on a task raced against a 30-second delay, so a hang fails the
                // test instead of blocking it forever.
                Task download = Task.Run(() => new WebServices(configuration).DownloadUnattendedFile(Worker()));

                Assert.Same(download, await Task.WhenAny(download, Task.Delay(30000)));
                Assert.Equal("<unattend />", File.ReadAllText(configuration.DataFolder + "Unattend.xml"));
            }
        }

        [Fact]
        public void AppendToLogAppendsTimeStampedLines()
        {
            string folder = TempFolder.Create();
            var app = new AppServices();

            app.AppendToLog(folder, "first");
            app.AppendToLog(folder, "second");

            string[] lines = File.ReadAllLines(folder + "SelvoLinInstaller.log");
            Assert.Equal(2, lines.Length);
            // Each line must be a date written as two, two and four digits, a time written as
            // hh:mm:ss, one space, then the message.
            Assert.Matches(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d first$", lines[0]);
            Assert.EndsWith(" second", lines[1]);
        }

        [Fact]
        public void ThePolicyFilesAreEmbeddedUnderTheNamesTheInstallExports()
        {
            // Manifest resource names join the default namespace, the folder and the file name
            // with dots; the test pins the exact names that the install code exports.
            string[] names = typeof(AppServices).Assembly.GetManifestResourceNames();
            Assert.Contains("ZENLAVO.SelvoLin.Resources.San_Policy.xml", names);
            Assert.Contains("ZENLAVO.SelvoLin.Resources.AUTORUN.inf", names);
            Assert.Contains("ZENLAVO.SelvoLin.Resources.SelvoLinUSB.dll", names);
        }
    }
}
