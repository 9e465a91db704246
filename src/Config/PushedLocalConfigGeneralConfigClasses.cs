/*
 * Defines the General section of a pushed local configuration. PushedLocalConfigGeneralConfigGroup
 * registers eight JsonConfigPushValue settings with itself and exposes each through a read-only
 * property. PushedLocalConfigGeneralConfigManager creates that group under its RootGroup with the
 * name General. Item classes such as PushedLocalConfigGeneralItem reach the settings through the
 * manager's General property.
 */
using System;

namespace TorroNix.Config
{
    class PushedLocalConfigGeneralConfigGroup : PushGroup
    {
        private readonly JsonConfigPushValue<bool> m_extendedLoggingConfigValue;
        private readonly JsonConfigPushValue<bool> m_showAlertStreamNotificationsConfigValue;
        private readonly JsonConfigPushValue<TimeSpan> m_notificationIntervalConfigValue;
        private readonly JsonConfigPushValue<ConfigPreviewType> m_previewTypeConfigValue;
        private readonly JsonConfigPushValue<bool> m_softwareRenderingConfigValue;
        private readonly JsonConfigPushValue<bool> m_enableResultsHighlightingConfigValue;
        private readonly JsonConfigPushValue<bool> m_gotoFirstResultConfigValue;
        private readonly JsonConfigPushValue<LanguageSettings> m_languagesConfigValue;

        /// <summary>
        /// Every key here is a full dotted path such as General.Debug.Advanced or
        /// General.Search.GotoFirstResult, not a nameof, so property name and stored key differ;
        /// ShowNotifications, for instance, is stored under General.Debug.AlertStreamNotifications.
        /// </summary>
        public PushedLocalConfigGeneralConfigGroup(PushGroup parent, string name)
            : base(parent, name)
        {
            this.m_extendedLoggingConfigValue = new JsonConfigPushValue<bool>(this, "General.Debug.Advanced", false);
            this.m_showAlertStreamNotificationsConfigValue = new JsonConfigPushValue<bool>(this, "General.Debug.AlertStreamNotifications", true);
            // The initial value given here is five minutes.
            this.m_notificationIntervalConfigValue = new JsonConfigPushValue<TimeSpan>(this, "General.Debug.NotificationInterval", TimeSpan.FromMinutes(5));
            this.m_softwareRenderingConfigValue = new JsonConfigPushValue<bool>(this, "General.Debug.SoftwareRendering", false);
            this.m_enableResultsHighlightingConfigValue = new JsonConfigPushValue<bool>(this, "General.Search.EnableResultsHighlighting", true);
            this.m_gotoFirstResultConfigValue = new JsonConfigPushValue<bool>(this, "General.Search.GotoFirstResult", true);
            // Languages and PreviewType are the only values given a converter as fourth argument;
            // the bool and TimeSpan values are passed without one, and Languages starts from a
            // newly created LanguageSettings instance.
            this.m_languagesConfigValue = new JsonConfigPushValue<LanguageSettings>(this, "General.Languages", new LanguageSettings(), new LanguageSettingsValueConverter());
            this.m_previewTypeConfigValue = new JsonConfigPushValue<ConfigPreviewType>(this, "General.PreviewType", ConfigPreviewType.PreferAttached, new PreviewTypeValueConverter());
        }

        public JsonConfigPushValue<bool> ExtendedLogging { get { return m_extendedLoggingConfigValue; } }

        public JsonConfigPushValue<bool> ShowNotifications { get { return m_showAlertStreamNotificationsConfigValue; } }

        public JsonConfigPushValue<TimeSpan> NotificationInterval { get { return m_notificationIntervalConfigValue; } }

        public JsonConfigPushValue<ConfigPreviewType> PreviewType { get { return m_previewTypeConfigValue; } }

        public JsonConfigPushValue<bool> SoftwareRendering { get { return m_softwareRenderingConfigValue; } }

        public JsonConfigPushValue<bool> EnableResultsHighlighting { get { return m_enableResultsHighlightingConfigValue; } }

        public JsonConfigPushValue<bool> GotoFirstResult { get { return m_gotoFirstResultConfigValue; } }

        public JsonConfigPushValue<LanguageSettings> Languages { get { return m_languagesConfigValue; } }
    }

    class PushedLocalConfigGeneralConfigManager : PushConfigManager
    {
        private readonly PushedLocalConfigGeneralConfigGroup m_generalGroup;

        internal PushedLocalConfigGeneralConfigManager()
        {
            // nameof(General) makes the group name the same as the property that exposes it.
            m_generalGroup = new PushedLocalConfigGeneralConfigGroup(RootGroup, nameof(General));
        }

        public PushedLocalConfigGeneralConfigGroup General { get { return m_generalGroup; } }
    }
}
