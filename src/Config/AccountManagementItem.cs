/*
 * Shows account management as a node in the configuration tree under a server node. The node's id
 * is the parent's id plus ".Accounts". The constructor builds an AccountManagementModel around
 * this item and sets it as the DataContext of an AccountManagement view, which the tree shows as
 * the edit control. The node offers no save command and no rollback.
 */
using TorroNix.Models;
using MelnoTec.Common;
using MelnoTec.SME.GUI;
using System.Windows;
using TorroNix.Config.Views;
using MelnoTec.Common.GUI;
using DevExpress.Mvvm;
using MelnoTec.Mapping;
using MelnoTec.DMS.Connection.BusinessObjects;
using MelnoTec.DMS.ClientPlugin.API;
using Newtonsoft.Json;
using MelnoTec.DMS.ClientPlugin.Base;
using System.ServiceModel;
using Newtonsoft;
using MelnoTec.DMS.ClientPlugin.API.Strings;
using DevExpress.Xpf.Core.Native;
using System.Windows.Controls;

namespace TorroNix.Config
{
    internal class AccountManagementItem : ConfigTreeItemBase
    {
        /// <summary>
        /// Used only for Connection. The constructor reads parent.Id before this is assigned, so
        /// the parent is not null when this field is set.
        /// </summary>
        private ServerConfigItem m_parent;
        private AccountManagement m_editControl;
        private AccountManagementModel m_model;

        public AccountManagementItem(ServerConfigItem parent)
            : base(parent, parent.Id + ".Accounts", tr._("Account Management"))
        {
            this.m_parent = parent;
            this.IconName = "icon@User.png";
            this.LockId = null;
            // Init must run after the fields above are set, because the model is handed this item
            // while it is being built.
            Init();
        }

        void Init()
        {
            this.m_model = new AccountManagementModel(this);

            // The view is created only if none exists yet. A second Init call would keep the same
            // view and bind it to a new model.
            if (this.m_editControl == null)
            {
                this.m_editControl = new AccountManagement();
            }
            this.m_editControl.DataContext = this.m_model;
        }
        
        /// <summary>
        /// Read from the parent each time rather than cached, so it reflects the parent's current
        /// connection. It yields null only if m_parent is null.
        /// </summary>
        public SystemConnection Connection { get { return this.m_parent?.Connection; } }
        internal IParentWindow Window { get { return this.HelperService; } }

        public override FrameworkElement EditControl { get { return this.m_editControl; } }
        public override int SortIndex => 10;
        /// <summary>
        /// Null means this node has no save action. CanRollback being false likewise removes
        /// rollback.
        /// </summary>
        public override DelegateCommand SaveCommand => null;
        public override bool CanRollback => false;
    }
}
