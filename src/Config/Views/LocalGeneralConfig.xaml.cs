/*
 * User control code-behind whose constructor only loads the XAML content, with no further logic
 * here.
 */
using System.Windows;
using System.Windows.Controls;
using MelnoTec.Common;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for LocalGeneralConfig.xaml
    /// </summary>
    public partial class LocalGeneralConfig : UserControl
    {
        public LocalGeneralConfig()
        {
            InitializeComponent();
        }
    }
}
