namespace secRMMSafeSync.Properties
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DataDirectory
        {
            get
            {
                return ((string)(this["DataDirectory"]));
            }
            set
            {
                this["DataDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DataFileExtensions
        {
            get
            {
                return ((string)(this["DataFileExtensions"]));
            }
            set
            {
                this["DataFileExtensions"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DataTargetDirectoryAndroid
        {
            get
            {
                return ((string)(this["DataTargetDirectoryAndroid"]));
            }
            set
            {
                this["DataTargetDirectoryAndroid"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DataTargetDirectoryApple
        {
            get
            {
                return ((string)(this["DataTargetDirectoryApple"]));
            }
            set
            {
                this["DataTargetDirectoryApple"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DataTargetDirectoryWindows
        {
            get
            {
                return ((string)(this["DataTargetDirectoryWindows"]));
            }
            set
            {
                this["DataTargetDirectoryWindows"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AppsDirectory
        {
            get
            {
                return ((string)(this["AppsDirectory"]));
            }
            set
            {
                this["AppsDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RecurseDataDirectory
        {
            get
            {
                return ((bool)(this["RecurseDataDirectory"]));
            }
            set
            {
                this["RecurseDataDirectory"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool RecurseAppsDirectory
        {
            get
            {
                return ((bool)(this["RecurseAppsDirectory"]));
            }
            set
            {
                this["RecurseAppsDirectory"] = value;
            }
        }
    }
}
