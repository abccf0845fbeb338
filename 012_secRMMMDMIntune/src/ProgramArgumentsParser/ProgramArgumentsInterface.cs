namespace secRMMMDMIntune.ProgramArgumentsParser
{
    /// <summary>
    /// The parsed command line as the MDM classes read it.
    /// </summary>
    public interface ProgramArgumentsInterface
    {
        bool ParseProgramArguments();
        string GetStringProperty(string stringName_in);
        bool GetBoolProperty(string stringName_in);
    }
}
