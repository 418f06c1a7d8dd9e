#pragma warning disable 1591

namespace AudioNote.Properties {
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool SaveProxySettings {
            get {
                return ((bool)(this["SaveProxySettings"]));
            }
            set {
                this["SaveProxySettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ProxyUser {
            get {
                return ((string)(this["ProxyUser"]));
            }
            set {
                this["ProxyUser"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ProxyPass {
            get {
                return UnprotectValue(((string)(this["ProxyPass"])));
            }
            set {
                this["ProxyPass"] = ProtectValue(value);
            }
        }
        
        private static string ProtectValue(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            byte[] data = global::System.Text.Encoding.UTF8.GetBytes(value);
            byte[] protectedData = global::System.Security.Cryptography.ProtectedData.Protect(data, null, global::System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return global::System.Convert.ToBase64String(protectedData);
        }
        
        private static string UnprotectValue(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            try {
                byte[] data = global::System.Convert.FromBase64String(value);
                byte[] plain = global::System.Security.Cryptography.ProtectedData.Unprotect(data, null, global::System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return global::System.Text.Encoding.UTF8.GetString(plain);
            }
            catch (global::System.FormatException) {
                return value;
            }
            catch (global::System.Security.Cryptography.CryptographicException) {
                return value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LicenseData {
            get {
                return ((string)(this["LicenseData"]));
            }
            set {
                this["LicenseData"] = value;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Red")]
        public global::System.Drawing.Color ButtonBG {
            get {
                return ((global::System.Drawing.Color)(this["ButtonBG"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Transparent")]
        public global::System.Drawing.Color ButtonDisabledBG {
            get {
                return ((global::System.Drawing.Color)(this["ButtonDisabledBG"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("18")]
        public double FontSize {
            get {
                return ((double)(this["FontSize"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("24")]
        public double TitleFontSize {
            get {
                return ((double)(this["TitleFontSize"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("64")]
        public double Header {
            get {
                return ((double)(this["Header"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double Margin {
            get {
                return ((double)(this["Margin"]));
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("WhiteLined")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::NoteDocument.PaperStyle DefaultPaper {
            get {
                return ((global::NoteDocument.PaperStyle)(this["DefaultPaper"]));
            }
            set {
                this["DefaultPaper"] = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        public int BulletShowing {
            get {
                return ((int)(this["BulletShowing"]));
            }
            set {
                this["BulletShowing"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Black")]
        public string PenColor {
            get {
                return ((string)(this["PenColor"]));
            }
            set {
                this["PenColor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HideDemoMessage {
            get {
                return ((bool)(this["HideDemoMessage"]));
            }
            set {
                this["HideDemoMessage"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OpenPath {
            get {
                return ((string)(this["OpenPath"]));
            }
            set {
                this["OpenPath"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string OpenAudioPath {
            get {
                return ((string)(this["OpenAudioPath"]));
            }
            set {
                this["OpenAudioPath"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string OpenPDFPath {
            get {
                return ((string)(this["OpenPDFPath"]));
            }
            set {
                this["OpenPDFPath"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string ProductKey {
            get {
                return ((string)(this["ProductKey"]));
            }
            set {
                this["ProductKey"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool HideSetTimeMessage {
            get {
                return ((bool)(this["HideSetTimeMessage"]));
            }
            set {
                this["HideSetTimeMessage"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string LastRunVersion {
            get {
                return ((string)(this["LastRunVersion"]));
            }
            set {
                this["LastRunVersion"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public bool EULAAccepted {
            get {
                return ((bool)(this["EULAAccepted"]));
            }
            set {
                this["EULAAccepted"] = value;
            }
        }
        
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public string OpenFolderPath {
            get {
                return ((string)(this["OpenFolderPath"]));
            }
            set {
                this["OpenFolderPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::System.Collections.Specialized.StringCollection Recent {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["Recent"]));
            }
            set {
                this["Recent"] = value;
            }
        }
    }
}
#pragma warning restore 1591
