namespace secRMMSafeSync.Properties
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("secRMMSafeSync.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AppOperationNoAction
        {
            get
            {
                return ResourceManager.GetString("AppOperationNoAction", resourceCulture);
            }
        }

        internal static string AppOperationInstall
        {
            get
            {
                return ResourceManager.GetString("AppOperationInstall", resourceCulture);
            }
        }

        internal static string AppOperationReinstall
        {
            get
            {
                return ResourceManager.GetString("AppOperationReinstall", resourceCulture);
            }
        }

        internal static string AppOperationUninstall
        {
            get
            {
                return ResourceManager.GetString("AppOperationUninstall", resourceCulture);
            }
        }

        internal static string AppOperationApplyToNothing
        {
            get
            {
                return ResourceManager.GetString("AppOperationApplyToNothing", resourceCulture);
            }
        }

        internal static string AppOperationApplyToSelected
        {
            get
            {
                return ResourceManager.GetString("AppOperationApplyToSelected", resourceCulture);
            }
        }

        internal static string AppOperationApplyToAll
        {
            get
            {
                return ResourceManager.GetString("AppOperationApplyToAll", resourceCulture);
            }
        }
    }
}
