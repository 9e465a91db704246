// TorroNix.RecentEdits: the connection's list of recently edited entries, fetched from the server on Reload.
using System.Collections.ObjectModel;
using MelnoTec.DMS.Connection;
using TorroNix.SystemItems;

namespace TorroNix
{
    internal class RecentEdits
    {
        private readonly SystemConnection m_Connection;
        private readonly ObservableCollection<BaseItem> m_Items = new ObservableCollection<BaseItem>();

        public RecentEdits(SystemConnection connection)
        {
            m_Connection = connection;
            // Same lifetime as the connection: filled on every new session (where permitted), emptied when it is lost.
            connection.NewSession += (s, e) => { if (Helper.HasPermission(m_Connection.Configuration, DMSConnection.RECENT_EDITS)) Reload(); };
            connection.SessionLost += (s, e) => { lock (m_Items) m_Items.Clear(); m_Connection.RecentEditsRootItem?.OnStructureChanged(); };
        }

        public ObservableCollection<BaseItem> Items => m_Items;

        /// <summary>
        /// Replaces the list with the server's current recent edits; a failed fetch leaves it empty.
        /// </summary>
        public void Reload()
        {
            lock (m_Items)
            {
                m_Items.Clear();
                var items = m_Connection.GetRecentEdits();
                if (items != null)
                    foreach (var item in items)
                        if (item != null)
                            m_Items.Add(item);
            }
            m_Connection.RecentEditsRootItem?.OnStructureChanged();
        }
    }
}
