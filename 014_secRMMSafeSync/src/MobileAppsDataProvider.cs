namespace secRMMSafeSync
{
    /// <summary>
    /// What can be done to an app; the names are written into the generated script.
    /// </summary>
    public enum enumOperationToPerform
    {
        noAction,
        install,
        reinstall,
        uninstall
    }

    /// <summary>
    /// One row of the apps selector: a local app file, its version here and on the device, and the
    /// operation chosen for it.
    /// </summary>
    public class MobileAppsDataProvider
    {
        public string App_Name { get; set; }
        public string App_NameURI { get; set; }
        public string App_Version_Local { get; set; }
        public string App_Version_On_Device { get; set; }
        public enumOperationToPerform Operation_to_Perform { get; set; }
        public string App_Binary_Directory { get; set; }
        public string App_Binary { get; set; }
    }

    /// <summary>
    /// An entry of the operation combo boxes: the operation and its display text.
    /// </summary>
    public class ComboBoxItemStringAppOperation
    {
        public enumOperationToPerform ValueEnumOperationToPerform { get; set; }
        public string ValueString { get; set; }
    }

    public class ViewModelAppOperationEnum
    {
    }
}
