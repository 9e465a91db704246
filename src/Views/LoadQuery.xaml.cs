/*
 * Shows a name-sorted list of saved queries, each converted to the server's search expression
 * version, and lets the user apply one or delete one on the server. The constructor fills an
 * observable collection that is bound to the list. Buttons, double click and the Delete, Return
 * and Escape keys all lead to the same apply, delete and cancel handlers. An applied choice is
 * exposed through Query and closes the dialog with a true result, while cancel closes it with
 * false.
 */
using TorroNix.QueryItems;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace TorroNix.Views
{
  /// <summary>
  /// Interaktionslogik für LoadQuery.xaml
  /// </summary>
  internal partial class LoadQuery : ThemedWindow
  {
    private ObservableCollection<object> entries;
    private SystemConnection server;

    /// <summary>
    /// Stays null until an entry is applied, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    private QueryEntry query;
    public QueryEntry Query
    {
      get { return query; }
      private set { query = value; }
    }

    public LoadQuery(IParentWindow pwin, QueryEntry[] entries, SystemConnection server, IDictionary<string, QueryField> fields, Dictionary<string, string> fieldNames, IDictionary<string, string> states)
    {
      InitializeComponent();

      this.server = server;

      this.entries = new ObservableCollection<object>();

      // When conversion throws, the assignment is skipped, so the entry is still listed with its
      // stored text after the warning.
      foreach (var query in entries.OrderBy(x => x.Name))
      {
        try
        {
          query.Query = ConvertExpression(query.Query, server.GetSearchExpressionVersion(), fields, fieldNames, states);
        }
        catch (SearchException ex)
        {
          Message.Warning(pwin, tr._("Query '{0}' content can't be read properly.\r\n{1}", query.Name,
            QueryExceptionMessageHelper.GetMessage(ex.Code, ex.Message)));

        }
        this.entries.Add(query);
      }

      // Giving the list focus and a first selection lets the keyboard handlers act without a
      // click.
      listView.ItemsSource = this.entries;
      FocusManager.SetFocusedElement(this, this.listView);
      listView.SelectedIndex = 0;
    }


    /// <summary>
    /// Parses the stored text using fieldNames, converts the parsed tree in place for the given
    /// version, fields and states, and serializes it back. A failure propagates to the caller,
    /// which catches only SearchException.
    /// </summary>
    private static string ConvertExpression(string expression, SearchExpressionVersion version, IDictionary<string, QueryField> fields,
      Dictionary<string, string> fieldNames, IDictionary<string, string> states)
    {
      var expr = MelnoTec.DMS.SearchExpression.Parse((string)expression, fieldNames);
      SearchExpressionHelper.ConvertExpression(expr, version, fields, states, true);
      return expr.ToString(true);
    }



    #region ui events

    /// <summary>
    /// Runs on Loaded because the list's template exists only then; its first visual child is a
    /// Decorator wrapping the ScrollViewer. helpGrid's width is bound to that ScrollViewer's
    /// computed horizontal scrollbar visibility.
    /// </summary>
    private void Dialog_Loaded(object sender, RoutedEventArgs e)
    {
      var sv = (VisualTreeHelper.GetChild(listView, 0) as Decorator).Child as ScrollViewer;
      var binding = new Binding("ComputedHorizontalScrollBarVisibility")   // listView.ComputedHorizontalScrollBarVisibility
      {
        Source = sv
      };
      helpGrid.SetBinding(WidthProperty, binding);
    }


    /// <summary>
    /// Returns null when nothing is selected or when the selected value is not a QueryEntry.
    /// </summary>
    private QueryEntry selectedQuery()
    {
      var item = listView.SelectedValue;
      if (item == null)
        return null;

      return item as QueryEntry;
    }


    private void btCnacel_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
    }

    /// <summary>
    /// Runs the server removal inside a progress window that cannot be cancelled. Errors are
    /// unwrapped and shown in a message box rather than thrown.
    /// </summary>
    private void deleteQuery(QueryEntry query)
    {
      try
      {
        ProgressWrapper.RunJob(new WpfParentWindow(this),
          tr._("Delete query..."), (w) =>
          {
            server.RemoveQuery(query.QueryID);
          }, ProgressWindow.Options.NoCancel);
      }
      catch (Exception ex)
      {
        Message.ErrorBox(new WpfParentWindow(this), ex.Unwrap().Message);
      }
      entries.Remove(query);
    }

    private void btDelete_Click(object sender, RoutedEventArgs e)
    {
      var query = selectedQuery();
      if (query != null)
      {
        if (Message.Question(new WpfParentWindow(this), MessageBoxImage.Warning,
          tr._("Query will be deleted. Continue?")) == MessageBoxResult.Yes)
        {
          deleteQuery(query);
        }
      }
    }

    private void btApply_Click(object sender, RoutedEventArgs e)
    {
      var query = selectedQuery();
      if (query == null)
        return;

      this.Query = query;
      DialogResult = true;
    }

    private void listQueries_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
      btApply_Click(sender, null);
    }

    /// <summary>
    /// The handlers are called with null event arguments, which they do not read. Marking the key
    /// handled keeps it from reaching other controls.
    /// </summary>
    private void listQueries_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Delete)
      {
        btDelete_Click(sender, null);
        e.Handled = true;
      }
      else if (e.Key == Key.Return)
      {
        btApply_Click(sender, null);
        e.Handled = true;
      }
      else if (e.Key == Key.Escape)
      {
        btCnacel_Click(sender, null);
        e.Handled = true;
      }
    }

    #endregion 

  }
}
