namespace ZENLAVO.SelvoLin.Models
{
    /// <summary>
    /// FileSystem options as in DISM command.
    /// </summary>
    enum FileSystem : int
    {
        /// <summary>
        /// Order sets the numeric values, FAT32 = 0 and NTFS = 1.
        /// </summary>
        FAT32,
        NTFS
    }
}
