/*
 * View model for a dialog that lists the given connections, each with a selection flag, and on
 * command disconnects and removes the selected ones, then closes its window.
 */
using System.Collections.Generic;
using System.Linq;

using TorroNix.SystemItems;
using MelnoTec.Common.WPF;

namespace TorroNix.Models
{
    /// <summary>
    /// Model for the remove connection dialog
    /// </summary>
    internal class RemoveConnectionModel: DevExpress.Mvvm.ViewModelBase
    {
        public IHelperService HelperService => GetService<IHelperService>();

        public List<SelectionItem> Connections { get; set; }

        public string Title { get => GetValue<string>(); set => SetValue(value); }

        public RemoveConnectionModel(IEnumerable<SystemConnection> connections)
        {
            // Each connection is wrapped once into a new list; later changes to the passed
            // sequence are not reflected.
            Connections = connections.Select(a => new SelectionItem(a)).ToList();
        }


        [DevExpress.Mvvm.DataAnnotations.Command]
        public void RemoveConnections()
        {
            foreach (var con in Connections.Where(a => a.IsSelected))
            {
                // A connection is removed from the manager only if its disconnect returns true;
                // otherwise it stays and the loop moves to the next one.
                if (MainActions.DisconnectConnection(new WpfParentWindow(HelperService.CurrentWindow), con.Connection))
                {
                    ConnectionManager.RemoveConnection(con.Connection, false);
                }
            }
            // The window closes after the loop however many removals succeeded.
            HelperService.CloseWindow();
        }

        /// <summary>
        /// Keeps the command unavailable until at least one entry is selected.
        /// </summary>
        public bool CanRemoveConnections() => Connections.Any(a=>a.IsSelected);

        /// <summary>
        /// Eintrag welcher auch eine Selektion hat
        /// </summary>
        public class SelectionItem : DevExpress.Mvvm.ViewModelBase
        {
            private readonly SystemConnection m_connection;

            public SelectionItem(SystemConnection connection)
            {
                m_connection = connection;
            }

            /// <summary>
            /// Die Connection
            /// </summary>
            public SystemConnection Connection => m_connection;

            /// <summary>
            /// Das BaseItem der Connection
            /// </summary>
            public BaseItem Item => Connection.RootItem;

            /// <summary>
            /// Die Auswahl
            /// </summary>
            public bool IsSelected { get => GetValue<bool>(); set => SetValue(value); }
        }
    }
}
