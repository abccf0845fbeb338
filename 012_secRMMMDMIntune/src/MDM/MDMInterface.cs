namespace secRMMMDMIntune.MDM
{
    /// <summary>
    /// What Program asks of each MDM (Intune, SCCM): do the command, then give the messages to print.
    /// </summary>
    public interface MDMInterface
    {
        bool DoWork();
        string stringSuccessMessage { get; set; }
        string stringSuccessMessage2 { get; set; }
        string stringErrorMessage { get; set; }
    }
}
