/*
 * Properties dialog window; Show sizes it from the static size saved by the previous run, binds
 * the edit model and has the parent window host it.
 */
using TorroNix.PropertiesManagement.Models;
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Mvvm.UI;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for PropertiesDialog.xaml
    /// </summary>
    public partial class PropertiesDialog : ThemedWindow
    {
        public PropertiesDialog()
        {
            this.InitializeComponent();
        }

        internal static bool? Show(IParentWindow pwin, PropertiesDialog dialog, EditPropertiesModel model)
        {
            // The first opening uses 500 by 675; later openings reuse the size the dialog last
            // had.
            Size dialoSize = EditPropertiesModel.LastDialogSize.HasValue ? EditPropertiesModel.LastDialogSize.Value : new Size(500, 675);
            dialog.SetSize(dialoSize);
            dialog.DataContext = model;
            bool? result = pwin.HostDialog(dialog);
            // This is read after HostDialog returns, whatever the result, so the next dialog opens
            // at this size.
            EditPropertiesModel.LastDialogSize = dialog.GetSize();

            return result;
        }
    }
}
