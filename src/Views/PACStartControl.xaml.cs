/*
 * Start page that creates or opens a PAC file through FileSystemActions, using the file view set
 * in FileView, and opens the documentation directory from a hyperlink. A successful create or open
 * raises PACAdded. Failures are logged and shown in an error box with the unwrapped exception
 * message.
 */
using MelnoTec.Common;
using DevExpress.Xpf.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaktionslogik für PACStartControl.xaml
  /// </summary>
  internal partial class PACStartControl : UserControl
  {

    private IFileSystemView parent;
    /// <summary>
    /// Write-only. The stored view is passed to the file actions, so it has to be set before a
    /// button is clicked.
    /// </summary>
    public IFileSystemView FileView
    {
      set { this.parent = value; }
    }


    private EventHandler noPASConnectionRequest;

    public event EventHandler PACAdded
    {
      // Lock-free subscribe: combines the new handler into a snapshot of the delegate and swaps it
      // in with CompareExchange only if the field still holds that snapshot. Otherwise it retries
      // with the value another thread stored.
      add
      {
        EventHandler handler = noPASConnectionRequest;
        EventHandler assumed;

        do
        {
          assumed = handler;
          EventHandler desired = (EventHandler)Delegate.Combine(assumed, value);
          handler = System.Threading.Interlocked.CompareExchange(ref noPASConnectionRequest, desired, assumed);
        } while (handler != assumed);
      }

      // Mirrors add, removing the handler with the same compare-and-retry loop.
      remove
      {
        EventHandler handler = noPASConnectionRequest;
        EventHandler assumed;

        do
        {
          assumed = handler;
          EventHandler desired = (EventHandler)Delegate.Remove(assumed, value);
          handler = System.Threading.Interlocked.CompareExchange(ref noPASConnectionRequest, desired, assumed);
        } while (handler != assumed);
      }
    }

    public PACStartControl()
    {
      InitializeComponent();

    }

    #region ui events

    private void btNewPAC_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (FileSystemActions.CreateNewPac(parent))
        {
          noPASConnectionRequest?.Raise(this, EventArgs.Empty);
        }
      }
      catch (Exception ex)
      {
        Logging.WriteException(ex);
        Message.ErrorBox(Helper.GetParentWindow(this),
          tr._("Cannot create PAC file:\n{0}", ex.Unwrap().Message));
      }
    }

    private void btOpenPAC_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (FileSystemActions.OpenPacFile(parent))
        {
          noPASConnectionRequest?.Raise(this, EventArgs.Empty);
        }
      }
      catch (Exception ex)
      {
        Logging.WriteException(ex);
        Message.ErrorBox(Helper.GetParentWindow(this),
          tr._("Cannot open PAC file:\n{0}", ex.Unwrap().Message));
      }
    }




    /// <summary>
    /// Only the hyperlink named hyperLink1 opens the documentation. Clicks on other hyperlinks are
    /// marked handled and do nothing here.
    /// </summary>
    public void Hyperlink_Open(object sender, RoutedEventArgs e)
    {
      Hyperlink h = sender as Hyperlink;
      if (h != null)
      {
        if ("hyperLink1".Equals(h.Name))
        {
          OpenDocumentationDirectory();
        }
        else
          e.Handled = true;
      }
    }

    private void OpenDocumentationDirectory()
    {
      try
      {
        MainActions.ActionOpenDocumentation(Helper.GetParentWindow(this));
      }
      catch (Exception ex)
      {
        Logging.WriteException(ex);
        Message.ErrorBox(Helper.GetParentWindow(this), tr._("Cannot open documentation directory:\n{0}", ex.Unwrap().Message));
      }
    }

    #endregion
  }
}
