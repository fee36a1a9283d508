/*
 * Host-level helpers for the installer. They check the Windows version, detect or kill other
 * copies of this app, end this process and its direct children through a WMI query, turn off
 * hibernation through powercfg and the registry, enable Windows To Go startup through pwlauncher,
 * and hold off sleep with SetThreadExecutionState. Operations the callers may retry raise
 * RetryableOperationException; the rest raise plain exceptions.
 */
using System;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using ZENLAVO.SelvoLin.Models;
using System.IO;

namespace ZENLAVO.SelvoLin.Services
{
    class SystemServices
    {
        /// <summary>
        /// Flags passed to SetThreadExecutionState; the values are the Win32 ES_ constants.
        /// </summary>
        [FlagsAttribute]
        private enum ExecutionState : uint
        {
            EsAwaymodeRequired = 0x00000040,
            EsContinuous = 0x80000000,
            EsDisplayRequired = 0x00000002,
            EsSystemRequired = 0x00000001
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

        /// <summary>
        /// Reads ProductName under HKLM and rejects any name that does not contain "Windows 10"
        /// with a plain exception, which the startup handler treats as fatal.
        /// </summary>
        internal void CheckWindowsVersion()
        {
            string actualVersion = Registry.GetValue(
                "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", 
                "ProductName",
                "").ToString();
            if (!actualVersion.Contains("Windows 10"))
            {
                throw new Exception(
                    $"{actualVersion} is not supported.\n" +
                    $"This app only runs on Windows 10"
                    );
            }
        }

        /// <summary>
        /// The count includes this process, so a value above 1 means another copy with the same
        /// process name is running.
        /// </summary>
        internal void LookForOtherInstancesOfApp()
        {
            int count = Process
                .GetProcessesByName(Process.GetCurrentProcess().ProcessName)
                .Length;
            if (count > 1)
            {
                throw new RetryableOperationException(
                "Another instance of the app has been found. " +
                "Would you like to close any other running instance and continue with this one?"
                );
            }
        }

        /// <summary>
        /// Finds this process's direct children through WMI, kills each one, then kills this
        /// process itself, so a successful call does not return to useful work. Any error is
        /// rethrown as a plain exception with the original message.
        /// </summary>
        internal void KillAllSubProcesses()
        {
            int parentProcessId = Process.GetCurrentProcess().Id;
            try
            {
                string cmd = $"SELECT * FROM Win32_Process WHERE ParentProcessId = {parentProcessId}";
                var getCmd = new ObjectQuery(cmd);
                using (var searcher = new ManagementObjectSearcher(getCmd))
                using (ManagementObjectCollection procs = searcher.Get())
                {
                    foreach (var proc in procs)
                    {
                        Process.GetProcessById(int.Parse(
                            proc["ProcessId"].ToString()
                        )).Kill();
                    }
                }
                Process.GetProcessById(parentProcessId).Kill();
            }
            catch (Exception ex)
            {
                throw new Exception("There's been an error while terminating app:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Kills every process with this app's process name except the current one.
        /// </summary>
        internal void KillOtherInstancesOfApp()
        {
            Process current = Process.GetCurrentProcess();
            Process[] others = Process.GetProcessesByName(current.ProcessName);

            foreach (Process proc in others)
            {
                if (proc.Id != current.Id)
                {
                    proc.Kill();
                }
            }
        }

        /// <summary>
        /// Finds the uninstall entry whose DisplayName equals this assembly's name and turns its
        /// DisplayVersion into an int by dropping the dots, so "1.2.3" becomes 123. It returns -1
        /// when no entry matches.
        /// </summary>
        private int ParseVersion(RegistryKey uninstallKey)
        {
            int version = -1;
            string applicationName = Assembly.GetExecutingAssembly().GetName().Name;

            foreach (string k in uninstallKey.GetSubKeyNames())
            {
                RegistryKey key = uninstallKey.OpenSubKey(k);
                string displayName = (string)key.GetValue("DisplayName");
                if (!string.IsNullOrEmpty(displayName))
                {
                    if (displayName.Equals(applicationName))
                    {
                        version = int.Parse(((string)key.GetValue("DisplayVersion")).Replace(".", ""));
                        return version;
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// Acts only when HibernateEnabled is 1: it runs "powercfg /h off", then sets
        /// ShowHibernateOption under FlyoutMenuSettings to 0 if that value is 1. Any failure
        /// becomes a RetryableOperationException.
        /// </summary>
        internal void DisableSystemHibernation()
        {
            try
            {
                string path = "SYSTEM\\CurrentControlSet\\Control\\Power";
                string key = "HibernateEnabled";
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(path);

                if
                (
                    regKey != null && 
                    regKey.GetValueNames().Contains(key) &&
                    (int)regKey.GetValue(key) == 1
                )
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        string script = @"powercfg /h off";
                        ps.AddScript(script);
                        ps.Invoke();
                    }
                    regKey.Close();
                    path = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FlyoutMenuSettings";
                    regKey = Registry.LocalMachine.OpenSubKey(path);
                    key = "ShowHibernateOption";

                    if 
                    (
                        regKey != null &&
                        regKey.GetValueNames().Contains(key) &&
                        (int) regKey.GetValue(key) == 1
                    )
                    {
                        // Registry.SetValue needs the full key path including the hive.
                        // regKey.Name plus "\ShowHibernateOption" passed through GetDirectoryName
                        // gives back "HKEY_LOCAL_MACHINE\...\FlyoutMenuSettings", and the value is
                        // written there as 0.
                        Registry.SetValue(Path.GetDirectoryName(regKey.Name + @"\" + key), key, 0);
                    }
                }
                regKey?.Close();
            }
            catch (Exception ex)
            {
                throw new RetryableOperationException(ex.Message);
            }
        }

        /// <summary>
        /// Runs pwlauncher and treats any error-stream output as a retryable failure. It scans the
        /// returned lines and runs "pwlauncher /enable" only when one reports the startup options
        /// as disabled, so an already enabled host is left unchanged.
        /// </summary>
        internal void EnableWindowsToGoStartup()
        {
            try
            {
                string script = @"pwlauncher;";
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddScript(script);
                    var results = ps.Invoke();

                    if (ps.Streams.Error.Count > 0)
                    {
                        throw new RetryableOperationException(
                            "Windows To GO Startup Options\ncould not be modified"
                        );
                    }

                    foreach (var result in results)
                    {
                        string response = result.BaseObject.ToString();

                        if (!string.IsNullOrEmpty(response))
                        {
                            if (response.Contains("Windows To Go startup options are disabled"))
                            {
                                script = @"pwlauncher /enable;";
                                using (PowerShell enablePs = PowerShell.Create())
                                {
                                    enablePs.AddScript(script);
                                    enablePs.Invoke();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new RetryableOperationException(ex.Message);
            }
        }

        /// <summary>
        /// EsContinuous keeps these flags in force until they are changed again. The setting
        /// belongs to the calling thread, so AllowSleep must run on the same thread, as the install
        /// worker does.
        /// </summary>
        internal void PreventSleep()
        {
            SetThreadExecutionState(
                ExecutionState.EsContinuous |
                ExecutionState.EsDisplayRequired |
                ExecutionState.EsSystemRequired);
        }

        /// <summary>
        /// Passing EsContinuous alone clears the system and display requirements set by
        /// PreventSleep.
        /// </summary>
        public void AllowSleep()
        {
            SetThreadExecutionState(ExecutionState.EsContinuous);
        }
    }
}
