/*
 * Keeps the add-in's action configuration in step with a JSON settings file under the user's
 * application-data folder. At construction it reads that file once to seed three in-memory states:
 * the last server-pushed action list, the locally configured Outlook and Office actions, and the
 * save-as-message flag. Server updates are merged into a per-connection collection, serialized,
 * and written back only when the text differs from the last committed text; local updates are
 * compared against their stored state the same way. Each write re-reads the file and replaces only
 * its own fields, and the public update, read, load and save members take one shared lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelnoTec.Common;
using MelnoTec.DMS;
using TorroNix.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorroNix.Config
{
    class OutlookAddinSettingsCollector : Singleton<OutlookAddinSettingsCollector>
    {
        /// <summary>
        /// Each full key below is one of these prefixes joined with a plugin name, so the Outlook
        /// key exists both with the legacy name and with the current one.
        /// </summary>
        public const string c_ConfigKey_ActionsOutlookPrefix = "cfg_actions_outlook_";
        public const string c_ConfigKey_ActionsOfficePrefix = "cfg_actions_office_";

        public const string c_PluginName_DMSOutlookActions = "MelveVo";
        public const string c_PluginName_DMSOfficeActions = "MelveVo";

        public const string c_PluginName_DMSOutlookActionsLegacy = "TelneTec";

        public const string c_ConfigKey_DMSOutlookActions = c_ConfigKey_ActionsOutlookPrefix + c_PluginName_DMSOutlookActionsLegacy;
        public const string c_ConfigKey_DMSOutlookActionsFix = c_ConfigKey_ActionsOutlookPrefix + c_PluginName_DMSOutlookActions;

        public const string c_ConfigKey_DMSOfficeActions = c_ConfigKey_ActionsOfficePrefix + c_PluginName_DMSOfficeActions;

        /// <summary>
        /// Starts as the file's PushedActions serialized to text, or an empty string; no serialized
        /// list is empty text, so with nothing stored the first server update always differs and is
        /// written.
        /// </summary>
        private string m_LastCommitedState; // action-config json array
        /// <summary>
        /// Compared in UpdateLocalActions so that calls with unchanged configuration and flag write
        /// nothing.
        /// </summary>
        private OfficeConfiguration m_LocallyConfiguredState;
        private bool m_LocallyConfiguredState_SaveAsMsg;
        private readonly object m_Lock = new object();
        private OutlookAddInActionsCollection m_Connections = new OutlookAddInActionsCollection();
        /// <summary>
        /// A second view of the same file, used only by LoadConfig, SaveConfig and
        /// GetSaveAsMsgProperty; the update methods write the file directly instead.
        /// </summary>
        private JsonConfig<OfficeAddinConfiguration> m_Settings;
        /// <summary>
        /// Set after the first copy, so a file that keeps failing to read is backed up at most once
        /// per instance.
        /// </summary>
        private bool backupCreated;

        public OutlookAddinSettingsCollector()
        {
            // CreateSettings reads the raw file before m_Settings exists, so the seeded states do
            // not depend on the JsonConfig wrapper.
            CreateSettings();
            m_Settings = new JsonConfig<OfficeAddinConfiguration>(GetConfFileName());
        }

        /// <summary>
        /// send updated action-config to server and (if different) store them to local settings
        /// </summary>
        /// <param name="connection">SMEServerConnection</param>
        /// <param name="plugInName">name of add-in plugin, e.g. "TelneTec"</param>
        /// <param name="outlook">true: action-config for Outlook, false: action-config for Office</param>
        /// <param name="configString">the action-config JSON array text</param>
        internal void UpdateServerActions(SystemConnection connection, string plugInName, bool outlook, string configString)
        {
            lock (m_Lock)
            {
                // This connection's action text is merged first; the comparison below covers all
                // servers together, so one connection's change is written along with the unchanged
                // others.
                m_Connections.Update(connection, plugInName, outlook, configString);

                string actionsString = GetServerActionsString();
                // If Update leaves the list as it was, the serialized text matches the committed
                // text and nothing is written.
                if (String.Compare(actionsString, m_LastCommitedState) != 0)
                {
                    // OnCommitUpdate logs and swallows its own errors, so the committed text below
                    // is recorded once it returns, whether or not the file was written.
                    OnCommitUpdate(actionsString);
                    m_LastCommitedState = actionsString;
                }
            }
        }

        internal void UpdateLocalActions(OfficeConfiguration config, bool saveAsMsg)
        {
            lock (m_Lock)
            {
                // A change in either the action configuration or the flag leads to one write that
                // holds both.
                if (!OfficeConfiguration.Equals(config, m_LocallyConfiguredState) || saveAsMsg != m_LocallyConfiguredState_SaveAsMsg)
                {
                    OnCommitLocalUpdate(config, saveAsMsg);
                    m_LocallyConfiguredState = config;
                    m_LocallyConfiguredState_SaveAsMsg = saveAsMsg;
                }
            }
        }

        internal string GetLocalOutlookActionsConfigString()
        {
            lock (m_Lock)
            {
                // As seeded at construction this is a serialized JSON array or an empty string;
                // after UpdateLocalActions it is the caller's text.
                return m_LocallyConfiguredState.Outlook;
            }
        }
        internal string GetLocalOfficeActionsConfigString()
        {
            lock (m_Lock)
            {
                return m_LocallyConfiguredState.Office;
            }
        }
        private string GetServerActionsString()
        {
            // Produces the same JSON array form as the PushedActions array serialized in
            // CreateSettings, so the two can be compared as plain text.
            return JsonConvert.SerializeObject(m_Connections.Servers);
        }

        internal static string GetSettingsPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + UtilityFunctions.ApplicationCompany + Path.DirectorySeparatorChar + "TorroNix";
        }

        public static string GetConfFileName()
        {
            return Path.Combine(GetSettingsPath(), "AddinSettings.json");
        }

        public void LoadConfig()
        {
            lock (m_Lock)
            {
                m_Settings.Load();
            }
        }

        public void SaveConfig(bool onlyWithTranslation = false)
        {
            lock (m_Lock)
            {
                // Without the flag the file is always saved; with it, only when a translation
                // instance exists and its language has been copied in. Example: SaveConfig(true)
                // with tr.Instance null saves nothing.
                var doSave = !onlyWithTranslation;
                if (tr.Instance != null)
                {
                    m_Settings.Instance.Language = TranslationManager.CurrentLanguage;
                    doSave = true;
                }
                if (doSave)
                {
                    m_Settings.Save();
                }
            }
        }

        public JsonConfigFileValue<bool> GetSaveAsMsgProperty(ConfigGroup parent)
        {
            // Bound to the "saveasmsg" entry of m_Settings, with false as the default.
            return new JsonConfigFileValue<bool>(parent, "saveasmsg", m_Settings, false);
        }

        private void CreateSettings()
        {
            var settings = SettingsRead();

            if (settings.PushedActions != null)
            {
                m_LastCommitedState = JsonConvert.SerializeObject(settings.PushedActions);
            }
            else
            {
                m_LastCommitedState = String.Empty;
            }

            m_LocallyConfiguredState = new OfficeConfiguration();
            if (settings.LocallyConfiguredOutlookActions != null)
            {
                m_LocallyConfiguredState.Outlook = JsonConvert.SerializeObject(settings.LocallyConfiguredOutlookActions);
            }
            else
            {
                m_LocallyConfiguredState.Outlook = String.Empty;
            }

            if (settings.LocallyConfiguredOfficeActions != null)
            {
                m_LocallyConfiguredState.Office = JsonConvert.SerializeObject(settings.LocallyConfiguredOfficeActions);
            }
            else
            {
                m_LocallyConfiguredState.Office = String.Empty;
            }

            m_LocallyConfiguredState_SaveAsMsg = settings.SaveAsMsg;

            try
            {
                // Empty or malformed committed text either throws, which is ignored, or yields
                // null; in both cases the check below starts with an empty list.
                m_Connections.Servers = JsonConvert.DeserializeObject<List<OfficeAddinServerActionsCollection>>(m_LastCommitedState);
            }
            catch { }
            if (m_Connections.Servers == null)
            {
                m_Connections.Servers = new List<OfficeAddinServerActionsCollection>();
            }
        }

        private OfficeAddinConfiguration SettingsRead()
        {
            OfficeAddinConfiguration settings = new OfficeAddinConfiguration();

            bool wasError = false;
            string confPath = string.Empty;
            try
            {
                confPath = GetConfFileName();
                // A missing file or empty text keeps the default settings without counting as an
                // error; a JSON null also falls back to defaults through the ?? operator.
                if (File.Exists(confPath))
                {
                    string fileText = File.ReadAllText(confPath);
                    if (!String.IsNullOrEmpty(fileText))
                    {
                        settings = JsonConvert.DeserializeObject<OfficeAddinConfiguration>(fileText) ?? new OfficeAddinConfiguration();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions, such as an unreadable file or invalid JSON, mark the read as
                // failed and lead to a backup; the caller still gets default settings.
                Logging.WriteException(ex);
                wasError = true;
            }

            try
            {
                // confPath stays empty only if GetConfFileName itself threw, and then there is no
                // file to copy.
                if (wasError && !string.IsNullOrEmpty(confPath))
                {
                    CreateFileBackup(confPath);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteError("[SE] Backup settings file...", ex);
            }

            return settings;
        }

        private void CreateFileBackup(string path)
        {
            // When the file is absent the flag stays unset, so a later failed read can still
            // produce a backup.
            if (backupCreated || string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            var backupPath = path;
            var ext = ".backup";
            path += ext;
            // Finds the first free name: for "AddinSettings.json" it tries
            // "AddinSettings.json.backup", then "AddinSettings.json+1.backup", "+2.backup" and so
            // on.
            var cb = 0;
            while (File.Exists(path))
            {
                path = backupPath + "+" + ++cb + ext;
            }
            File.Copy(backupPath, path);
            backupCreated = true;
        }

        private void OnCommitUpdate(string actionsString)
        {
            try
            {
                var pathname = GetConfFileName();
                try
                {
                    // A failure here is ignored; if the folder is still missing, the write below
                    // throws and is logged instead.
                    Directory.CreateDirectory(Path.GetDirectoryName(pathname));
                }
                catch { }

                // Re-reading keeps the local actions, flag and other fields already on disk, so
                // only Language and PushedActions are replaced.
                var settings = SettingsRead();
                if (tr.Instance != null)
                {
                    settings.Language = TranslationManager.CurrentLanguage;
                }
                settings.PushedActions = JsonConvert.DeserializeObject<OfficeAddinServerActionsCollection[]>(actionsString);
                File.WriteAllText(pathname, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }
        private void OnCommitLocalUpdate(OfficeConfiguration config, bool saveAsMsg)
        {
            try
            {
                var pathname = GetConfFileName();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pathname));
                }
                catch
                {
                }

                // The same read-modify-write as OnCommitUpdate, but here PushedActions is kept and
                // the flag and both local action arrays are replaced.
                var settings = SettingsRead();

                settings.SaveAsMsg = saveAsMsg;

                if (tr.Instance != null)
                {
                    settings.Language = TranslationManager.CurrentLanguage;
                }

                // Parsing into typed arrays stores the actions as nested JSON rather than quoted
                // text; invalid text throws, so nothing is written and the error is logged.
                settings.LocallyConfiguredOutlookActions = JsonConvert.DeserializeObject<OutlookActionLinkModel[]>(config.Outlook);
                settings.LocallyConfiguredOfficeActions = JsonConvert.DeserializeObject<OfficeActionLinkModel[]>(config.Office);

                File.WriteAllText(pathname, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }
    }
}
