/*
 * Backs a file list view: it builds the column set, restores and saves the column layout through
 * the parent, and supplies the child items shown under the root or under an expanded item. The
 * constructor clones the system columns and starts RestoreColumns. That call completes
 * m_columnInitialisation. GetChildren awaits that task before deciding whether to fetch full file
 * and folder info for the root listing. While a layout is being restored, m_ignoreItemChanges
 * suppresses column saves. Afterwards, column property changes are saved through a delayed call.
 * Changes to the selection collection are forwarded as SelectedItemsChanged and UpdateActions
 * events.
 */
using TorroNix.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using MelnoTec.DMS.ClientPlugin.API;
using static MelnoTec.Common.Logging;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.SME.GUI.Progress;
using ColumnSortOrder = MelnoTec.DMS.ColumnSortOrder;

namespace TorroNix.FileView.Models
{
  internal class FileViewModel : ViewModelBase, IFSViewModel, IFileSystemView, IDisposable
  {
    /// <summary>
    /// SaveColumns does nothing while this is false. RestoreColumns clears it on entry and sets it
    /// again when it finishes.
    /// </summary>
    private bool m_columnsInitialized;
    /// <summary>
    /// Completed with false by the constructor when columns are not configurable, otherwise with
    /// true in RestoreColumns' finally block. TrySetResult keeps only the first result, so later
    /// RestoreColumns(reset) calls do not change it.
    /// </summary>
    private TaskCompletionSource<bool> m_columnInitialisation = new TaskCompletionSource<bool>();
    /// <summary>
    /// Object on which DelayedExecute schedules column saves.
    /// </summary>
    private object m_columnSaveDelay = new object();
    /// <summary>
    /// Stays true unless a sort or visibility change arrives before the scheduled save runs. It is
    /// reset to true after each save.
    /// </summary>
    private bool m_columnSaveIsMinor = true;
    /// <summary>
    /// Fallback list, used only when Parent.AutoselectNodes is null.
    /// </summary>
    private IList<string> m_autoSelectNodes = new ObservableCollection<string>();
    /// <summary>
    /// Set while RestoreColumns rewrites column properties, so those writes do not trigger saves.
    /// </summary>
    private bool m_ignoreItemChanges;
    /// <summary>
    /// Kept even after being removed from Columns, because it is passed to the parent whenever
    /// column state is read or saved.
    /// </summary>
    private FileViewSystemTreeColumn m_treeColumn;
    private Func<TorroNix.SystemItems.BaseItem, bool> m_itemFilter;
    /// <summary>
    /// While true, FocussedElement reports Browse|Edit even when the view has no keyboard focus.
    /// </summary>
    private bool m_inContextMenu;

    // Für die Erkennung redundanter Aufrufe.
    private bool disposedValue;

        /// <summary>
        /// Each system column is cloned with this model as owner. The PDF column is dropped when
        /// the connection configuration grants NO_SUBFILES. The tree column is dropped when columns
        /// are not configurable.
        /// </summary>
        public FileViewModel(IFileViewParent parent, TorroNix.SystemItems.BaseItem root, Func<TorroNix.SystemItems.BaseItem, bool> itemFilter = null)
    {
      this.Parent = parent;
      this.RootItem = root;
      m_itemFilter = itemFilter;

      // Spalten erstellen und filtern
      this.Columns = new ItemObservableCollection<FileViewColumnBase>(FileViewSystemColumn.SystemColumns.Select(c => c.Value.Clone(this)));
      if (Helper.HasPermission(this.RootItem.Connection.Configuration, DMSConnection.NO_SUBFILES))
      {
        // PDF-Spalte entfernen
        FileViewSystemPdfColumn pdfView = this.Columns.OfType<FileViewSystemPdfColumn>().FirstOrDefault();
        if (pdfView != null)
        {
          this.Columns.Remove(pdfView);
        }
      }
      m_treeColumn = this.Columns.OfType<FileViewSystemTreeColumn>().FirstOrDefault();
      if (!this.Parent.ConfigurableColumns && m_treeColumn != null)
      {
        this.Columns.Remove(m_treeColumn);
      }

      // Property changes of selected items re-evaluate actions through OnUpdateActions. Adding or
      // removing selected items raises SelectedItemsChanged.
      ItemObservableCollection<BaseItem> selItems = new ItemObservableCollection<BaseItem>();
      selItems.ItemPropertyChanged += this.SelectedItems_ItemPropertyChanged;
      selItems.CollectionChanged += this.SelectedItems_CollectionChanged;
      this.SelectedItems = selItems;

      // Spaltenlayout wiederherstellen.
      if (!this.Parent.ConfigurableColumns)
      {
        // False tells GetChildren that no layout was restored, so it skips the full-info fetch.
        m_columnInitialisation.TrySetResult(false);
      }
      else
      {
        // Blocks for at most 50 ms. If the restore is not finished by then, it carries on in the
        // background, and GetChildren waits for it through m_columnInitialisation.
        RestoreColumns().Wait(50);
      }
    }

    public event EventHandler SelectedItemsChanged;
    public IFileViewService FileView => this.GetService<IFileViewService>();
    public IFileViewParent Parent { get; }
    public IParentWindow Window => this.Parent.Window;


    public TorroNix.SystemItems.BaseItem RootItem
    {
      get;
    }

    /// <summary>
    /// The setter moves the ItemPropertyChanged handler from the old collection to the new one, so
    /// only the current collection triggers saves. Assigning null only detaches the handler.
    /// </summary>
    public ItemObservableCollection<FileViewColumnBase> Columns
    {
      get { return this.GetValue<ItemObservableCollection<FileViewColumnBase>>(nameof(this.Columns)); }
      private set
      {
        if (this.Columns != null)
        {
          this.Columns.ItemPropertyChanged -= this.ColumnsItemPropertyChanged;
        }
        this.SetValue(value, nameof(this.Columns));
        if (this.Columns != null)
        {
          this.Columns.ItemPropertyChanged += this.ColumnsItemPropertyChanged;
        }
      }
    }

    /// <summary>
    /// The root (or a null parent) lists in ContentView mode; other items list in
    /// ContentViewStructure mode, or get BaseItem.EmptyList when they report no children. When an
    /// item filter was supplied, the result is wrapped in a FilteredBaseItemCollection.
    /// </summary>
    public async Task<Collections.IBaseItemCollection> GetChildren(TorroNix.SystemItems.BaseItem parent)
    {
      Collections.IBaseItemCollection res;
      if ((parent == null || object.ReferenceEquals(this.RootItem, parent)) == true)
      {
        res = await this.RootItem.GetChildItems(ViewMode.ContentView).ConfigureAwait(false);
        if (res != null)
        {
          // The first root listing waits here until the column layout is restored, so the sort
          // column below is the restored one.
          bool restored = await this.m_columnInitialisation.Task.ConfigureAwait(false);
          // Example: the restored layout sorts by a column whose SortBy is neither Name nor Type.
          // The root items then get full info on a worker thread before the listing is returned,
          // so they carry full info before being sorted by that column.
          if (restored && this.Columns?.FirstOrDefault(a => a.SortIndex == 0) is FileViewColumnBase sortCol && sortCol.SortBy != FileViewComparer.SortBy.Name && sortCol.SortBy != FileViewComparer.SortBy.Type)
          {
            await Task.Run(() => UpdateToFullInfo(this.RootItem.Connection, res)).ConfigureAwait(false);
          }
        }
      }
      else
      {
        if ((parent?.HasChildren(ViewMode.ContentViewStructure) == true) == true)
        {
          res = await parent.GetChildItems(ViewMode.ContentViewStructure).ConfigureAwait(false);
        }
        else
        {
          res = BaseItem.EmptyList;
        }
      }

      if(m_itemFilter != null)
      {
        return new FilteredBaseItemCollection(res, m_itemFilter, true);
      }

      return res;
    }

    /// <summary>
    /// The root always reports children. Other items ask their ContentViewStructure view.
    /// </summary>
    public bool HasChildren(TorroNix.SystemItems.BaseItem item)
    {
      return item != null && (object.ReferenceEquals(this.RootItem, item) == true || item.HasChildren(ViewMode.ContentViewStructure) == true);
    }

    /// <summary>
    /// Uses the same split between view modes as GetChildren, so visibility is judged against the
    /// listing it belongs to.
    /// </summary>
    public bool IsItemVisible(TorroNix.SystemItems.BaseItem parent, TorroNix.SystemItems.BaseItem item)
    {
      if (parent == null || object.ReferenceEquals(this.RootItem, parent) == true)
      {
        return this.RootItem.VisibleChild(ViewMode.ContentView, item);
      }
      else
      {
        return parent.VisibleChild(ViewMode.ContentViewStructure, item);
      }
    }

    /// <summary>
    /// Collects the files and folders that have no info yet and whose earlier fetch did not fail,
    /// then requests them from the connection in one call per kind. Other item types are ignored.
    /// Each batch catches its own exceptions, so a failed file request does not prevent the folder
    /// request.
    /// </summary>
    public static void UpdateToFullInfo(SystemConnection connection, IEnumerable<TorroNix.SystemItems.BaseItem> items)
    {
      Dictionary<string, TorroNix.SystemItems.FileItem> files = new Dictionary<string, TorroNix.SystemItems.FileItem>();
      Dictionary<string, FolderItem> folders = new Dictionary<string, FolderItem>();
      List<TorroNix.SystemItems.BaseItem> baseItems = new List<TorroNix.SystemItems.BaseItem>();
      // ToArray takes a snapshot, so changes to the source collection during the loop do not break
      // enumeration.
      foreach (TorroNix.SystemItems.BaseItem item in items.ToArray())
      {
        TorroNix.SystemItems.FileItem fileItem = item as TorroNix.SystemItems.FileItem;
        FolderItem folderItem = item as FolderItem;
        if (fileItem != null)
        {
          if (fileItem.HasInfo || fileItem.FetchFailed)
          {
            continue;
          }
          // Items are keyed by Id. If two items share an Id, the later one replaces the earlier,
          // and only it receives SetDataInfo.
          files[fileItem.Id] = fileItem;
        }
        else if (folderItem != null)
        {
          if (folderItem.HasInfo || folderItem.FetchFailed)
          {
            continue;
          }
          folders[folderItem.Id] = folderItem;
        }
        else
        {
          continue;
        }

        baseItems.Add(item);
      }

      {

        if (files.Count > 0)
        {
          try
          {
            string[] ids = new string[files.Keys.Count];
            files.Keys.CopyTo(ids, 0);

            MelnoTec.DMS.Connection.Types.FileDataInfo[] fileInfos = connection.GetFiles(ids);
            MelnoTec.DMS.Connection.Types.VersionInfo[] versionInfos = null;
            // Version keys have the form "Id MaxVersion", e.g. file "A7" with MaxVersion 3 gives
            // "A7 3". Only files on their last version are requested.
            string[] versionIds = fileInfos.Where(a => a.OnLastVersion == true).Select(a => a.Id + VersionGroupItem.IdSeparator + a.MaxVersion).ToArray();
            if (versionIds.Length > 0)
            {
              versionInfos = connection.GetVersions(versionIds, true).ToArray();
            }

            foreach (MelnoTec.DMS.Connection.Types.FileDataInfo info in fileInfos)
            {
              // Returned infos whose Id was not requested are skipped.
              if (files.ContainsKey(info.Id) == true)
              {
                MelnoTec.DMS.Connection.Types.VersionInfo verInfo = null;
                if (info.OnLastVersion == true)
                {
                  // The version info must match both the Id and the MaxVersion of the file. Files
                  // not on their last version get a null version info.
                  verInfo = versionInfos?.FirstOrDefault(a => a.Id == info.Id && a.Version == info.MaxVersion);
                }
                files[info.Id].SetDataInfo(info, true, verInfo);
              }
            }
          }
          catch (Exception)
          {

          }
        }

        if (folders.Count > 0)
        {
          try
          {
            string[] ids = new string[folders.Keys.Count];
            folders.Keys.CopyTo(ids, 0);

            MelnoTec.DMS.Connection.Types.FolderInfo[] infos = connection.GetFolders(ids);
            // A null result from GetFolders leaves all folders unchanged.
            if (infos != null)
            {
              foreach (MelnoTec.DMS.Connection.Types.FolderInfo info in infos)
              {
                if (folders.ContainsKey(info.Id) == true)
                {
                  folders[info.Id].SetDataInfo(info);
                }
              }
            }
          }
          catch (Exception)
          {

          }
        }
      }
    }

    public event EventHandler UpdateActions;

    [Command]
    public void OnUpdateActions()
    {
      this.UpdateActions?.Invoke(this, EventArgs.Empty);
    }

    [Command]
    public void UpdateContextMenuState(EventArgs<bool> contextMenuOpenArgs)
    {
      // Null arguments count as a closed context menu.
      var isContextMenuOpen = contextMenuOpenArgs?.Data ?? false;
      m_inContextMenu = isContextMenuOpen;
    }

    public void ClearSelection()
    {
      this.FileView?.ClearSelection();
    }

    public void MainWindowActivate()
    {
      this.Parent.MainWindowActivate();
    }

    public IExtProgressStatus Progress => this.Parent.Progress;

    /// <summary>
    /// The out values are cleared first, so callers get null and false when no IFileViewService is
    /// available.
    /// </summary>
    public bool GetSelectedItem(object sender, bool ignoreNoFocus, out TorroNix.SystemItems.BaseItem folder, out List<TorroNix.SystemItems.BaseItem> files)
    {
      folder = null;
      files = null;
      return this.FileView?.GetSelectedItem(sender, ignoreNoFocus, out folder, out files) == true;
    }

    public void RenameSelectedElement(TorroNix.SystemItems.BaseItem item)
    {
      this.FileView?.RenameSelectedElement(item);
    }

    public bool IsKeyFocussed
    {
      get { return this.GetValue<bool>(nameof(this.IsKeyFocussed)); }
      set
      {
        // Actions are re-evaluated only when the focus value actually changes.
        if (this.SetValue(value, nameof(this.IsKeyFocussed)) == true)
        {
          this.UpdateActions?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    public IList<string> AutoselectNodes => this.Parent.AutoselectNodes ?? m_autoSelectNodes;

    /// <summary>
    /// Reports no visible element only when the view has neither keyboard focus nor an open context
    /// menu.
    /// </summary>
    public ItemVisibility FocussedElement
    {
      get
      {
        if (IsKeyFocussed == false && m_inContextMenu == false)
        {
          return ItemVisibility.None;
        }
        return ItemVisibility.Browse | ItemVisibility.Edit;
      }
    }

    public IList SelectedItems
    {
      get { return this.GetValue<IList>(nameof(this.SelectedItems)); }
      set { this.SetValue(value, nameof(this.SelectedItems)); }
    }

    public Task<TorroNix.SystemItems.BaseItem> GotoPath(GotoPath p)
    {
      // A null task from the parent becomes a completed task with a null item, so callers can
      // always await the result.
      return this.Parent.GotoPath(p) ?? Task.FromResult((TorroNix.SystemItems.BaseItem)null);
    }

    public void MoveBackward()
    {
      if (this.Parent.CanMoveBackward() == true)
      {
        this.Parent.MoveBackward();
      }
    }

    public void MoveForward()
    {
      if (this.Parent.CanMoveForward() == true)
      {
        this.Parent.MoveForward();
      }
    }

    /// <summary>
    /// Runs on the window's thread. If called from elsewhere, it re-invokes itself there and
    /// returns once that call has finished. Item1 of the parent's state holds the custom columns
    /// and Item2 the saved layout. With no layout (Item2 null), the current columns are kept.
    /// </summary>
    public async Task RestoreColumns(bool reset = false)
    {
      if (this.Parent.ConfigurableColumns == false)
      {
        return;
      }
      try
      {
        if (this.Window.InvokeRequired == true)
        {
          await this.Window.InvokeAsync(async () =>
          {
            await this.RestoreColumns(reset);
          }).Unwrap();
          return;
        }

        this.m_columnsInitialized = false;
        this.m_ignoreItemChanges = true;

        Tuple<FileViewCustomColumn[], ColumnStates> columns = null;
        try
        {
          // A failing state request is logged and treated like a missing state, so the current
          // columns stay in place.
          columns = await this.Parent.GetCurrentColumnState(this.RootItem, this.m_treeColumn, reset);
        }
        catch (Exception exc)
        {
          Logging.WriteException(exc);
        }

        if (columns != null)
        {
          bool columnsChanged = false;
          if (columns.Item2 != null)
          {
            // Neues Layout wählen
            List<FileViewColumnBase> cols = new List<FileViewColumnBase>();
            // The tree column is always first, at index 0. Saved layouts never contain it, because
            // GetCurrentColumnStates leaves it out.
            cols.Add(this.m_treeColumn);
            m_treeColumn.Index = 0;
            // Other system columns are cloned fresh, so properties from the previous layout do not
            // carry over.
            cols.AddRange(FileViewSystemColumn.SystemColumns.Where(a => !(a.Value is FileViewSystemTreeColumn)).Select(a => a.Value.Clone(this)));
            if (columns.Item1 != null)
            {
              foreach (FileViewCustomColumn col in columns.Item1)
              {
                cols.Add(col);
              }
            }
            // Visible columns are numbered from 1 in saved order. Example: states [Name(None),
            // Size(Descending), Date(Ascending)] give Name index 1 unsorted, Size index 2 with
            // SortIndex 0 Descending, and Date index 3 unsorted, because only the first sorted
            // state keeps its sort.
            int idx = 1;
            {
              // Angegebene Spalten anzeigen.
              List<FileViewColumnBase> nVisibleColumns = new List<FileViewColumnBase>();
              bool sortWritten = false;
              foreach (ColumnState state in columns.Item2.Columns)
              {
                FileViewColumnBase vm = cols.FirstOrDefault(a => a.Id == state.Id);
                // A saved Id with no matching column is skipped, and the cleaned layout is written
                // back further down.
                if (vm == null)
                {
                  // Spalte existiert wohl nicht mehr, Spaltenliste neu schreiben
                  columnsChanged = true;
                  continue;
                }

                vm.Width = state.Width;
                if (sortWritten == false)
                {
                  vm.SortIndex = state.SortOrder == ColumnSortOrder.None ? -1 : 0;
                  vm.SortOrder = state.SortOrder;
                  if (vm.SortOrder != ColumnSortOrder.None)
                  {
                    sortWritten = true;
                  }
                }
                else
                {
                  vm.SortOrder = ColumnSortOrder.None;
                  vm.SortIndex = -1;
                }
                vm.Visible = true;
                vm.Index = idx++;
                nVisibleColumns.Add(vm);
              }

              // Columns missing from the layout are hidden, unsorted and numbered after the
              // visible ones. In the example above they get indices 4, 5 and so on.
              foreach(FileViewColumnBase c in cols.Where(a => nVisibleColumns.Contains(a) == false && !(a is FileViewSystemTreeColumn)))
              {
                c.Visible = false;
                c.Index = idx++;
                c.SortOrder = ColumnSortOrder.None;
                c.SortIndex = -1;
              }

              // Prüfen ob Sortierung gesetzt ist
              if (cols.Any(a => a.SortOrder != ColumnSortOrder.None) == false) // keine Spalte sortiert
              {
                // Name Aufsteigend sortieren.
                FileViewColumnBase sort = cols.OfType<FileViewSystemColumn>().FirstOrDefault(a => a.Type == FileViewSystemColumn.ColumnType.Name && a.Visible == true);
                if (sort == null)
                {
                  sort = cols.OrderBy(a => a.Index).FirstOrDefault(a => a.Visible == true);
                }
                if (sort == null)
                {
                  sort = cols.OfType<FileViewSystemColumn>().FirstOrDefault(a => a.Type == FileViewSystemColumn.ColumnType.Name);
                }
                if (sort != null)
                {
                  sort.SortIndex = 0;
                  sort.SortOrder = ColumnSortOrder.Ascending;
                }
              }

              // Replacing the collection moves the property handler. Because m_ignoreItemChanges
              // is still set, the property writes above, including the tree column's index change,
              // cause no saves.
              this.Columns = new ItemObservableCollection<FileViewColumnBase>(cols.OrderBy(a => a.Index));
            }
          }

          this.m_columnsInitialized = true;
          if (columnsChanged == true)
          {
            // Saves as a minor change so the stored layout drops the columns that no longer exist.
            // This works because m_columnsInitialized was set just before.
            this.SaveColumns(true);
          }
        }
        else
        {
          this.m_columnsInitialized = true;
        }
      }
      catch (Exception exc)
      {
        Logging.WriteException(exc);
      }
      finally
      {
        // Runs even on error, so a GetChildren call waiting on the task is always released and
        // column changes are saved again afterwards.
        m_columnInitialisation.TrySetResult(true);
        this.m_columnsInitialized = true;
        this.m_ignoreItemChanges = false;
      }
    }

    /// <summary>
    /// minorChange is passed through unchanged. Callers here pass true for width-only changes and
    /// false when sorting or visibility changed.
    /// </summary>
    private void SaveColumns(bool? minorChange)
    {
      if (m_columnsInitialized == false)
      {
        return;
      }

      this.Parent.SaveColumns(this.RootItem, this.m_treeColumn, minorChange);
    }

    /// <summary>
    /// Lists the visible columns other than the tree column, in display order. Example: the tree
    /// column at 0, Name at 1 and a hidden Size give a single Name state.
    /// </summary>
    public List<ColumnState> GetCurrentColumnStates()
    {
      List<ColumnState> currentLayout = new List<ColumnState>();
      foreach (FileViewColumnBase c in this.Columns.OrderBy(a => a.Index))
      {
        if (c.Visible == true && !(c is FileViewSystemTreeColumn))
        {
          ColumnState state = new ColumnState();
          state.IsSystemColumn = c is FileViewSystemColumn;
          state.SortOrder = c.SortOrder;
          state.Width = c.Width;
          state.Id = c.Id;
          currentLayout.Add(state);
        }
      }
      return currentLayout;
    }

    [Command]
    public void SyncSortInfo()
    {
      if (this.Columns != null)
      {
        // Each column syncs its own sort info; this model adds no logic of its own.
        foreach (FileViewColumnBase c in this.Columns)
        {
          c.SyncSortInfo();
        }
      }
    }

    /// <summary>
    /// Width changes count as minor, sort and visibility changes as major, and other properties are
    /// not saved. The decision is marshalled to the window thread, where a major change marks the
    /// scheduled save as major. Example: a width change followed by a visibility change before the
    /// save runs results in SaveColumns(false).
    /// </summary>
    private void ColumnsItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
    {
      if (m_ignoreItemChanges == true)
      {
        return;
      }
      bool? minorChange = null;
      switch (e.PropertyName)
      {
        case nameof(FileViewColumnBase.Width):
          minorChange = true;
          break;
        case nameof(FileViewColumnBase.SortIndex):
        case nameof(FileViewColumnBase.SortOrder):
        case nameof(FileViewColumnBase.Visible):
          minorChange = false;
          break;
      }

      if (minorChange != null)
      {
        this.Window.InvokeAsync(() =>
        {
          if (minorChange.Value == false)
          {
            m_columnSaveIsMinor = false;
          }
          this.m_columnSaveDelay.DelayedExecute(() =>
          {
            SaveColumns(m_columnSaveIsMinor);
            m_columnSaveIsMinor = true;
          });
        });
      }

      if (e.PropertyName == nameof(FileViewColumnBase.Visible))
      {
        minorChange = false;
      }
    }

    public bool MultiSelection
    {
      get { return this.GetValue<bool>(nameof(this.MultiSelection)); }
      set { this.SetValue(value, nameof(this.MultiSelection)); }
    }

    public void UpdateAllowedActions(ViewActions actions, AllowedActionFlags flags)
    {
      this.Parent.UpdateAllowedActions(actions, flags);
    }

    /// <summary>
    /// Any property change on a selected item may change the allowed actions.
    /// </summary>
    private void SelectedItems_ItemPropertyChanged(object sender, ItemPropertyChangedEventArgs e)
    {
      this.OnUpdateActions();
    }

    private void SelectedItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      this.SelectedItemsChanged?.Invoke(this, EventArgs.Empty);
    }




        /// <summary>
        /// Clearing and then nulling Columns detaches the property handler through the setter.
        /// disposedValue makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (Columns != null)
                    {
                        Columns.Clear();
                        Columns = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
