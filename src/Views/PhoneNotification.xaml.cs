/*
 * Code-behind for a resource dictionary of notification content. MyLoaded places the hosting
 * window in the bottom-right corner of the work area. An attached IsAutoHeight property resizes a
 * ToastContentControl to fit its Root panel.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TorroNix;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Editors.Settings;
using DevExpress.Xpf.Grid;
using DevExpress.Mvvm.UI.Native;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaktionslogik für PhoneNotification.xaml
  /// </summary>
  public partial class PhoneNotification : ResourceDictionary
  {
    public PhoneNotification()
    {
      InitializeComponent();
    }

    private void MyLoaded(object sender, RoutedEventArgs e)
    {
      var contentControl = (sender as FrameworkElement);
      if (contentControl != null)
      {
        Window window = Window.GetWindow(contentControl);
        if (window != null)
        {
          WindowInteropHelper helper = new WindowInteropHelper(window);

          // The work area comes from SystemParametersInfo in screen coordinates. The window is
          // first moved to the top-left of the WPF work area, then its actual rectangle is read,
          // so the final position uses its real width and height.
          Win32.RECT activeMonitor, oldRect;
          activeMonitor = new Win32.RECT();
          Win32.SystemParametersInfo((uint)Win32.SPI.SPI_GETWORKAREA, 0, ref activeMonitor, Win32.SPIF.None);
          window.Top = SystemParameters.WorkArea.Top;
          window.Left = SystemParameters.WorkArea.Left;
          Win32.GetWindowRect(helper.Handle, out oldRect);
          // For example, a work area ending at 1920 by 1040 and a 300 by 100 window give a
          // position of 1620, 940, with size and z-order unchanged.
          Win32.SetWindowPos(helper.Handle, IntPtr.Zero, activeMonitor.Right - oldRect.Width, activeMonitor.Bottom - oldRect.Height, 0, 0, Win32.SetWindowPosFlags.IgnoreResize | Win32.SetWindowPosFlags.IgnoreZOrder);
        }
      }
    }

  }

  public class PhoneNotificationHelper
  {
    public static readonly DependencyProperty IsAutoHeightProperty = DependencyProperty.RegisterAttached("IsAutoHeight", typeof(bool), typeof(Helper), new PropertyMetadata(false, new PropertyChangedCallback(test)));

    public static bool GetIsAutoHeight(DependencyObject obj)
    {
      return (bool)obj.GetValue(IsAutoHeightProperty);
    }

    public static void SetIsAutoHeight(DependencyObject obj, bool value)
    {
      obj.SetValue(IsAutoHeightProperty, value);
    }

    /// <summary>
    /// Reading Height first, then deferring to Input priority, lets layout run so the Root
    /// StackPanel's ActualHeight is measured before it is copied to the control's Height.
    /// </summary>
    private static void test(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var cc = d as DevExpress.Mvvm.UI.Native.ToastContentControl;
      var h = cc.Height; //to force load of dependent properties / force height calculation
      Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
      {
        var height = (DevExpress.Xpf.Core.Native.LayoutHelper.FindElementByName(cc, "Root") as StackPanel).ActualHeight;
        cc.Height = height;
      }), DispatcherPriority.Input);
    }
  }
}
