/*
 * Holds the chosen target disk's identity and layout, plus the drive letters used for its boot and
 * system partitions.
 */
namespace ZENLAVO.SelvoLin.Models
{
    class Device
    {
        internal string Model { set; get; }
        internal int DiskNumber { set; get; }
        internal PartitionStyle PartitionStyle { set; get; }
        internal char BootDriveLetter { get; set; }
        internal char SystemDriveLetter { get; set; }
    }
}
