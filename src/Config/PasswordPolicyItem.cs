/*
 * Represents password policies as a settings-tree node below a user-management node and shares
 * that node's lock. It owns a list view-model and an edit control bound to it, and whenever the
 * model reports changed policies it passes their names up to the parent. Locking is delegated to
 * the parent, while save, rollback and change state come from the model.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.Config.Views;
using System;
using System.Linq;
using System.Windows;

namespace TorroNix.Config
{
    class PasswordPolicyItem : ConfigTreeItemBase
    {
        private UserManagementItem m_parent;
        private PasswordPolicyList m_editControl;
        private PasswordPolicyListModel m_model;

        /// <summary>
        /// The id is the parent's id with ".PasswordPolicies" appended, and LockId is copied from
        /// the parent.
        /// </summary>
        public PasswordPolicyItem(UserManagementItem parent) : base(parent, parent.Id + ".PasswordPolicies", tr._(DmsResources.ConfigPasswordPolicies))
        {
            m_parent = parent;
            IconName = "ConfigPasswordPolicy";
            LockId = parent.LockId;

            Init();
        }

        private void Init()
        {
            InitModel();
            InitEditControl();
        }

        private void InitModel()
        {
            if (m_model != null)
            {
                // A previous model is unsubscribed and disposed before it is replaced, so
                // re-initialising never leaves two models raising events; the weak subscription
                // does not keep this node alive from the model.
                WeakEventManager<PasswordPolicyListModel, System.EventArgs>.RemoveHandler(m_model, "PoliciesChanged", Model_PoliciesChanged);
                m_model.Dispose();
            }

            m_model = new PasswordPolicyListModel(this);
            WeakEventManager<PasswordPolicyListModel, System.EventArgs>.AddHandler(m_model, "PoliciesChanged", Model_PoliciesChanged);
        }

        private void InitEditControl()
        {
            if (m_editControl == null)
            {
                m_editControl = new PasswordPolicyList();
            }

            // Rebinding on every call points an existing control at the newest model instead of
            // creating a second control.
            m_editControl.DataContext = m_model;
        }

        private void Model_PoliciesChanged(object sender, System.EventArgs e)
        {
            // With no model or no policies the parent receives an empty list of names.
            m_parent?.UpdatePasswordPolicies(m_model?.Policies?.Select(a => a.Name) ?? Enumerable.Empty<string>());
        }

        public override void PerformAquireLock()
        {
            if (HasLock)
            {
                // While holding the lock, this stops when disconnected or when AskForSave returns
                // false; otherwise unsaved changes are rolled back before the parent is asked.
                // Without the lock it goes straight to the parent.
                if (!Connection.Connected || !Model.AskForSave(this, false))
                {
                    return; // no changes (allowed to) made
                }
                else if (HasChanged)
                {
                    PerformRollback();
                }
            }
            m_parent.PerformAquireLock(); // try to go up in the tree to the first item which is lockable
        }
        public override bool PerformReleaseLock()
        {
            return m_parent.PerformReleaseLock();
        }

        public override void PerformRollback()
        {
            m_model.ReloadData();
        }

        public override bool HasChanged
        {
            get
            {
                // Without a model there are no changes, and CanSave is likewise false.
                return m_model?.HasChanges ?? false;
            }
        }

        public override void PerformSave(bool allowException)
        {
            m_model.SaveChanges(allowException);
        }
        public override bool CanSave
        {
            get
            {
                return m_model?.CanSaveChanges() ?? false;
            }
        }

        public override FrameworkElement EditControl
        {
            get
            {
                return m_editControl;
            }
        }

        public SystemConnection Connection
        {
            get
            {
                return m_parent.Connection;
            }
        }

        internal IParentWindow Window
        {
            get
            {
                // The helper service itself is returned as the owner window.
                return HelperService;
            }
        }

        internal void RefreshValues(bool doReload)
        {
            // All property bindings are refreshed before the model refreshes its own values.
            RaisePropertiesChanged();
            m_model?.RefreshValues(doReload);
        }
    }
}
