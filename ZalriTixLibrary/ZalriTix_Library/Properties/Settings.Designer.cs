namespace ZalriTix_Library.Properties {
    
    
    /// <summary>
    /// User-scoped values that sign-in and the upload passes write and Save() to the user's
    /// user.config; their starting values are the defaults here.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.8.0.0")]
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string token {
            get {
                return ((string)(this["token"]));
            }
            set {
                this["token"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string refreshToken {
            get {
                return ((string)(this["refreshToken"]));
            }
            set {
                this["refreshToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string careNaviToken {
            get {
                return ((string)(this["careNaviToken"]));
            }
            set {
                this["careNaviToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string careNaviRefreshToken {
            get {
                return ((string)(this["careNaviRefreshToken"]));
            }
            set {
                this["careNaviRefreshToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string subKarteToken {
            get {
                return ((string)(this["subKarteToken"]));
            }
            set {
                this["subKarteToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string subKarteRefreshToken {
            get {
                return ((string)(this["subKarteRefreshToken"]));
            }
            set {
                this["subKarteRefreshToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string organizationKey {
            get {
                return ((string)(this["organizationKey"]));
            }
            set {
                this["organizationKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string organizationName {
            get {
                return ((string)(this["organizationName"]));
            }
            set {
                this["organizationName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string subKarteOrganizationName {
            get {
                return ((string)(this["subKarteOrganizationName"]));
            }
            set {
                this["subKarteOrganizationName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string subKarteOrganizationPublicId {
            get {
                return ((string)(this["subKarteOrganizationPublicId"]));
            }
            set {
                this["subKarteOrganizationPublicId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string workspaceKey {
            get {
                return ((string)(this["workspaceKey"]));
            }
            set {
                this["workspaceKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string workspaceName {
            get {
                return ((string)(this["workspaceName"]));
            }
            set {
                this["workspaceName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string workspaceId {
            get {
                return ((string)(this["workspaceId"]));
            }
            set {
                this["workspaceId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string workspaceNode {
            get {
                return ((string)(this["workspaceNode"]));
            }
            set {
                this["workspaceNode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string workspaces {
            get {
                return ((string)(this["workspaces"]));
            }
            set {
                this["workspaces"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string userKey {
            get {
                return ((string)(this["userKey"]));
            }
            set {
                this["userKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string userName {
            get {
                return ((string)(this["userName"]));
            }
            set {
                this["userName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string userEmail {
            get {
                return ((string)(this["userEmail"]));
            }
            set {
                this["userEmail"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string identifier {
            get {
                return ((string)(this["identifier"]));
            }
            set {
                this["identifier"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string config {
            get {
                return ((string)(this["config"]));
            }
            set {
                this["config"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string gPlusOcClinicId {
            get {
                return ((string)(this["gPlusOcClinicId"]));
            }
            set {
                this["gPlusOcClinicId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("i-exp")]
        public string iExpPath {
            get {
                return ((string)(this["iExpPath"]));
            }
            set {
                this["iExpPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string lastAccessDateTime {
            get {
                return ((string)(this["lastAccessDateTime"]));
            }
            set {
                this["lastAccessDateTime"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string terminalName {
            get {
                return ((string)(this["terminalName"]));
            }
            set {
                this["terminalName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string gsharefs {
            get {
                return ((string)(this["gsharefs"]));
            }
            set {
                this["gsharefs"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool isEnabledZalriTix {
            get {
                return ((bool)(this["isEnabledZalriTix"]));
            }
            set {
                this["isEnabledZalriTix"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool isEnabledCareNavi {
            get {
                return ((bool)(this["isEnabledCareNavi"]));
            }
            set {
                this["isEnabledCareNavi"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool isEnabledSubKarte {
            get {
                return ((bool)(this["isEnabledSubKarte"]));
            }
            set {
                this["isEnabledSubKarte"] = value;
            }
        }
    }
}
