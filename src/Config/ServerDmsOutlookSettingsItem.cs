/*
 * Edits the Outlook and Office DMS action configuration and a JSON settings block stored on the
 * server, through a ServerActionsOutlookAddinSettingsModel bound to the view. LoadData reads the
 * action strings from the connection's configuration strings and the settings from a configuration
 * part. It runs on construction, on rollback and after the lock is taken, so edits start from the
 * server's state. A named server lock kept in m_Lock gates editing through the CurrentLock
 * notification, and PerformSave writes both the strings and the part before marking the model
 * unchanged.
 */
using TorroNix.Config.Views;
using MelnoTec.Actions;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Primitives;
using MelnoTec.DMS.DesktopAddin;
using MelnoTec.DMS.DesktopAddin.Actions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;

namespace TorroNix.Config
{
  class ServerDMSOutlookSettingsItem : ConfigTreeItemBase
  {
    /// <summary>
    /// Assigned to LockId and used as the name passed to AcquireNamedLock.
    /// </summary>
    private const string c_LockId = "{0EA1DBF3-55BC-4E51-BE7D-1AA3494F1E5F}";

    SystemConnection m_Connection;
    ServerActionsOutlookAddinSettingsModel m_Model;
    Control m_EditControl;
    EntryLock m_Lock;

    public ServerDMSOutlookSettingsItem(ServerConfigItem parent)
      : base(parent, parent.Id + "-dmsoutlooksettings", tr._("DMS Actions (Outlook & Office)"))
    {
      m_Connection = parent.Connection;
      // The helper service is handed over as a delegate, so it is resolved whenever the model asks
      // for it rather than once here.
      m_Model = new ServerActionsOutlookAddinSettingsModel(m_Connection, () => HelperService);
      m_Model.IsEditable = false;

      this.IconName = "user_OutlookSettings_icon";
      this.LockId = c_LockId;

      PropertyChangedEventManager.AddHandler(Model, Model_PropertyChanged, string.Empty);

      LoadData();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (m_EditControl != null)
        {
          // Clearing DataContext detaches the cached view from the model before the reference is
          // dropped.
          m_EditControl.DataContext = null;
          m_EditControl = null;
        }

        PropertyChangedEventManager.RemoveHandler(Model, Model_PropertyChanged, string.Empty);
      }

      base.Dispose(disposing);
    }

    private void LoadData()
    {
      var configMap = m_Connection.GetConfigurationStrings();
      var outlookConfig = string.Empty;
      // Falls back to the older Outlook key when the current one is missing, and to an empty
      // string when neither exists.
      if (!configMap.TryGetValue(CKProp.DMSOutlookActionsConfig, out outlookConfig))
        if (!configMap.TryGetValue(CKProp.DMSOutlookOldActionsConfig, out outlookConfig))
          outlookConfig = string.Empty;

      var officeConfig = string.Empty;
      if (!configMap.TryGetValue(CKProp.DMSOfficeActionsConfig, out officeConfig))
        officeConfig = string.Empty;

      m_Model.UpdateActions(outlookConfig, officeConfig);

      // Passes null instead of the one-section list when QueryAllConfigurationParts returns true;
      // either way the matching group is then picked by GroupId.
      var partsList = PushedGlobalSettingsParentItem.QueryAllConfigurationParts(m_Connection)
        ? null
        : new[] { ActionSettingsSerializer.ConfigurationSectionId };
      var sectionItem = m_Connection.GetConfigurationParts(partsList)
        ?.FirstOrDefault(p => p.GroupId == ActionSettingsSerializer.ConfigurationSectionId);
      // Any missing level (no parts, no matching section, no configs) ends in null being passed to
      // UpdateSettings; only the first config is read.
      var settingsPart = sectionItem?.Configs?.FirstOrDefault();
      m_Model.UpdateSettings(settingsPart?.JsonString);

      m_Model.RollBackModelValues();
    }
    void Model_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName.Equals(nameof(ConfigModel.CurrentLock)))
      {
        m_Model.IsEditable = HasLock;
      }
    }

    public override int SortIndex
    {
      get { return 180; }
    }

    public override System.Windows.FrameworkElement EditControl
    {
      get
      {
        if (m_EditControl == null)
        {
          m_EditControl = new OutlookAddinSettings() { DataContext = m_Model };
        }

        return m_EditControl;
      }
    }

    public override bool HasChanged
    {
      get
      {
        return m_Model.HasChanges;
      }
    }

    public override void PerformSave(bool allowException)
    {
      try
      {
        // Do not ignore eventual changes in the text boxes (which need to be validated to get the new value)
        m_Model.ApplyModelValues();

        var configMap = new Dictionary<string, string>();
        var officeConfig = m_Model.GetActionsConfigString(true);
        // The Outlook string is written only under the current key, never under the older fallback
        // key.
        configMap.Add(CKProp.DMSOutlookActionsConfig, officeConfig.Outlook);
        configMap.Add(CKProp.DMSOfficeActionsConfig, officeConfig.Office);
        m_Connection.SetConfigurationStrings(configMap);

        m_Connection.SetConfigurationParts(new[]
          {
            new ConfigurationPart()
            {
              GroupId = ActionSettingsSerializer.ConfigurationSectionId,
              Configs = new[]
              {
                new ConfigurationPartConfig()
                {
                  // Writes exactly one config at position 0, which matches LoadData reading the
                  // first config of this section.
                  Position = 0,
                  DisplayName = tr._("Settings"),
                  CredentialIds = new []{ CKCredentialIds.Common },
                  JsonString = m_Model.GetSettingsString()
                }
              }
            }
          });

        // Runs only after both writes succeeded; if either throws, the model keeps its changes and
        // HasChanged stays true.
        m_Model.SaveState();
      }
      catch (Exception ex)
      {
        if (allowException)
          throw;
        ShowSaveError(ex.Message);
      }
    }

    public override void PerformRollback()
    {
      LoadData();
    }
    #region locking

    public override void PerformAquireLock()
    {
      if (!HasLock)
      {
        try
        {
          // Drops a lock object left from an earlier acquire before requesting a new one.
          if (m_Lock != null)
          {
            PerformReleaseLock();
          }
          m_Lock = m_Connection.AcquireNamedLock(LockId);
          base.PerformAquireLock();
          // Reloads after locking so editing starts from the server's current values instead of
          // those read at construction.
          LoadData();

        }
        catch (Exception ex)
        {
          PerformReleaseLock();
          var dex = ex as DMSException;
          if (dex != null && dex.Type == MelnoTec.DMS.Connection.Types.RequestResultType.NotAuthorized)
          {
            ShowError(tr._("You don't have permission to change the authorization database.\n\n({0})", dex.SubMessage));
          }
          else
          {
            ShowError(tr._("Client could not lock configuration :\n\n{0}", ex.Message));
          }
          return;
        }
      }
      else
      {
        // The save prompt is shown even when nothing changed; a false answer cancels and the lock
        // stays held.
        if (!Model.AskForSave(this))
        {
          return;
        }
        if (HasChanged)
        {
          PerformRollback();
        }
        PerformReleaseLock();
      }
    }
    public override bool PerformReleaseLock()
    {
      try
      {
        if (m_Lock != null)
        {
          m_Lock.Release();
          // The field is cleared only after Release succeeds; if Release throws, m_Lock stays set,
          // the base release is skipped and false is returned.
          m_Lock = null;
        }
        return base.PerformReleaseLock();
      }
      catch (Exception ex)
      {
        ShowError(tr._("Client could not unlock configuration :\n\n{0}", ex.Message));
        return false;
      }
    }
    #endregion
  }
}
