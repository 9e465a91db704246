/*
 * User control code-behind that only loads its XAML-defined content and adds no other behaviour.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for AccountManagement.xaml
    /// </summary>
    public partial class AccountManagement : UserControl
    {
        public AccountManagement()
        {
            InitializeComponent();
        }
    }
}
