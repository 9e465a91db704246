namespace TorroNix.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "18.7.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string MachineId {
            get {
                return ((string)(this["MachineId"]));
            }
            set {
                this["MachineId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string CheckoutPath {
            get {
                return ((string)(this["CheckoutPath"]));
            }
            set {
                this["CheckoutPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public int MaxDisplayedVersions {
            get {
                return ((int)(this["MaxDisplayedVersions"]));
            }
            set {
                this["MaxDisplayedVersions"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public int MaxVersionsPerGroup {
            get {
                return ((int)(this["MaxVersionsPerGroup"]));
            }
            set {
                this["MaxVersionsPerGroup"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.ServerList Servers {
            get {
                return ((global::TorroNix.ServerList)(this["Servers"]));
            }
            set {
                this["Servers"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.PacFavoriteList PacFavorites {
            get {
                return ((global::TorroNix.PacFavoriteList)(this["PacFavorites"]));
            }
            set {
                this["PacFavorites"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public bool DisableRegCheck {
            get {
                return ((bool)(this["DisableRegCheck"]));
            }
            set {
                this["DisableRegCheck"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public int EulaAccepted {
            get {
                return ((int)(this["EulaAccepted"]));
            }
            set {
                this["EulaAccepted"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.UIState UIState {
            get {
                return ((global::TorroNix.UIState)(this["UIState"]));
            }
            set {
                this["UIState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public bool IgnoreOfficePluginVersion {
            get {
                return ((bool)(this["IgnoreOfficePluginVersion"]));
            }
            set {
                this["IgnoreOfficePluginVersion"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public bool ExpertMode {
            get {
                return ((bool)(this["ExpertMode"]));
            }
            set {
                this["ExpertMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.CloudList Clouds {
            get {
                return ((global::TorroNix.CloudList)(this["Clouds"]));
            }
            set {
                this["Clouds"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string DefaultColumns {
            get {
                return ((string)(this["DefaultColumns"]));
            }
            set {
                this["DefaultColumns"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IgnoredWarnings {
            get {
                return ((string)(this["IgnoredWarnings"]));
            }
            set {
                this["IgnoredWarnings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.UIState FileDialogUIState {
            get {
                return ((global::TorroNix.UIState)(this["FileDialogUIState"]));
            }
            set {
                this["FileDialogUIState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string Datev_Path {
            get {
                return ((string)(this["Datev_Path"]));
            }
            set {
                this["Datev_Path"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string TabWindowState {
            get {
                return ((string)(this["TabWindowState"]));
            }
            set {
                this["TabWindowState"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.WindowFavoriteList FavoriteWindows {
            get {
                return ((global::TorroNix.WindowFavoriteList)(this["FavoriteWindows"]));
            }
            set {
                this["FavoriteWindows"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string LastReceivedDefaultSettings {
            get {
                return ((string)(this["LastReceivedDefaultSettings"]));
            }
            set {
                this["LastReceivedDefaultSettings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.BackgroundConfigList MenuBackgroundData {
            get {
                return ((global::TorroNix.BackgroundConfigList)(this["MenuBackgroundData"]));
            }
            set {
                this["MenuBackgroundData"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.HomeView.HighlightConfigList ConnectionHighlightData {
            get {
                return ((global::TorroNix.HomeView.HighlightConfigList)(this["ConnectionHighlightData"]));
            }
            set {
                this["ConnectionHighlightData"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string ExportPath {
            get {
                return ((string)(this["ExportPath"]));
            }
            set {
                this["ExportPath"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.StringDict ServerConnectionIds {
            get {
                return ((global::TorroNix.StringDict)(this["ServerConnectionIds"]));
            }
            set {
                this["ServerConnectionIds"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::TorroNix.StringDict CloudConnectionIds {
            get {
                return ((global::TorroNix.StringDict)(this["CloudConnectionIds"]));
            }
            set {
                this["CloudConnectionIds"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public global::System.Collections.Specialized.StringCollection IgnoredServerIds {
            get {
                return ((global::System.Collections.Specialized.StringCollection)(this["IgnoredServerIds"]));
            }
            set {
                this["IgnoredServerIds"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string PacUnlock {
            get {
                return ((string)(this["PacUnlock"]));
            }
            set {
                this["PacUnlock"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("Office2016WhiteSE")]
        public string ApplicationThemeName {
            get {
                return ((string)(this["ApplicationThemeName"]));
            }
            set {
                this["ApplicationThemeName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string LicensedMachine {
            get {
                return ((string)(this["LicensedMachine"]));
            }
            set {
                this["LicensedMachine"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string LastFeaturedWebPresence {
            get {
                return ((string)(this["LastFeaturedWebPresence"]));
            }
            set {
                this["LastFeaturedWebPresence"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public bool DatevConnectAvailable {
            get {
                return ((bool)(this["DatevConnectAvailable"]));
            }
            set {
                this["DatevConnectAvailable"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string AllowedUpdate {
            get {
                return ((string)(this["AllowedUpdate"]));
            }
            set {
                this["AllowedUpdate"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("#ffcf00")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IconColor_ConnectionFailed {
            get {
                return ((string)(this["IconColor_ConnectionFailed"]));
            }
            set {
                this["IconColor_ConnectionFailed"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("Green")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IconColor_ConnectionConnected {
            get {
                return ((string)(this["IconColor_ConnectionConnected"]));
            }
            set {
                this["IconColor_ConnectionConnected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("Gray")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IconColor_ConnectionDisconnected {
            get {
                return ((string)(this["IconColor_ConnectionDisconnected"]));
            }
            set {
                this["IconColor_ConnectionDisconnected"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("#c40000")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IconColor_ConnectionNoConnection {
            get {
                return ((string)(this["IconColor_ConnectionNoConnection"]));
            }
            set {
                this["IconColor_ConnectionNoConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("#dfdf00")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IconColor_ConnectionNoConnectionLevel1 {
            get {
                return ((string)(this["IconColor_ConnectionNoConnectionLevel1"]));
            }
            set {
                this["IconColor_ConnectionNoConnectionLevel1"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsProviderAttribute(typeof(IniSettingsProviderEx))]
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.Configuration.DefaultSettingValueAttribute("#df7f00")]
        [global::System.Configuration.SettingsManageabilityAttribute(global::System.Configuration.SettingsManageability.Roaming)]
        public string IconColor_ConnectionNoConnectionLevel2 {
            get {
                return ((string)(this["IconColor_ConnectionNoConnectionLevel2"]));
            }
            set {
                this["IconColor_ConnectionNoConnectionLevel2"] = value;
            }
        }
    }
}
