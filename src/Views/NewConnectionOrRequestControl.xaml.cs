/*
 * Switches between a start view and server login content. The first button click loads a
 * ServerContentPresenter and places its content in the presenter, and later clicks reuse it.
 * LoadPresenter, handed to the presenter as both callbacks, switches back to the start view. Each
 * switch moves keyboard focus to the element that ServerContentPresenter.FindLowestTabElement
 * picks.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaction logic for NewConnectionOrRequestControl.xaml
  /// </summary>
  internal partial class NewConnectionOrRequestControl : UserControl
  {
    ServerContentPresenter serverPresenter;

    public static readonly DependencyProperty LoginControlProperty =
        DependencyProperty.Register("LoginControl", typeof(Control), typeof(NewConnectionOrRequestControl));

    public static readonly DependencyProperty IsCloudProperty =
      DependencyProperty.Register("IsCloud", typeof(bool), typeof(NewConnectionOrRequestControl));


    public Control LoginControl
    {
      get => (Control)GetValue(LoginControlProperty);
      set => SetValue(LoginControlProperty, value);
    }

    public bool IsCloud
    {
      get => (bool)GetValue(IsCloudProperty);
      set => SetValue(IsCloudProperty, value);
    }

    public NewConnectionOrRequestControl()
    {
      InitializeComponent();
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      if (serverPresenter == null)
      {
        // A null result leaves the start view shown and the field null, so the next click tries
        // loading again.
        serverPresenter = ServerContentPresenter.Load(Helper.GetParentWindow(this), LoadPresenter, LoadPresenter);
        if (serverPresenter == null)
          return;
        presenter.Content = serverPresenter.Content;
      }

      startView.Visibility = Visibility.Collapsed;
      if (presenter.Content != null && presenter.Content is UserControl)
      {
        (presenter.Content as UserControl).Visibility = Visibility.Visible;
        // Focus is set from a thread-pool thread after a one-second sleep, then marshalled to the
        // UI thread through the dispatcher, since WPF elements may only be touched on that thread.
        ThreadPool.QueueUserWorkItem(WaitThenSetKeyboardFocus);
      }
    }

    private void LoadPresenter()
    {
      if (presenter.Content != null && presenter.Content is UserControl)
      {
        (presenter.Content as UserControl).Visibility = Visibility.Collapsed;

      }
      startView.Visibility = Visibility.Visible;
      ServerContentPresenter.FindLowestTabElement(this)?.Focus();
    }


    private void contentRootControl_Loaded(object sender, RoutedEventArgs e)
    {
      ServerContentPresenter.FindLowestTabElement(this)?.Focus();
    }


    private void WaitThenSetKeyboardFocus(Object stateInfo)
    {
      Thread.Sleep(1000);
      this.Dispatcher.BeginInvoke((Action)(() =>
      {
        ServerContentPresenter.FindLowestTabElement(this)?.Focus();
      }));
    }

  }
}
