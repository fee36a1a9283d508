/*
 * Gives each storage bus type a fixed integer from 0x00 to 0x11, so an integer bus code casts
 * directly to its name.
 */
namespace ZENLAVO.SelvoLin.Models
{
    /// <summary>
    /// Bus types supported by WinPE.
    /// </summary>
    enum BusType : int
    {
        /// <summary>
        /// Zero is Unknown, which is also the enum's default value.
        /// </summary>
        Unknown = 0x00,
        SCSI = 0x01,
        ATAPI = 0x02,
        ATA = 0x03,
        IEEE1394 = 0x04,
        SSA = 0x05,
        FibreChannel = 0x06,
        USB = 0x07,
        RAID = 0x08,
        iSCSI = 0x09,
        SAS = 0x0A,
        SATA = 0x0B,
        SD = 0x0C,
        MMC = 0x0D,
        Virtual = 0x0E,
        FileBackedVirtual = 0x0F,
        StorageSpaces = 0x10,
        NVMe = 0x11
    }
}
