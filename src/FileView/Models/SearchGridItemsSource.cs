/*
 * Turns a search query into a bindable list of result rows that keeps itself up to date, with an
 * HTML details pane for each row. The constructor turns the query into a per-field table of terms
 * to highlight, subscribes to server item notifications and starts a pool thread that streams
 * results into a buffer. A 100 ms timer moves that buffer into the collection through the parent
 * window. Details are loaded per item on pool threads and rendered by genFileRow, which wraps
 * matching text in marker strings using the word, date and file-name helpers. Later notifications
 * remove rows or reload their details, and Dispose drops the weak subscriptions taken along the
 * way.
 */
using TorroNix.QueryItems;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using TorroNix.SystemItems;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection.REST;



namespace TorroNix.FileView.Models
{
  /// <summary>
  /// Bindable item source of a MelveVo search
  /// </summary>
  internal class SearchGridItemsSource : ObservableCollection<SearchGridItem>, IDisposable
  {
    // Keys and values of the search options handed to PerformSearch (and kept in the saved search state).
    internal const string PARAM_LATEST = "latest", PARAM_FULLTEXT = "fulltext", PARAM_DIRECTORY_NAME = "directory", PARAM_DIRECTORY_GUID = "directory_id";
    /// <summary>
    /// ValueTrue and ValueFalse are string spellings of boolean option values; options is a
    /// string-to-string map, so flags travel as these texts.
    /// </summary>
    internal const string PARAM_ORDER = "order", PARAM_LAYOUT = "layout", ValueTrue = "true", ValueFalse = "false";
    /// <summary>
    /// Additional information about a performed search
    /// </summary>
    internal class SearchResultInfo : EventArgs
    {
      /// <summary>
      /// Number of result items
      /// </summary>
      internal int NumResults { get; set; }
      /// <summary>
      /// Wether there exist more results than received
      /// </summary>
      internal bool HasMore { get; set; }
      /// <summary>
      /// Wether an exception occurred during search
      /// </summary>
      internal bool HasError { get; set; }
    }

    /// <summary>
    /// Event raised when an actual search has been performed
    /// </summary>
    internal event EventHandler<SearchResultInfo> SearchPerformed;
    /// <summary>
    /// Event raised when some entries were updated in the background
    /// </summary>
    internal event EventHandler UpdateActions;
    /// <summary>
    /// Event raised when some entries were new read from the server
    /// </summary>
    internal event EventHandler<SearchResultInfo> SearchUpdated;

    /// <summary>
    /// Creator window
    /// </summary>
    private readonly IParentWindow pwin;

    /// <summary>
    /// Gets the associated connection
    /// </summary>
    internal SystemConnection Connection { get; private set; }
    /// <summary>
    /// Set the associated connection
    /// </summary>
    /// <param name="a">New Connection data</param>
    private void SetConnection(SystemConnection a)
    {
      // The constructor calls this before registering for notifications, and the registration
      // reads Connection.
      Connection = a;
    }

    /// <summary>
    /// Gets a active window
    /// </summary>
    /// <returns>Creator window</returns>
    private IParentWindow get_ActiveWindow()
    {
      // Always returns the creator window given to the constructor; every hand-off to the window
      // thread and every message box in this class goes through it.
      return pwin;
    }

    /// <summary>
    /// Metadata fields whose value changes are observed by result items
    /// </summary>
    private HashSet<MetadataField> watchedFields = new HashSet<MetadataField>();
    /// <summary>
    /// Result items registered for metadata field changes
    /// </summary>
    private HashSet<SearchGridItem> watchedItems = new HashSet<SearchGridItem>();

    /// <summary>
    /// Initialize the search source 
    /// </summary>
    /// <param name="pwin">Creator window</param>
    /// <param name="conn">Connection to DMS server</param>
    /// <param name="query">Query to execute</param>
    /// <param name="options">List of paging, ordering and field restrinction options</param>
    internal SearchGridItemsSource(IParentWindow pwin, SystemConnection conn, SearchExpression query, Dictionary<String, String> options)
    {
      this.pwin = pwin;

      SetConnection(conn);
      this.options = options;
      this.query = query;
      // The highlight table must be complete before the loader thread starts, because rendering on
      // pool threads reads it without a lock.
      highlighting = new Dictionary<string, List<KeyValuePair<SearchExpression.Var, SearchExpression.Operator>>>();
      // For a conjunction of a free term x and a metadata condition on key a with value y, this
      // yields x with EQU under the empty key and y with the condition's operator under a.
      buildHighlightList(this.query, ref highlighting);
      existingFileIds = new HashSet<string>();

      // A weak subscription, so the connection's event does not keep this source alive; Dispose
      // removes it.
      WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.AddHandler(Connection, "ItemNotifications", Connection_Notified);

      // The search runs on a pool thread so construction returns at once; rows reach the
      // collection only through the timer flush on the window thread.
      ThreadPool.QueueUserWorkItem(AsyncResultLoaderStart);
    }

    /// <summary>
    /// Deleted notifications drop the matching row and refresh rows whose path contains the id;
    /// Modified and Update notifications either drop rows that can no longer be opened or reload
    /// their details.
    /// </summary>
    private void Connection_Notified(object sender, DMSItemNotificationEventArgs obj)
    {
      foreach (DMSItemNotification notification in obj.Notifications)
      {
        switch (notification.Type)
        {
          case DMSItemNotification.NotificationType.Deleted:
          {
            // Only ids delivered by this search are looked for; the loader thread fills the set.
            if (existingFileIds.Contains(notification.ItemId))
            {
              // Scans from the end and stops at the first hit, so only the last row whose Id
              // matches is removed per notification.
              int num = Count - 1;
              while (num >= 0)
              {
                if (this[num].Id == notification.ItemId)
                {
                  // The removal and the SearchUpdated event go through the window's Invoke,
                  // because the collection is bound to the UI.
                  get_ActiveWindow().Invoke(() =>
                  {
                    RemoveItem(num);
                    OnSearchChanged();
                  });
                  break;
                }
                --num;
              }
            }
            // Separately from the removal, every row whose GuidPath contains the id gets a forced
            // detail reload unless one is pending; InfoPending is set before queueing so a second
            // notification does not queue it twice.
            foreach (SearchGridItem existingResult in this)
            {
              if (existingResult.FileInfo.GuidPath.Contains(notification.ItemId) && !existingResult.InfoPending)
              {
                existingResult.InfoPending = true;
                existingResult.ForceUpdate = true;
                ThreadPool.QueueUserWorkItem(AsyncDetailsLoaderStart, existingResult);
              }
            }
          }
          break;
          case DMSItemNotification.NotificationType.Modified:
          case DMSItemNotification.NotificationType.Update:
          {
            // Notifications for ids outside this result set are ignored here.
            if (existingFileIds.Contains(notification.ItemId))
            {
              List<SearchGridItem> list = new List<SearchGridItem>();
              foreach (SearchGridItem j in this)
              {
                if (j.Id != notification.ItemId)
                  continue;
                // Credentials are refreshed first so CanOpen reflects the change; rows that can no
                // longer be opened are collected for removal, the others get a forced reload.
                j.UpdateCredentials();
                if (!j.CanOpen)
                  list.Add(j);
                else if (!j.InfoPending)
                {
                  j.InfoPending = true;
                  j.ForceUpdate = true;
                  ThreadPool.QueueUserWorkItem(AsyncDetailsLoaderStart, j);
                }
              }
              if (list.Count > 0)
              {
                // Removal is deferred to a single Invoke after the scan, so the collection is not
                // changed while it is being enumerated.
                get_ActiveWindow().Invoke(() =>
                {
                  foreach (SearchGridItem item in list)
                    Remove(item);
                  OnSearchChanged();
                });
              }
            }
          }
          break;
        }
      }
    }

    /// <summary>
    /// Dispose the object and its references
    /// </summary>
    public void Dispose()
    {
      // Reverses the constructor's weak registration.
      WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.RemoveHandler(Connection, "ItemNotifications", Connection_Notified);

      // genFileRow subscribes items to fields one pair at a time, so every combination of watched
      // field and watched item is unsubscribed here.
      foreach (MetadataField mf in watchedFields)
      {
        foreach (SearchGridItem sai in watchedItems)
        {
          WeakEventManager<MetadataField, EventArgs>.RemoveHandler(mf, "PossibleValuesChanged", sai.FieldChanged);
        }
      }
      watchedFields.Clear();
    }

    /// <summary>
    /// Trigger SearchChanged event
    /// </summary>
    private void OnSearchChanged()
    {
      // Reports the current Count with the flags of the last search run; raised after
      // notifications change rows, whereas the loader raises SearchPerformed once per run.
      SearchUpdated?.Invoke(this,
        new SearchResultInfo()
        {
          NumResults = this.Count,
          HasMore = this.hasMore,
          HasError = this.hasError
        }
      );
    }

    /// <summary>
    /// Thread method that starts asynchronous search operation
    /// </summary>
    /// <param name="self">Source itself</param>
    private void AsyncResultLoaderStart(object self)
    {
      //support result collection
      hasMore = false;
      // Both flags are reset for each run and are read by the SearchResultInfo payloads.
      hasError = false;
      // The buffer is created on the loader thread before the timer starts, because InvokeFlush
      // locks and reads it.
      this.resultBuffer = new List<SearchGridItem>();
      // One delegate instance is reused for every flush instead of allocating one per tick.
      this.addResultsAction = new Action(AddEnqueuedResults);
      //start timer that moves support results into the grid
      Timer timer = new Timer(InvokeFlush);
      // First tick after 100 ms, then every 100 ms, so rows appear in batches while the server
      // enumeration is still running.
      timer.Change(100, 100);

      try
      {
        // A null query is sent as an empty string. PerformSearch yields one result per file, and a
        // null entry marks that the server holds more results than were delivered.
        foreach (SearchFileResult searchResult in Connection.PerformSearch((query == null) ? String.Empty : this.query.ToString(), options))
        {
          if (searchResult == null)
          {
            // The sentinel ends the enumeration; hasMore is passed on to SearchPerformed and
            // SearchUpdated.
            this.hasMore = true;
            break;
          }

          // Every version of a file becomes its own row, carrying the server's highlight snippets
          // by field key; genFileRow reads the proposal and scandestription snippets.
          foreach (SearchFileVersionResult line in searchResult.Versions)
          {
            SearchGridItem searchResultItem = new SearchGridItem(this, searchResult.File, line.Version);
            //save highlights in item
            if (line.Highlights != null)
            {
              foreach (KeyValuePair<string, String> kvp in line.Highlights)
                searchResultItem.Highlighting[kvp.Key] = kvp.Value;
            }
            //add search result item
            lock (this.resultBuffer)
            {
              this.resultBuffer.Add(searchResultItem);
            }

            //save items's id on search result list
            existingFileIds.Add(searchResultItem.Id);
          }
        }
        //shutdown timer and display rest results
        timer.Change(0, -1);
        timer.Dispose();
        // The final flush takes the same lock as InvokeFlush, so the two cannot hand off the
        // buffer at the same time.
        lock (this.resultBuffer)
        {
          get_ActiveWindow().Invoke(this.addResultsAction);
        }

        // Count is read after the final flush, so No hits appears only when no row was added at
        // all.
        if (this.Count == 0)
          Message.Info(get_ActiveWindow(), tr._("No hits"));
      }
      catch (DMSSessionLostException)
      {
        //Immediate return, because Connection has been already closed.
        return;
      }
      //Thread has been aborted
      catch (Exception ex) when (IsThreadAborted(ex))
      {
        // As in the lost-session case, returning from a catch still runs finally, so
        // SearchPerformed fires with HasError false.
        return;
      }
      catch(DMSException ex) when (ex.Type == RequestResultType.QueryException)
      {
        // A server-side query error gets a message built from its code and sub-message.
        hasError = true;
        Message.Error(get_ActiveWindow(), 70, ex, null, tr._("The query is invalid.\nDetails: {0}", QueryExceptionMessageHelper.GetMessage(ex.Code, ex.SubMessage)));
      }
      catch(ServerRESTException ex)
      {
        hasError = true;
        // The REST error is shown only while the connection is still up; hasError is set either
        // way.
        if(Connection?.Connected == true)
          Message.Error(get_ActiveWindow(), 70, ex, null, tr._("The query is invalid.\nDetails: {0}", ex.Message));
      }
      catch (Exception ex)
      {
        hasError = true;
        Message.Error(get_ActiveWindow(), 70, ex, null, tr._("The query is invalid.\nDetails: {0}", ex.Unwrap().Message));
      }
      finally
      {
        if(SearchPerformed != null)
        {
          // Raised on the loader thread, not the window thread, so handlers run on that thread.
          SearchPerformed?.Invoke(this, new SearchResultInfo() { NumResults = Count, HasMore = this.hasMore, HasError = this.hasError });
        }
      }
    }

    /// <summary>
    /// Thread method that asynchronously loads the details of a single result item
    /// </summary>
    /// <param name="self">Details containing result item</param>
    private void AsyncDetailsLoaderStart(object self)
    {
      // Queued with the item as state; any other state object is ignored.
      SearchGridItem item = self as SearchGridItem;
      if (item == null)
        return;

      try
      {
        // Any failure while loading or rendering is swallowed, so the row keeps whatever details
        // it had.
        item.UpdateToFullInfo();
        // InfoPending is still true at this point, so GenDetailsHtmlCode does not queue another
        // load for this item.
        GenDetailsHtmlCode(item);
      }
      catch { }
      // Cleared even after a failure, so a later notification or render can queue the item again.
      item.InfoPending = false;

      // Raised on the pool thread with the item as sender and null arguments.
      if(UpdateActions != null)
        UpdateActions(self, null);
    }

    /// <summary>
    /// Build a highlighting list from a query
    /// </summary>
    /// <param name="expr">Query to build highlight list from</param>
    /// <param name="result">Result list with existing entries</param>
    private void buildHighlightList(SearchExpression expr, ref Dictionary<string, List<KeyValuePair<SearchExpression.Var, SearchExpression.Operator>>> result)
    {
      // And and Or only recurse; highlighting does not care how terms are combined.
      if (expr is SearchExpression.And)
      {
        foreach (SearchExpression subExpr in (expr as SearchExpression.And).Inner)
        {
          buildHighlightList(subExpr, ref result);
        }
        return;
      }
      if (expr is SearchExpression.Or)
      {
        foreach (SearchExpression subExpr in (expr as SearchExpression.Or).Inner)
        {
          buildHighlightList(subExpr, ref result);
        }
        return;
      }
      // Negated conditions add nothing, so text matching a NOT term is never marked.
      if (expr is SearchExpression.Not)
      {
        //nothing to do here
        return;
      }

      // Metadata conditions are stored under their field key together with their operator; the
      // date helper needs the operator.
      if (expr is SearchExpression.Metadata)
      {
        SearchExpression.Metadata m = (expr as SearchExpression.Metadata);
        string f = m.Key;
        if (!result.ContainsKey(f))
          result.Add(f, new List<KeyValuePair<SearchExpression.Var, SearchExpression.Operator>>());
        // m.Value is kept only if it is a Var; the as-cast stores null for any other value kind.
        result[f].Add(new KeyValuePair<SearchExpression.Var, SearchExpression.Operator>(m.Value as SearchExpression.Var, m.Op));
        return;
      }

      if (expr is SearchExpression.Var)
      {
        // A bare term is stored under the empty key with EQU, meaning it may highlight any field
        // and the file name.
        if (!result.ContainsKey(string.Empty))
          result.Add(string.Empty, new List<KeyValuePair<SearchExpression.Var, SearchExpression.Operator>>());
        result[string.Empty].Add(new KeyValuePair<SearchExpression.Var, SearchExpression.Operator>(expr as SearchExpression.Var, SearchExpression.Operator.EQU));
      }
    }

    /// <summary>
    /// Generates html-code used to show search result in details
    /// </summary>
    /// <param name="item">Result item to generate html-code from</param>
    internal void GenDetailsHtmlCode(SearchGridItem item)
    {
      // A row without full info triggers an asynchronous load; ForceUpdate false marks it as an
      // on-demand load, while notification reloads set it true.
      if (!item.HasFullInfo && !item.InfoPending)
      {
        item.InfoPending = true;
        item.ForceUpdate = false;
        ThreadPool.QueueUserWorkItem(AsyncDetailsLoaderStart, item);
      }

      // The HTML is built at once from what the item holds now; when the async load ends it calls
      // this method again and replaces SearchDetailsHtml.
      string html = "<html><body><table border=\"0\" cellspacing=\"0\" cellpadding=\"4\" width=\"100%\">" + genFileRow(item) + "</table></body></html>";
      item.SearchDetailsHtml = html;
    }

    /// <summary>
    /// Get html-row from file result
    /// </summary>
    /// <param name="item">File result to get html-row from</param>
    /// <returns>Html-code for file result</returns>
    private string genFileRow(SearchGridItem item)
    {
      // A null item renders as an empty string.
      if (item == null)
        return string.Empty;

      // ".---" stands in for names without an extension and for names GetExtension throws on; it
      // picks the icon resource name.
      string ext = ".---";
      try
      {
        ext = System.IO.Path.GetExtension(item.FileInfo.Name);
        if (ext.Length == 0)
          ext = ".---";
      }
      catch { }

      StringBuilder sb = new StringBuilder();
      sb.Append("<tr valign=\"top\">");

      //icon and name
      sb.Append("<td width=\"16\" rowspan=\"2\"><img width=\"16\" height=\"16\" src=\"pack://application:,,,/MelveVo;component/Image/FileTypes/" + WebUtility.HtmlEncode(ext) + ".png\" /></td>");
      sb.Append("<td>");
      // The name is HTML-encoded before highlighting, so the inserted markers are not encoded.
      sb.Append(getHtmlFileRow(WebUtility.HtmlEncode(item.FileInfo.Name)));
      sb.Append("</td>");
      sb.Append("</tr>");

      if (item.VersionInfo != null)
      {
        sb.Append("<td>");
        // The version number is formatted according to the connection's DisplayedVersionFields
        // setting.
        sb.Append("Version " + CKVersion.ToString(item.VersionInfo.Version, 1, item.Connection.Configuration.DisplayedVersionFields));
        sb.Append("</td>");
      }
      sb.Append("</tr>");

      sb.Append("<tr valign=\"top\">");
      sb.Append("<td></td>");

      //highlighting for problem description and additional information
      if (item.Highlighting.ContainsKey("proposal") && !string.IsNullOrWhiteSpace(item.Highlighting["proposal"]))
        sb.Append("<td style=\"border-bottom:1pt solid black;\">" + tr._("Problem description") + ": " + item.Highlighting["proposal"] + "</td>");

      // The server snippets for these two keys are added only when present and not blank.
      if (item.Highlighting.ContainsKey("scandestription") && !string.IsNullOrWhiteSpace(item.Highlighting["scandestription"]))
        sb.Append("<td style=\"border-bottom:1pt solid black;\">" + tr._("Additional information") + ": " + item.Highlighting["scandestription"] + "</td>");

      sb.Append("</tr>");

      // Version field data wins over file field data whenever a version is present.
      FieldData[] info;
      if (item.VersionInfo != null)
        info = item.VersionInfo.FieldData;
      else
        info = item.FileInfo.FieldData;

      if (info != null && info.Length > 0)
      {
        sb.Append("<td bgcolor=\"#dfdfff\" colspan=\"2\">" + tr._("Metafields") + "</td>");
        sb.Append("</tr>");

        //user defined meta fields
        watchedItems.Add(item);
        // Every field seen is recorded in watchedFields, and the item in watchedItems, so Dispose
        // can unsubscribe them.
        foreach (FieldData line in info)
        {
          // Field definitions are looked up by id on the connection.
          MetadataField mf = item.Connection.GetField(line.FieldId);
          watchedFields.Add(mf);

          // The lock is held around the NeedsValues check and the subscription.
          lock (mf)
          {
            if (mf.NeedsValues)
            {
              // Removing before adding keeps exactly one subscription per item and field across
              // repeated renders.
              WeakEventManager<MetadataField, EventArgs>.RemoveHandler(mf, "PossibleValuesChanged", item.FieldChanged);
              WeakEventManager<MetadataField, EventArgs>.AddHandler(mf, "PossibleValuesChanged", item.FieldChanged);
              // A field still waiting for its possible values gets no row in this render; the item
              // is notified through FieldChanged when the values change.
              continue;
            }
          }

          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(WebUtility.HtmlEncode(mf.Name));
          sb.Append("</td>");
          // CR and LF are each replaced, so a CRLF pair gives two line breaks: a\r\nb becomes a<br
          // /> <br /> b.
          sb.Append("<td>" + insertHightlighting(FileItem.ToHtmlFieldValue(line.Data), line.FieldId, mf.ServerField).Replace("\r", "<br /> ").Replace("\n", "<br /> ") + "</td>");
          sb.Append("</tr>");
        }
        sb.Append("</table></td></tr>");
      }

      //Version update details
      if (item.VersionInfo != null)
      {
        // Version details: import data only if Imported is set, then the finalized date and user,
        // which are always shown.
        sb.Append("<td bgcolor=\"#dfdfff\" colspan=\"2\">" + tr._("Version details") + "</td>");
        sb.Append("</tr>");

        //Imported
        if (item.VersionInfo.Imported.HasValue)
        {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("Imported"));
          sb.Append("</td>");
          // Dates are formatted as dd.MM.yyyy HH:mm:ss and matched against the item.datecreate
          // terms.
          sb.Append("<td>" + insertHightlighting(item.VersionInfo.Imported.Value.ToString("dd.MM.yyyy HH:mm:ss"), "item.datecreate", null) + "</td>");
          sb.Append("</tr>");
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("Imported by"));
          sb.Append("</td>");
          sb.Append("<td>" + insertHightlighting(WebUtility.HtmlEncode(item.VersionInfo.ImportedBy), "item.impuser", null) + "</td>");
          sb.Append("</tr>");
          if (!string.IsNullOrEmpty(item.VersionInfo.ImportedOnBehalfOf))
          {
            sb.Append("<tr>");
            sb.Append("<td>");
            sb.Append(tr._("... on behalf of {0}", WebUtility.HtmlEncode(item.VersionInfo.ImportedOnBehalfOf)));
            sb.Append("</td>");
            sb.Append("</tr>");
          }
        }

        //Finalized
        sb.Append("<tr>");
        // The finalized row uses the version's Created value and matches item.datecreate and
        // item.createuser terms.
        sb.Append("<td>");
        sb.Append(tr._("Finalized"));
        sb.Append("</td>");
        sb.Append("<td>" + insertHightlighting(item.VersionInfo.Created.ToString("dd.MM.yyyy HH:mm:ss"), "item.datecreate", null) + "</td>");
        sb.Append("</tr>");
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Finalized by"));
        sb.Append("</td>");
        sb.Append("<td>" + insertHightlighting(WebUtility.HtmlEncode(item.VersionInfo.CreatedBy), "item.createuser", null) + "</td>");
        sb.Append("</tr>");
        if (item.VersionInfo.CreatedOnBehalfOf != null)
        {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("... on behalf of {0}", WebUtility.HtmlEncode(item.VersionInfo.CreatedOnBehalfOf)));
          sb.Append("</td>");
          sb.Append("</tr>");
        }
        sb.Append("</table></td></tr>");
      }
      //Attribute Update Data
      sb.Append("<td bgcolor=\"#dfdfff\" colspan=\"2\">" + tr._("File details") + "</td>");
      // File details follow: imported, created, edited and archived, each only when its data is
      // present.
      sb.Append("</tr>");

      //Imported
      if (item.FileInfo.Imported.HasValue)
      {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Imported"));
        sb.Append("</td>");
        // The file's import date is matched against the same item.datecreate terms.
        sb.Append("<td>" + insertHightlighting(item.FileInfo.Imported.Value.ToString("dd.MM.yyyy HH:mm:ss"), "item.datecreate", null) + "</td>");
        sb.Append("</tr>");
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Imported by"));
        sb.Append("</td>");
        sb.Append("<td>" + insertHightlighting(WebUtility.HtmlEncode(item.FileInfo.ImportedBy), "item.impuser", null) + "</td>");
        sb.Append("</tr>");
        if (!string.IsNullOrEmpty(item.FileInfo.ImportedOnBehalfOf))
        {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("... on behalf of {0}", WebUtility.HtmlEncode(item.FileInfo.ImportedOnBehalfOf)));
          sb.Append("</td>");
          sb.Append("</tr>");
        }
      }

      //Created
      sb.Append("<tr>");
      sb.Append("<td>");
      sb.Append(tr._("Created"));
      sb.Append("</td>");
      sb.Append("<td>" + insertHightlighting(item.FileInfo.Created.ToString("dd.MM.yyyy HH:mm:ss"), "item.datecreate", null) + "</td>");
      sb.Append("</tr>");
      // A missing creator still gets a row, showing the translated "unknown".
      if (!string.IsNullOrEmpty(item.FileInfo.CreatedBy))
      {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Created by"));
        sb.Append("</td>");
        sb.Append("<td>" + insertHightlighting(WebUtility.HtmlEncode(item.FileInfo.CreatedBy), "item.createuser", null) + "</td>");
        sb.Append("</tr>");
      }
      else {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Created by"));
        sb.Append("</td>");
        sb.Append("<td>" + tr._("unknown") + "</td>");
        sb.Append("</tr>");
      }
      if (!string.IsNullOrEmpty(item.FileInfo.CreatedOnBehalfOf))
      {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("... on behalf of {0}", WebUtility.HtmlEncode(item.FileInfo.CreatedOnBehalfOf)));
        sb.Append("</td>");
        sb.Append("</tr>");
      }

      //Edited
      if (item.FileInfo.Modified.HasValue)
      {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Edited"));
        sb.Append("</td>");
        // Edit date and editor use their own keys, item.dateedit and item.edituser.
        sb.Append("<td>" + insertHightlighting(item.FileInfo.Modified.Value.ToString("dd.MM.yyyy HH:mm:ss"), "item.dateedit", null) + "</td>");
        sb.Append("</tr>");
        if (!string.IsNullOrEmpty(item.FileInfo.ModifiedBy))
        {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("Edited by"));
          sb.Append("</td>");
          sb.Append("<td>" + insertHightlighting(WebUtility.HtmlEncode(item.FileInfo.ModifiedBy), "item.edituser", null) + "</td>");
          sb.Append("</tr>");
        }
        else {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("Edited by"));
          sb.Append("</td>");
          sb.Append("<td>" + tr._("unknown") + "</td>");
          sb.Append("</tr>");
        }
        if (!string.IsNullOrEmpty(item.FileInfo.ModifiedOnBehalfOf))
        {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("... on behalf of {0}", WebUtility.HtmlEncode(item.FileInfo.ModifiedOnBehalfOf)));
          sb.Append("</td>");
          sb.Append("</tr>");
        }
      }

      //Archived
      if (item.FileInfo.Archived.HasValue)
      {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Archived"));
        sb.Append("</td>");
        // Archive date is matched against item.datecreate and the archiving user against
        // item.compuser.
        sb.Append("<td>" + insertHightlighting(item.FileInfo.Archived.Value.ToString("dd.MM.yyyy HH:mm:ss"), "item.datecreate", null) + "</td>");
        sb.Append("</tr>");
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Archived by"));
        sb.Append("</td>");
        sb.Append("<td>" + insertHightlighting(WebUtility.HtmlEncode(item.FileInfo.ArchivedBy), "item.compuser", null) + "</td>");
        sb.Append("</tr>");
        if (item.FileInfo.ArchivedOnBehalfOf != null)
        {
          sb.Append("<tr>");
          sb.Append("<td>");
          sb.Append(tr._("... on behalf of {0}", WebUtility.HtmlEncode(item.FileInfo.ArchivedOnBehalfOf)));
          sb.Append("</td>");
          sb.Append("</tr>");
        }
      }
      sb.Append("</table></td></tr>");

      //Type, Location and Size
      sb.Append("<tr>");
      sb.Append("<td>");
      sb.Append(tr._("Type"));
      sb.Append("</td>");
      // The type name comes from the file name's extension.
      sb.Append("<td>" + WebUtility.HtmlEncode(FileTypeNames.GetExtensionTypeName(item.FileInfo.Name)) + "</td>");
      sb.Append("</tr>");
      sb.Append("<tr>");
      sb.Append("<td>");
      sb.Append(tr._("Location"));
      sb.Append("</td>");
      sb.Append("<td>" + WebUtility.HtmlEncode(item.FileInfo.Path) + "</td>");
      sb.Append("</tr>");
      if (item.VersionInfo != null)
      {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Size"));
        sb.Append("</td>");
        sb.Append("<td>");
        // Size is shown in kilobytes rounded up: 1500 bytes gives 2k, 1024 gives 1k, 0 gives 0k.
        sb.AppendFormat("{0}k", Math.Ceiling(item.VersionInfo.Size / 1024d));
        sb.Append("</td>");
        sb.Append("</tr>");
      }
      else {
        sb.Append("<tr>");
        sb.Append("<td>");
        sb.Append(tr._("Size"));
        sb.Append("</td>");
        sb.Append("<td>");
        sb.AppendFormat("{0}k", Math.Ceiling(item.FileInfo.Size / 1024d));
        sb.Append("</td>");
        sb.Append("</tr>");
      }
      sb.Append("<tr>");
      sb.Append("<td>");
      sb.Append(tr._("ID"));
      sb.Append("</td>");
      // The ID row is encoded but never highlighted.
      sb.Append("<td>" + WebUtility.HtmlEncode(item.Id) + "</td>");
      sb.Append("</tr>");

      //Close html
      sb.Append("</table></td>");

      return sb.ToString();
    }

    /// <summary>
    /// Determines if a character is in a-z, A-Z, 0-9 or any other special character
    /// </summary>
    /// <param name="c">Character to check</param>
    /// <returns>true if character is valid, false otherwise</returns>
    private Boolean detectIfCharacterIsValidForHighlighting(char c)
    {
      // ASCII letters and digits count as word characters.
      if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
        return true;
      try
      {
        // Any character whose first byte in Encoding.Default is above 127 also counts, so
        // non-ASCII letters continue a word; a character that cannot be encoded falls through to
        // false.
        if (System.Text.Encoding.Default.GetBytes(new char[] { c })[0] > 127)
          return true;
      }
      catch (Exception) { }

      // Everything else, such as a space, hyphen or dot, counts as a word boundary: "ab" inside
      // "cab" is rejected, but inside "x-ab" it is accepted.
      return false;
    }

    /// <summary>
    /// Determines if the search term exists in the found word(s)
    /// </summary>
    /// <param name="splitted">Found word(s)</param>
    /// <param name="var">Search term</param>
    /// <returns>true if term was found, false otherwise</returns>
    private Boolean wordMatchesOrContainsSearchTerm(String[] splitted, SearchExpression.Var var)
    {
      // A Var with no keys never matches.
      if (var.Keys?.Count <= 0)
        return false;

      // Infix matching applies only when the server supports infix search, and then only to the
      // first key.
      Boolean matches = TorroNix.QueryItems.Extenstions.SupportsInfixSearch(Connection);
      Boolean result = true;

      // Keys are lowercased and trailing wildcards are stripped, to compare with the already
      // lowercased words.
      IEnumerable<string> keys = var.Keys?.Select((r) => { return r.ToLowerInvariant().TrimEnd(new char[] { '*' }); });

      // Several keys must match words in the order given: keys foo, bar against x foo bar find foo
      // at 1 and then bar at 2, which is true; with the keys reversed, foo is searched from
      // position 3, FindIndex returns -1, and the result is false.
      if (keys.Count() > 1)
      {
        List<String> list = new List<string>(splitted);
        int lastFoundPos = -1;
        foreach (String s in keys)
        {
          Predicate<String> isFound = (p) => { return false; };
          if (var.WordSearch)
            isFound = (p) => { return p == s; };
          else if (matches)
            isFound = (p) => { return p.Contains(s); };
          else
            isFound = (p) => { return p.StartsWith(s); };
          //find the highlighted text
          int actualPos = list.FindIndex(lastFoundPos + 1, isFound);
          // A miss returns -1, which is never greater than lastFoundPos, so any missing key fails
          // the match.
          if (actualPos <= lastFoundPos)
          {
            result = false;
            break;
          }
          lastFoundPos = actualPos;
					// After the first key, the following keys fall back to word or prefix
					// matching.
					matches = false;
        }
      }
      else
      {
        // A single key matches as an exact word for word searches, otherwise as infix or prefix
        // depending on the server.
        String single = keys.First();
        if (var.WordSearch)
          result = splitted.Contains(single);
        else
          result = (matches ? splitted.Any((p) => { return p.Contains(single); }) : splitted.Any((p) => { return p.StartsWith(single); }));
      }
      return result;
    }

    /// <summary>
    /// Inserts highlighting into search results
    /// </summary>
    /// <param name="factor">Highlight factor</param>
    /// <param name="lowerCaseText">Text to highlight (lower case)</param>
    /// <param name="text">Text to highlight (original)</param>
    private void insertHighlightWordResults(SearchExpression.Var factor, ref string lowerCaseText, ref string text)
    {
      // A Var with no keys leaves both texts unchanged.
      if (factor.Keys?.Count <= 0)
        return;

      // Only the first key may match infix; later keys must start at a word boundary.
      Boolean useInfix = TorroNix.QueryItems.Extenstions.SupportsInfixSearch(Connection);
			// mark every character where a highlight occurs
			Boolean[] highlighted = new Boolean[text.Length];

      // Keys are normalized as in wordMatchesOrContainsSearchTerm, and every occurrence of each
      // key is marked in one shared array indexed by text position.
      foreach (string hl in factor.Keys.Select(r => r.ToLowerInvariant().TrimEnd(new char[] { '*' })))         
			{
				// An empty key, such as a bare "*", is skipped, since searching for it would match
				// at every position.
				if (string.IsNullOrEmpty(hl))
					continue;
				int idx = 0;

				// Positions come from the lowercased text but are applied to text, so both must
				// have the same length.
				while ((idx = lowerCaseText.IndexOf(hl, idx)) > -1)
				{
					if (!useInfix)
					{
						// Without infix support, a hit preceded by a word character lies inside a
						// word and is skipped: "box" is marked in "red box" but not in "xbox".
						if (idx > 0 && detectIfCharacterIsValidForHighlighting(text[idx - 1]))
						{
							idx++;
							continue;
						}
					}

					// highlight
					for (int i = 0; i < hl.Length; i++)
						highlighted[idx + i] = true;
					// Advancing by one instead of the key length lets overlapping occurrences be
					// marked too.
					idx++;
				}
				// Only the first key is matched infix.
				useInfix = false;
			}

			// build new text with highlighting
			StringBuilder newText = new StringBuilder(text.Length);
			StringBuilder newHlText = new StringBuilder(text.Length);
			Boolean hlFlag = false;
			// Both strings are rebuilt in parallel with the same markers at run boundaries, so
			// they stay aligned for the next highlight pass over the same value.
			for (int i = 0; i < text.Length; i++)
			{					
				// start or end of highlight?
				if (hlFlag != highlighted[i])
				{
					// This branch closes a run: the marker used when leaving highlighted text; the
					// other branch opens one.
					if (hlFlag)
					{
            newText.Append("�");
            newHlText.Append("�");
          }
					else
					{
            newText.Append("�");
            newHlText.Append("�");
          }
					hlFlag = !hlFlag;
				}
				// Highlighting "box" in "Red Box" yields "Red ", the opening marker, "Box", then
				// the closing marker.
				newText.Append(text[i]);
				newHlText.Append(lowerCaseText[i]);
			}
			// A run that reaches the end of the text is closed here.
			if (hlFlag)
      {
        newText.Append("�");
        newHlText.Append("�");
      }
			text = newText.ToString();
			lowerCaseText = newHlText.ToString();
		}

    /// <summary>
    /// Inserts highlighting into metadata
    /// </summary>
    /// <param name="rawValue">Raw metadata value</param>
    /// <param name="fieldKey">Field key</param>
    /// <param name="field">Field instance</param>
    /// <returns>Metadata value with highlighting clues</returns>
    private String insertHightlighting(string rawValue, string fieldKey, MetaField field)
    {
      // resval keeps the original case for output, while val is the lowercased copy used for
      // matching; splitted is computed once, before any markers are inserted.
      string resval = rawValue;
      string val = resval.ToLower();
      string[] splitted = WordSplitter.Split(val);

      // Free terms from the query are tried on every field value.
      if (highlighting.ContainsKey(string.Empty))
      {
        foreach (SearchExpression.Var widup in highlighting[string.Empty].Select((r) => { return r.Key; }))
        {
          if (wordMatchesOrContainsSearchTerm(splitted, widup))
            insertHighlightWordResults(widup, ref val, ref resval);
        }
      }

      if (highlighting.ContainsKey(fieldKey))
      {
        // Fields listed as date fields or typed "date" compare only the date part, using the
        // display date-only pattern; "datetime" fields compare the full timestamp.
        if (Helper.GetDateFields(Connection?.Configuration).Contains(fieldKey) || field?.Type == "date")
        {
          foreach (KeyValuePair<SearchExpression.Var, SearchExpression.Operator> pair in highlighting[fieldKey])
            tryInsetDateHighlightResults(pair, ref val, ref resval, DisplayItemsUserControl.DisplayDateOnlyTemplate);
        }
        else if (field?.Type == "datetime")
        {
          foreach (KeyValuePair<SearchExpression.Var, SearchExpression.Operator> pair in highlighting[fieldKey])
            tryInsetDateHighlightResults(pair, ref val, ref resval, "dd.MM.yyyy HH:mm:ss");
        }
        else
        {
          // Other fields use word highlighting with the terms that targeted this field key.
          foreach (SearchExpression.Var wdwidup in highlighting[fieldKey].Select((s) => { return s.Key; }))
          {
            if (wordMatchesOrContainsSearchTerm(splitted, wdwidup))
              insertHighlightWordResults(wdwidup, ref val, ref resval);
          }
        }
      }

      // Bool and date values are turned into display text after highlighting.
      if (field?.Type == "bool")
        resval = Helper.TranslateBoolMetafield(resval);
      else if (field?.Type == "date" || field?.Type == "datetime") //translate date
      {
        DateTime date;
        // A value with a T between date and time is shown with the date-and-time template; without
        // the T it is shown with the date-only template.
        if (DateTime.TryParseExact(resval, "yyyyMMddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
          resval = date.ToString(DisplayItemsUserControl.DisplayDateTemplate);
        else if (DateTime.TryParseExact(resval, "yyyyMMddHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
          resval = date.ToString(DisplayItemsUserControl.DisplayDateOnlyTemplate);
      }

      return resval;
    }

    /// <summary>
    /// Try to insert date hightlight into search results
    /// </summary>
    /// <param name="pair">Words and operation to highlight</param>
    /// <param name="lcResVal">Lower case value to highlight</param>
    /// <param name="resVal">Origianl value to highlight</param>
    /// <param name="pattern">Template of date</param>
    private void tryInsetDateHighlightResults(KeyValuePair<SearchExpression.Var, SearchExpression.Operator> pair, ref string lcResVal, ref string resVal, string pattern)
    {
      Boolean inserted = false;
      try
      {
        // Only the leading pattern.Length characters of the value and of the term are parsed, so
        // any trailing time part beyond the pattern is ignored.
        int length = pattern.Length; //only datepart
        // A value shorter than the pattern or in another format throws here, and the catch leaves
        // both strings unchanged.
        DateTime valueDate = DateTime.ParseExact(lcResVal.Substring(0, length), pattern, System.Globalization.CultureInfo.InvariantCulture);
        DateTime pairDate = DateTime.ParseExact(pair.Key.Text.Substring(0, length), pattern, System.Globalization.CultureInfo.InvariantCulture);

        // The value is highlighted when it satisfies the query's comparison against the term date;
        // any other operator leaves inserted false.
        switch (pair.Value)
        {
          case SearchExpression.Operator.EQU:
            inserted = (valueDate.CompareTo(pairDate) == 0);
            break;
          case SearchExpression.Operator.GEQ:
            inserted = (valueDate.CompareTo(pairDate) >= 0);
            break;
          case SearchExpression.Operator.GTR:
            inserted = (valueDate.CompareTo(pairDate) > 0);
            break;
          case SearchExpression.Operator.LEQ:
            inserted = (valueDate.CompareTo(pairDate) <= 0);
            break;
          case SearchExpression.Operator.LSS:
            inserted = (valueDate.CompareTo(pairDate) < 0);
            break;
          case SearchExpression.Operator.NOT:
            inserted = (valueDate.CompareTo(pairDate) != 0);
            break;
        }

        if (inserted)
        {
          // The closing marker is inserted at length before the opening marker at 0, so the length
          // index still points at the end of the date part.
          lcResVal = lcResVal.Insert(length, "�");
          lcResVal = lcResVal.Insert(0, "�");
          resVal = resVal.Insert(length, "�");
          resVal = resVal.Insert(0, "�");
        }
      }
      catch (Exception) { }
      return;
    }

    /// <summary>
    /// Inserts highlighting into search item name
    /// </summary>
    /// <param name="factor">Search term factor to highlight</param>
    /// <param name="arr">Mark array for already highlighted characters</param>
    /// <param name="lowerCaseText">Text to highlight</param>
    private void insertHightlightSearchResults(SearchExpression.Var factor, ref bool[] arr, string lowerCaseText)
    {
      bool ok = true;
      // Maps each match start to the longest key length found there: keys ab and abc in xabc both
      // start at 1, giving length 3, so positions 1 to 3 are marked.
      Dictionary<int, int> starts = new Dictionary<int, int>(factor.Keys.Count);
      foreach (String s in factor.Keys)
      {
        // Keys that are only wildcards are skipped; here wildcards are trimmed from both ends.
        if (string.IsNullOrEmpty(s.Trim(new char[] { '*' })))
          continue;
        int pos = 0;
        int pos2 = 0;
        while (pos2 >= 0)
        {
          // Matching ignores case under the current culture, so the name needs no lowercasing.
          pos2 = lowerCaseText.IndexOf(s.Trim(new char[] { '*' }), pos, StringComparison.CurrentCultureIgnoreCase);
          if (pos2 == -1)
          {
            // A key with no occurrence at all cancels highlighting for this whole Var, so every
            // key must appear in the text.
            if (pos == 0)
              ok = false; //not every keyword found in text => do nothing
          }
          else if (starts.ContainsKey(pos2))
          {
            // Several keys starting at the same position keep the longest span.
            starts[pos2] = Math.Max(starts[pos2], s.Trim(new char[] { '*' }).Length);
          }
          else
          {
            starts[pos2] = s.Trim(new char[] { '*' }).Length;
          }
          // The search resumes one past the last hit, so overlapping occurrences are found too.
          pos = pos2 + 1;
        }
      }

      // Marks are only added, never cleared, so several Vars combine in the same array.
      if (ok)
      {
        //highlight every keyword
        foreach (int ii in starts.Keys)
          for (int i = 0; i < starts[ii]; i++)
            arr[ii + i] = true;
      }
    }

    /// <summary>
    /// Inserts highlighting into a file name
    /// </summary>
    /// <param name="text">File name to highlight</param>
    /// <returns>File name with highlighting clues</returns>
    private string getHtmlFileRow(string text)
    {
      // Null or empty names are returned as they are.
      if (string.IsNullOrEmpty(text))
        return text;

      bool[] arr = new bool[text.Length];
      for (int i = 0; i < arr.Length; i++)
        arr[i] = false;

      // The name is highlighted with the free terms and with terms given for the impuser key.
      if (highlighting.ContainsKey(string.Empty))
      {
        foreach (SearchExpression.Var var in highlighting[string.Empty].Select((r) => { return r.Key; }))
        {
          insertHightlightSearchResults(var, ref arr, text);
        }
      }

      // Only the plain impuser key is consulted here.
      if (highlighting.ContainsKey("impuser"))
      {
        foreach (SearchExpression.Var var in highlighting["impuser"].Select((m) => { return m.Key; }))
        {
          insertHightlightSearchResults(var, ref arr, text);
        }
      }

      StringBuilder sb = new StringBuilder();
      bool vyp = false;
      for (int i = 0; i < text.Length; i++)
      {
        // Markers are inserted only where the marked state changes, opening before a marked
        // character and closing before an unmarked one.
        if (arr[i] == vyp)
          sb.Append(text[i]);
        else if (arr[i])
        {
          vyp = true;
          sb.Append("�");
          sb.Append(text[i]);
        }
        else
        {
          vyp = false;
          sb.Append("�");
          sb.Append(text[i]);
        }
      }

      // A run that reaches the end of the name is closed here.
      if (vyp)
        sb.Append("�");

      return sb.ToString();
    }

    /// <summary>
    /// Determines if an exception or one of its inner exceptions is a thread abort
    /// </summary>
    /// <param name="ex">Exception to check</param>
    /// <returns>true if the thread has been aborted, false otherwise</returns>
    private static bool IsThreadAborted(Exception ex)
    {
      // Checks the whole InnerException chain, so an abort wrapped by other exceptions is still
      // recognized.
      if (ex is ThreadAbortException)
        return true;
      return ex.InnerException != null && IsThreadAborted(ex.InnerException);
    }

    /// <summary>
    /// Paging, ordering and field restriction options
    /// </summary>
    private Dictionary<String, String> options;
    /// <summary>
    /// Search terms to highlight, by field key
    /// </summary>
    private Dictionary<String, List<KeyValuePair<SearchExpression.Var, SearchExpression.Operator>>> highlighting;
    /// <summary>
    /// Query to execute
    /// </summary>
    private SearchExpression query;
    /// <summary>
    /// List with file ids to handle updates
    /// </summary>
    private HashSet<String> existingFileIds;
    /// <summary>
    /// Wether further results exist
    /// </summary>
    private Boolean hasMore;
    /// <summary>
    /// Wether an exception has been thrown
    /// </summary>
    private Boolean hasError;
    /// <summary>
    /// Surport results twhat are sent to display
    /// </summary>
    private List<SearchGridItem> resultBuffer;
    /// <summary>
    /// Action to be invoked in display thread on every interval
    /// </summary>
    private Action addResultsAction;

    /// <summary>
    /// Copies collected resuls into the display grid
    /// </summary>
    private void AddEnqueuedResults()
    {
      // Runs on the window thread through addResultsAction, so collection change notifications
      // reach the bound grid from there.
      foreach (SearchGridItem item in resultBuffer)
        this.Add(item);
      // The buffer is cleared after the copy so the next flush adds only new rows.
      resultBuffer.Clear();
    }

    /// <summary>
    /// Timer tick method that transfers collected results to display
    /// </summary>
    /// <param name="self">Timer itself</param>
    private void InvokeFlush(object self)
    {
      // Timer callback on a pool thread; the empty catch keeps any exception from leaving the
      // callback.
      try
      {
        //retrieve search results from search, send them to grid
        lock (resultBuffer)
        {
          // The window is called only when rows are waiting, so idle ticks cost no UI dispatch.
          if (resultBuffer.Any())
          {
            get_ActiveWindow().Invoke(addResultsAction);
          }
        }
      }
      catch { }
    }
  }
}
