/*
 * Manages the local data folder under LocalAppData: it creates the folder, checks a downloaded WIM
 * against the server's MD5, and deletes temp, XML and outdated WIM files. Paths are built by plain
 * concatenation, so every folder argument must end with a backslash, which SetDataFolder
 * guarantees.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZENLAVO.SelvoLin.Services {

    using Models;

    internal class DataFolderServices {
        internal void SetDataFolder(Configuration configuration) {
            string dataFolder = $@"{Environment.GetEnvironmentVariable("LocalAppData")}\ZENLAVO\";
            if(!Directory.Exists(dataFolder)) {
                Directory.CreateDirectory(dataFolder);
            }
            configuration.DataFolder = dataFolder;
        }

        internal void CheckWIMIntegrity(Configuration configuration, WIMType wimType) {
            // wimType must be present in WIMVersions or the indexer throws.
            string wimVersion = configuration.WIMVersions[wimType];
            string onlineMd5 = new WebServices(configuration).GetOnlineWimMd5(wimVersion);
            string localMd5 = WimMd5CheckSum(configuration.DataFolder, wimVersion);
            // On a mismatch an admin keeps the file and is asked whether to download it again. For
            // a user the file is deleted before the retryable exception, so the retry fetches it
            // afresh.
            if(!localMd5.Equals(onlineMd5)) {
                string msg;
                if(configuration.IsAdmin) {
                    msg = "The local WIM file seems not to be the same as the\n" +
                    "one in the server.\n" +
                    "Would you like the app to download the WIM again?\n" +
                    "\tYes - Download the newer version\n" +
                    "\tNo - Continue using the local copy";
                }
                else {
                    RemoveWIM(configuration.DataFolder, wimVersion);
                    msg = "The local WIM file seems not to be\n" +
                    "equal to the one on the server.\n" +
                    "The app will attempt to download it again.";
                }
                throw new RetryableOperationException(msg);
            }
        }

        internal string WimMd5CheckSum(string dataFolder, string wimVersion) {
            var wimPath = $"{dataFolder}install{wimVersion}.wim";
            using(var md5 = MD5.Create()) {
                using(FileStream stream = File.OpenRead(wimPath)) {
                    var hash = md5.ComputeHash(stream);
                    // The hash becomes 32 lowercase hex digits with the dashes removed, e.g. bytes
                    // 0A-1B… become "0a1b…"; this is the form compared with the online value.
                    return BitConverter.ToString(hash).Replace("-", "").ToLower();
                }
            }
        }

        internal void Clean(string dataFolder) {
            RemoveTempFiles(dataFolder);
            RemoveXmlFiles(dataFolder);
        }

        internal void RemoveTempFiles(string dataFolder) {
            // Only the top level of the folder is searched; subfolders are left alone.
            string[] tempFiles = Directory.GetFiles(dataFolder, "*.temp");
            foreach(var tempFile in tempFiles) {
                File.Delete(tempFile);
            }
        }

        internal void RemoveXmlFiles(string dataFolder) {
            string[] xmlFiles = Directory.GetFiles(dataFolder, "*.xml");
            foreach(var xmlFile in xmlFiles) {
                File.Delete(xmlFile);
            }
        }

        /// <summary>
        /// Keeps only the release WIM. With release "5", install5.wim stays, while install4.wim and
        /// its install4.wim.md5 are deleted; the name comparison is case-sensitive.
        /// </summary>
        internal void RemoveInvalidWIMFiles(Configuration configuration) {
            var releaseWimVersion = configuration.WIMVersions[WIMType.Release];
            var correctWIMName = $"install{releaseWimVersion}";

            string[] wimFiles = Directory.GetFiles(configuration.DataFolder, "*.wim");
            foreach(var wimFile in wimFiles) {
                var wimName = Path.GetFileNameWithoutExtension(wimFile);
                if(!wimName.Equals(correctWIMName)) {
                    File.Delete(wimFile);
                    if(File.Exists($"{wimFile}.md5")) {
                        File.Delete($"{wimFile}.md5");
                    }
                }
            }
        }

        internal void RemoveWIM(string dataFolder, string wimVersion) {
            File.Delete($"{dataFolder}install{wimVersion}.wim");
        }

        internal void ExportFile(string fileName, string sourcePath, string outputPath) {
            // Overwrites an existing target; both paths need a trailing separator.
            File.Copy($@"{sourcePath}{fileName}", $@"{outputPath}{fileName}", true);
        }
    }
}
