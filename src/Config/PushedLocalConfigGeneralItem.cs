/*
 * View model for the General page of pushed local settings. The constructor creates a
 * PushedLocalConfigGeneralConfigManager through the base call and wraps each push value of its
 * General group in a ModelValue property for binding. It then calls InitModelValues. It also
 * offers choice lists taken from static members of other types and builds a LocalGeneralConfig
 * view bound to itself.
 */
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.Config.Views;
using System;
using System.Collections.Generic;

namespace TorroNix.Config
{
    class PushedLocalConfigGeneralItem : PushedGlobalSettingsConfigItem
    {
        internal PushedLocalConfigGeneralItem(PushedGlobalSettingsGroupItem parent, ConfigurationPartConfigWrapper configWrapper)
            : base(parent, new PushedLocalConfigGeneralConfigManager(), configWrapper)
        {
            // The manager created in the base call is read back from m_ConfigManager and cast to
            // its concrete type to reach its General group.
            var generalGroup = m_ConfigManager as PushedLocalConfigGeneralConfigManager;
            this.ExtendedLogging = new ModelValue<bool>(generalGroup.General.ExtendedLogging);
            this.SoftwareRendering = new ModelValue<bool>(generalGroup.General.SoftwareRendering);
            this.ShowNotifications = new ModelValue<bool>(generalGroup.General.ShowNotifications);
            this.GotoFirstResult = new ModelValue<bool>(generalGroup.General.GotoFirstResult);
            this.EnableResultsHighlighting = new ModelValue<bool>(generalGroup.General.EnableResultsHighlighting);
            this.NotificationInterval = new ModelValue<TimeSpan>(generalGroup.General.NotificationInterval);
            this.Languages = new ModelValue<LanguageSettings>(generalGroup.General.Languages);
            this.PreviewType = new ModelValue<ConfigPreviewType>(generalGroup.General.PreviewType);

            // Runs only after every ModelValue property has been assigned.
            InitModelValues();

            // True only when a parent and its Connection exist, the configuration is a
            // ConnectionConfiguration, and HasPermission for NO_TRANSLATION is false; a missing
            // parent or connection yields false.
            this.LanguageConfigurationIsAvailable = parent?.Connection?.Configuration is ConnectionConfiguration configuration && Helper.HasPermission(configuration, DMSConnection.NO_TRANSLATION) == false;
        }

        public ModelValue<bool> ExtendedLogging { get; private set; }

        public ModelValue<bool> SoftwareRendering { get; private set; }

        public ModelValue<ConfigPreviewType> PreviewType { get; private set; }

        public ModelValue<bool> ShowNotifications { get; private set; }

        public ModelValue<TimeSpan> NotificationInterval { get; private set; }

        public TimeSpan[] TimeSpans => GeneralConfigGroup.NotificatonTimeSpans;

        public IEnumerable<ConfigPreviewType> PreviewTypes => EnumLoader.PreviewTypes;

        public ModelValue<LanguageSettings> Languages { get; private set; }

        public bool LanguageConfigurationIsAvailable { get; private set; }

        public ModelValue<bool> EnableResultsHighlighting { get; private set; }

        public ModelValue<bool> GotoFirstResult { get; private set; }

        public IEnumerable<string> ClientLanguages => GeneralConfigGroup.AllClientLanguages;
        public IEnumerable<string> ApplicationLanguages => GeneralConfigGroup.AllApplicationLanguages;
        /// <summary>
        /// Each read creates a new view instance whose DataContext is this item.
        /// </summary>
        public override System.Windows.FrameworkElement EditControl => new TorroNix.Config.Views.LocalGeneralConfig() { DataContext = this };
    }
}
