namespace Privoria.ManagementConsole.SecRMM
{
    /// <summary>
    /// The machine whose settings are managed when the snap-in extends Computer Management. Nothing sets it in
    /// the standalone snap-in, so the user picker falls back to the local machine name.
    /// </summary>
    public class ExtensionToComputerManagement
    {
        public static string m_stringMachineName;
    }
}
