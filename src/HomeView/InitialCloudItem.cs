/*
 * Menu entry that shows a cloud-credential form for adding a connection. When the form's model
 * reports a new connection, the entry selects the matching server and closes itself by clearing
 * the parent's selected menu item.
 */
using System.Linq;
using MelnoTec.DMS.ClientPlugin.Base;

namespace TorroNix.HomeView
{
    internal class InitialCloudItem : MenuItemBase
    {
        public TorroNix.Models.CloudCredentialModel Model { get => GetProperty(()=>Model); set => SetProperty(()=>Model,value); }
        SimpleViewControlWrapper m_view;
        Models.HomeViewStartModel m_parent;

        public InitialCloudItem(Models.HomeViewStartModel parent) : base("btn_new_conn_cloud", MelnoTec.Common.tr._("New Cloud Connection..."))
        {
            m_parent = parent;
            IconName = "btn_new_conn_cloud";

            // The model gets the owner window through a delegate, so it reads the window that is
            // current at call time.
            Model = new TorroNix.Models.CloudCredentialModel(()=>m_parent.Parent.ParentWindow);
            // If no server in the list matches the added connection, nothing is selected, but the
            // menu selection is still cleared.
            Model.ConnectionAdded += (s, a) =>
            {
                var newConn = m_parent.Parent.Servers.FirstOrDefault(x => x.Connection == a.Data);

                if (newConn != null)
                    m_parent.Parent.SelectedConnection = newConn;

                m_parent.SelectedMenuItem = null;
            };


        }
        public override bool HasView => true;

        public override MelnoTec.DMS.ClientPlugin.API.IViewControlWrapper CreateView()
        {
            // The view is built once and reused, so its form keeps its state between showings.
            if (m_view == null)
            {
                m_view = new SimpleViewControlWrapper();
                m_view.Control = new Views.CloudCredentialView() { DataContext = Model, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

            }

            return m_view;
        }
    }
}
