/*
 * Hosts the connection-or-request control, forwards LoginControl and IsCloud to it, and closes on
 * Escape.
 */
using DevExpress.Xpf.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaction logic for NewConnectionOrRequestDialog.xaml
  /// </summary>
  internal partial class NewConnectionOrRequestDialog : ThemedWindow
  {
    public NewConnectionOrRequestDialog()
    {
      InitializeComponent();

      // PreviewKeyDown tunnels from the window downward, so Escape closes the dialog even when a
      // child control would otherwise handle the key.
      this.PreviewKeyDown += new KeyEventHandler(HandleEsc);
    }

    private void HandleEsc(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        this.Close();
      }
    }

    public Control LoginControl
    {
      get { return requestControl.LoginControl; }
      set { requestControl.LoginControl = value; }
    }

    public bool IsCloud
    {
      get { return requestControl.IsCloud; }
      set { requestControl.IsCloud = value; }
    }

  }
}
