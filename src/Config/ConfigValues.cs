/*
 * Provides the building blocks for configuration settings. A default converter moves values to and
 * from strings with TypeDescriptor, and also compares and copies them. DeviceData maps a
 * SavedLogin into a bindable form and remembers its first state so it can detect edits. Two
 * abstract setting bases work out Value, DefaultValue and CanModify in a fixed order: a
 * global-value delegate pair first, then GlobalConfigType, then the base class. Subclasses supply
 * the actual storage through abstract load and save hooks. A one-way converter formats folder
 * paths, and GeneralConfigGroup builds the general ini-backed settings with their defaults.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Globalization;
using System.Security.Cryptography;

using Newtonsoft.Json.Linq;

using DevExpress.Mvvm;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.Config
{
    /// <summary>
    /// Singleton fallback used by both setting bases when no converter is passed. Equality goes
    /// through Equals, and string conversion goes through the TypeDescriptor converter for T.
    /// </summary>
    internal class DefaultConfigValueConverter<T> : Singleton<DefaultConfigValueConverter<T>>, IConfigValueConverter<T>
    {
        /// <summary>
        /// The reference check returns true when both are null. When only a is null, the test is
        /// flipped so Equals is called on the non-null b. A boxed value type is never null, so
        /// value types go straight to a.Equals(b).
        /// </summary>
        public bool Equal(T a, T b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (((object)a) == null) return b.Equals(a);
            return a.Equals(b);
        }

        /// <summary>
        /// A null string, or a converter that throws, yields defaultValue, and the exception is
        /// logged rather than rethrown. For example, with T as int, "42" gives 42, while "abc"
        /// throws inside the converter, is logged, and returns defaultValue.
        /// </summary>
        public T FromString(string value, T defaultValue)
        {
            try
            {
                if (value != null)
                {
                    return (T)System.ComponentModel.TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(value);
                }                
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
            return defaultValue;
        }

        /// <summary>
        /// A null value returns null without calling the converter. A converter failure is logged
        /// and also returns null, so callers cannot tell the two cases apart.
        /// </summary>
        public string ToString(T value)
        {
            try
            {
                if (((object)value) != null)
                {
                    return TypeDescriptor.GetConverter(typeof(T)).ConvertToString(value);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
            return null;
        }

        /// <summary>
        /// Value types and strings are returned as they are, since they are copied by value or
        /// immutable. ICloneable is tried next; a null value is not ICloneable and falls through to
        /// the null check. Anything else is copied by a string round trip, and if ToString fails it
        /// yields null, so FromString returns default(T).
        /// </summary>
        public T Clone(T value)
        {
            if (typeof(T).IsValueType || typeof(T) == typeof(string)) return value;                                  

            ICloneable cloneValue = value as ICloneable;
            if (cloneValue != null) return (T)cloneValue.Clone();

            if (((object)value) == null) return value;

            return FromString(ToString(value), default(T));
        }
    }

    /// <summary>
    /// Bindable view of one saved login device. Each property is stored through BindableBase by
    /// name, so setting it raises change notification. It is built from a SavedLogin and written
    /// back with ToSavedLogin.
    /// </summary>
    internal class DeviceData : BindableBase
    {
        /// <summary>
        /// Fallback name that FromSavedLogin uses when the saved login has no display name.
        /// </summary>
        public static readonly string DefaultDeviceName = tr._("VLC-63");

        public DeviceData()
        {
            
        }

        public string Id
        {
            get { return GetValue<string>("Id"); }
            set { SetValue(value, "Id"); }
        }

        public string DeviceName
        {
            get { return GetValue<string>("DeviceName"); }
            set { SetValue(value, "DeviceName"); }
        }

        public DateTime? FirstLogin
        {
            get { return GetValue<DateTime?>("FirstLogin"); }
            set { SetValue(value, "FirstLogin"); }
        }

        public DateTime? LastLogin
        {
            get { return GetValue<DateTime?>("LastLogin"); }
            set { SetValue(value, "LastLogin"); }
        }

        public bool TrustDevice
        {
            get { return GetValue<bool>("TrustDevice"); }
            set { SetValue(value, "TrustDevice"); }
        }

        public bool AutoLogin
        {
            get { return GetValue<bool>("AutoLogin"); }
            set { SetValue(value, "AutoLogin"); }
        }

        /// <summary>
        /// Snapshot taken at load time. Only FromSavedLogin sets it, and HasChanges reads it
        /// without a null check, so HasChanges needs an instance created by FromSavedLogin.
        /// </summary>
        public DeviceData InitialState { get; private set; }

        /// <summary>
        /// Compares the six properties against the snapshot and returns true at the first
        /// difference. Nullable DateTime comparison treats two nulls as equal.
        /// </summary>
        public bool HasChanges 
        {
            get 
            {
                if (!String.Equals(this.Id, this.InitialState.Id)) return true;

                if (!String.Equals(this.DeviceName, this.InitialState.DeviceName)) return true;

                if (this.FirstLogin != this.InitialState.FirstLogin) return true;
                if (this.LastLogin != this.InitialState.LastLogin) return true;

                if (this.TrustDevice != this.InitialState.TrustDevice) return true;

                if (this.AutoLogin != this.InitialState.AutoLogin) return true;

                return false;
            }
        }

        /// <summary>
        /// State always starts with Recent, and the two flags are OR-ed on top. For example,
        /// AutoLogin true and TrustDevice false gives Recent|AutoLogin. InitialState is not carried
        /// over.
        /// </summary>
        public SavedLogin ToSavedLogin()
        {
            SavedLogin ret = new SavedLogin();
            ret.Id = Id;
            ret.DeviceDisplay = DeviceName;
            ret.FirstLogin = FirstLogin;
            ret.LastLogin = LastLogin;
            ret.State = SavedLoginState.Recent;
            if (AutoLogin) ret.State |= SavedLoginState.AutoLogin;
            if (TrustDevice) ret.State |= SavedLoginState.TrustedDevice;
            
            return ret;
        }

        /// <summary>
        /// Copies the six values into a fresh instance without InitialState, so the snapshot has no
        /// snapshot of its own.
        /// </summary>
        private DeviceData Clone()
        {
            DeviceData ret = new DeviceData();
            ret.Id = Id;
            ret.DeviceName = DeviceName;
            ret.FirstLogin = FirstLogin;
            ret.LastLogin = LastLogin;
            ret.AutoLogin = AutoLogin;
            ret.TrustDevice = TrustDevice;
            return ret;
        }            


        /// <summary>
        /// A null SavedLogin gives null. An empty or null display name becomes DefaultDeviceName,
        /// and the two flags are decoded with HasFlag. The snapshot is taken last so that it holds
        /// exactly these loaded values, which means HasChanges is false right after loading.
        /// </summary>
        public static DeviceData FromSavedLogin(SavedLogin sl)
        {
            if (sl == null) return null;

            DeviceData ret = new DeviceData();
            ret.Id = sl.Id;
            ret.DeviceName = String.IsNullOrEmpty(sl.DeviceDisplay) ? DefaultDeviceName : sl.DeviceDisplay;
            ret.FirstLogin = sl.FirstLogin;
            ret.LastLogin = sl.LastLogin;
            ret.AutoLogin = sl.State.HasFlag(SavedLoginState.AutoLogin);
            ret.TrustDevice = sl.State.HasFlag(SavedLoginState.TrustedDevice);
            ret.InitialState = ret.Clone();
            
            return ret;
        }
    }    

    /// <summary>
    /// Setting base whose storage is left to subclasses through LoadValue and SaveValue. m_value is
    /// the working copy that the setter changes and persists.
    /// </summary>
    internal abstract class EditableConfigValue<T> : ConfigValue<T>
    {
        protected T m_value;
        protected T m_defValue;
        protected IConfigValueConverter<T> m_valConv;

        /// <summary>
        /// A null converter falls back to the default singleton. m_value starts as a clone of the
        /// default, so editing a mutable default such as a collection does not change m_defValue.
        /// </summary>
        public EditableConfigValue(ConfigGroup parent, string name, T defaultValue = default(T), IConfigValueConverter<T> valConv = null)
            : base(parent, name, defaultValue)
        {
            m_defValue = defaultValue;
            m_valConv = valConv ?? DefaultConfigValueConverter<T>.Instance;
            CloneDefaultValue();            
        }

        #region Global Configuration Support

        /// <summary>
        /// Delegate that supplies a value from global configuration. Value and DefaultValue use it
        /// only when HasGlobalValue also returns true.
        /// </summary>
        public Func<T> GetGlobalValue
        {
            get { return GetProperty(() => GetGlobalValue); }
            set
            {
                if (SetProperty(() => GetGlobalValue, value))
                {
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// When this returns true, CanModify is false and both Value and DefaultValue come from
        /// GetGlobalValue, provided that delegate is set.
        /// </summary>
        public Func<bool> HasGlobalValue
        {
            get { return GetProperty(() => HasGlobalValue); }
            set
            {
                if (SetProperty(() => HasGlobalValue, value))
                {
                    RaisePropertyChanged();
                }
            }
        }

        #endregion

        /// <summary>
        /// The getter checks, in order, the global override, then Server mode (the base value),
        /// then the local m_value. The setter does nothing when CanModify is false or the new value
        /// equals m_value. Otherwise it stores the value, persists it with SaveValue, and raises
        /// "Value".
        /// </summary>
        public override T Value
        {
            get
            {
                if ((HasGlobalValue?.Invoke() ?? false) && GetGlobalValue != null) return GetGlobalValue();
                if (GlobalConfigType == GlobalConfigType.Server) return base.Value;
                return m_value;
            }
            set
            {
                if (CanModify && !Equal(m_value, value))
                {
                    m_value = value;
                    SaveValue(value);
                    RaisePropertyChanged("Value");
                }
            }
        }
        
        /// <summary>
        /// The GlobalConfigType default, which is the enum's zero value, uses the constructor
        /// default. Every other non-global type defers to the base DefaultValue.
        /// </summary>
        public override T DefaultValue
        {
            get
            {
                if ((HasGlobalValue?.Invoke() ?? false) && GetGlobalValue != null) return GetGlobalValue();
                if (GlobalConfigType == default(GlobalConfigType)) return m_defValue;
                return base.DefaultValue;
            }
        }

        /// <summary>
        /// A present global value locks the setting. Any type other than Server is always editable,
        /// and Server leaves the decision to the base.
        /// </summary>
        public override bool CanModify
        {
            get 
            {
                if (HasGlobalValue?.Invoke() ?? false) return false;

                if (GlobalConfigType != GlobalConfigType.Server) return true;

                return base.CanModify;                
            }
        }

        /// <summary>
        /// The token is not read here. m_value is first reset to a clone of the default, so
        /// anything LoadValue does not overwrite stays at the default. In Server mode, a loaded
        /// value that differs from DefaultValue is replaced by a clone of it and saved back, so the
        /// stored copy follows the server.
        /// </summary>
        protected override void LoadConfigValue(JToken token)
        {
            CloneDefaultValue();
            LoadValue();

            if (GlobalConfigType == GlobalConfigType.Server && !m_valConv.Equal(m_value, DefaultValue))
            {
                m_value = m_valConv.Clone(DefaultValue);
                SaveValue(DefaultValue);
            }
        }

        private void CloneDefaultValue()
        {
            m_value = m_valConv.Clone(m_defValue);
        }

        internal abstract void LoadValue();
        internal abstract void SaveValue(T value);

        /// <summary>
        /// Equality is delegated to the converter, so custom converters decide what counts as a
        /// change.
        /// </summary>
        public override bool Equal(T a, T b)
        {
            return m_valConv.Equal(a, b);
        }
    }

    /// <summary>
    /// File-backed setting base. Writes go through InternalSetValue, and a UserConfigured flag
    /// records whether the user has moved away from the default in ClientOverwrite mode.
    /// </summary>
    internal abstract class FileConfigValue<T> : ConfigValue<T>
    {
        protected T m_value;
        protected T m_defValue;
        protected IConfigValueConverter<T> m_valConv;

        public FileConfigValue(ConfigGroup parent, string name, T defaultValue, IConfigValueConverter<T> valConv)
            : base(parent, name, defaultValue)
        {
            m_defValue = defaultValue;
            m_valConv = valConv ?? DefaultConfigValueConverter<T>.Instance;          
        }

        #region Global Configuration Support

        public Func<T> GetGlobalValue
        {
            get { return GetProperty(() => GetGlobalValue); }
            set
            {
                if (SetProperty(() => GetGlobalValue, value))
                {
                    RaisePropertyChanged();
                }
            }
        }

        public Func<bool> HasGlobalValue
        {
            get { return GetProperty(() => HasGlobalValue); }
            set
            {
                if (SetProperty(() => HasGlobalValue, value))
                {
                    RaisePropertyChanged();
                }
            }
        }

        #endregion

        /// <summary>
        /// The getter follows the same order as the editable base. The setter has no equality
        /// check. After InternalSetValue, ClientOverwrite marks the setting as user-configured only
        /// if m_value now differs from DefaultValue. For example, setting it back to the default
        /// clears the flag, so the next load applies the current default again. Server always
        /// clears the flag, and other types leave it unchanged.
        /// </summary>
        public override T Value
        {
            get
            {
                if ((HasGlobalValue?.Invoke() ?? false) && GetGlobalValue != null) return GetGlobalValue();
                if (GlobalConfigType == GlobalConfigType.Server) return base.Value;
                return m_value;
            }
            set
            {
                if (CanModify)
                {
                    InternalSetValue(value);
                    switch (GlobalConfigType)
                    {
                        case GlobalConfigType.ClientOverwrite:
                            UserConfigured = !Equal(m_value, DefaultValue);
                            break;
                        case GlobalConfigType.Server:
                            UserConfigured = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Same resolution order as the editable base: global override, then the constructor
        /// default for the zero GlobalConfigType, then the base.
        /// </summary>
        public override T DefaultValue
        {
            get
            {
                if ((HasGlobalValue?.Invoke() ?? false) && GetGlobalValue != null) return GetGlobalValue();
                if (GlobalConfigType == default(GlobalConfigType)) return m_defValue;
                return base.DefaultValue;
            }
        }

        public override bool CanModify
        {
            get
            {
                if (HasGlobalValue?.Invoke() ?? false) return false;

                if (GlobalConfigType != GlobalConfigType.Server) return true;

                return base.CanModify;
            }
        }

        protected abstract void InternalSetValue(T newValue);
        protected abstract bool UserConfigured { get; set; }

        /// <summary>
        /// A missing token, a missing or empty "Value" entry, or a failed conversion all give
        /// m_defValue itself rather than a clone. Errors from reading the token are logged.
        /// </summary>
        protected override T ParseValue(JToken token)
        {
            T ret = m_defValue;
            if (token != null && token["Value"] != null)
            {
                try
                {
                    string val = token.Value<string>("Value");

                    if (!(String.IsNullOrEmpty(val)))
                    {
                        ret = m_valConv.FromString(val, m_defValue);
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
            return ret;
        }

        /// <summary>
        /// After LoadValue, ClientOverwrite keeps the stored value only if the user configured it
        /// and otherwise forces the default. Server always forces the default and clears the flag.
        /// Other types keep whatever was loaded.
        /// </summary>
        protected override void LoadConfigValue(JToken token)
        {
            LoadValue();
            switch (GlobalConfigType)
            {
                case GlobalConfigType.ClientOverwrite:
                    if (!UserConfigured)
                    {
                        ForceDefaultValue();
                    }
                    break;
                case GlobalConfigType.Server:
                    ForceDefaultValue();
                    UserConfigured = false;
                    break;
            }
        }

        protected abstract void LoadValue();
        protected abstract void ForceDefaultValue();

        public override bool Equal(T a, T b)
        {
            return m_valConv.Equal(a, b);
        }
    }

    /// <summary>
    /// One-way converter that turns a FolderInfo into a backslash-wrapped path. For example, Path
    /// "A\B" and Name "C" give "\A\B\C\", and an empty Path gives "\C\". The root folder or a
    /// non-FolderInfo value gives "\", and ConvertBack always returns null.
    /// </summary>
    public class FolderDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FolderInfo folderInfo = value as FolderInfo;
            if (folderInfo != null && !string.Equals(folderInfo.Id, FolderInfo.RootFolderId))
            {
                if (string.IsNullOrEmpty(folderInfo.Path)) return "\\" + folderInfo.Name + "\\";
                return "\\" + folderInfo.Path + "\\" + folderInfo.Name + "\\";
            }
            return "\\";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// The constructor builds ten ini-backed settings, each with this group, a name, the shared
    /// IniConfig, the "General" string, a second string and a default. Preview type, prefer-open
    /// and language settings also get their own converters. The properties hand out the setting
    /// objects themselves.
    /// </summary>
    internal class GeneralConfigGroup : ConfigGroup
    {
        /// <summary>
        /// Semicolon-separated list of extensions that is split into the twelve-entry default
        /// collection for PreferOpen.
        /// </summary>
        public const string DefaultPreferOpen = ".pdf;.dot;.dotx;.dotm;.xlt;.xltx;.xltm;.pot;.potx;.potm;.eml;.msg";        
        
        private readonly IniConfigValue<bool> m_extendedLogging;
        private readonly IniConfigValue<bool> m_showNotifications;
        private readonly IniConfigValue<TimeSpan> m_notificationInterval;
        private readonly IniConfigValue<ConfigPreviewType> m_previewType;
        private readonly IniConfigValue<bool> m_softwareRendering;
        private readonly IniConfigValue<ObservableCollection<string>> m_preferOpen;
        private readonly IniConfigValue<string> m_localLanguage;
        private readonly IniConfigValue<LanguageSettings> m_languages;
        private readonly IniConfigValue<bool> m_enableResultsHighlighting;
        private readonly IniConfigValue<bool> m_gotoFirstResult;

        /// <summary>
        /// Both language arrays are filled on first read and then reused.
        /// </summary>
        private static string[] m_clientLanguages;
        private static string[] m_applicationLanguages;
        /// <summary>
        /// Eight interval choices from one to sixty minutes. The NotificationInterval default of
        /// five minutes is one of them.
        /// </summary>
        public static TimeSpan[] NotificatonTimeSpans = new TimeSpan[]
        {
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(2),
            TimeSpan.FromMinutes(3),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(15),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromMinutes(60),
        };

        /// <summary>
        /// Taken from TranslationManager on first access and cached, so later changes to
        /// SupportedLanguages are not seen.
        /// </summary>
        public static string[] AllClientLanguages
        {
            get
            {
                if (m_clientLanguages == null)
                {
                    m_clientLanguages = TranslationManager.SupportedLanguages;
                }
                return m_clientLanguages;
            }
        }

        /// <summary>
        /// The auto-select entry comes first, followed by every neutral and specific culture name,
        /// sorted by display name. Union drops duplicates, and display names follow the UI culture
        /// active at first access, since the result is cached.
        /// </summary>
        public static string[] AllApplicationLanguages
        {
            get
            {
                if (m_applicationLanguages == null)
                {
                    m_applicationLanguages = new string[] { TranslationManager.AutoSelectLanguage }.Union(CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures).OrderBy(c => c.DisplayName).Select(c => c.Name)).ToArray();
                }
                return m_applicationLanguages;
            }
        }

        /// <summary>
        /// Defaults: logging, notifications and software rendering are off; the interval is five
        /// minutes; highlighting and jumping to the first hit are on; the local language uses
        /// auto-select.
        /// </summary>
        public GeneralConfigGroup(IGroupParent parent, string name, IniConfig config)
            : base(parent, name)
        {
            m_extendedLogging = new IniConfigValue<bool>(this, "ExtendedLogging", config, "General", "Advanced Technical Logs", false);
            m_showNotifications = new IniConfigValue<bool>(this,"ShowNotifications", config, "General", "Show Notifications", false);
            m_notificationInterval = new IniConfigValue<TimeSpan>(this, "NotificationInterval", config, "General", "Show Notifications Interval", TimeSpan.FromMinutes(5));
            m_previewType = new IniConfigValue<ConfigPreviewType>(this, "PreviewType", config, "General", "Preview Mode", ConfigPreviewType.PreferAttached, new PreviewTypeValueConverter());
            m_softwareRendering = new IniConfigValue<bool>(this, "SoftwareRendering", config, "General", "Force Software Rendering", false);
            // A new collection is built from the constant here, so this default is separate from
            // any list that callers edit.
            m_preferOpen = new IniConfigValue<ObservableCollection<string>>(this, "PreferOpen", config, "General", "Prefer open files that follow this pattern", new ObservableCollection<string>(DefaultPreferOpen.Split(new char[] { ';' })), new PreferOpenValueConverter());
            m_localLanguage = new IniConfigValue<string>(this, "LocalLanguage", config, "General", "Local Language", TranslationManager.AutoSelectLanguage);
            m_languages = new IniConfigValue<LanguageSettings>(this,"Languages", config, "General", "Language", new LanguageSettings(), new LanguageSettingsValueConverter());
            m_enableResultsHighlighting = new IniConfigValue<bool>(this, "EnableResultsHighlighting", config, "General", "Highlight Search Results", true);
            m_gotoFirstResult = new IniConfigValue<bool>(this, "GotoFirstResult", config, "General", "Open first search hit", true);
        }

        /// <summary>
        /// Callers read and write through the returned setting's Value, which applies the
        /// resolution and modification rules of that setting type.
        /// </summary>
        public IniConfigValue<bool> ExtendedLogging
        {
            get { return m_extendedLogging; }
        }

        public IniConfigValue<bool> ShowNotifications
        {
            get { return m_showNotifications; }
        }

        public IniConfigValue<TimeSpan> NotificationInterval
        {
            get { return m_notificationInterval; }
        }

        public IniConfigValue<ConfigPreviewType> PreviewType
        {
            get { return m_previewType; }
        }

        public IniConfigValue<bool> SoftwareRendering
        {
            get { return m_softwareRendering; }
        }

        public IniConfigValue<ObservableCollection<string>> PreferOpen
        {
            get { return m_preferOpen; }
        }

        public IniConfigValue<string> LocalLanguage
        {
            get { return m_localLanguage; }
        }

        public IniConfigValue<LanguageSettings> Languages
        {
            get { return m_languages; }
        }

        public IniConfigValue<bool> EnableResultsHighlighting
        {
            get { return m_enableResultsHighlighting; }
        }

		/// <summary>
		/// Exposes the "Open first search hit" setting, which defaults to true.
		/// </summary>
		public IniConfigValue<bool> GotoFirstResult
        {
            get { return m_gotoFirstResult; }
        }
    }    
}
