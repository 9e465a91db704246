/*
 * View model for a user and group management page. It loads users and groups from the parent's
 * server connection into AuthEntityList, tracks the selected entity, and runs save, create,
 * delete, password and second-factor actions on that entity. Data enters through LoadFromServer,
 * which is called by the constructor, RefreshValues and ReloadData, and every change to the list
 * is followed by LoadDependencies on each entity. The m_updateInProgress flag, set only inside
 * WithGuiUpdatesPaused, makes AskForSave ignore selection changes that the code makes itself.
 * Server calls run through ProgressWrapper.RunJob, and exceptions caught there are unwrapped from
 * ContainerException before being shown in an error box.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.Common.GUI.Controls;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Threading;

namespace TorroNix.Config
{
  class UserManagementModel : ViewModelBase, IDisposable
  {
    /// <summary>
    /// Owner that supplies the connection, the window and the lock state. IsReadOnly and the
    /// message boxes use it without a null check.
    /// </summary>
    private UserManagementItem m_parent = null;
    /// <summary>
    /// True only while WithGuiUpdatesPaused is running its action. AskForSave returns immediately
    /// in that time, so removals and re-selections done by the code do not prompt the user again.
    /// </summary>
    private bool m_updateInProgress = false;

    /// <summary>
    /// Policy names handed to each entity model when it is created or updated. The field is null
    /// until LoadFromServer or TranslatePasswordPolicies assigns it.
    /// </summary>
    private string[] m_passwordPolicies = null;

    public UserManagementModel(UserManagementItem parent)
    {
      this.m_parent = parent;
      // LoadFromServer reads Connection through m_parent, so the field has to be assigned before
      // this call.
      LoadFromServer();
    }

    protected IGridExtensionService GridExtensionService
    {
      get { return GetService<IGridExtensionService>(); }
    }

    public ObservableCollection<AuthEntityModelBase> AuthEntityList
    {
      get { return GetValue<ObservableCollection<AuthEntityModelBase>>(); }
      set { SetValue(value); }
    }
    /// <summary>
    /// SetValue returns true only when the value actually changes. Tab index 3 is kept only for
    /// users: selecting a group, or clearing the selection to null, while on tab 3 switches to tab
    /// 0.
    /// </summary>
    public AuthEntityModelBase SelectedEntity
    {
      get { return GetValue<AuthEntityModelBase>(); }
      set
      {
        if (SetValue(value))
        {
          if (SelectedEntity?.CredObjectType != CredentialObjectType.User && CurrentTab == 3)
          {
            CurrentTab = 0;
          }
        }
      }
    }
    public int CurrentTab
    {
      get { return GetValue<int>(); }
      set { SetValue(value); }
    }

    public SystemConnection Connection => this.m_parent?.Connection;

    public IParentWindow ParentWindow => this.m_parent?.Window;

    /// <summary>
    /// Editing is allowed only while the parent holds the lock.
    /// </summary>
    public bool IsReadOnly => !this.m_parent.HasLock;

    public bool IsExternAuth => Connection?.Configuration?.HasPermission(DMSConnection.EXTERNAL_AUTHENTICATION) == true;
    public bool IsCloudConnection => Connection?.IsCloudConnection ?? false;
    public bool IsServerConnection => Connection?.IsServerConnection ?? false;

    /// <summary>
    /// A comparison such as "== false" on a null-propagated bool is false when Connection or
    /// Configuration is null. A missing connection therefore yields false here instead of true.
    /// Enabling requires TWO_FACTOR_AUTH and the absence of both GIVE_USER flags.
    /// </summary>
    public bool CanEnableTwoFactorAuth =>
      Connection?.Configuration?.HasPermission(DMSConnection.TWO_FACTOR_AUTH) == true
      && (Connection?.Configuration?.HasPermission(DMSConnection.GIVE_USER_TWO_FACTOR_AUTH) == false
      && Connection?.Configuration?.HasPermission(DMSConnection.GIVE_USER_TWO_FACTOR_AUTH_ONCE) == false);

    /// <summary>
    /// Same as the enable check, except that only the GIVE_USER_TWO_FACTOR_AUTH flag has to be
    /// absent.
    /// </summary>
    public bool CanDisableTwoFactorAuth =>
      Connection?.Configuration?.HasPermission(DMSConnection.TWO_FACTOR_AUTH) == true
      && Connection?.Configuration?.HasPermission(DMSConnection.GIVE_USER_TWO_FACTOR_AUTH) == false;

    public bool SecondFactorSupported =>
      Connection?.Configuration?.HasPermission(DMSConnection.TWO_FACTOR_AUTH) == true;

    public bool AllowCustomCredentials
    {
      get
      {
        if (Connection == null) return false;
        // This is true only when a configuration exists and NO_CUSTOM_CREDENTIAL_TYPE is not
        // granted. A null configuration gives false.
        return Connection.Configuration?.HasPermission(DMSConnection.NO_CUSTOM_CREDENTIAL_TYPE) == false;
      }
    }

    public bool HasChanges
    {
      get
      {
        // Read-only mode always reports no changes, even if entities were edited. A null list also
        // gives false.
        return !IsReadOnly && AuthEntityList?.Where(a => a.HasChanges()).Any() == true;
      }
    }
    public void SaveChanges(bool allowEx)
    {
      // Validation is skipped under external authentication. SelectedEntity has to be non-null
      // here.
      if (!IsExternAuth && !SelectedEntity.CheckData(out IEnumerable<string> missingFields))
      {
        string toShow = string.Empty;

        if (missingFields == null || !missingFields.Any())
        {
          toShow = tr._("Import.ErrorInvalidData");
        }
        else
        {
          // A single missing field is shown as it is. Several fields become bullet lines, e.g.
          // ["Name","Mail"] becomes "- Name" and "- Mail" on separate lines.
          toShow = tr._("Exception.CannotSaveEntity",
                        missingFields.Count() == 1
                        ? missingFields.First()
                        : string.Join(Environment.NewLine, missingFields.Select(a => "- " + a)));
        }

        Message.ErrorBox(m_parent.Window, toShow);
        return;
      }

      try
      {
        ProgressWrapper.RunJob(
          m_parent.Window,
          tr._("UserManagement.Save"),
          (pwin) =>
          {
            SelectedEntity.SaveChanges();
          });
      }
      catch (Exception ex)
      {
        // With allowEx the caller receives the exception as it was thrown, including any
        // ContainerException wrapper, and no message box is shown.
        if (allowEx) throw;

        // Only one level of ContainerException is unwrapped.
        if (ex is ContainerException) ex = ex.InnerException;

        string subMessage = ex.Message;

        if (ex is DMSException dmsEx)
        {
          // Error and Warning results use the server's SubMessage. Other result types keep the
          // exception message.
          if (dmsEx.Type == RequestResultType.Error ||
            dmsEx.Type == RequestResultType.Warning)
          {
            subMessage = dmsEx.SubMessage;
          }
        }

        Message.ErrorBox(m_parent.Window,
          tr._("Exception.CannotSaveEntity",
              subMessage));
        return;
      }

      // The view is reached only after a successful save, because every failure path returns or
      // rethrows first.
      RefreshView();
    }

    public bool CanSaveCurrentChanges()
    {
      return !IsReadOnly
        && SelectedEntity?.CanSaveChanges() == true;
    }

    /// <summary>
    /// Runs when the grid selection changes, and asks what to do with unsaved edits on the entity
    /// being left. Depending on the answer it saves, discards or keeps the edits, and it may put
    /// the old selection back.
    /// </summary>
    [Command]
    public void AskForSave(SelectedItemChangedEventArgs e)
    {
      // Nothing to check
      if (m_updateInProgress) return;

      // In read-only mode nothing can be saved, so the selection changes without a question.
      if (IsReadOnly) return;

      // Get old relevant item
      var item = e.OldItem;
      var entity = item as AuthEntityModelBase;
      if (entity == null) return;

      // Get new relevant item to detect a crashing close operation
      var newItem = e.NewItem as AuthEntityModelBase;

      // The result stays None when the old entity has no saveable and no pending changes. That
      // falls to the default branch and the switch proceeds without any action.
      MessageBoxResult result = MessageBoxResult.None;

      if (entity.CanSaveChanges()) result = Message.QuestionCancel(
        m_parent.Window, System.Windows.MessageBoxImage.Exclamation, tr._("UserManagement.Warning.SaveNewChanges"));
      else if (entity.HasChanges()) result = Message.OkCancel(
        m_parent.Window, System.Windows.MessageBoxImage.Exclamation, tr._("UserManagement.Warning.ResetAllChanges"));

      // The selection is restored through the event source's dispatcher so that it runs after the
      // grid has finished its current change. It runs under paused updates so that it does not
      // re-enter AskForSave. An entity that is no longer in the list, such as a removed new
      // entity, is not reselected.
      Action<AuthEntityModelBase> restoreSelectedEntityOnGui = (entityToSelect) =>
      {
        ((DispatcherObject)e.Source).Dispatcher.InvokeAsync(() =>
        {
          WithGuiUpdatesPaused(() =>
          {
            if (entityToSelect != null && AuthEntityList.Contains(entityToSelect))
            {
              SelectedEntity = entityToSelect;
            }
          });
        });
      };

      switch (result)
      {
        // Save changes and switch
        case MessageBoxResult.Yes:
          // No Save possible (somehow)
          if (!entity.CanSaveChanges()) break;

          // If the save fails, the old entity is reselected with its edits kept. If it succeeds,
          // the view refreshes and the selection moves to the new item.
          try
          {
            entity.SaveChanges();
          }
          catch (Exception ex)
          {
            Message.ErrorBox(m_parent.Window, tr._("Exception.CannotSaveEntity", ex.Unwrap().Message));
            restoreSelectedEntityOnGui(entity);
            return;
          }

          RefreshView();
          restoreSelectedEntityOnGui(newItem);
          break;
        // Discard changes and switch
        case MessageBoxResult.No:
          // The answer No is only meaningful when the entity could be saved. Otherwise nothing
          // happens, and the case then shares the discard path.
          if (!entity.CanSaveChanges()) return;
          goto case MessageBoxResult.OK;
        // Switch without changes
        case MessageBoxResult.OK:
          // Has no actual changes to discard
          if (result == MessageBoxResult.OK && !entity.HasChanges()) break;

          // A new entity has never reached the server, so it is dropped from the list. An existing
          // entity is reloaded to discard its edits.
          if (entity.IsNewEntity)
          {
            WithGuiUpdatesPaused(() =>
            {
              AuthEntityList.Remove(entity);
            });
          }
          else
          {
            entity.Reload();
          }

          RefreshView();
          restoreSelectedEntityOnGui(newItem);
          break;
        // Do not change control / selection
        case MessageBoxResult.Cancel:
          // When the target is a freshly created entity, for example one added by CreateEntity, it
          // is removed and the old entity is reselected.
          if (newItem?.IsNewEntity == true)
          {
            WithGuiUpdatesPaused(() =>
            {
              AuthEntityList.Remove(newItem);
            });
          }

          restoreSelectedEntityOnGui(entity);
          break;
        // Not possible / know for this scenario
        case MessageBoxResult.None:
        default:
          break;
      }
    }

    /// <summary>
    /// Dependencies are recomputed first. Then bindings re-read SelectedEntity, and then the grid
    /// is redrawn.
    /// </summary>
    private void RefreshView()
    {
      LoadDependencies();
      RaisePropertyChanged(nameof(SelectedEntity));
      GridExtensionService.Refresh();
    }

    [Command]
    public void CreateEntity(CredentialObjectType credType)
    {
      // m_passwordPolicies is passed as it stands, which is null if no policies have been loaded
      // yet.
      AuthEntityModelBase newEntity = AuthEntityModelBase.CreateNew(this, credType, m_passwordPolicies);

      AuthEntityList.Add(newEntity);
      LoadDependencies();

      // Changing the selection can make the grid call AskForSave for the previous entity.
      // Answering Cancel there removes this new entity again.
      SelectedEntity = newEntity;
      CurrentTab = 0;
    }
    public bool CanCreateEntity(CredentialObjectType a)
    {
      // The parameter is not used. Creation is blocked while a new entity is selected, so only one
      // unsaved new entity can be selected at a time.
      return !IsReadOnly
        && !IsExternAuth
        && SelectedEntity?.IsNewEntity != true;
    }

    [Command]
    public void DeleteEntity()
    {
      // SelectedEntity is never null atm!
      var selectedEntity = SelectedEntity;
      // New entities skip both the confirmation and the server call, and are only removed locally.
      if (!selectedEntity.IsNewEntity)
      {
        Action<IProgressParentWindow> deleteAction = null;
        string questionText = string.Empty;

        switch (selectedEntity.CredObjectType)
        {
          case CredentialObjectType.User:
            questionText = tr._("UserManagement.User.Delete", selectedEntity.Name);
            deleteAction = (pwin) =>
            {
              Connection.DeleteUser(selectedEntity.Id);
            };
            break;
          case CredentialObjectType.Group:
            questionText = tr._("UserManagement.Group.Delete", selectedEntity.Name);
            deleteAction = (pwin) =>
            { Connection.DeleteGroup(selectedEntity.Id); };
            break;
          // Unknown entity types are logged, and the method leaves without changing anything.
          default:
            Logging.WriteError("Try to delete unknown entity type! [{0}]",
              Enum.GetName(typeof(CredentialObjectType), selectedEntity.CredObjectType));
            return;
        }

        MessageBoxResult result = Message.Question(
          m_parent.Window,
          System.Windows.MessageBoxImage.Exclamation,
          questionText);

        // Any answer other than Yes cancels the deletion.
        if (result != MessageBoxResult.Yes) return;

        try
        {
          ProgressWrapper.RunJob(
            m_parent.Window,
            tr._("UserManagement.Delete"),
            deleteAction);
        }
        catch (Exception ex)
        {
          if (ex is ContainerException) ex = ex.InnerException;

          string subMessage = ex.Message;

          if (ex is DMSException dmsEx)
          {
            if (dmsEx.Type == RequestResultType.Error ||
              dmsEx.Type == RequestResultType.Warning)
            {
              subMessage = dmsEx.SubMessage;
            }
          }

          // The error text differs for users and groups and includes the entity name.
          if (selectedEntity.CredObjectType == CredentialObjectType.User)
          {
            Message.ErrorBox(m_parent.Window,
              tr._("Exception.CannotDeleteUser",
                  selectedEntity.Name,
                  subMessage));
          }
          else
          {
            Message.ErrorBox(m_parent.Window,
              tr._("Exception.CannotDeleteGroup",
                  selectedEntity.Name,
                  subMessage));
          }
          return;
        }
      }

      // Either the entity was not saved on the server (aka new entity) or the
      // deletion on the server was successfull -> reset the entity on the client
      WithGuiUpdatesPaused(() =>
      {
        selectedEntity.PropagateDeletion();
        AuthEntityList.Remove(selectedEntity);
        LoadDependencies();
        SelectedEntity = AuthEntityList.FirstOrDefault();
      });

    }
    public bool CanDeleteEntity()
    {
      return !IsReadOnly
        && !IsExternAuth
        && SelectedEntity?.CanDelete() == true;
    }

    [Command]
    public void ChangePassword()
    {
      // The "as" cast gives null for non-users. CanChangePassword limits this command to saved
      // users.
      var userEntity = SelectedEntity as UserAuthEntityModel;
      try
      {
        ProgressWrapper.RunJob(
          ParentWindow,
          tr._("UserManagement.ResetPassword"),
          (pwin) => userEntity.ChangePassword());
      }
      catch (Exception ex)
      {
        if (ex is ContainerException) ex = ex.InnerException;

        string subMessage = ex.Message;

        if (ex is DMSException dmsEx)
        {
          // Unlike the save and delete handlers, only Error results with a non-empty SubMessage
          // replace the message. Warnings keep ex.Message.
          if (dmsEx.Type == RequestResultType.Error &&
            !string.IsNullOrEmpty(dmsEx.SubMessage))
          {
            subMessage = dmsEx.SubMessage;
          }
        }

        Message.ErrorBox(ParentWindow,
          tr._("Exception.UserManagement.ResetPassword", userEntity.Name, subMessage));
        return;
      }

      // The success message is shown only when the job did not throw.
      Message.Info(ParentWindow, tr._("UserManagement.ResetPassword.Successful", userEntity.Name));
    }
    public bool CanChangePassword()
    {
      return !IsReadOnly
        && !IsExternAuth
        && SelectedEntity?.CredObjectType == CredentialObjectType.User
        && !SelectedEntity.IsNewEntity;
    }

    [Command]
    public void ResetTwoFactor()
    {
      // The entity is cast to a user, with the same null outcome for non-users as in
      // ChangePassword.
      var userEntity = SelectedEntity as UserAuthEntityModel;
      try
      {
        ProgressWrapper.RunJob(
          ParentWindow,
          tr._("UserManagement.ResetSecondFactor"),
          (pwin) => userEntity.ResetSecondFactor());
      }
      catch (Exception ex)
      {
        if (ex is ContainerException) ex = ex.InnerException;

        string subMessage = ex.Message;

        if (ex is DMSException dmsEx)
        {
          if (dmsEx.Type == RequestResultType.Error &&
            !string.IsNullOrEmpty(dmsEx.SubMessage))
          {
            subMessage = dmsEx.SubMessage;
          }
        }

        Message.ErrorBox(ParentWindow,
          tr._("Exception.UserManagement.ResetSecondFactor", userEntity.Name, subMessage));
        return;
      }

      Message.Info(ParentWindow, tr._("UserManagement.ResetSecondFactor.Successful", userEntity.Name));
    }

    /// <summary>
    /// Raising all properties makes bindings re-evaluate the permission-based flags after a reload
    /// or a configuration change.
    /// </summary>
    internal void RefreshValues(bool loadFromServer)
    {
      if (loadFromServer) LoadFromServer();

      RaisePropertiesChanged();
      SelectedEntity?.RefreshValues();
    }

    internal void UpdatePasswordPolicies(IEnumerable<string> policies)
    {
      TranslatePasswordPolicies(policies);

      // The same array is pushed to every user entity. Groups are not updated.
      foreach (var entity in this.AuthEntityList.OfType<UserAuthEntityModel>())
      {
        entity.UpdatePasswordPolicies(this.m_passwordPolicies);
      }
    }
    /// <summary>
    /// A null or empty input becomes an empty array, and empty entries are dropped. AsciiOnlyName
    /// is replaced by a translation key, not by translated text. For example, ["", AsciiOnlyName,
    /// "X"] becomes ["UserManagement.PasswordPolicy.AsciiOnlyName", "X"].
    /// </summary>
    internal void TranslatePasswordPolicies(IEnumerable<string> policies)
    {
      if (policies == null || !policies.Any())
      {
        this.m_passwordPolicies = Array.Empty<string>();
      }
      else
      {
        this.m_passwordPolicies = policies.Where(a => !string.IsNullOrEmpty(a)).Select(a =>
        {
          // translate all policies that are known within the DMS manager
          if (string.Equals(a, UserManagementPasswordPolicy.AsciiOnlyName)) return "UserManagement.PasswordPolicy.AsciiOnlyName";
          return a;
        }).ToArray();
      }
    }

    public void ReloadData(bool fromServer)
    {
      // Updates are paused so that the list rebuild does not prompt about unsaved changes.
      WithGuiUpdatesPaused(() =>
      {
        if (fromServer) LoadFromServer(); else ResetEntities();
      });
    }
    private void ResetEntities()
    {
      if (AuthEntityList?.Any() == true)
      {
        // The loop iterates over a copy because removing items while enumerating the
        // ObservableCollection itself would throw. The selection is not touched here.
        foreach (var entity in AuthEntityList.ToArray())
        {
          if (entity.IsNewEntity)
          {
            AuthEntityList.Remove(entity);
            continue;
          }

          entity.LoadData();
        }

        LoadDependencies();
      }
    }

    private void LoadFromServer()
    {
      // The Id is remembered so that the same entity can be reselected after the list is rebuilt.
      // The selection is cleared before the list. The existing collection instance is reused so
      // that bindings stay attached.
      var selectedEntityId = SelectedEntity?.Id;
      SelectedEntity = null;
      if (AuthEntityList == null) AuthEntityList = new ObservableCollection<AuthEntityModelBase>();
      else AuthEntityList.Clear();

      // Both permissions are needed. Otherwise the list stays empty and the selection stays null.
      if (Connection?.Configuration?.HasPermission(DMSConnection.USER_MANAGEMENT) == true
        && Connection?.Configuration?.HasPermission(DMSConnection.LOAD_USER_MGMT) == true)
      {
        var userMgmtEntites = new List<UserManagementEntity>();
        AuthEntityModelBase selEntity;
        try
        {
          // A null result from the server is treated as an empty list.
          userMgmtEntites.AddRange(Connection.GetAllUser() ?? Array.Empty<UserManagementUser>());
          userMgmtEntites.AddRange(Connection.GetAllGroups() ?? Array.Empty<UserManagementGroup>());

          if (!IsExternAuth)
          {
            // Under external authentication the previous policy names are kept.
            this.m_passwordPolicies = Connection.GetAllPasswordPolicies()?.Select(a => a.Name)?.ToArray() ?? Array.Empty<string>();
          }
        }
        catch (Exception ex)
        {
          // A lost session ends loading silently and leaves the list empty. Other errors are
          // logged and shown with code 39.
          if (ex is DMSSessionLostException ||
            (ex is ContainerException && ex.InnerException is DMSSessionLostException)) return;
          Logging.WriteException(ex);

          Message.Error(m_parent.Window, 39, ex, null, tr._("He01_39.Text", ex.Unwrap().Message));
          return;
        }

        // Create may return null, and such results are filtered out. Groups named "Local
        // Administrator" (case-insensitive) are skipped, while users with that name are kept.
        foreach (var item in
          userMgmtEntites.Select(a => AuthEntityModelBase.Create(this, a, this.m_passwordPolicies))
          .Where(a =>
          {
            // skip local administrator account (no need for manager by default)
            return a != null && (a.CredObjectType != CredentialObjectType.Group ||
              !string.Equals(a.Name, "Local Administrator", StringComparison.OrdinalIgnoreCase));
          }))
        {
          AuthEntityList.Add(item);
        }

        LoadDependencies();

        // If the previously selected Id is gone, or none was remembered, the first entity is
        // chosen, or null when the list is empty.
        selEntity = !string.IsNullOrEmpty(selectedEntityId) ?
          AuthEntityList.FirstOrDefault(a => string.Equals(a.Id, selectedEntityId)) : null;

        SelectedEntity = selEntity ?? AuthEntityList.FirstOrDefault();
      }

      // This runs even when permissions prevented loading, so bindings still see the empty state.
      RaisePropertiesChanged();
    }
    private void LoadDependencies()
    {
      if (AuthEntityList?.Any() == true)
      {
        foreach (var entity in AuthEntityList)
        {
          entity.LoadDependencies();
        }
      }
    }

    /// <summary>
    /// The flag is reset in finally so that an exception in the action does not leave AskForSave
    /// permanently disabled.
    /// </summary>
    private void WithGuiUpdatesPaused(Action a)
    {
      if (a != null)
      {
        try
        {
          m_updateInProgress = true;
          a();
        }
        finally
        {
          m_updateInProgress = false;
        }
      }
    }

    #region IDisposable Support
    private bool disposedValue = false;

    /// <summary>
    /// Disposing only marks the instance as disposed. Later calls do nothing further.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        disposedValue = true;
      }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    #endregion
  }
}
