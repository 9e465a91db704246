/*
 * Code-behind for the ServerImpersonalisation view. The constructor runs InitializeComponent to
 * create the markup-defined controls, and the class adds nothing more.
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
    /// Interaction logic for ServerImpersonalisation.xaml
    /// </summary>
    public partial class ServerImpersonalisation
    {
        #region Constructor

        public ServerImpersonalisation()
        {
            InitializeComponent();
        }

        #endregion
    }
}
