/*
 * Only initializes the server general settings view from its XAML. This code-behind has no event
 * handlers or state.
 */
#region References

using System.Windows;
using System.Windows.Controls;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;

#endregion

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for ServerGeneralSettings.xaml
    /// </summary>
    public partial class ServerGeneralSettings
    {
        #region Constructor

        public ServerGeneralSettings()
        {
            InitializeComponent();
        }

        #endregion

    }
}
