using System;

namespace ZENLAVO.SelvoLin.Models
{
    /// <summary>
    /// Enum for the possible WIM types distributed by the app
    /// </summary>
    enum WIMType : int
    {
        /// <summary>
        /// Order sets the values, Rollback = 0 to Custom = 4; Custom is the key the Admin window
        /// adds for a typed entry.
        /// </summary>
        Rollback,
        Release,
        Beta,
        Alpha,
        Custom,
    }
}
