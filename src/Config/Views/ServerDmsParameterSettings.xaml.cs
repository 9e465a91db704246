#region References

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DevExpress.Xpf.Data;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Customization;
using DevExpress.Xpf.Grid;

#endregion

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for ServerDmsParameterSettings.xaml
    /// </summary>
    public partial class ServerDmsParameterSettings
    {



        /// <summary>
        /// Instantiates the class
        /// </summary>
        public ServerDmsParameterSettings()
        {
            // initialize the xaml components
            InitializeComponent();
        }
    }
}
