/*
 * Exposes the Exchange connection settings as read-only typed properties over
 * ApplicationSettingsBase, all shared through one static instance. Each getter looks its value up
 * by a string key in the base indexer and casts it to string, so the key must match the setting
 * name in configuration. When the configuration holds no value, the default from the attribute is
 * used.
 */
namespace TelnoTia.Db.Web.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.3.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        /// <summary>
        /// Synchronized wraps the instance so that concurrent reads go through a lock, and the
        /// instance is created once, when the type is first used.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application scope makes the setting read-only at run time, which is why the property has
        /// only a getter.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("exchange.robot@mail.example")]
        public string MsExchangeEmail {
            get {
                return ((string)(this["MsExchangeEmail"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("exchange.robot")]
        public string MsExchangeLogin {
            get {
                return ((string)(this["MsExchangeLogin"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<EXCHANGE_PASSWORD>")]
        public string MsExchangePassword {
            get {
                return ((string)(this["MsExchangePassword"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("corpdomain")]
        public string MsExchangeDomain {
            get {
                return ((string)(this["MsExchangeDomain"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://mail.example/ews/exchange.asmx")]
        public string MsExchangeServiceURL {
            // The Exchange manager reads this value to connect and again on each certificate
            // check, where only its host part is compared with the request host.
            get {
                return ((string)(this["MsExchangeServiceURL"]));
            }
        }
    }
}
