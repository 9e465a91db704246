/*
 * Code-behind of the server mail settings view. Creating it loads the controls declared in XAML
 * through InitializeComponent, and no other members exist.
 */
#region References

using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;
using MelnoTec.Common.Expression;
using DevExpress.Xpf.Editors.Settings;

#endregion

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for ServerMailSettings.xaml
    /// </summary>
    public partial class ServerMailSettings
    {
        #region Constructor

        public ServerMailSettings()
        {
            InitializeComponent();
        }
        #endregion


    }
}
