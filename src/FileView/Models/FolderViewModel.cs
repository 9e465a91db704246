/*
 * Holds a folder tree's view model, which answers child and visibility queries against its root
 * item and forwards selection, navigation, progress and allowed-action calls to the parent file
 * system view or the folder view service, either of which may be absent. A static helper fills
 * file and folder items that still lack info, with one batch request per kind to a connection.
 * GridColumn carries the settings of one grid column and raises change events for visibility,
 * index, width and sort order; GridLayout groups the columns with a filter string.
 */
using TorroNix.Collections;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace TorroNix.FileView.Models
{
   internal class FolderViewModel : ViewModelBase, IFSViewModel
   {
      public FolderViewModel(
         IParentWindow pwin,
         BaseItem     root
      )
      {
         m_rootItem = root;
         Window     = pwin;
      }

      /// <summary>
      /// The service is looked up on each access and can be null when none is registered, so every
      /// caller below goes through ?.
      /// </summary>
      public IFolderViewService FolderView => this.GetService<IFolderViewService>();

      public IFileSystemView ParentFileSystemView
      {
         get => GetValue<IFileSystemView>();
         // With no names given, any change of the parent signals that every property may have
         // changed, since Progress and AutoselectNodes are read through the parent.
         set { if ( SetValue( value ) ) RaisePropertiesChanged(); }
      }

      public IParentWindow Window { get; set; }

      public virtual BaseItem RootItem => m_rootItem;

      public event EventHandler UpdateActions;

      [Command]
      public void OnUpdateActions()
      {
         UpdateActions?.Invoke( this, EventArgs.Empty );
      }

      [Command]
      public void UpdateContextMenuState( EventArgs<bool> contextMenuOpenArgs )
      {
         // A null argument counts as a closed menu; the flag feeds FocussedElement.
         m_inContextMenu = contextMenuOpenArgs?.Data ?? false;
      }

      public async Task<IBaseItemCollection> GetChildren( BaseItem parent )
      {
         // A null parent and the root itself both mean the top level, whose children are always
         // fetched from the root; any other parent without children gets the shared empty list and
         // no fetch.
         return parent != null && ! ReferenceEquals( RootItem, parent )
                   ? parent.HasChildren( ViewMode.TreeViewStructure )
                      ? await parent.GetChildItems( ViewMode.TreeViewStructure )
                      : BaseItem.EmptyList
                   : await RootItem.GetChildItems( ViewMode.TreeViewStructure );
      }

      public bool HasChildren( BaseItem item )
      {
         return item != null && item.HasChildren( ViewMode.TreeViewStructure );
      }

      public bool IsItemVisible( BaseItem parent, BaseItem item )
      {
         // Uses the same null-or-root rule as GetChildren: the root decides visibility for
         // top-level items, otherwise the given parent does.
         return parent == null || ReferenceEquals( parent, RootItem ) ? RootItem.VisibleChild( ViewMode.TreeViewStructure, item ) : parent.VisibleChild( ViewMode.TreeViewStructure, item );
      }

      /// <summary>
      /// Items that already have info, or whose earlier fetch failed, are skipped; the rest are
      /// keyed by Id, so with duplicate Ids only the last item seen is filled. Each batch swallows
      /// its own exception, so the folder batch still runs after the file batch throws.
      /// </summary>
      public static void UpdateToFullInfo( SystemConnection connection, IEnumerable<BaseItem> items )
      {
         Dictionary<string, FileItem>   fileItems      = new();
         Dictionary<string, FolderItem> folderItems    = new();
         List<BaseItem>                 allItemsToFill = new();

         foreach ( BaseItem item in items )
         {
            switch ( item )
            {
               case FileItem fileItem when ! fileItem.HasInfo && ! fileItem.FetchFailed:
                  fileItems[fileItem.Id] = fileItem;
                  allItemsToFill.Add( item );
                  break;

               case FolderItem folderItem when ! folderItem.HasInfo && ! folderItem.FetchFailed:
                  folderItems[folderItem.Id] = folderItem;
                  allItemsToFill.Add( item );
                  break;
            }
         }

         if ( fileItems.Count > 0 )
         {
            try
            {
               string[]        fileIds        = new string[fileItems.Keys.Count];
               fileItems.Keys.CopyTo( fileIds, 0 );
               FileDataInfo[]  fileInfos      = connection.GetFiles( fileIds );
               VersionInfo[]?  allVersionInfos = null;

               // Version keys are "Id MaxVersion", e.g. file "A7" at version 3 gives "A7 3"; only
               // files on their last version get a version lookup.
               string[] resultsOnLastVersion = fileInfos.Where( a => a.OnLastVersion )
                                                        .Select( a => a.Id + VersionGroupItem.IdSeparator + a.MaxVersion )
                                                        .ToArray();

               // When no file is on its last version the version request is skipped,
               // allVersionInfos stays null and every versionInfo below stays null.
               if ( resultsOnLastVersion.Length != 0 )
                  allVersionInfos = connection.GetVersions( resultsOnLastVersion, true ).ToArray();

               foreach ( FileDataInfo info in fileInfos )
               {
                  // Returned infos whose Id was not requested are ignored.
                  if ( fileItems.ContainsKey( info.Id ) )
                  {
                     VersionInfo? versionInfo = default;

                     if ( info.OnLastVersion )
                        versionInfo = allVersionInfos?.FirstOrDefault( a => a.Id == info.Id && a.Version == info.MaxVersion );

                     fileItems[info.Id].SetDataInfo( info, true, versionInfo );
                  }
               }
            }
            catch ( Exception )
            {
            }
         }

         if ( folderItems.Count > 0 )
         {
            try
            {
               string[]           folderIds   = new string[folderItems.Keys.Count];
               folderItems.Keys.CopyTo( folderIds, 0 );
               IEnumerable<FolderInfo> folderInfos = connection.GetFolders( folderIds );

               // Folder replies are matched by Id in the same way; a requested folder missing from
               // the reply is left untouched.
               foreach ( FolderInfo folderInfo in folderInfos )
               {
                  if ( folderItems.ContainsKey( folderInfo.Id ) )
                     folderItems[folderInfo.Id].SetDataInfo( folderInfo );
               }
            }
            catch ( Exception )
            {
            }
         }
      }

      public bool IsKeyFocussed
      {
         get => GetValue<bool>();
         set
         {
            // Only a real change of focus raises UpdateActions, the same event that
            // OnUpdateActions raises.
            if ( SetValue( value ) )
               UpdateActions?.Invoke( this, EventArgs.Empty );
         }
      }

      public void ClearSelection()
      {
         FolderView?.ClearSelection();
      }

      public void MainWindowActivate()
      {
         ParentFileSystemView?.MainWindowActivate();
      }

      public IExtProgressStatus Progress => ParentFileSystemView?.Progress;

      bool IFileSystemView.GetSelectedItem( object sender, bool ignoreNoFocus, out BaseItem? folder, out List<BaseItem>? files )
      {
         // The outs are preset so that they are defined when FolderView is absent, in which case
         // the result is false.
         folder = null;         
         files  = null;

         return FolderView?.GetSelectedItem( sender, ignoreNoFocus, out folder, out files ) ?? false;         
      }

      public void RenameSelectedElement( BaseItem? item )
      {
         // Set before the rename so that the next read of DontRevertSelectionOnContextMenuClosed
         // returns true.
         m_DontRevertSelectionOnContextMenuClosed = true;
         FolderView?.RenameSelectedElement( item );
      }

      public bool DontRevertSelectionOnContextMenuClosed
      {
         get
         {
            // Reading consumes the flag: the first read after RenameSelectedElement returns true
            // and resets it, so a second read returns false.
            bool dontRevert                          = m_DontRevertSelectionOnContextMenuClosed;
            m_DontRevertSelectionOnContextMenuClosed = false;
            return dontRevert;
         }
      }

      public Task<BaseItem> GotoPath( GotoPath p )
      {
         // Without a parent the returned task completes at once with null.
         return ParentFileSystemView?.GotoPath( p ) ?? Task.FromResult<BaseItem>(null);
      }

      public void MoveBackward()
      {
         // Navigation only happens when the parent is the concrete FileSystemViewModel and can
         // move; otherwise the call does nothing.
         if ( ParentFileSystemView is FileSystemViewModel vm && vm.CanMoveBackward() )
            vm.MoveBackward();
      }

      public void MoveForward()
      {
         if ( ParentFileSystemView is FileSystemViewModel vm && vm.CanMoveForward() )
            vm.MoveForward();
      }

      /// <summary>
      /// Falls back to a private collection, empty at first, when no parent is set.
      /// </summary>
      public IList<string> AutoselectNodes => ParentFileSystemView?.AutoselectNodes ?? m_autoSelectNodes;
      /// <summary>
      /// Items count as focused for visibility while the view has keyboard focus or a context menu
      /// is open.
      /// </summary>
      public ItemVisibility FocussedElement => IsKeyFocussed || m_inContextMenu ? ItemVisibility.OnlyVisible : ItemVisibility.None;

      public void UpdateAllowedActions( ViewActions actions, AllowedActionFlags flags )
      {
         ParentFileSystemView?.UpdateAllowedActions( actions, flags );
      }

      public bool AllowNoSelection
      {
         get => GetValue<bool>();
         set => SetValue( value );
      }

      private BaseItem             m_rootItem;
      private IList<string>        m_autoSelectNodes                        = new ObservableCollection<string>();
      private bool                 m_inContextMenu;
      private bool                 m_DontRevertSelectionOnContextMenuClosed;
   }

   /// <summary>
   /// OptIn means only FieldName, Index, Width and SortOrder are written to JSON; Visible, Header,
   /// ColumnType, SortMode and SearchColumnName are not.
   /// </summary>
   [Newtonsoft.Json.JsonObject( MemberSerialization = Newtonsoft.Json.MemberSerialization.OptIn )]
   public class GridColumn : System.ComponentModel.INotifyPropertyChanged, ICloneable
   {
      // FieldName of the leading column that holds the column-settings button (not a data field).
      public const string columnSettingsFieldName = "ColumnSettings";

      /// <summary>
      /// The defaults go through the setters, but no handler can be attached yet, so no event
      /// reaches anyone.
      /// </summary>
      public GridColumn()
      {
         Visible = true;
         Width   = 80;
         SortMode = DevExpress.XtraGrid.ColumnSortMode.Default;
      }

      public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

      [Newtonsoft.Json.JsonProperty]
      public string FieldName { get; set; }

      public bool Visible
      {
         get => m_Visible;
         set
         {
            if ( m_Visible != value )
            {
               m_Visible = value;
               PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( nameof( Visible ) ) );
            }
         }
      }

      [Newtonsoft.Json.JsonProperty]
      public int Index
      {
         get => m_Index;
         set
         {
            if ( m_Index != value )
            {
               m_Index = value;
               PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( nameof( Index ) ) );
            }
         }
      }

      [Newtonsoft.Json.JsonProperty]
      public int Width
      {
         get => m_Width;
         set
         {
            if ( m_Width != value )
            {
               m_Width = value;
               PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( nameof( Width ) ) );
            }
         }
      }

      [Newtonsoft.Json.JsonProperty]
      public DevExpress.Data.ColumnSortOrder SortOrder
      {
         get => m_SortOrder;
         set
         {
            if ( value != m_SortOrder )
            {
               m_SortOrder = value;
               PropertyChanged?.Invoke( this, new System.ComponentModel.PropertyChangedEventArgs( nameof( SortOrder ) ) );
            }
         }
      }

      public ColumnType ColumnType { get; set; }
      public string Header { get; set; }

      public DevExpress.Xpf.Grid.FilterPopupMode FilterPopupMode 
      { 
         get

         {
            // Date columns get a date-oriented filter popup; all other column types get a value
            // list.
            return ColumnType == ColumnType.Date
                      ? DevExpress.Xpf.Grid.FilterPopupMode.DateAlt
                      : DevExpress.Xpf.Grid.FilterPopupMode.List;
         } 
      }

      public DevExpress.XtraGrid.ColumnSortMode SortMode { get; set; }
      public string SearchColumnName { get; set; }

      public object Clone()
      {
         // The copy is shallow and also copies the event's delegate field, so the clone starts
         // with the same PropertyChanged subscribers as the original.
         return MemberwiseClone();
      }

      internal void Apply( IEnumerable<GridColumn> gridColumns )
      {
         // Copies index, sort order and width onto the first column in gridColumns with the same
         // FieldName; Visible is not copied, and a null list or no match changes nothing. The
         // setters raise PropertyChanged only for values that differ.
         if ( gridColumns != null && gridColumns.FirstOrDefault( col => col.FieldName == FieldName ) is GridColumn column )
         {
             column.Index     = Index;
             column.SortOrder = SortOrder;
             column.Width     = Width;
         }
      }

      private bool                     m_Visible;
      private int                      m_Index;
      private int                      m_Width;
      private DevExpress.Data.ColumnSortOrder m_SortOrder;
   }

   public class GridLayout
   {
      /// <summary>
      /// A new layout starts with no columns, an empty filter string and filtering disabled.
      /// </summary>
      internal GridLayout()
      {
         Columns      = new List<GridColumn>();
         FilterString = string.Empty;
      }

      public string FilterString  { get; set; }
      public bool FilterIsEnabled { get; set; }

      public List<GridColumn> Columns { get; set; }
   }
}
