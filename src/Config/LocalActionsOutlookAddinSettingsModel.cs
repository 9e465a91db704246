/*
 * Settings model for locally stored action links of two kinds, OutlookActionLinkModel and
 * OfficeActionLinkModel. UpdateActions parses two JSON strings into link view models in Links.
 * GetActionsConfigString does the reverse: it can check every link, then serializes each kind back
 * into its own JSON string, attaching a newly created action link to each entry. The model also
 * exposes a SaveAsMsg value, reports no server settings and has no connection.
 */
using TorroNix;
using TorroNix.Config;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.SME.GUI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TorroNix.Config
{
    internal class LocalActionsOutlookAddinSettingsModel : OutlookAddinSettingsModelBase
    {
        public LocalActionsOutlookAddinSettingsModel(Func<ISMEHelperService> helperService) : base(helperService)
        {
            // SaveAsMsg wraps the shared ConfigManager's Office.SaveAsMsg value and is registered
            // in m_ModelValues next to the base model's values.
            SaveAsMsg = new ModelValue<bool>(Singleton<ConfigManager, ConfigManager>.Instance.Office.SaveAsMsg);
            m_ModelValues.Add(SaveAsMsg);
        }

        public override void UpdateActions(string outlookActionsConfigString, string officeActionsConfigString)
        {
            // Clearing first makes each call replace the list. A null or empty string leaves that
            // kind of link out.
            Links.Clear();
            if (!String.IsNullOrEmpty( outlookActionsConfigString))
            {
                try
                {
                    // Malformed JSON is logged and skips this whole kind. An entry that fails to
                    // copy is logged and skipped while the rest still load.
                    var models = JsonConvert.DeserializeObject<List<OutlookActionLinkModel>>(outlookActionsConfigString);
                    foreach (OutlookActionLinkModel model in models)
                    {
                        try
                        {
                            var vm = new DMSOutlookActionLinkModel();
                            vm.CopyFrom(model);
                            Links.Add(vm);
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
                    var models = JsonConvert.DeserializeObject<List<OfficeActionLinkModel>>(officeActionsConfigString);
                    foreach (OfficeActionLinkModel model in models)
                    {
                        try
                        {
                            var vm = new DMSOfficeActionLinkModel();
                            vm.CopyFrom(model);
                            Links.Add(vm);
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

            // Runs once after both kinds are loaded, even when both strings were empty.
            SelectFirstAndSaveState();
        }

        public override OfficeConfiguration GetActionsConfigString(bool checkData)
        {
            // Every link saves its fields before any checking or serializing happens.
            foreach (IDMSActionLinkModel link in Links)
                link.SaveFields();

            if (checkData)
            {
                foreach (var link in Links)
                {
                    try
                    {
                        link.Check();
                    }
                    catch
                    {
                        // The first link that fails its check becomes SelectedLink and the
                        // exception is rethrown. No configuration is returned, and the remaining
                        // links go unchecked.
                        SelectedLink = link;
                        throw;
                    }
                }
            }

            var outlookConfigList = new List<OutlookActionLinkModel>();
            // The OfType filters split Links by kind. Links of any other type are left out of both
            // strings.
            foreach (DMSOutlookActionLinkModel model in Links.OfType<DMSOutlookActionLinkModel>())
            {
                var link = model.GetActionLinkModel();
                link.ActionLink = ActionLink.CreateLink(model.Connection, model.GenerateLinkData(), "DocumentOperations");
                outlookConfigList.Add(link);
            }

            var officeConfigList = new List<OfficeActionLinkModel>();

            foreach (DMSOfficeActionLinkModel model in Links.OfType<DMSOfficeActionLinkModel>())
            {
                var link = model.GetActionLinkModel();
                link.ActionLink = ActionLink.CreateLink(model.Connection, model.GenerateLinkData(), "DocumentOperations");
                officeConfigList.Add(link);
            }

            // With no links of a kind, its string is the empty JSON array "[]".
            return new OfficeConfiguration()
            {
                Outlook = JsonConvert.SerializeObject(outlookConfigList.ToArray()),
                Office = JsonConvert.SerializeObject(officeConfigList.ToArray()),
            };
        }

        public override bool ConfigureServerSettings => false;

        protected override SystemConnection Connection => null;
    }
}
