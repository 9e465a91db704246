/*
 * Keeps the client configuration in two stores and loads them into the general, phone and office
 * groups. One store is an ini file located through IniSettingsProviderEx; the other is the
 * OutlookAddinSettingsCollector singleton. Every load re-reads both stores, hands each entry of
 * Groups its section of an optional JSON object, then writes both stores back. Pushed JSON text is
 * applied through that load and kept under the Client section so Initialize can replay it. Save
 * persists both stores before raising ConfigurationSaved.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MelnoTec.Common;
using TorroNix.Config;
using Newtonsoft.Json.Linq;
using Convert = System.Convert;

namespace TorroNix
{
    internal class ConfigManager : Singleton<ConfigManager>, IGroupParent
    {
        /// <summary>Group names (also the keys of pushed configuration and ini sections) and ini keys of the client configuration.</summary>
        private static class SettingsCategory
        {
            public const string ClientGeneral = "General", Phone = "Phone", Office = "Office", ClientMain = "Client";
        }

        private static class SettingsName
        {
            public const string Configuration = "Configuration";
        }
        #region Instance Data

        /// <summary>
        /// Assigned only in the constructor, and shared by the groups, LoadConfig, Save and the
        /// kept configuration key.
        /// </summary>
        private IniConfig _iniFile;
        private readonly PhoneConfigGroup _phoneConfig;
        private readonly GeneralConfigGroup _generalConfig;
        private readonly OfficeConfigGroup _officeConfig;

        private readonly List<ConfigGroup> _groupList = new List<ConfigGroup>();

        #endregion

        #region Properties

        public event EventHandler ConfigurationSaved;

        /// <summary>
        /// Settings für Cti.
        /// </summary>
        public PhoneConfigGroup Phone
        {
            get { return _phoneConfig; }
        }

        public GeneralConfigGroup General
        {
            get { return _generalConfig; }
        }

        public OfficeConfigGroup Office
        {
            get { return _officeConfig; }
        }

        /// <summary>
        /// Liste bestehende Settings.
        /// </summary>
        public List<ConfigGroup> Groups
        {
            get { return _groupList; }
        }

        public GlobalConfigType GlobalConfigType
        {
            get => GlobalConfigType.Client;
        }

        /// <summary>The configuration text last pushed by the server, kept in the ini file.</summary>
        internal string LastReceivedConfiguration => _iniFile.Sections[SettingsCategory.ClientMain][SettingsName.Configuration].Value;

        #endregion

        #region Constructor

        public ConfigManager()
        {
            var settingsProvider = new IniSettingsProviderEx();
            _iniFile = new IniConfig(settingsProvider.GetSettingsPath(true, true));
            _generalConfig = new GeneralConfigGroup(this, SettingsCategory.ClientGeneral, _iniFile);
            _phoneConfig = new PhoneConfigGroup(this, SettingsCategory.Phone, _iniFile);
            // Unlike the general and phone groups, the office group is given no ini file.
            _officeConfig = new OfficeConfigGroup(this, SettingsCategory.Office);

            // Passing null gives every group a null section; a kept JSON text is applied later,
            // through Initialize or LoadConfigurationString.
            LoadConfig(null);
        }

        #endregion

        #region Save Methods

        /// <summary>
        /// Reload and revert all changes
        /// </summary>
        public void Reload()
        {
            _iniFile.Load();

            MelnoTec.Common.Singleton<OutlookAddinSettingsCollector, OutlookAddinSettingsCollector>.Instance.LoadConfig();

            LoadConfig(null);
        }

        /// <summary>
        /// Alle änderungen speichern
        /// </summary>
        public void Save()
        {
            // ConfigurationSaved fires only after the ini file and then the collector are written,
            // so handlers see persisted values.
            _iniFile.Save();

            MelnoTec.Common.Singleton<OutlookAddinSettingsCollector, OutlookAddinSettingsCollector>.Instance.SaveConfig(false);

            ConfigurationSaved?.Invoke(this, EventArgs.Empty);
        }

        public void SaveLanguage()
        {
            // Writes only the collector, passing true where the other saves pass false; the ini
            // file is untouched.
            MelnoTec.Common.Singleton<OutlookAddinSettingsCollector, OutlookAddinSettingsCollector>.Instance.SaveConfig(true);
        }

        private void LoadConfig(JToken jsonConfigObject)
        {
            _iniFile.Load();

            MelnoTec.Common.Singleton<OutlookAddinSettingsCollector, OutlookAddinSettingsCollector>.Instance.LoadConfig();

            foreach (var grp in Groups)
            {
                // Each group gets the JSON property matching its name; for example, the phone
                // group receives jsonConfigObject["Phone"]. A missing property yields null.
                grp.LoadConfig(jsonConfigObject != null ? jsonConfigObject[grp.Name] : null);
            }
            
            _iniFile.Save();

            MelnoTec.Common.Singleton<OutlookAddinSettingsCollector, OutlookAddinSettingsCollector>.Instance.SaveConfig(false);
        }
        #endregion

        internal void LoadConfigurationString(string configurationString)
        {
            try
            {
                // Null or empty text skips parsing but is still stored, which clears the kept
                // configuration.
                if (!string.IsNullOrEmpty(configurationString))
                {
                    // Malformed JSON throws here and the empty catch swallows it, so neither the
                    // groups nor the kept text change.
                    var jConfigObject = JToken.Parse(configurationString);
                    LoadConfig(jConfigObject);
                }
                
                _iniFile.Sections[SettingsCategory.ClientMain][SettingsName.Configuration].Value = configurationString;
                _iniFile.Save();
                // Re-reads Properties.Settings.Default from its persisted store, dropping unsaved
                // values there.
                Properties.Settings.Default.Reload();
            }
            catch
            {
            }
        }

        internal void Initialize()
        {
            var configurationString = LastReceivedConfiguration;
            // Empty kept text is skipped; otherwise it is re-applied and written back unchanged.
            if (!string.IsNullOrEmpty(configurationString))
            {
                LoadConfigurationString(configurationString);
            }
        }
    }
}
