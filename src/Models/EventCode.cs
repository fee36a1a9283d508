namespace ZENLAVO.SelvoLin.Models
{
    /// <summary>
    /// Event codes received from Powershell script.
    /// </summary>
    enum EventCode : int
    {
        UpdateMessage = -1,
        ProgressbarIndeterminate = -2,
        ProgressbarNormal = -3,
        ThrowException = -4,
        Completed = -5
    }
}
