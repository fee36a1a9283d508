/*
 * Fetches files from Configuration.DownloadServer into Configuration.DataFolder and reports
 * download progress to the worker passed in. DownloadWIM and DownloadUnattendedFile set the shared
 * Output, OutputTemp, StatusMessage and Worker fields before StartDownload, because the WebClient
 * event handlers read them, so one instance should run one download at a time. Each file is first
 * written to a ".temp" file and moved into place only when the download succeeds, and the calling
 * worker thread blocks until the download ends.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows;
using System.Text;
using System.Threading;
using ZENLAVO.SelvoLin.Models;
using System.Timers;

namespace ZENLAVO.SelvoLin.Services
{
    class WebServices
    {
        private Configuration Configuration;
        private string Output;
        private string OutputTemp;
        private string StatusMessage;
        private BackgroundWorker Worker;

        internal WebServices(Configuration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Downloads "install{version}.wim" for the version mapped from wimVersion, unless that
        /// file already exists. Paths are built by plain concatenation, so DataFolder is expected
        /// to end with a separator.
        /// </summary>
        internal void DownloadWIM(WIMType wimVersion, BackgroundWorker worker)
        {
            Worker = worker;
            string version = Configuration.WIMVersions[wimVersion];
            string fileName = $"install{version}.wim";
            bool found = File.Exists(Configuration.DataFolder + fileName);

            if (!found)
            {
                StatusMessage = "Downloading WIM file: ";
                Output = Configuration.DataFolder + fileName;
                OutputTemp = Output + ".temp";

                Uri uri = new Uri(Configuration.DownloadServer + fileName);
                StartDownload(uri);
            }
            else
            {
                Worker.ReportProgress((int)EventCode.UpdateMessage, "Local WIM file found");
                Thread.Sleep(1000);
            }
        }

        internal void DownloadUnattendedFile(BackgroundWorker worker)
        {
            Worker = worker;
            StatusMessage = "Downloading unattended file: ";
            string fileName = "Unattend.xml";
            Output = Configuration.DataFolder + fileName;
            OutputTemp = Output + ".temp";

            Uri uri = new Uri(Configuration.DownloadServer+fileName);
            StartDownload(uri);
        }

        /// <summary>
        /// Downloads "install{version}.wim.md5" as text and keeps only what comes before the first
        /// space, so a line of the form "&lt;hash&gt;  install.wim" yields just the hash. Any error
        /// becomes a plain exception.
        /// </summary>
        internal string GetOnlineWimMd5(string version)
        {
            try
            {
                string fileName = "install" + version + ".wim.md5";
                string uri = Configuration.DownloadServer + fileName;
                using (var client = new WebClient())
                {
                    return client.DownloadString(uri).Split(' ')[0];
                }
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "There's been a problem while trying to get\nthe WIM file's MD5 from the server:\n" + ex.Message
                );
            }
        }

        /// <summary>
        /// Blocks on the task with Wait, so the calling worker thread stays busy until the download
        /// ends. Failures from the task arrive as an AggregateException, and their inner messages
        /// are joined one per line into a single exception.
        /// </summary>
        private void StartDownload(Uri uri)
        {
            var client = new WebClient();
            client.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            try
            {
                client.DownloadFileTaskAsync(uri, OutputTemp).Wait();
            }
            catch (WebException ex)
            {
                throw ex;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerExceptions.Count > 0)
                {
                    StringBuilder msg = new StringBuilder();
                    foreach (Exception e in ex.InnerExceptions)
                    {
                        msg.AppendLine(e.Message);
                    }
                    throw new Exception(msg.ToString());
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                client.Dispose();
            }
        }

        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var current = e.BytesReceived;
            var total = e.TotalBytesToReceive;
            // For example, 50 of 200 bytes gives 25. When the server sends no length, the total is
            // not positive and 0 is reported.
            int percentage = total > 0 ? (int)Math.Round(((double)current / total) * 100) : 0;
            // Padding to three characters keeps the status text the same width, so "5" becomes "5
            // ".
            string strPercent = percentage.ToString().PadRight(3, ' ');
            string progressMsg = StatusMessage + strPercent + "%";
            Worker.ReportProgress(percentage, progressMsg);
        }

        /// <summary>
        /// On success, any existing final file is deleted and the temp file is moved into its
        /// place. On error, the partial temp file is deleted and the bar is set to 100 with a
        /// "Failed" status.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                File.Delete(Output);
                File.Move(OutputTemp, Output);
                Worker.ReportProgress((int)EventCode.UpdateMessage, StatusMessage + "Done");
            }
            else
            {
                File.Delete(OutputTemp);
                Worker.ReportProgress(100, StatusMessage + "Failed");
            }
            Thread.Sleep(1000);
        }
    }
}
