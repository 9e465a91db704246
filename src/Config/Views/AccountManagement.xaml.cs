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
        /// The view holds no code of its own; its logic lives in the XAML bindings.
        /// </summary>
        public AccountManagement()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hands the devices picked in the list to the model's SelectedDeviceCollection, which "remove device" removes.
        /// </summary>
        private void deviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = (DataContext as AccountManagementModel)?.SelectedDeviceCollection;
            if (selected == null)
                return;
            selected.Clear();
            foreach (var device in deviceList.SelectedItems.OfType<DeviceData>())
                selected.Add(device);
        }
    }
}
