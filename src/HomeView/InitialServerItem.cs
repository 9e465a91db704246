/*
 * Menu entry that shows a new-server form. When its model reports an added connection, the entry
 * selects the matching server in the parent's list and clears the parent's selected menu item,
 * closing itself.
 */
using System.Linq;
using MelnoTec.DMS.ClientPlugin.Base;

namespace TorroNix.HomeView
{
    internal class InitialServerItem : MenuItemBase
    {
        public TorroNix.Models.NewServerModel Model { get => GetProperty(()=>Model); set => SetProperty(()=>Model,value); }
        SimpleViewControlWrapper m_view;
        Models.HomeViewStartModel m_parent;

        public InitialServerItem(Models.HomeViewStartModel parent) : base("btn_new_conn", MelnoTec.Common.tr._("New Connection..."))
        {
            m_parent = parent;
            IconName = IconNames.BTN_NEW_CONN;

            // The owner window is passed as a delegate, so the model reads the parent's window
            // when it needs it rather than at construction.
            Model = new TorroNix.Models.NewServerModel(()=> m_parent.Parent.ParentWindow);
            Model.ConnectionAdded += (s, a) =>
            {
                var newConn = m_parent.Parent.Servers.FirstOrDefault(x => x.Connection == a.Data);

                if (newConn != null)
                    m_parent.Parent.SelectedConnection = newConn;

                // Cleared even when no server matched, so the form closes either way.
                m_parent.SelectedMenuItem = null;
            };


        }
        public override bool HasView => true;

        public override MelnoTec.DMS.ClientPlugin.API.IViewControlWrapper CreateView()
        {
            // Built once and reused. The form is fixed at 300 units wide and keeps its model
            // across showings.
            if (m_view == null)
            {
                m_view = new SimpleViewControlWrapper();
                m_view.Control = new Views.NewServerView() { DataContext = Model, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Width = 300 };

            }

            return m_view;
        }
    }
}
