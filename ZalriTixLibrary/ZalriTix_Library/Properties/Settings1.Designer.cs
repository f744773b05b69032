namespace ZalriTix_Library.Properties {
    
    
    /// <summary>
    /// Application-scoped values (servers, API versions, timer intervals) read from the program's config file.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.8.0.0")]
    public sealed partial class Settings1 : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings1 defaultInstance = ((Settings1)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings1())));
        
        public static Settings1 Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string apiServer {
            get {
                return ((string)(this["apiServer"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string apiVersion {
            get {
                return ((string)(this["apiVersion"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string careNaviApiServer {
            get {
                return ((string)(this["careNaviApiServer"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string careNaviApiVersion {
            get {
                return ((string)(this["careNaviApiVersion"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string subKarteApiServer {
            get {
                return ((string)(this["subKarteApiServer"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string subKarteApiVersion {
            get {
                return ((string)(this["subKarteApiVersion"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string loginUserName {
            get {
                return ((string)(this["loginUserName"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string loginUserPassword {
            get {
                return ((string)(this["loginUserPassword"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double queue_timer_interval {
            get {
                return ((double)(this["queue_timer_interval"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double queue_retry_timer_interval {
            get {
                return ((double)(this["queue_retry_timer_interval"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double garbage_collector_timer_interval {
            get {
                return ((double)(this["garbage_collector_timer_interval"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double update_version_check_timer_interval {
            get {
                return ((double)(this["update_version_check_timer_interval"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int apiRequestTimes {
            get {
                return ((int)(this["apiRequestTimes"]));
            }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int queue_retry_expire_interval_minutes {
            get {
                return ((int)(this["queue_retry_expire_interval_minutes"]));
            }
        }
    }
}
