using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Management.Automation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ZENLAVO.SelvoLin.Services {

    using Models;

    /// <summary>
    /// Runs DISM through PowerShell. Worker is kept in a field for the output handler, so one
    /// instance must not apply two images at once.
    /// </summary>
    internal class DISMServices {
        private BackgroundWorker Worker;

        internal void ApplyImage(
            BackgroundWorker worker,
            string dataFolder,
            string wimVersion,
            char driveLetter) {

            Worker = worker;
            // The file name follows the same install{version}.wim pattern used by the data-folder
            // checks. /index:1 applies the first image in the WIM.
            string imageFile = $@"{dataFolder}install{wimVersion}.wim";
            string script = @"param($imageFile, $applyDir) "
                + @"dism /apply-image /imagefile:""$imageFile"" /index:1 /applydir:$applyDir";

            PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
            outputCollection.DataAdded += OutputCollection_DataAdded;
            //Use background thread for async powershell execution
            using(PowerShell powerShell = PowerShell.Create()) {
                powerShell.AddScript(script);
                powerShell.AddParameter("imageFile", imageFile);
                powerShell.AddParameter("applyDir", $@"{driveLetter}:\");
                // Output goes into outputCollection as it is produced. DataAdded fires on
                // PowerShell's pipeline thread and reports progress through the worker.
                var psAsyncResult = powerShell.BeginInvoke<PSObject, PSObject>(null, outputCollection);

                //Wait for completion
                while(!psAsyncResult.IsCompleted) {
                    // This blocks the calling worker thread, not the UI, while DISM runs.
                    // Completion is seen within a second.
                    Thread.Sleep(1000);
                }

                // ReadAll drains the collection, so the error text is built from all output
                // gathered during the run.
                CheckErrors(powerShell, outputCollection);
            }
        }

        internal void ApplyPolicies(char driveLetter) {
            // Expects San_Policy.xml already at the root of the applied drive.
            string script = $@"Dism /Image:{driveLetter}:\ /Apply-Unattend:{driveLetter}:\San_Policy.xml";

            using(PowerShell powerShell = PowerShell.Create()) {
                powerShell.AddScript(script);
                var outputCollection = powerShell.Invoke();

                CheckErrors(powerShell, outputCollection);
            }
        }

        private void OutputCollection_DataAdded(
            object sender,
            DataAddedEventArgs e) {
            PSDataCollection<PSObject> outputCollection = sender as PSDataCollection<PSObject>;

            //Since this event is called for each word that gets printed to the PS output collection,
            //we use this to print only the last word with a format helpful to gather
            //the percentage for the general progress bar.
            int lastEntryIndex = outputCollection.Count - 1;
            string lastEntry = outputCollection[lastEntryIndex].BaseObject.ToString();
            if(!string.IsNullOrEmpty(lastEntry) && lastEntry.Contains("%")) {
                // Keeps only digits. For example "[====  45.6%  ====]" becomes "456", and dividing
                // by 10 gives 45. Any other leftover character makes int.Parse throw on the
                // pipeline thread.
                lastEntry = Regex.Replace(lastEntry, @"\s|\[|=|\.|%|\]", "");
                int decimalValue = int.Parse(lastEntry) / 10;
                // Padded to three characters so the status text keeps its width, e.g. "45 ".
                lastEntry = decimalValue.ToString().PadRight(3, ' ');

                string content = $"Applying image: {lastEntry}%";

                //Set current value to 0 preventing a weird bug
                //where the first update has value greater than one
                //and messes the progress bar
                Worker.ReportProgress((int)EventCode.ProgressbarNormal);
                Worker.ReportProgress(decimalValue, content);
            }
        }

        private void CheckErrors(PowerShell powerShell, Collection<PSObject> outputCollection) {
            // Only raised when PowerShell reports errors. The message lists the remaining output
            // lines and may be empty if every line was filtered out.
            if(powerShell.HadErrors) {
                var stringBldr = new StringBuilder();
                foreach(var outputObj in outputCollection) {
                    var line = outputObj.BaseObject.ToString();
                    if(!string.IsNullOrEmpty(line)
                        && !line.Contains("%")
                        && !line.Equals("Applying image")) {
                        //Although some of the lines include the word 'Fail',
                        //they are sort of inner warnings and not real errors
                        stringBldr.AppendLine(line);
                    }
                }
                throw new Exception(stringBldr.ToString());
            }
        }

        private void CheckErrors(
            PowerShell powerShell,
            PSDataCollection<PSObject> outputCollection) {
            CheckErrors(powerShell, outputCollection.ReadAll());
        }
    }
}
