namespace ZENLAVO.SelvoLin.Models
{
    /// <summary>
    /// Partition style options as in DISKPART command.
    /// </summary>
    enum PartitionStyle : int
    {
        /// <summary>
        /// Explicit values keep Unknown at 0, the enum's default.
        /// </summary>
        Unknown = 0x00,
        MBR = 0x01,
        GPT = 0x02
    }
}
