using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for AccountManagement.xaml
    /// </summary>
    public partial class AccountManagement : UserControl
    {
        /// <summary>
        /// Follows the model's device selection (SelectedDeviceCollection) in the device list.
        /// </summary>
        public AccountManagement()
        {
            InitializeComponent();
            DataContextChanged += (s, e) =>
            {
                if ((e.OldValue as AccountManagementModel)?.SelectedDeviceCollection is ObservableCollection<DeviceData> old)
                    old.CollectionChanged -= SelectedDevicesChanged;
                if ((e.NewValue as AccountManagementModel)?.SelectedDeviceCollection is ObservableCollection<DeviceData> selected)
                {
                    selected.CollectionChanged += SelectedDevicesChanged;
                    SelectedDevicesChanged(selected, null);
                }
            };
        }

        private bool m_syncing;

        /// <summary>
        /// The devices the model selects (the first one after loading or removing) are shown selected in the list.
        /// </summary>
        private void SelectedDevicesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (m_syncing)
                return;
            m_syncing = true;
            deviceList.SelectedItems.Clear();
            foreach (var device in ((ObservableCollection<DeviceData>)sender).ToArray())
                deviceList.SelectedItems.Add(device);
            m_syncing = false;
        }

        /// <summary>
        /// Hands the devices picked in the list to the model's SelectedDeviceCollection, which "remove device" removes.
        /// </summary>
        private void deviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = (DataContext as AccountManagementModel)?.SelectedDeviceCollection;
            if (selected == null || m_syncing)
                return;
            m_syncing = true;
            selected.Clear();
            foreach (var device in deviceList.SelectedItems.OfType<DeviceData>())
                selected.Add(device);
            m_syncing = false;
        }
    }
}
