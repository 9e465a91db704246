/*
 * Plain themed window whose constructor only loads its XAML-defined content.
 */
using System.Windows;
using DevExpress.Xpf.Docking;
using TorroNix;
using DevExpress.Xpf.Core;

namespace TorroNix.Views
{
  public partial class MessageBoxDummyWindow : ThemedWindow
  {
    public MessageBoxDummyWindow()
      : base()
    {
      InitializeComponent();
    }
  }
}
