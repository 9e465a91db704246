/*
 * Settings model for the Office and Outlook add-in actions of a server connection, plus the pushed
 * SaveAsMsg setting and its configuration type. UpdateActions fills Links from two JSON strings,
 * and GetActionsConfigString turns Links back into two JSON strings. UpdateSettings and
 * GetSettingsString load and save the pushed settings through PushedOfficeAddInConfigManager. The
 * ConfigType is snapshotted on load and on SaveState, so HasChanges can report a changed
 * configuration type besides the changes the base class tracks.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.WebBrowser.AppWrapping.DataLayer;
using MelnoTec.DMS.WebBrowser.AppWrapping.ServerActions;
using MelnoTec.Mapping;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Config
{
    class ServerActionsOutlookAddinSettingsModel : OutlookAddinSettingsModelBase
    { 
        private SystemConnection m_Connection;
        private PushedOfficeAddInConfigManager m_ConfigManager;
        /// <summary>
        /// ConfigType as last loaded or saved; HasChanges compares the current ConfigType against
        /// it.
        /// </summary>
        private GlobalConfigType m_InitialConfigType;

        public ServerActionsOutlookAddinSettingsModel(SystemConnection connection, Func<ISMEHelperService> helperService)
            : base(helperService)
        {
            this.m_Connection = connection;
            this.m_ConfigManager = new PushedOfficeAddInConfigManager();
            this.SaveAsMsg = new ModelValue<bool>(this.m_ConfigManager.Office.SaveAsMsg);

            // Registers SaveAsMsg in the base class's m_ModelValues list alongside its other model
            // values.
            this.m_ModelValues.Add(this.SaveAsMsg);
        }

        public GlobalConfigType ConfigType
        {
            get
            {
                return this.m_ConfigManager.ConfigType;
            }
            set
            {
                // Change notification is raised only when the value actually differs.
                if (this.m_ConfigManager.ConfigType != value)
                {
                    this.m_ConfigManager.ConfigType = value;
                    base.RaisePropertiesChanged(nameof(ConfigType));
                }
            }
        }

        public override void UpdateActions(string outlookActionsConfigString, string officeActionsConfigString)
        {
            // Links is rebuilt from scratch; Outlook actions are added before Office actions.
            this.Links.Clear();
            if (!String.IsNullOrEmpty(outlookActionsConfigString))
            {
                // Each JSON string has its own try, so a parse failure is logged and leaves the
                // other list unaffected. The inner try per item logs and skips a link that fails
                // to initialise while the rest are still added.
                try
                {
                    var outlookActions = JsonConvert.DeserializeObject<List<DMSOutlookActionLinkModel>>(outlookActionsConfigString);
                    foreach (DMSOutlookActionLinkModel a in outlookActions)
                    {
                        try
                        {
                            a.Connection = this.m_Connection;
                            a.InitFields(this.m_Connection);
                            this.Links.Add(a);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
            if (!String.IsNullOrEmpty(officeActionsConfigString))
            {
                try
                {
                    var officeActions = JsonConvert.DeserializeObject<List<DMSOfficeActionLinkModel>>(officeActionsConfigString);
                    foreach (DMSOfficeActionLinkModel a in officeActions)
                    {
                        try
                        {
                            a.Connection = this.m_Connection;
                            a.InitFields(this.m_Connection);
                            this.Links.Add(a);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }

            this.SelectFirstAndSaveState();
        }

        public override OfficeConfiguration GetActionsConfigString(bool checkData)
        {
            // All links save their fields first, so the checks and the serialised output both see
            // current values.
            foreach (IDMSActionLinkModel a in this.Links)
            {
                a.SaveFields();
            }
            if (checkData)
            {
                // não pode ser usado o Any - o lado da lambda não pode ser do tipo async
                foreach (IDMSActionLinkModel a in this.Links)
                {
                    try
                    {
                        a.Check();
                    }
                    catch
                    {
                        // The failing link is selected before the exception is rethrown with
                        // throw; the remaining links are not checked.
                        this.SelectedLink = a;
                        throw;
                    }
                }
            }

            // OfType splits Links by concrete type; links of neither type appear in neither
            // string, and an empty list serialises as an empty JSON array.
            return new OfficeConfiguration { Office = JsonConvert.SerializeObject(this.Links.OfType<DMSOfficeActionLinkModel>().ToArray()), Outlook = JsonConvert.SerializeObject(this.Links.OfType<DMSOutlookActionLinkModel>().ToArray()) };
        }

        protected override SystemConnection Connection => m_Connection;

        public override bool ConfigureServerSettings => true;

        internal string GetSettingsString()
        {
            return this.m_ConfigManager.GetJsonString();
        }

        internal void UpdateSettings(string jsonString)
        {
            this.m_ConfigManager.Load(jsonString);
            this.m_InitialConfigType = this.m_ConfigManager.ConfigType;
            // Called without names, so bound views are told to refresh all properties after
            // loading.
            base.RaisePropertiesChanged();
        }

        public override bool HasChanges => base.HasChanges || !String.Equals(m_InitialConfigType, m_ConfigManager.ConfigType);

        internal override void SaveState()
        {
            // Base state is saved first, then the ConfigType snapshot is taken, so the config type
            // part of HasChanges resets.
            base.SaveState();
            this.m_InitialConfigType = this.m_ConfigManager.ConfigType;
        }
    }
}
