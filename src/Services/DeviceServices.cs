/*
 * Prepares a removable disk for a Windows image using WMI and the PowerShell storage cmdlets.
 * Discovery fills Configuration.DiscoveredDevices; the other methods then clean, initialise,
 * partition, format, mount and make the disk bootable, each running one script through RunScript.
 * The Device object carries state between calls: InitDisk stores the partition style that the
 * partition and boot methods branch on, and the mount methods store drive letters that bcdboot and
 * the unmount methods read. Partition numbers are fixed, so the boot partition must be created
 * first and the system partition becomes partition 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Management.Automation;
using System.Text;

namespace ZENLAVO.SelvoLin.Services {

    using Models;

    internal class DeviceServices {
        internal void DiscoverDevices(Configuration configuration) {
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
            ObjectQuery query = new ObjectQuery("SELECT * FROM MSFT_Disk");

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
            configuration.DiscoveredDevices = new List<Device>();
            foreach(ManagementObject disk in searcher.Get()) {
                // MSFT_Disk reports BusType, Number and PartitionStyle as numeric values, parsed
                // here into ints and the app's enums.
                var busType = (BusType)int.Parse(disk["BusType"].ToString());
                // Only SCSI, USB and file-backed virtual disks are considered; every other bus
                // type is skipped before the allow-list check.
                switch(busType) {
                    case BusType.SCSI: break;
                    case BusType.USB: break;
                    case BusType.FileBackedVirtual: break;
                    default: continue;
                }
                string deviceModel = disk["FriendlyName"].ToString().Trim();
                int diskNumber = int.Parse(disk["Number"].ToString());
                int partitionStyle = int.Parse(disk["PartitionStyle"].ToString());

                // AllowAllDevices, set by running with -admin -allDevices, bypasses the
                // friendly-name allow-list.
                bool isAllowed = configuration.AllowedDevices.Contains(deviceModel) || configuration.AllowAllDevices;
                if(isAllowed) {
                    Device device = new Device {
                        Model = deviceModel,
                        DiskNumber = diskNumber,
                        PartitionStyle = (PartitionStyle)partitionStyle
                    };
                    configuration.DiscoveredDevices.Add(device);
                }

                // The check runs inside the loop, so a non-admin run stops at the second allowed
                // disk without reading the rest.
                if(!configuration.IsAdmin && configuration.DiscoveredDevices.Count > 1) {
                    throw new RetryableOperationException("More than 1 device has been found.\n" +
                        "Please, make sure only the device you want to \n" +
                        "work with is connected.\n" +
                        "Would you like to retry?");
                }
            }

            // With no allowed disk found, users and admins get differently worded retry prompts;
            // admins may have any number of disks.
            if(!configuration.IsAdmin && configuration.DiscoveredDevices.Count == 0) {
                throw new RetryableOperationException("Please insert the drive directly in one of your\n" +
                    "Computer’s USB ports and ensure that only one\n" +
                    "drive is inserted.\n" +
                    "Would you like to proceed?");
            }
            if(configuration.IsAdmin && configuration.DiscoveredDevices.Count == 0) {
                throw new RetryableOperationException("Please insert a drive directly in one of your\n" +
                    "Computer’s USB ports and ensure that at least one\n" +
                    "drive is inserted.\n" +
                    "Would you like to retry?");

            }
        }

        internal void CleanDisk(Device device) {
            if(device.PartitionStyle.Equals(PartitionStyle.Unknown)) {
                //Disk with no partition style (raw disk)
                return;
            }
            // Clear-Disk removes all partitions and data without prompting; a raw disk has nothing
            // to clear and was skipped above.
            string script = $@"Clear-Disk -number {device.DiskNumber} -RemoveData -Confirm:$False;";

            RunScript(script);
        }

        internal void InitDisk(Device device, PartitionStyle style) {
            string pStyle = style.ToString();
            string script = $@"Initialize-Disk -number {device.DiskNumber} -PartitionStyle {pStyle};";

            // Without this removal the boot partition created next would not be partition 1, which
            // the format, mount and unmount methods assume.
            if(style.Equals(PartitionStyle.GPT)) {
                //Delete the default partition created by GPT
                script += $@"Remove-Partition -DiskNumber {device.DiskNumber} -PartitionNumber 1 -Confirm:$false;";
            }

            RunScript(script);

            // The style is stored only after the script succeeds; the Create methods read it, e.g.
            // after InitDisk with GPT, CreateBootPartition builds an EFI partition.
            device.PartitionStyle = style;
        }

        internal void CreateBootPartition(Device device) {
            string script = string.Empty;
            if(device.PartitionStyle.Equals(PartitionStyle.MBR)) {
                // On MBR, a 350 MB partition marked active, the flag BIOS firmware boots from.
                script = $@"New-Partition -DiskNumber {device.DiskNumber} -Size (350MB) -IsActive;";
            }
            else if(device.PartitionStyle.Equals(PartitionStyle.GPT)) {
                //The GUID corresponds to the type EFI
                script = $@"New-Partition -DiskNumber {device.DiskNumber} -Size 350MB "
                    + $@"-GptType ""{{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}}"";";
            }

            RunScript(script);
        }

        internal void FormatBootPartition(int diskNumber, FileSystem fileSystem) {
            string fs = fileSystem.ToString();
            // Partition 1 is taken to be the boot partition, so this must run after
            // CreateBootPartition; -Force reformats without asking.
            string script = $@"$BootPartition = Get-Partition -DiskNumber {diskNumber} -PartitionNumber 1;"
                + @"Format-Volume -Partition $BootPartition "
                + $@"-FileSystem {fs} -NewFileSystemLabel ""SelvoLin-Boot"" -Force -Confirm:$False;";

            RunScript(script);
        }

        internal void CreateSystemPartition(Device device) {
            string script = string.Empty;
            if(device.PartitionStyle.Equals(PartitionStyle.MBR)) {
                // Takes all space left after the 350 MB boot partition, becoming partition 2.
                script = $@"New-Partition -DiskNumber {device.DiskNumber} -UseMaximumSize;";
            }
            else if(device.PartitionStyle.Equals(PartitionStyle.GPT)) {
                //The GUID corresponds to the type Microsoft data
                script = $@"New-Partition -DiskNumber {device.DiskNumber} -UseMaximumSize "
                    + $@"-GptType ""{{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}}"";";
            }
            RunScript(script);
        }

        internal void FormatSystemPartition(int diskNumber, FileSystem fileSystem) {
            string fs = fileSystem.ToString();
            string script = $@"$SystemPartition = Get-Partition -DiskNumber {diskNumber} -PartitionNumber 2;"
                + @"Format-Volume -Partition $SystemPartition "
                + $@"-FileSystem {fs} -NewFileSystemLabel ""SelvoLin-System"" -Force -Confirm:$False;";

            RunScript(script);
        }

        internal void MountBootPartition(Device device) {
            // The letter is stored on the device only after Set-Partition succeeds;
            // MakeDeviceBootable and UnmountBootPartition read it from there.
            char driveLetter = GetAvailDriveLetter();
            string script = $@"Set-Partition -DiskNumber {device.DiskNumber} "
                + $@"-PartitionNumber 1 -NewDriveLetter ""{driveLetter}"";";

            RunScript(script);

            device.BootDriveLetter = driveLetter;
        }

        internal void MountSystemPartition(Device device) {
            char driveLetter = GetAvailDriveLetter();
            string script = $@"Set-Partition -DiskNumber {device.DiskNumber} "
                + $@"-PartitionNumber 2 -NewDriveLetter ""{driveLetter}"";";

            RunScript(script);

            device.SystemDriveLetter = driveLetter;
        }

        internal void UnmountBootPartition(Device device) {
            string script = @"Remove-PartitionAccessPath "
                + $@"-DiskNumber {device.DiskNumber} -PartitionNumber 1 -Accesspath {device.BootDriveLetter}:\";
            RunScript(script);
            // Resetting to '\0' marks the partition as having no letter after its access path is
            // removed.
            device.BootDriveLetter = '\0';
        }

        internal void UnmountSystemPartition(Device device) {
            string script = @"Remove-PartitionAccessPath "
                + $@"-DiskNumber {device.DiskNumber} -PartitionNumber 2 -Accesspath {device.SystemDriveLetter}:\";
            RunScript(script);
            device.SystemDriveLetter = '\0';
        }

        internal void MakeBootDriveLetterNonDefault(Device device) {
            // Acts only on MBR disks; a GPT boot partition is left unchanged here.
            if(device.PartitionStyle.Equals(PartitionStyle.MBR)) {
                string script = $@"$BootPartition = Get-Partition -DiskNumber {device.DiskNumber} "
                    + "-PartitionNumber 1;"
                    + @"Set-Partition -InputObject $BootPartition "
                    + @"-NoDefaultDriveLetter $TRUE";
                RunScript(script);
            }
        }

        internal void MakeSystemDriveLetterNonDefault(int diskNumber) {
            string script = $@"$SystemPartition = Get-Partition -DiskNumber {diskNumber} "
                + "-PartitionNumber 2;"
                + @"Set-Partition -InputObject $SystemPartition "
                + @"-NoDefaultDriveLetter $TRUE";
            RunScript(script);
        }

        internal void MakeDeviceBootable(Device device) {
            string script;
            // bcdboot runs from the applied image's own Windows folder on the system partition.
            // MBR uses /f ALL, which writes both BIOS and UEFI boot files, so \EFI and \Boot must
            // both exist. GPT uses /f UEFI and only \EFI is checked. Any other style does nothing.
            if(device.PartitionStyle.Equals(PartitionStyle.MBR)) {
                script = $@"{device.SystemDriveLetter}:\Windows\system32\bcdboot.exe "
                    + $@"{device.SystemDriveLetter}:\Windows /s "
                    + $@"{device.BootDriveLetter}: /f ALL";
                RunScript(script);
                //Check that the bootable partition files were indeed written
                if(!Directory.Exists($@"{device.BootDriveLetter}:\EFI")
                    || !Directory.Exists($@"{device.BootDriveLetter}:\Boot")) {
                    throw new Exception("The BOOT sector did not get written.");
                }
            }
            else if(device.PartitionStyle.Equals(PartitionStyle.GPT)) {
                script = $@"{device.SystemDriveLetter}:\Windows\system32\bcdboot.exe "
                    + $@"{device.SystemDriveLetter}:\Windows /s "
                    + $@"{device.BootDriveLetter}: /f UEFI;";
                RunScript(script);
                //Check that the bootable partition files were indeed written
                if(!Directory.Exists($@"{device.BootDriveLetter}:\EFI")) {
                    throw new Exception("The BOOT sector did not get written.");
                }
            }
        }

        private char GetAvailDriveLetter() {
            char driveLetter = '_';
            // Scans from Z down to F and returns the first letter with no existing root, e.g. with
            // Z: and Y: in use it returns X; '_' marks that none was free.
            for(char letter = 'Z'; letter > 'E'; letter--) {
                if(!Directory.Exists($"{letter}:\\")) {
                    driveLetter = letter;
                    break;
                }
            }
            if(driveLetter.Equals('_')) {
                throw new Exception("There was no drive letter available.");
            }
            return driveLetter;
        }

        private void RunScript(string script) {
            using(PowerShell powerShell = PowerShell.Create()) {
                powerShell.AddScript(script);
                // Output is discarded. Only when PowerShell reports errors are the error records
                // joined, without separators, into the exception message.
                powerShell.Invoke();

                if(powerShell.HadErrors) {
                    var stringBldr = new StringBuilder();
                    var errorStream = powerShell.Streams.Error;
                    foreach(var err in errorStream.ReadAll()) {
                        stringBldr.Append(err);
                    }

                    throw new Exception(stringBldr.ToString());
                }
            }
        }
    }
}
