/*
 * A configuration tree node for user management under a server node: it builds a model, binds it
 * to an edit view, and adds a password-policy child only for non-external authentication. Save,
 * rollback and change tracking are passed to the model. Editing is guarded by a server lock:
 * acquiring it reloads values, while triggering it again when held and confirmed rolls back
 * pending changes and releases it. Each release refreshes the model and children without
 * reloading.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection;
using TorroNix.Config.Views;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.App.Connect;

namespace TorroNix.Config;
internal class UserManagementItem : ConfigTreeItemBase
{
    private readonly ServerConfigItem m_parent;

    private UserManagement m_editControl;

    private UserManagementModel m_model;

    private ObservableCollection<IDynTreeItem> m_childItems;

    private EntryLock m_Lock;

    public SystemConnection Connection
    {
        get
        {
            ServerConfigItem parent = m_parent;
            if (parent == null)
            {
                return null;
            }

            return parent.Connection;
        }
    }

    internal IParentWindow Window => HelperService;

    public override FrameworkElement EditControl => m_editControl;

    public override ObservableCollection<IDynTreeItem> ChildItems => m_childItems;

    public override int SortIndex => 15;

    public UserManagementItem(ServerConfigItem parent)
        : base((ConfigTreeItemBase)parent, parent.Id + "-2", tr._("Benutzerverwaltung"))
    {
        m_parent = parent;
        IconName = "icon@User.png";
        LockId = "UserManagement";
        // The model must exist first, because the edit control binds to it and the child list
        // reads its IsExternAuth flag.
        Init();
    }

    private void Init()
    {
        InitModel();
        InitEditControl();
        InitChildren();
    }

    private void InitModel()
    {
        // Disposes any earlier model before replacing it.
        if (m_model != null) m_model.Dispose();
        m_model = new UserManagementModel(this);
    }

    private void InitEditControl()
    {
            if (m_editControl == null) m_editControl = new UserManagement();
            m_editControl.DataContext = m_model;
    }

    private void InitChildren()
    {
            if (m_childItems == null) m_childItems = new ObservableCollection<IDynTreeItem>();
            else m_childItems.Clear();

            // Comparing with false means a null model also adds no policy child.
            if (m_model?.IsExternAuth == false)
                m_childItems.Add(new PasswordPolicyItem(this));
    }

    public override void PerformSave(bool allowException)
    {
        m_model.SaveChanges(allowException);
    }

    public override bool CanSave => m_model?.CanSaveCurrentChanges() ?? false;

    public override void PerformRollback()
    {
        m_model.ReloadData(false);
    }

    /// <summary>
    /// Rollback additionally requires that this node currently holds the lock.
    /// </summary>
    public override bool CanRollback => HasLock && base.CanRollback;

    public override bool HasChanged => m_model?.HasChanges ?? false;

    public override void PerformAquireLock()
    {
            if (!HasLock)
            {
                try
                {
                    // A lock handle left over from an earlier attempt is released before a new one
                    // is requested.
                    if (m_Lock != null) PerformReleaseLock();
                    m_Lock = Connection.AcquireLock(LockId, false);
                    base.PerformAquireLock();
                    RefreshValues(true);
                }
                catch (Exception ex)
                {
                    // Any failure undoes partial lock state; a lock held by another user gets its
                    // own message carrying the server's sub-message.
                    PerformReleaseLock();
                    if (ex is DMSException dms
                        && dms.Type == RequestResultType.EConfigLocked)
                        ShowError(tr._("Konfiguration wird bereits von einem anderen Benutzer bearbeitet:\n{0}", dms.SubMessage));
                    else
                        ShowError(tr._("Konfiguration konnte nicht gesperrt werden:\n{0}", ex.Message));
                }
            }
            else if (Connection.Connected && Model.AskForSave(this, false))
            {
                // Reached only when the lock is held, the connection is up and AskForSave returns
                // true.
                if (HasChanged) PerformRollback();
                PerformReleaseLock();
            }
    }

    public override bool PerformReleaseLock()
    {
        try
        {
            if (m_Lock != null)
            {
                m_Lock.Release(false);
                // If Release throws, the handle stays set, so a later acquire retries the release.
                m_Lock = null;
            }

            return base.PerformReleaseLock();
        }
        catch (Exception ex)
        {
            ShowError(tr._("Der Sperreintrag konnte nicht aufgehoben werden:\n{0}", ex.Message));
            return false;
        }
        finally
        {
            // Runs on success and failure alike, so the view reflects the current lock state.
            RefreshValues(false);
        }
    }

    internal void RefreshValues(bool doReload)
    {
        RaisePropertiesChanged();
        m_model?.RefreshValues(doReload);
        foreach (var item in m_childItems?.OfType<PasswordPolicyItem>() ?? Enumerable.Empty<PasswordPolicyItem>())
            item.RefreshValues(doReload);
    }

    internal void UpdatePasswordPolicies(System.Collections.Generic.IEnumerable<string> policies)
    {
        // A null policy list is passed on as an empty array.
        m_model?.UpdatePasswordPolicies(policies ?? Array.Empty<string>());
    }
}
