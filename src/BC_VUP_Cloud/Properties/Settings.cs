/*
 * Holds the program's persisted settings: a serial port name and a model name stored per user, and
 * a firmware server address read from configuration. Each property reads and writes through the
 * string-keyed indexer of ApplicationSettingsBase, so a property's key string must match its
 * setting name exactly.
 */
namespace BC_VUP_Cloud.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        /// <summary>
        /// Synchronized wraps the one shared instance so the background writing worker can read
        /// ComPort while the form thread also uses it.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ComPort {
            get {
                // Until a value is stored, this yields the empty-string default, not null.
                return ((string)(this["ComPort"]));
            }
            set {
                this["ComPort"] = value;
            }

        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ModelName {
            get {
                return ((string)(this["ModelName"]));
            }
            set {
                this["ModelName"] = value;
            }
        }

        /// <summary>
        /// Application-scoped, so the exe's .config file can point it at another firmware server.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ftp://localhost:2121/")]
        public string FtpServer {
            // Only a getter is exposed, so the value comes from configuration or the default
            // above.
            get {
                return ((string)(this["FtpServer"]));
            }
        }
    }
}
