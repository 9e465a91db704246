// Code-behind of the remove-connection dialog; the model removes and closes through the helper service.
using DevExpress.Xpf.Core;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for RemoveConnectionDialog.xaml
    /// </summary>
    public partial class RemoveConnectionDialog : ThemedWindow
    {
        public RemoveConnectionDialog()
        {
            InitializeComponent();
        }
    }
}
