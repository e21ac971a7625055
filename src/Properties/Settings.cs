/*
 * Each property keeps one value of the per-user settings through the ApplicationSettingsBase
 * indexer, using the property's own name as the key and casting the stored object back to the
 * declared type. A DefaultSettingValue string is converted to that type when user.config holds no
 * value yet. Callers reach the settings only through the shared Default instance.
 */
using System.Configuration;

namespace ReSI.Properties
{
    /// <summary>
    /// The user's settings (user.config), saved by the callers after each change.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the new instance so that reads and writes from several threads go
        /// through one lock; the cast is needed because the wrapper is returned as the base type.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The default text "1024" is converted to double when the setting is first read, so Width
        /// starts at 1024.0 without a saved value.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1024")]
        public double Width
        {
            // The indexer key must match the property name exactly, since ApplicationSettingsBase
            // registers each setting under its property name; a mismatched key throws
            // SettingsPropertyNotFoundException instead of returning a default.
            get { return (double)this["Width"]; }
            set { this["Width"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("700")]
        public double Height
        {
            get { return (double)this["Height"]; }
            set { this["Height"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Normal")]
        public string WindowState
        {
            // Kept as text rather than an enum, so any string can be stored and read back
            // unchanged.
            get { return (string)this["WindowState"]; }
            set { this["WindowState"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ConfigPassword
        {
            get { return (string)this["ConfigPassword"]; }
            set { this["ConfigPassword"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Info")]
        public string LogLevel
        {
            // When this value is handed to Logging.SetLogLevel, the name is matched ignoring case,
            // so "info" and "Info" give the same level; an unknown name leaves the current level
            // unchanged.
            get { return (string)this["LogLevel"]; }
            set { this["LogLevel"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Info")]
        public string MinLogLevel
        {
            // Has the same default as LogLevel and is read and written independently of it.
            get { return (string)this["MinLogLevel"]; }
            set { this["MinLogLevel"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1000")]
        public int GuiMaxLogEntries
        {
            get { return (int)this["GuiMaxLogEntries"]; }
            set { this["GuiMaxLogEntries"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Pkcs11ApiDll
        {
            get { return (string)this["Pkcs11ApiDll"]; }
            set { this["Pkcs11ApiDll"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Default")]
        public string IconSet
        {
            get { return (string)this["IconSet"]; }
            set { this["IconSet"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("Default")]
        public string Theme
        {
            get { return (string)this["Theme"]; }
            set { this["Theme"] = value; }
        }

        /// <summary>
        /// Without a DefaultSettingValue the setting starts as null, so this getter returns null
        /// until a plugin name has been saved.
        /// </summary>
        [UserScopedSetting]
        public string LiveViewCommandPluginName
        {
            get { return (string)this["LiveViewCommandPluginName"]; }
            set { this["LiveViewCommandPluginName"] = value; }
        }

        [UserScopedSetting]
        public int? LiveViewCommandId
        {
            get { return (int?)this["LiveViewCommandId"]; }
            set { this["LiveViewCommandId"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AssociateFileExtension
        {
            get { return (bool)this["AssociateFileExtension"]; }
            set { this["AssociateFileExtension"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SshDebug
        {
            get { return (bool)this["SshDebug"]; }
            set { this["SshDebug"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ActivateHistory
        {
            get { return (bool)this["ActivateHistory"]; }
            set { this["ActivateHistory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UseOwnVnc
        {
            get { return (bool)this["UseOwnVnc"]; }
            set { this["UseOwnVnc"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowDetails
        {
            get { return (bool)this["ShowDetails"]; }
            set { this["ShowDetails"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MappingInterface
        {
            get { return (string)this["MappingInterface"]; }
            set { this["MappingInterface"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RedirectionHost
        {
            get { return (string)this["RedirectionHost"]; }
            set { this["RedirectionHost"] = value; }
        }

        [UserScopedSetting]
        public int? RedirectionPort
        {
            // Like LiveViewCommandId, the port stays null until a value is saved.
            get { return (int?)this["RedirectionPort"]; }
            set { this["RedirectionPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string HttpProxy
        {
            get { return (string)this["HttpProxy"]; }
            set { this["HttpProxy"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int UseProxy
        {
            get { return (int)this["UseProxy"]; }
            set { this["UseProxy"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LdapUsername
        {
            get { return (string)this["LdapUsername"]; }
            set { this["LdapUsername"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("30")]
        public int SshTimeout
        {
            // Every non-nullable int setting here declares a default, since the cast to int needs
            // a stored number and would throw on null.
            get { return (int)this["SshTimeout"]; }
            set { this["SshTimeout"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int SshCommandTimeout
        {
            get { return (int)this["SshCommandTimeout"]; }
            set { this["SshCommandTimeout"] = value; }
        }
    }
}
