/*
 * DMS+Mail settings node. Its model and view are created on the first EditControl read, and the
 * model is reloaded from OutlookAddinSettingsCollector on every read and on rollback. Saving
 * applies the model values, saves ConfigManager, pushes the action string and the save-as-msg flag
 * to the collector, and records the saved state. HasChanged and CanRevertToDefault report false
 * until the model exists. PerformSave and PerformRevertToDefault use m_Model directly, so they
 * need EditControl to have been read first.
 */
using System;
using System.Windows.Controls;
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;

namespace TorroNix.Config
{
    internal class LocalDMSOutlookSettings : ConfigTreeItemBase
    {
        /// <summary>
        /// Null until the first EditControl read, and never reset afterwards.
        /// </summary>
        private LocalActionsOutlookAddinSettingsModel m_Model;
        private Control m_EditControl;

        public LocalDMSOutlookSettings(LocalConfigItem parent)
            : base(parent, parent.Id + "LocalDMSOutlookSettings", tr._("DMS+Mail Konfiguration"))
        {
            IconName = "dms_signet_16x16.png";
            // The can-execute check reports false until EditControl has created m_Model.
            RevertToDefaultCommand = new DelegateCommand(PerformRevertToDefault, () => CanRevertToDefault);
        }

        /// <summary>
        /// Clearing DataContext detaches the cached view from the model before the view is dropped.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_EditControl != null)
                {
                    m_EditControl.DataContext = null;
                }
                m_EditControl = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Rebuilds the actions from the local Outlook and Office config strings, then rolls back
        /// the model values, discarding unsaved edits.
        /// </summary>
        private void LoadData()
        {
            m_Model.UpdateActions(Singleton<OutlookAddinSettingsCollector>.Instance.GetLocalOutlookActionsConfigString(), Singleton<OutlookAddinSettingsCollector>.Instance.GetLocalOfficeActionsConfigString());

            m_Model.RollBackModelValues();
        }

        public override int SortIndex => 150;

        public override System.Windows.FrameworkElement EditControl
        {
            get
            {
                if (m_EditControl == null)
                {
                    m_Model = new LocalActionsOutlookAddinSettingsModel(() => HelperService);
                    m_Model.IsEditable = true; 
                    m_EditControl = new OutlookAddinSettings() { DataContext = m_Model };
                }
                // Runs on every read, not only the first, so each request for the view reloads the
                // stored settings.
                LoadData();
                return m_EditControl;
            }
        }
        public override bool HasChanged => m_Model != null && m_Model.HasChanges;

        public override void PerformSave(bool allowException)
        {
            try
            {
                // Model values are applied before ConfigManager saves. SaveState comes last, so
                // HasChanges clears only after every step succeeds.
                m_Model.ApplyModelValues();
                Singleton<ConfigManager>.Instance.Save();
                Singleton<OutlookAddinSettingsCollector>.Instance.UpdateLocalActions(m_Model.GetActionsConfigString(true), m_Model.SaveAsMsg.Value);
                m_Model.SaveState();
            }
            catch (Exception e)
            {
                // The caller chooses between receiving the exception and getting a save error
                // shown.
                if (allowException)
                {
                    throw;
                }
                ShowSaveError(e.Message);
            }
        }
        public override void PerformRollback()
        {
            LoadData();
        }
        public override void PerformRevertToDefault()
        {
            base.PerformRevertToDefault();

            m_Model.RevertModelValuesToDefault();
        }

        public override bool CanRevertToDefault => m_Model != null && m_Model.CanRevertModelValuesToDefault;
    }
}
