/*
 * Modal wrapper around PACStartControl. A created or opened PAC file sets a true dialog result,
 * which closes the dialog, and Escape also closes it.
 */
using DevExpress.Xpf.Core;
using System.Windows.Input;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaction logic for PACStartDialog.xaml
  /// </summary>
  internal partial class PACStartDialog : ThemedWindow
  {
    public PACStartDialog(IFileSystemView parent)
    {
      InitializeComponent();

      pacStart.FileView = parent;
      pacStart.PACAdded += (sender, e) =>
      {
        DialogResult = true;
      };

      this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
    }

    private void HandleEsc(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        this.Close();
      }
    }
  }
}
