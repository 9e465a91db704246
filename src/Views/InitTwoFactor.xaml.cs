/*
 * Code-behind for a themed window whose content and behavior are set up in XAML.
 */
using MelnoTec.SME.GUI.Controls;
using DevExpress.Xpf.Core;
using System.Windows;

namespace TorroNix.Views
{
    /// <summary>
    /// Logik für InitTwoFactor.xaml
    /// </summary>
    public partial class InitTwoFactor : ThemedWindow
    {
        public InitTwoFactor()
        {
            InitializeComponent();
        }
    }
}
