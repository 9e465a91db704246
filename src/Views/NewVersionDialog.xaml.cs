/*
 * Themed dialog that reopens at the size stored in EditPropertiesModel.LastDialogSize, or 500 by
 * 675 when none is stored, and writes its size back there when closing.
 */
using TorroNix.PropertiesManagement.Models;
using DevExpress.Xpf.Core;
using System.ComponentModel;
using System.Windows;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaktionslogik für NewVersionDialog.xaml
  /// </summary>
  public partial class NewVersionDialog : ThemedWindow
  {
    public NewVersionDialog()
    {
      InitializeComponent();

      var size = EditPropertiesModel.LastDialogSize ?? new Size(500, 675);
      this.SetSize(size);

      this.Closing += Window_Closing;
    }

    void Window_Closing(object sender, CancelEventArgs e)
    {
      if (sender == this)
      {
        Closing -= Window_Closing;
        EditPropertiesModel.LastDialogSize = this.GetSize();
      }
    }

  }
}
