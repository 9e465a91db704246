/*
 * Backs the search tab of a file view: it turns the query text into a search expression, runs it
 * against the selected folder's connection through a SearchGridItemsSource, and exposes results,
 * selection, preview and grid columns to bindings. Query text is parsed on every change to drive
 * the error popup. DoSearch builds option parameters (latest version, fulltext, folder, server
 * sort order) and then swaps in a fresh result source, whose events update the results text, the
 * mail/document view guess and the restored selection. Field metadata is loaded lazily by
 * GetFields, and server notifications mark it stale. Column layouts are persisted per server user
 * and view mode, and changes made outside ApplySearchColumnStates are auto-saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TorroNix.Preview;
using TorroNix.QueryItems;
using TorroNix.SystemItems;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Newtonsoft.Json;

namespace TorroNix.FileView.Models
{
    internal class SearchViewModel : ViewModelBase, IDisposable, IFileSystemView
    {
        /// <summary>
        /// Tooltip shown by UpdateFullTextSearchAvailability when the connection is missing or is
        /// not a server connection.
        /// </summary>
        private readonly string m_message = tr._("Query requires \"Fulltext search\" plugin. For more information contact your system administrator.");
        /// <summary>
        /// Tooltip shown by UpdateFullTextSearchAvailability when the server connection's
        /// configuration lacks the fulltext permission.
        /// </summary>
        private readonly string serverDeactivated = tr._("Function deactivated (configured by the server)");
        /// <summary>
        /// Minimum content width (in pixles) for the informamtion panel
        /// </summary>
        private const int InfoMinimumWidth = 350;

        /// <summary>
        /// Minimum content width (in pixles) for the document panel
        /// </summary>
        private const int GridMinimumWidth = 600;

        /// <summary>
        /// Backing field for DefaultViewState, built on first access and then reused.
        /// </summary>
        private SearchViewState m_defaultViewState;
        /// <summary>
        /// Command to use when the button is clicked
        /// </summary>
        private ICommand m_SearchButtonCommand;

        /// <summary>
        /// Key used to delay saving of the column layout.
        /// </summary>
        private object m_columnSaveDelay = new object();

        /// <summary>
        /// Set and cleared only inside SubscribeToConnection and UnsubscribeFromConnection under
        /// m_lockObject, so the three connection handlers are attached at most once. UpdateModel
        /// also reads it to decide whether to reset the search and reload fields.
        /// </summary>
        private bool m_subscribedToConnection = false;
        /// <summary>
        /// Serializes subscribe and unsubscribe, because SessionLost may arrive on a non-UI thread
        /// while UpdateModel runs on the UI thread.
        /// </summary>
        private object m_lockObject = new object();
        /// <summary>
        /// Result source of the latest search. DoSearch replaces it, and DisposeSearchSource
        /// detaches its four handlers before disposing it, so a stale source cannot report into
        /// this model.
        /// </summary>
        private SearchGridItemsSource m_SearchGridItemsSource;
        /// <summary>
        /// True once GuessView has decided between mail and document columns for the current result
        /// set. ResetSearch clears it only when keepGuess is false.
        /// </summary>
        private bool m_ViewGuessed;
        /// <summary>
        /// Guards DoSearch against starting a second search while one is in flight.
        /// </summary>
        private bool m_SearchRunning;
        /// <summary>
        /// Set as a side effect of GetSearchOrder (or cleared by DoSearch when sorting is
        /// unsupported), and read by UpdateSearchResultsText to choose the wording for truncated
        /// results.
        /// </summary>
        private bool m_SearchIsSorted;
        /// <summary>
        /// Ids captured by ResetSearch when saveIds is true. SearchGridItems_SearchPerformed uses
        /// them to reselect the same rows in the new results.
        /// </summary>
        private string m_IdToSelect;
        private string[] m_IdsToSelect;
        /// <summary>
        /// Highlighting built for the current search. UpdatePreview passes it to every preview
        /// refresh, and it is null when fulltext highlighting does not apply.
        /// </summary>
        private IHighlighting m_highlighting;
        /// <summary>
        /// Next colour handed out to a highlight word. ResetHighlightColor resets it and
        /// GetAndUpdateColor rotates its hue.
        /// </summary>
        private HsvColor m_currentHighlightColor;
        private System.Windows.Input.ICommand m_AssistantButtonCommand;
        private System.Windows.Input.ICommand m_OpenButtonCommand;
        private System.Windows.Input.ICommand m_SaveButtonCommand;
        /// <summary>
        /// Snapshot taken in the constructor right after the columns are created and before any
        /// saved state is applied. OpenQuery and ResetLayoutCommand fall back to it.
        /// </summary>
        private GridLayout m_DefaultGridLayout;
        private System.Windows.Input.ICommand m_ResetLayoutCommand;
        private System.Windows.Input.ICommand m_SetDocumentModeCommand;
        private System.Windows.Input.ICommand m_SetMailModeCommand;
        /// <summary>
        /// Static, so the label map is built once and shared by all instances. The labels are
        /// translated at that first access.
        /// </summary>
        private static Dictionary<string, string> m_states;
        private static Dictionary<string, String> m_statesReverse;
        /// <summary>
        /// Ids of field groups, filled by GetFieldsInternal. FieldChanged checks notification
        /// parent ids against it to mark the field cache stale.
        /// </summary>
        private HashSet<string> m_FieldAndFieldGroupIDs;
        /// <summary>
        /// True when the field maps must be reloaded. It starts true, FieldChanged and UpdateModel
        /// set it, and only a completed GetFieldsInternal clears it.
        /// </summary>
        private bool m_fieldChanged = false;
        /// <summary>
        /// Re-entry guard. GetFields returns immediately while GetFieldsInternal is still running.
        /// </summary>
        private bool m_isLoadingFields = false;
        /// <summary>
        /// Query fields keyed by field id. The expression converter, the query assistant and
        /// LoadQuery use them, and the SearchFullTextEnabled setter toggles the "$" entry.
        /// </summary>
        private Dictionary<string, QueryField> m_fields;
        private QueryFieldGroup m_rootFieldGroup;
        /// <summary>
        /// Field id to localized display name, which SearchExpression.Parse uses to resolve names
        /// in the query text.
        /// </summary>
        private Dictionary<string, string> m_fieldNames;
        /// <summary>
        /// Columns shown only in document mode and only in mail mode respectively. UpdateVisibility
        /// makes the two groups mutually exclusive.
        /// </summary>
        private List<GridColumn> m_StdColumns = new List<GridColumn>();
        private List<GridColumn> m_MailColumns = new List<GridColumn>();
        /// <summary>
        /// GetColumnsList replaces this instance with the Name column it actually adds, so
        /// UpdateVisibility always targets the column in the grid.
        /// </summary>
        private GridColumn m_nameColumn = new GridColumn();
        internal readonly SystemConnection Connection;

        /// <summary>
        /// Order matters here: MainWindow must be set before InitPreview because Window reads
        /// MainWindow.Window. Connection must be set before RestoreState, which reads
        /// Connection.ServerUserId. The columns must exist before the default layout snapshot and
        /// before RestoreState toggles ShowEmailColumns.
        /// </summary>
        internal SearchViewModel(MainWindowModel parent, SystemConnection conn)
        {
            this.MainWindow = parent;

            // The preview controller is created on the UI thread through the window's dispatcher.
            // Any failure is only logged, which leaves PreviewModel null, and UpdatePreview
            // tolerates that.
            this.Window.Invoke(() =>
            {
                this.InitPreview();
            });

            this.Connection = conn;

            // By default initialize empty search and result list
            this.ShowEmailColumns = false;
            this.GridColumnsSource = this.GetColumnsList();
            // Captured before RestoreState, so the default layout reflects the built-in column
            // setup rather than anything restored from user state.
            this.m_DefaultGridLayout = this.GetCurrentGridLayout();

            // Starting width before RestoreState; LoadState overwrites it with the stored or
            // default width.
            this.Splitter_InfoWidth = new System.Windows.GridLength(Models.SearchViewModel.GridMinimumWidth);
            this.SearchResultsText = tr._("Enter query above");
            this.ErrorText = tr._("Enter query above");
            this.SearchQueryText = string.Empty;

            this.ErrorText = "Enter query above";
            this.IsErrorQuery = false;
            this.SearchLatestEnabled = true;
            this.CurrentViewStateIndex = 0;
            this.RestoreState();
            this.m_FieldAndFieldGroupIDs = new HashSet<string>();
            this.m_fieldNames = new Dictionary<string, string>();
            this.m_fields = new Dictionary<string, QueryField>();
            // Forces the first GetFields call to load the field maps even though they are already
            // allocated.
            this.m_fieldChanged = true;

            this.UpdatePreview();
            // Selection changes in the grid refresh the parent window's allowed actions through
            // UpdateParentActions.
            ObservableCollection<BaseItem> selitems = new ObservableCollection<BaseItem>();
            selitems.CollectionChanged += this.GridSelectedItems_CollectionChanged;
            this.GridSelectedItems = selitems;

            ColumnSettingsColor = System.Windows.Media.Colors.Gray;
        }

        #region Specific Events/Properties

        internal event EventHandler SelectFirstVisibleRow;

        #endregion

        #region IFileSystemView

        internal bool HasError { get; private set; } = false;

        public IParentWindow Window
        {
            get { return MainWindow.Window; }
        }

        internal MainWindowModel MainWindow { get; set; }

        #endregion

        #region PreviewController

        public FilePreviewModel PreviewModel { get; private set; }

        #endregion Preview Controller

        #region Info Area and Document Area Layout

        /// <summary>
        /// Actual minimum content width (in pixles) for the document panel
        /// </summary>
        public double GridMinWidth
        {
            get { return GridMinimumWidth; }
        }

        /// <summary>
        /// Actual minimum content width (in pixles) for the information panel
        /// </summary>
        public double InfoMinWidth
        {
            get { return InfoMinimumWidth; }
        }

        public System.Windows.GridLength Splitter_InfoWidth
        {
            get => GetValue<System.Windows.GridLength>();
            set => SetValue<System.Windows.GridLength>(value);
        }

        public event EventHandler UpdateActions;

        /// <summary>
        /// Returns a new empty list on each call; the search view never asks the tree to
        /// auto-select nodes.
        /// </summary>
        IList<string> IFileSystemView.AutoselectNodes { get { return new List<string>(); } }

        public ItemVisibility FocussedElement
        {
            get
            {
                return ItemVisibility.MainWindow;
            }
        }

        void IFileSystemView.ClearSelection()
        { } //No action

        void IFileSystemView.RenameSelectedElement(BaseItem item)
        { } //No action

        void IFileSystemView.MainWindowActivate()
        {
            this.MainWindow?.MainWindowActivate();
        }

        public IExtProgressStatus Progress
        {
            get { return this.MainWindow?.Progress; }
        }

        /// <summary>
        /// The search grid has no folder selection, so folder is always null and ignoreNoFocus is
        /// not used. The result comes from the multi-selection, including the PDF attachment case
        /// handled in GetSelectedItems.
        /// </summary>
        public bool GetSelectedItem(object sender, bool ignoreNoFocus, out BaseItem folder, out List<BaseItem> files)
        {
            folder = null;

            return this.GetSelectedItems(sender, out files);
        }

        Task<BaseItem> IFileSystemView.GotoPath(GotoPath p)
        {
            return this.MainWindow.GotoPath(p);
        }

        public void UpdateAllowedActions(ViewActions actions, AllowedActionFlags flags)
        {
        }

        #endregion IFileSystemView

        /// <summary>
        /// Fallback state used when nothing is stored and by RestoreDefaultState. Its splitter
        /// width equals GridMinimumWidth, the same threshold LoadState uses to reject narrower
        /// stored widths.
        /// </summary>
        private SearchViewState DefaultViewState
        {
            get
            {
                if (m_defaultViewState == null)
                {
                    m_defaultViewState = new SearchViewState()
                    {
                        Splitter_InfoWidth = GridMinimumWidth,
                        IsPreviewVisible = true,
                        SearchLatest = false,
                        SearchFullText = false,
                        SearchDirectory = false,
                        ShowEmailColumns = false,
                    };
                }
                return m_defaultViewState;
            }
        }

        private SearchViewState CurrentViewState { get; set; }

        internal int CurrentViewStateIndex { get; set; }

        /// <summary>
        /// Persists the toggles, splitter width and synchronization index for the connection's
        /// server user. The width is truncated to int, so a 612.7 pixel splitter is stored as 612.
        /// </summary>
        internal void SaveState()
        {
            if (this.Connection is null)
                throw new InvalidOperationException();

            var state = new SearchViewState()
            {
                Splitter_InfoWidth = (int)(this.Splitter_InfoWidth.Value),
                SearchLatest = this.SearchLatestChecked,
                SearchFullText = this.SearchFullTextChecked,
                SearchDirectory = this.SearchDirectoryChecked,
                ShowEmailColumns = this.ShowEmailColumns,
                StateSynchronizationIndex = this.CurrentViewStateIndex
            };
            UIStateHelper.GetState(Connection.ServerUserId).SaveSearchState(state);
        }

        internal void RestoreState()
        {
            var state = UIStateHelper.GetState(Connection.ServerUserId).GetSearchState();
            if (state != null)
                this.LoadState(state);
        }

        /// <summary>
        /// LoadState copies the default state's StateSynchronizationIndex into
        /// CurrentViewStateIndex, so the caller's index is assigned afterwards to take precedence.
        /// </summary>
        internal void RestoreDefaultState(int newStateIndex)
        {
            this.LoadState(DefaultViewState);
            CurrentViewStateIndex = newStateIndex;
        }

        /// <summary>
        /// Returns silently on a null state or without a connection. It also keeps the state in
        /// CurrentViewState, from which UpdateFullTextSearchAvailability later restores the
        /// fulltext checkbox.
        /// </summary>
        private void LoadState(SearchViewState state)
        {
            if (state is null || this.Connection is null)
                return;

            // Example: a stored width of 420 is below 600, so the default width of 600 is used
            // instead; a stored 750 is kept.
            if (state.Splitter_InfoWidth < GridMinimumWidth)
            {
                //Make sure we don't restore bad Layout
                this.Splitter_InfoWidth = new System.Windows.GridLength(DefaultViewState.Splitter_InfoWidth);
            }
            else
            {
                this.Splitter_InfoWidth = new System.Windows.GridLength(state.Splitter_InfoWidth);
            }
            this.SearchLatestChecked = state.SearchLatest;
            this.SearchFullTextChecked = state.SearchFullText;
            this.SearchDirectoryChecked = state.SearchDirectory;
            this.ShowEmailColumns = state.ShowEmailColumns;
            CurrentViewStateIndex = state.StateSynchronizationIndex;
            CurrentViewState = state;
        }

        #region Preview Controller

        public IPreviewControllerInt PreviewController { get; private set; }

        /// <summary>
        /// Initializes the preview stuff.
        /// </summary>
        private void InitPreview()
        {
            try
            {
                this.PreviewController = Singleton<PluginManager, PluginManager>.Instance.GetPreviewController(this.Window);
                this.PreviewModel = new FilePreviewModel(this.PreviewController);
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
            }
        }

        /// <summary>
        /// Always passes a one-element array, even when there is no current item, so the preview
        /// receives a single null entry and can clear itself.
        /// </summary>
        private void UpdatePreview()
        {
            SearchGridItem current = GridCurrentItem;
            PreviewModel?.UpdatePreview(new SearchGridItem[] { current }, null, m_highlighting);
        }

        #endregion

        #region Search Layout

        /// <summary>
        /// Indicate whether query shall include "Search latest version only" is active.
        /// </summary>
        public bool SearchLatestChecked
        {
            get { return GetProperty(() => SearchLatestChecked); }
            set { SetProperty(() => SearchLatestChecked, value); }
        }

        /// <summary>
        /// Indicate whether query shall include "Search latest version only" can be active.
        /// </summary>
        public bool SearchLatestEnabled
        {
            get { return GetProperty(() => SearchLatestEnabled); }
            set { SetProperty(() => SearchLatestEnabled, value); }
        }

        public bool SearchFullTextEnabled
        {
            get { return GetProperty(() => SearchFullTextEnabled); }
            // Acts only when the value actually changes. It then enables or disables the "$" query
            // field (added only on servers that allow it) so the query assistant matches fulltext
            // availability.
            set
            {
                if (SetProperty(() => SearchFullTextEnabled, value))
                {
                    if (this.m_fields?.ContainsKey("$") ?? false)
                    {
                        this.m_fields["$"].IsEnabled = value;
                    }
                }
            }
        }

        /// <summary>
        /// Indicate whether query shall include "Search fulltext" is active.
        /// </summary>
        public bool SearchFullTextChecked
        {
            get { return GetProperty(() => SearchFullTextChecked); }
            set { SetProperty(() => SearchFullTextChecked, value); }
        }

        /// <summary>
        /// Indicate whether query shall include "Search in Folder" is active.
        /// </summary>
        public bool SearchDirectoryChecked
        {
            get { return GetProperty(() => SearchDirectoryChecked); }
            set { SetProperty(() => SearchDirectoryChecked, value); }
        }

        /// <summary>
        /// Indicate whether query shall include "Search in Folder" can be active.
        /// </summary>
        public bool SearchDirectoryEnabled
        {
            get { return GetProperty(() => SearchDirectoryEnabled); }
            set { SetProperty(() => SearchDirectoryEnabled, value); }
        }

        /// <summary>
        /// Text to be shown if search in folder ist selected.
        /// </summary>
        public string SearchDirectoryText
        {
            get { return GetProperty(() => SearchDirectoryText); }
            set { SetProperty(() => SearchDirectoryText, value); }
        }

        /// <summary>
        /// Guid of the folder to search in if SearchDirectoryChecked is true
        /// </summary>
        public string SearchDirectoryGUID
        {
            get { return GetProperty(() => SearchDirectoryGUID); }
            set { SetProperty(() => SearchDirectoryGUID, value); }
        }

        #endregion Layout

        #region SearchQuery

        /// <summary>
        /// Displys search result query
        /// </summary>
        public string SearchResultsText
        {
            get { return GetProperty(() => SearchResultsText); }
            set { SetProperty(() => SearchResultsText, value); }
        }

        /// <summary>
        /// Abstract query for search
        /// </summary>
        public string SearchQueryText
        {
            get { return GetProperty(() => SearchQueryText); }
            // The comparison is made before SetProperty replaces the value. This way validation
            // runs only when the text really changes, not on every binding write of the same
            // string.
            set
            {
                var changed = String.Compare(value, SearchQueryText) != 0;
                SetProperty(() => SearchQueryText, value);
                if (changed)
                {
                    this.SearchQueryTextChanged();
                }
            }
        }

        /// <summary>
        /// Indicates that the query produced an error
        /// </summary>
        public bool IsErrorQuery
        {
            get { return GetProperty(() => IsErrorQuery); }
            set { SetProperty(() => IsErrorQuery, value); }
        }

        /// <summary>
        /// Text shown in the popup window beneath the query text box
        /// </summary>
        public string ErrorText
        {
            get { return GetProperty(() => ErrorText); }
            set { SetProperty(() => ErrorText, value); }
        }

        /// <summary>
        /// Visibility of fulltext information message
        /// </summary>
        public System.Windows.Visibility FSInfoVisibility
        {
            get { return GetProperty(() => FSInfoVisibility); }
            set { SetProperty(() => FSInfoVisibility, value); }
        }

        /// <summary>
        /// Fulltext information message
        /// </summary>
        public string FsInfoToolTip
        {
            get { return GetProperty(() => FsInfoToolTip); }
            set { SetProperty(() => FsInfoToolTip, value); }
        }


        /// <summary>
        /// Whether the Search button is enabled
        /// </summary>
        public bool SearchButtonEnabled
        {
            get { return GetProperty(() => SearchButtonEnabled); }
            set { SetProperty(() => SearchButtonEnabled, value); }
        }

        /// <summary>
        /// Command to use when the button is clicked
        /// </summary>
        public ICommand SearchButtonCommand
        {
            get
            {
                if (m_SearchButtonCommand == null)
                {
                    m_SearchButtonCommand = new DelegateCommand(() => this.DoSearch());
                }
                return m_SearchButtonCommand;
            }
        }

        /// <summary>
        /// The color of the column settings icon. Used to display if you have multiple layout Strings.
        /// </summary>
        public Color ColumnSettingsColor
        {
            get { return GetProperty(() => ColumnSettingsColor); }
            set { SetProperty(() => ColumnSettingsColor, value); }
        }


        /// <summary>
        /// Validates the current text by fully parsing and converting it. A SearchException turns
        /// on the error popup with a code-specific message and disables the Search button. Any
        /// other exception leaves the previous error state untouched.
        /// </summary>
        private void SearchQueryTextChanged()
        {
            try
            {
                this.GetConvertedQuery();

                this.IsErrorQuery = false;
                this.ErrorText = "Enter query above";
                this.SearchButtonEnabled = true; // can always recover from error now
                this.HasError = false;
            }
            catch (SearchException ex)
            {
                this.HasError = true;
                this.IsErrorQuery = true;
                this.SearchButtonEnabled = false;

                this.ErrorText = QueryExceptionMessageHelper.GetMessage(ex.Code, ex.Message);
            }
            catch (Exception)
            {
                // this exception usually means that something with the query has changed and is not maintained anymore (eg. guid) -
                // we will see that on search time
            }
        }

        /// <summary>
        /// Opens the current row through the same Enter action the file views use. It does nothing
        /// when no search has produced results or no row is current.
        /// </summary>
        internal void SelectedItemDoubleClicked()
        {
            if (this.GridItemsSource == null || this.GridCurrentItem == null)
                return;

            var sel = new List<BaseItem>();
            sel.Add(GridCurrentItem);
            FileSystemActions.ProcessAction(Window, ActionType.Enter, sel);
        }

        /// <summary>
        /// Re-runs the current query with a fresh view guess and without restoring the selection,
        /// exactly as the Search button does.
        /// </summary>
        internal void Reload()
        {
            DoSearch();
        }

        #endregion Search Query Controller
        #region Connection

        /// <summary>
        /// Gets or sets the selected folder used for search.
        /// </summary>
        internal BaseItem SelectedFolder
        {
            get => GetValue<BaseItem>();
            // The folder must belong to this view's own connection instance; a folder from any
            // other connection throws. Null is allowed.
            set
            {
                if (value != null && !ReferenceEquals(value.Connection, this.Connection))
                    throw new ArgumentException();

                SetValue<BaseItem>(value);
            }
        }

        /// <summary>
        /// Queued asynchronously on the UI thread so UpdateModel runs after the visibility change
        /// has been processed.
        /// </summary>
        [Command]
        public void VisibilityChanged()
        {
            Window.InvokeAsync(this.UpdateModel);
        }

        private void UpdateModel()
        {
            try
            {
                // Runs the first time the view becomes visible while connected, and again after
                // SessionLost has unsubscribed. It invalidates old results and fields, attaches
                // connection handlers, evaluates fulltext availability and reloads fields.
                if (!m_subscribedToConnection && Connection.Connected)
                {
                    this.m_fieldChanged = true;
                    {
                        if (this.GridItemsSource != null)
                        {
                            this.SearchResultsText = tr._("Query results may be out of date, re-execute query");
                        }                        
                        this.ResetSearch();
                    }
                    this.SubscribeToConnection();
                    this.UpdateFullTextSearchAvailability(this.Connection);
                    this.GetFields();
                }
                // Folder-dependent setup: apply the saved column layout for the current mode,
                // derive the folder scope text, revalidate the query against the current fields
                // and focus the query box.
                if (this.SelectedFolder != null)
                {
                    var cs = UIStateHelper.GetState(this.Connection.ServerUserId).GetColumnStates(getSearchLayoutSectionName());
                    if (cs != null)
                    {
                        this.ApplySearchColumnStates(cs);
                    }
                    {
                        BaseItem m_item = this.SelectedFolder;
                        if (m_item is FolderItem)
                        {
                            this.SearchDirectoryGUID = m_item.Id;
                            String path = "";
                            path = @"\" + m_item.Name;
                            // Walks up through FolderItem parents to build the display path.
                            // Example: folder B inside A on connection Srv gives "\Srv\A\B".
                            // DoSearch later strips the leading "\Srv" part again.
                            while (m_item.Parent != null && m_item.Parent is FolderItem)
                            {
                                m_item = m_item.Parent;
                                path = @"\" + m_item.Name + path;
                            }
                            this.SearchDirectoryText = (this.Connection != null ? @"\" + this.Connection.Name : String.Empty) + path;
                            this.SearchDirectoryEnabled = true;
                        }
                        else
                        {
                            // A non-folder selection cannot scope a search. The scope checkbox is
                            // disabled and unchecked, and the GUID is set to the fixed all-zero
                            // value.
                            this.SearchDirectoryGUID = "00000000-0000-0000-0000-000000000000";
                            this.SearchDirectoryText = this.Connection != null ? @"\" + this.Connection.Name : String.Empty;
                            this.SearchDirectoryEnabled = false;
                            this.SearchDirectoryChecked = false;
                        }
                    }

                    this.SearchQueryTextChanged();
                    this.QueryBoxFocussed = true;
                    UpdateColumnSettingsColor();
                }
            }
            catch (Exception exc)
            {
                Logging.WriteException(exc);
            }
        }

        public bool QueryBoxFocussed { get => GetValue<bool>(); set => SetValue<bool>(value); }
        #endregion Connection

        #region SearchHelpers

        /// <summary>
        /// Updates the UI to show if the full text search is available.
        /// </summary>
        /// <param name="connection">Currently loggedon connection</param>
        private void UpdateFullTextSearchAvailability(SystemConnection connection)
        {
            // Three outcomes: server connection with the fulltext permission (enabled, checkbox
            // restored from the last loaded state or the default), server connection without it,
            // or no server connection. The last two disable and uncheck fulltext and show a
            // different tooltip.
            if (connection != null && connection.IsServerConnection)
            {
                if (Helper.HasPermission(connection.Configuration, ConfigurationFlags.FULLTEXT_SEARCH))
                {
                    SearchFullTextEnabled = true;
                    FsInfoToolTip = String.Empty;
                    FSInfoVisibility = Visibility.Collapsed;
                    SearchFullTextChecked = CurrentViewState?.SearchFullText ?? DefaultViewState.SearchFullText;
                }
                else
                {
                    SearchFullTextEnabled = false;
                    FsInfoToolTip = serverDeactivated;
                    FSInfoVisibility = Visibility.Visible;
                    SearchFullTextChecked = false;
                }
            }
            else
            {
                SearchFullTextEnabled = false;
                FSInfoVisibility = Visibility.Visible;
                FsInfoToolTip = m_message;
                SearchFullTextChecked = false;
            }
        }

        #endregion SearchHelpers

        #region IFileSystemView Helper

        /// <summary>
        /// Fails whenever only a parent folder is requested, because search results have no folder
        /// context. It also fails when nothing is current or the bound source is not a
        /// SearchGridItemsSource.
        /// </summary>
        internal bool GetSelectedItem(object sender, out BaseItem item, bool onlyFileParent)
        {
            item = null;
            if (onlyFileParent)
            {
                return false;
            }
            if (GridCurrentItem == null)
            {
                return false;
            }

            if (!(GridItemsSource is SearchGridItemsSource)) //Searchresult is not a collection of items
            {
                return false;
            }

            item = GridCurrentItem;
            return item != null;
        }

        internal bool GetSelectedItem(object sender, out BaseItem item)
        {
            return GetSelectedItem(sender, out item, false);
        }

        internal bool GetSelectedItems(object sender, out List<BaseItem> items)
        {
            items = new List<BaseItem>();

            if (GridSelectedItems != null)
            {
                // Resolves the grid column the request came from. The sender can be the column
                // itself, an element carrying the column in its Tag, or a content element whose
                // nearest non-content ancestor carries it.
                DevExpress.Xpf.Grid.GridColumnBase gridColumnBase = null;
                if (sender is DevExpress.Xpf.Grid.GridColumnBase gridColumn)
                {
                    gridColumnBase = gridColumn;
                }
                else if (sender is FrameworkElement senderElement)
                {
                    gridColumnBase = senderElement.Tag as DevExpress.Xpf.Grid.GridColumnBase;
                }
                else if (sender is FrameworkContentElement contentSender)
                {
                    while (contentSender.Parent is FrameworkContentElement parentContent)
                    {
                        contentSender = parentContent;
                    }

                    gridColumnBase = (contentSender.Parent as FrameworkElement)?.Tag as DevExpress.Xpf.Grid.GridColumnBase;
                }

                if (gridColumnBase != null)
                {
                    var column = gridColumnBase.DataContext as GridColumn;
                    // When a PDF link column is clicked with exactly one row selected and that row
                    // has a PDF attachment, only the attachment is returned instead of the row
                    // itself.
                    if (column != null && column.ColumnType == ColumnType.PDF && this.GridSelectedItems.Count == 1 && this.GridSelectedItems[0].PdfAttachment != null)
                    {
                        items.Add(GridSelectedItems[0].PdfAttachment);
                        return items.Count > 0;
                    }
                }

                items.AddRange(GridSelectedItems);
            }

            return items.Count > 0;
        }

        /// <summary>
        /// Can be raised off the UI thread, so the selection is cleared through Window.Invoke.
        /// Unsubscribing first stops further notifications from the dead session.
        /// </summary>
        private void SessionLost(object sender, SessionLostEventArgs e)
        {
            this.UnsubscribeFromConnection();
            Window.Invoke(() =>
            {
                this.GridSelectedItems.Clear();
            });
            this.DisposeSearchSource();
            // The detached source can no longer report completion, so the running flag is
            // released here.
            this.m_SearchRunning = false;
        }

        private void ServerConfigurationChanged(object sender, EventArgs e)
        {
            // The sender is expected to be the connection. Any other sender becomes null, and the
            // method then takes its no-server path and disables fulltext.
            this.UpdateFullTextSearchAvailability(sender as SystemConnection);
        }



        #endregion IFileSystemView Helper

        #region PrivateFunctions

        private bool AllowInfixSearch
        {
            get
            {
                return Extenstions.SupportsInfixSearch(Connection);
            }
        }

        #region connectionhandling

        private void SubscribeToConnection()
        {
            lock (this.m_lockObject)
            {
                // Idempotent: calling it while already subscribed, or while the connection is
                // missing or disconnected, changes nothing.
                if (this.m_subscribedToConnection || this.Connection?.Connected != true)
                {
                    return;
                }

                this.Connection.ItemNotifications += this.FieldChanged;
                this.Connection.SessionLost += this.SessionLost;
                this.Connection.ServerConfigurationChanged += this.ServerConfigurationChanged;
                m_subscribedToConnection = true;
            }
        }

        private void UnsubscribeFromConnection()
        {
            lock (this.m_lockObject)
            {
                if (!m_subscribedToConnection)
                {
                    return;
                }
                this.Connection.ItemNotifications -= this.FieldChanged;
                this.Connection.SessionLost -= this.SessionLost;
                this.Connection.ServerConfigurationChanged -= this.ServerConfigurationChanged;
                m_subscribedToConnection = false;

            }
        }
        #endregion connectionhandling

        #region Search

        /// <summary>
        /// Parameterless form used by the Search button, Reload, the query assistant and OpenQuery.
        /// It discards the old selection and lets GuessView decide the view mode again.
        /// </summary>
        private void DoSearch()
        {
            DoSearch(false, false);
        }

        private void DoSearch(bool saveIds, bool keepGuess)
        {
            // The flag is cleared in SearchGridItems_SearchPerformed, in SessionLost or in the
            // catch below. A search started while another is still running is silently ignored.
            if (this.m_SearchRunning)
            {
                return;
            }

            if (this.MainWindow == null)
                return;

            // The connection is taken from the selected folder, not from this.Connection, so a
            // view without a selected folder cannot search at all.
            SystemConnection conn = SelectedFolder?.Connection;

            if (conn == null)
            {
                Message.ErrorBox(this.Window, tr._("Please select a server first"));
                return;
            }

            if (!conn.Connected)
            {
                Message.ErrorBox(this.Window, tr._("Your session is no longer active. Please close the search tab and reconnect"));
                return;
            }
            SearchExpression expr = null;
            try
            {
                // Parse errors are caught before m_SearchRunning is set, so an invalid query never
                // blocks later searches.
                expr = this.GetConvertedQuery();
            }
            catch (Exception)
            {
                Message.ErrorBox(this.Window, tr._("Invalid search query."));
                return;
            }
            try
            {
                m_SearchRunning = true;

                // The old source is detached and disposed before ResetSearch so that none of its
                // events can fire into this model once GridItemsSource is cleared.
                DisposeSearchSource();
                ResetSearch(saveIds, keepGuess);

                this.SearchResultsText = tr._("Performing search...");
                var searchOptions = new Dictionary<string, string>();
                if (this.SearchLatestChecked)
                {
                    searchOptions[SearchGridItemsSource.PARAM_LATEST] = SearchGridItemsSource.ValueTrue;
                }
                // Fulltext is requested only when it is both available and checked; a checked box
                // left over from a state where it is unavailable is ignored.
                if (this.SearchFullTextEnabled && this.SearchFullTextChecked)
                {
                    searchOptions[SearchGridItemsSource.PARAM_FULLTEXT] = SearchGridItemsSource.ValueTrue;
                }
                if (this.SearchDirectoryChecked)
                {
                    string path = this.SearchDirectoryText;
                    // Strips the connection name from the display path. Example: "\Srv\A\B" has
                    // its second backslash at index 4, so "\A\B" is sent. A bare "\Srv" has no
                    // second backslash and is sent unchanged.
                    if (path.StartsWith(@"\") && path.IndexOf('\\', 2) >= 0)
                        path = path.Substring(path.IndexOf('\\', 2));

                    searchOptions[SearchGridItemsSource.PARAM_DIRECTORY_NAME] = path;
                    searchOptions[SearchGridItemsSource.PARAM_DIRECTORY_GUID] = this.SearchDirectoryGUID;
                }

                // Server-side ordering is requested only when
                // CurrentConnectionSupportsSortingOfSearch allows it. Otherwise the sorted flag is
                // cleared so the results text uses the unsorted wording.
                if (this.CurrentConnectionSupportsSortingOfSearch())
                {
                    searchOptions[SearchGridItemsSource.PARAM_ORDER] = GetSearchOrder();
                }
                else
                {
                    m_SearchIsSorted = false;
                }
                this.m_SearchGridItemsSource = new SearchGridItemsSource(this.Window, conn, expr, searchOptions);
                m_SearchGridItemsSource.CollectionChanged += SearchGridItems_CollectionChanged;
                m_SearchGridItemsSource.SearchUpdated += SearchGridItemsSource_SearchUpdated;
                m_SearchGridItemsSource.UpdateActions += SearchGridItems_UpdateActions;
                m_SearchGridItemsSource.SearchPerformed += SearchGridItems_SearchPerformed;
                // Handlers are attached before the source is bound to the grid, so results that
                // arrive as soon as it is bound are not missed.
                m_highlighting = GetHighlighting(expr);
                this.GridItemsSource = this.m_SearchGridItemsSource;
            }
            catch
            {
                m_SearchRunning = false;
            }
        }

        /// <summary>
        /// Highlighting is produced only for fulltext searches and only when result highlighting is
        /// enabled in the general configuration. Each call restarts the colour cycle.
        /// </summary>
        private IHighlighting GetHighlighting(SearchExpression expr)
        {
            if (!this.SearchFullTextEnabled || !this.SearchFullTextChecked)
                return null;

            if (!Singleton<ConfigManager, ConfigManager>.Instance.General.EnableResultsHighlighting.Value)
            {
                return null;
            }

            ResetHighlightColor();

            // Words is a lazy iterator, so the colours are drawn from m_currentHighlightColor each
            // time the preview enumerates it, not here.
            return new Highlighting()
            {
                JumpToFirst = Singleton<ConfigManager, ConfigManager>.Instance.General.GotoFirstResult.Value,
                Words = FindWords(expr),
            };
        }

        /// <summary>
        /// Collects highlight terms by walking And and Or branches recursively. A Not subtree
        /// yields nothing, because excluded words are not in the results. Only fulltext metadata
        /// terms and plain variable terms produce words.
        /// </summary>
        private IEnumerable<IHighlightWord> FindWords(SearchExpression expression)
        {
            if (expression is SearchExpression.And andExpression)
            {
                foreach (SearchExpression innerExpression in andExpression.Inner)
                {
                    foreach (IHighlightWord word in this.FindWords(innerExpression))
                    {
                        yield return word;
                    }
                }
            }
            else if (expression is SearchExpression.Or orExpression)
            {
                foreach (SearchExpression innerExpression in orExpression.Inner)
                {
                    foreach (IHighlightWord word in this.FindWords(innerExpression))
                    {
                        yield return word;
                    }
                }
            }
            else if (expression is SearchExpression.Not)
            {
                yield break;
            }
            else if (expression is SearchExpression.Metadata metaData)
            {
                if (metaData.Key == "%FSEXPRESSION" && metaData.Value is SearchExpression.Var varName)
                {
                    if (!string.Equals(varName.Text, "*"))
                    {
                        // Leading and trailing '*' and '$' are trimmed, and a trailing '*' marks a
                        // prefix match. Example: "report*" yields "report" flagged as prefix; a
                        // lone "*" is skipped above because it would match everything.
                        yield return new HighlightWord(varName.Text.Trim('*', '$'), this.GetAndUpdateColor(), varName.Text.EndsWith("*"), this.AllowInfixSearch);
                    }
                }
            }
            else if (expression is SearchExpression.Var varName)
            {
                if (!string.Equals(varName.Text, "*"))
                {
                    yield return new HighlightWord(varName.Text.Trim('*', '$'), this.GetAndUpdateColor(), varName.Text.EndsWith("*"), this.AllowInfixSearch);
                }
            }
        }

        /// <summary>
        /// Returns the current colour and moves the hue back by 67 degrees, wrapping into 0 to 360.
        /// Example: hue 60 gives 60 - 67 = -7, then +360 = 353, so neighbouring words get clearly
        /// different colours.
        /// </summary>
        private Color GetAndUpdateColor()
        {
            Color result = m_currentHighlightColor.ToRgb();
            float newHue = m_currentHighlightColor.Hue - 67;
            newHue += newHue < 0 ? 360 : 0;
            m_currentHighlightColor = new HsvColor(m_currentHighlightColor.Alpha, newHue, m_currentHighlightColor.Saturation, m_currentHighlightColor.Value);
            return result;
        }

        private void ResetHighlightColor()
        {
            m_currentHighlightColor = new HsvColor(60, 0.45f, 0.85f);
        }

        /// <summary>
        /// Server sort order requires fulltext availability, a connected server content connection,
        /// and no NO_ELASTICSEARCH_SORTING flag in the configuration. A missing folder, connection
        /// or configuration means no sorting.
        /// </summary>
        private bool CurrentConnectionSupportsSortingOfSearch()
        {
            SystemConnection conn = SelectedFolder?.Connection;
            if (conn?.Configuration == null)
            {
                return false;
            }
            return this.SearchFullTextEnabled && conn.ContentConnection is ServerConnection && conn.Connected && !Helper.HasPermission(conn.Configuration, DMSConnection.NO_ELASTICSEARCH_SORTING);
        }

        /// <summary>
        /// Builds the JSON order from visible, sorted columns that have a search column name, in
        /// GridColumnsSource order. Example: Name ascending and Version descending give columns
        /// "%1" (ascending) and "%VERSION" (descending). The PDF column has no search name and
        /// never contributes. It returns an empty string and clears m_SearchIsSorted when nothing
        /// qualifies.
        /// </summary>
        private string GetSearchOrder()
        {
            if (this.GridColumnsSource != null)
            {
                var orderColumns = new List<SearchOrderColumn>();
                foreach (GridColumn col in this.GridColumnsSource.Where(a => a.Visible && a.SortOrder != DevExpress.Data.ColumnSortOrder.None))
                {
                    if (!string.IsNullOrEmpty(col.SearchColumnName))
                    {
                        orderColumns.Add(new SearchOrderColumn()
                        {
                            ColumnName = col.SearchColumnName,
                            Descending = DevExpress.Data.ColumnSortOrder.Descending == col.SortOrder,
                        });
                    }
                }

                if (orderColumns.Count > 0)
                {
                    m_SearchIsSorted = true;
                    return JsonConvert.SerializeObject(new SearchOrder
                    {
                        Columns = orderColumns.ToArray()
                        , Language = TranslationManager.CurrentLanguage,
                    });
                }
            }

            m_SearchIsSorted = false;
            return String.Empty;
        }

        private void DisposeSearchSource()
        {
            if (m_SearchGridItemsSource != null)
            {
                this.m_SearchGridItemsSource.CollectionChanged -= this.SearchGridItems_CollectionChanged;
                this.m_SearchGridItemsSource.SearchUpdated -= this.SearchGridItemsSource_SearchUpdated;
                this.m_SearchGridItemsSource.UpdateActions -= this.SearchGridItems_UpdateActions;
                this.m_SearchGridItemsSource.SearchPerformed -= this.SearchGridItems_SearchPerformed;
                this.m_SearchGridItemsSource.Dispose();
                this.m_SearchGridItemsSource = null;
            }
        }
        /// <summary>
        /// Optionally remembers the current and selected row ids before clearing the grid, so a
        /// re-search triggered by sorting or layout can restore the selection. The defaults keep
        /// the view guess, unlike DoSearch(false, false).
        /// </summary>
        private void ResetSearch(bool saveIds = false, bool keepGuess = true)
        {
            if (saveIds)
            {

                m_IdToSelect = GridCurrentItem?.Id;
                m_IdsToSelect = GridSelectedItems?.Select(a => a.Id).ToArray();
            }
            else
            {
                m_IdToSelect = null;
                m_IdsToSelect = null;
            }
            this.GridItemsSource = null;
            this.GridCurrentItem = null;
            if (!keepGuess)
            {
                this.m_ViewGuessed = false;
            }
            UpdatePreview();
        }

        /// <summary>
        /// Marshals itself to the UI thread. It asks the view to select the first visible row only
        /// when no row is current, so an existing selection is never replaced.
        /// </summary>
        private void SelectFirstItem()
        {
            if (Window.InvokeRequired)
            {
                Window.Invoke(new Action(() =>
                {
                    this.SelectFirstItem();
                }));
            }
            else if (GridCurrentItem == null)
            {
                SelectFirstVisibleRow?.Invoke(this, null);
            }
        }

        #endregion

        #region Events

        private void SearchGridItems_CollectionChanged(object sender, EventArgs e)
        {
            NotifyCollectionChangedEventArgs noti = e as NotifyCollectionChangedEventArgs;
            if (noti != null)
            {
                if (noti.Action == NotifyCollectionChangedAction.Remove)
                {
                    // When the current row is removed from the results, the current item is
                    // cleared and the first visible row is selected, which keeps the preview
                    // showing an existing item.
                    if (noti.OldItems.Contains(this.GridCurrentItem))
                    {
                        this.GridCurrentItem = null;
                        SelectFirstItem();
                    }
                }
            }
        }

        private void SearchGridItemsSource_SearchUpdated(object sender, SearchGridItemsSource.SearchResultInfo e)
        {
            // Tries to guess the view as soon as 10 rows have arrived; GuessView returns without
            // deciding while fewer are present.
            this.GuessView(10);

            this.UpdatePopulatedAndFiltered();
            UpdateSearchResultsText(e.NumResults, e.HasMore);
        }

        private void SearchGridItems_UpdateActions(object sender, EventArgs e)
        {
            // Only changes reported by the current row affect the parent's allowed actions.
            if (ReferenceEquals(sender, this.GridCurrentItem))
            {
                UpdateParentActions();
            }
        }

        private void SearchGridItems_SearchPerformed(object sender, SearchGridItemsSource.SearchResultInfo e)
        {
            // Final guess over all received rows, which covers result sets smaller than 10. With
            // zero rows the required score is 1 and the total is 0, so the document view is
            // chosen.
            this.GuessView(m_SearchGridItemsSource.Count);
            if (!e.HasError && e.NumResults > 0)
            {
                // m_IdsToSelect is non-null only after a ResetSearch with saveIds. Rows are
                // re-selected by id on the UI thread, and the previous current row is looked up
                // among the re-selected ones.
                if (m_IdsToSelect != null)
                {
                    foreach (string id in m_IdsToSelect)
                    {
                        SearchGridItem item = this.m_SearchGridItemsSource.FirstOrDefault(a => a.Id == id);
                        if (item != null)
                        {
                            this.Window.Invoke(() => GridSelectedItems.Add(item));
                        }
                    }

                    if (!string.IsNullOrEmpty(this.m_IdToSelect))
                    {
                        this.Window.Invoke(() => this.GridCurrentItem = this.GridSelectedItems.OfType<SearchGridItem>().FirstOrDefault(i => i.Id == m_IdToSelect));
                    }
                }
                else
                {
                    SelectFirstItem();
                }
                UpdateSearchResultsText(e.NumResults, e.HasMore);
            }
            else
            {
                UpdateSearchResultsText(-1);
            }
            this.UpdatePopulatedAndFiltered();

            // The completion event is one of the places that releases the running flag, so another
            // search can start.
            m_SearchRunning = false;
        }

        /// <summary>
        /// Chooses the wording from the count and whether more results exist. Example: 120 with
        /// more results and no sort gives the preview text; 500 or more with more results and no
        /// sort gives the "maximum exceeded" text; any count of 0 or less gives "No results found".
        /// </summary>
        private void UpdateSearchResultsText(int numResults, bool hasMore = false)
        {
            if (numResults <= 0)
            {
                SearchResultsText = tr._("No results found");
            }
            else if (!hasMore)
            {
                SearchResultsText = tr.P_("Search result (# results)", "Search results (# results)", numResults, numResults);
            }
            else if (m_SearchIsSorted)
            {
                SearchResultsText = tr._("Preview of search (first # results shown, refine your query for a precise search)", numResults);
            }
            else if (numResults >= 500)
            {
                SearchResultsText = tr._("Search result: >= # results (Maximum exceeded, modify your search expresion)", numResults);
            }
            else //return up to 500
            {
                SearchResultsText = tr._("Preview of search (first # results shown, refine your query for a precise search)", numResults);
            }
        }

        #endregion Events

        #region Query

        /// <summary>
        /// Parses using the localized field names, then converts the expression in place for the
        /// server's expression version, the known fields and the state labels. Callers rely on
        /// exceptions from either step to detect invalid queries.
        /// </summary>
        private SearchExpression GetConvertedQuery()
        {
            SearchExpression result = SearchExpression.Parse(this.SearchQueryText, this.m_fieldNames);

            if (result == null)
                return null;

            SearchExpressionHelper.ConvertExpression(result, this.GetSearchExpressionVersion(), this.m_fields, States, false);

            return result;
        }

        /// <summary>
        /// Without a connection the initial expression version is used.
        /// </summary>
        private SearchExpressionVersion GetSearchExpressionVersion()
        {
            if (this.Connection != null)
            {
                return Extenstions.GetSearchExpressionVersion(this.Connection);
            }

            return SearchExpressionVersion.Initial;
        }

        #endregion Query

        #endregion PrivateFunctions

        #region Query

        /// <summary>
        /// Command to use when the button is clicked
        /// </summary>
        public ICommand AssistantButtonCommand
        {
            get
            {
                if (m_AssistantButtonCommand == null)
                {
                    m_AssistantButtonCommand = new DelegateCommand(() => { ShowAssistant(); });
                }
                return m_AssistantButtonCommand;
            }
        }

        /// <summary>
        /// Command to use when the button is clicked
        /// </summary>
        public ICommand OpenButtonCommand
        {
            get
            {
                if (m_OpenButtonCommand == null)
                {
                    m_OpenButtonCommand = new DelegateCommand(() => { OpenQuery(); });
                }
                return m_OpenButtonCommand;
            }
        }

        /// <summary>
        /// Command to use when the button is clicked
        /// </summary>
        public ICommand SaveButtonCommand
        {
            get
            {
                if (m_SaveButtonCommand == null)
                {
                    m_SaveButtonCommand = new DelegateCommand(() => { SaveQuery(); });
                }
                return m_SaveButtonCommand;
            }
        }

        /// <summary>
        /// Fields are refreshed first so the assistant's field tree matches the server. A confirmed
        /// dialog replaces the query text, which triggers validation, and then searches
        /// immediately.
        /// </summary>
        private void ShowAssistant()
        {
            QueryGenerator qg = null;
            GetFields();
            try
            {
                qg = new QueryGenerator(this.Window, this.GetSearchExpressionVersion(), m_rootFieldGroup, m_fieldNames, m_fields, this.SearchQueryText);
            }
            catch (Exception excep)
            {
                Message.ErrorBox(Window, excep.Unwrap().Message);
                return;
            }
            bool? bRet = this.Window.HostDialog(qg);

            if (bRet.HasValue && bRet.Value)
            {
                this.SearchQueryText = qg.Query;
                DoSearch();
            }
        }

        /// <summary>
        /// Restores a saved query and its parameters: latest-version defaults to off, and fulltext
        /// defaults to on but only when fulltext is available. The folder scope prefers the stored
        /// GUID and resolves the name from it, otherwise it resolves a GUID from the stored name.
        /// The stored layout is applied, or the default layout if it is missing or cannot be
        /// deserialized.
        /// </summary>
        private void OpenQuery()
        {
            GetFields();
            SystemConnection connection = SelectedFolder?.Connection;
            if (connection == null)
            {
                return;
            }
            QueryEntry[] queries = GetQueries(connection);

            LoadQuery lq = new LoadQuery(this.Window, queries, connection, m_fields, m_fieldNames, States);
            bool? bRet = this.Window.HostDialog(lq);

            if (bRet.HasValue && bRet.Value)
            {
                this.SearchQueryText = lq.Query.Query;
                Dictionary<string, string> param = lq.Query.Parameters;
                if (param.ContainsKey(SearchGridItemsSource.PARAM_LATEST))
                {
                    this.SearchLatestChecked = UtilityFunctions.ToBool(param[SearchGridItemsSource.PARAM_LATEST]);
                }
                else
                {
                    this.SearchLatestChecked = false;
                }

                if (this.SearchFullTextEnabled)
                {
                    if (param.ContainsKey(SearchGridItemsSource.PARAM_FULLTEXT))
                    {
                        this.SearchFullTextChecked = UtilityFunctions.ToBool(param[SearchGridItemsSource.PARAM_FULLTEXT]);
                    }
                    else
                    {
                        this.SearchFullTextChecked = true;
                    }
                }

                if (param.ContainsKey(SearchGridItemsSource.PARAM_DIRECTORY_GUID) && !string.IsNullOrWhiteSpace(param[SearchGridItemsSource.PARAM_DIRECTORY_GUID])
                    || param.ContainsKey(SearchGridItemsSource.PARAM_DIRECTORY_NAME) && !string.IsNullOrWhiteSpace(param[SearchGridItemsSource.PARAM_DIRECTORY_NAME]))
                {
                    string directoryName;
                    string directoryGuid;
                    bool directoryEnabled;
                    if (param.ContainsKey(SearchGridItemsSource.PARAM_DIRECTORY_GUID))
                    {
                        directoryGuid = param[SearchGridItemsSource.PARAM_DIRECTORY_GUID];
                        directoryEnabled = GetDirectoryName(directoryGuid, out directoryName);
                    }
                    else
                    {
                        directoryName = param[SearchGridItemsSource.PARAM_DIRECTORY_NAME];
                        directoryEnabled = GetDirectoryGUID(directoryName, out directoryGuid);
                    }

                    // If the stored folder cannot be resolved, the previous scope values are kept
                    // but the checkbox is unchecked, so the query runs unscoped.
                    if (directoryEnabled)
                    {
                        this.SearchDirectoryGUID = directoryGuid;
                        this.SearchDirectoryText = directoryName;
                    }

                    this.SearchDirectoryEnabled = true;
                    this.SearchDirectoryChecked = directoryEnabled;
                }
                else
                {
                    this.SearchDirectoryEnabled = true;
                    this.SearchDirectoryChecked = false;
                }

                if (param.ContainsKey(SearchGridItemsSource.PARAM_LAYOUT) && !string.IsNullOrEmpty(param[SearchGridItemsSource.PARAM_LAYOUT]))
                {
                    try
                    {
                        this.ApplyLayout(JsonConvert.DeserializeObject<GridLayout>(param[SearchGridItemsSource.PARAM_LAYOUT]));
                    }
                    catch
                    {
                        this.ApplyLayout(m_DefaultGridLayout);
                    }
                }
                else
                {
                    this.ApplyLayout(m_DefaultGridLayout);
                }

                // ApplyLayout above may already have started a search when the sort order changed.
                // In that case this call finds m_SearchRunning set and returns without doing
                // anything.
                DoSearch();
            }
        }

        /// <summary>
        /// Resolves a display path to a folder id by walking one level at a time with
        /// case-insensitive name matching. Example: "\Srv\A\B" becomes "A\B", then A is looked up,
        /// then B inside A, and B's id is returned. Any missing level, missing listing or exception
        /// yields an empty GUID and false.
        /// </summary>
        private bool GetDirectoryGUID(string directoryName, out string directoryGuid)
        {
            SystemConnection conn = SelectedFolder?.Connection;
            if (conn == null)
            {
                directoryGuid = string.Empty;
                return false;
            }

            try
            {
                if (directoryName.StartsWith(@"\") && directoryName.IndexOf('\\', 2) >= 0)
                    directoryName = directoryName.Substring(directoryName.IndexOf('\\', 2));

                directoryGuid = "00000000-0000-0000-0000-000000000000";
                if (directoryName.Length > 1)
                {
                    directoryName = directoryName.Substring(1);
                }
                string[] folders = directoryName.Split('\\');

                //check folders in search dir
                for (int i = 0; i < folders.Length; i++)
                {
                    string stest = folders[i];

                    EntriesResult ret = conn.GetEntries(directoryGuid, FileSystemEntryType.Folder);
                    if (ret?.Entries == null)
                    {
                        directoryGuid = string.Empty;
                        return false;
                    }

                    //check folders in current dir
                    FileSystemEntry fse = ret.Entries.FirstOrDefault(entry => entry.Name.ToLowerInvariant().Equals(stest.ToLowerInvariant()));
                    if (fse == null)
                    {
                        directoryGuid = string.Empty;
                        return false;
                    }

                    directoryGuid = fse.Id;
                }
                return true;
            }
            catch (Exception excep)
            {
                Logging.WriteException(excep);
                directoryGuid = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Builds the same display form that UpdateModel produces, "\" + connection name + folder
        /// path + "\" + folder name, so DoSearch can strip the connection prefix the same way. It
        /// returns false when the folder is unknown or the lookup fails.
        /// </summary>
        private bool GetDirectoryName(string directoryGuid, out string directoryName)
        {
            directoryName = string.Empty;

            SystemConnection conn = SelectedFolder?.Connection;
            if (conn == null)
            {
                return false;
            }

            try
            {
                FolderInfo fi = conn.GetFolder(directoryGuid);

                if (fi == null)
                {
                    return false;
                }

                directoryName = @"\" + conn.Name + (string.IsNullOrEmpty(fi.Path) ? string.Empty : fi.Path) + @"\" + fi.Name;

                return true;
            }
            catch (Exception excep)
            {
                Logging.WriteException(excep);
                return false;
            }
        }

        /// <summary>
        /// Saves the converted expression text, not the raw input, together with the current
        /// toggles, folder scope and serialized grid layout. An empty query only warns, and a query
        /// that fails to parse shows an error and saves nothing.
        /// </summary>
        private void SaveQuery()
        {
            GetFields();
            SystemConnection connection = SelectedFolder?.Connection;
            if (connection == null)
            {
                return;
            }

            if (this.SearchQueryText.Length > 0)
            {
                //Test if query can be parsed
                SearchExpression expr = null;
                try
                {
                    expr = this.GetConvertedQuery();
                }
                catch (Exception)
                {
                    Message.ErrorBox(this.Window, tr._("Invalid search query."));
                }

                if (expr == null)
                {
                    return;
                }
                QueryEntry[] queries = GetQueries(connection);
                Dictionary<string, string> param = new Dictionary<string, string>();
                param[SearchGridItemsSource.PARAM_LATEST] = this.SearchLatestChecked ? SearchGridItemsSource.ValueTrue : SearchGridItemsSource.ValueFalse;
                if (this.SearchFullTextEnabled)
                {
                    param[SearchGridItemsSource.PARAM_FULLTEXT] = this.SearchFullTextChecked ? SearchGridItemsSource.ValueTrue : SearchGridItemsSource.ValueFalse;
                }
                if (SearchDirectoryChecked)
                {
                    param[SearchGridItemsSource.PARAM_DIRECTORY_NAME] = SearchDirectoryText;
                    param[SearchGridItemsSource.PARAM_DIRECTORY_GUID] = SearchDirectoryGUID;
                }

                param[SearchGridItemsSource.PARAM_LAYOUT] = JsonConvert.SerializeObject(GetCurrentGridLayout());

                SaveQuery saveQueryWindow = new SaveQuery(queries, expr.ToString(), connection, param);
                this.Window.HostDialog(saveQueryWindow);
            }
            else
            {
                Message.Warning(this.Window, tr._("Please enter valid query"));
            }
        }

        #endregion

        #region GridView


        /// <summary>
        /// Stores each column's Clone() rather than the live column instance. The filter string is
        /// stored only when non-empty, and the filter-enabled flag always.
        /// </summary>
        private GridLayout GetCurrentGridLayout()
        {
            GridLayout toAdd = new GridLayout();
            foreach (var column in this.GridColumnsSource)
            {
                toAdd.Columns.Add(column.Clone() as GridColumn);
            }

            if (!String.IsNullOrEmpty(this.GridFilterString))
            {
                toAdd.FilterString = this.GridFilterString;
            }
            toAdd.FilterIsEnabled = this.GridIsFilterEnabled;

            return toAdd;
        }

        /// <summary>
        /// Applies the layout's columns onto the live columns and restores the filter and mode
        /// visibility. If any column's sort order differs, it re-searches while keeping the
        /// selection and view guess. Finally it rebinds a new collection so the grid picks up
        /// changed order and any columns the layout did not contain.
        /// </summary>
        private void ApplyLayout(GridLayout layout)
        {
            if (layout != null)
            {
                bool changed = false;
                foreach (GridColumn column in layout.Columns)
                {
                    if (!changed)
                    {
                        changed = !(GridColumnsSource.FirstOrDefault(a => a.FieldName == column.FieldName).SortOrder == column.SortOrder);
                    }
                    column.Apply(this.GridColumnsSource);
                }

                this.GridFilterString = layout.FilterString;
                this.GridIsFilterEnabled = layout.FilterIsEnabled;
                UpdateVisibility(ShowEmailColumns);


                if (changed)
                {
                    DoSearch(true, true);
                }
                ObservableCollection<GridColumn> update = new ObservableCollection<GridColumn>();
                foreach (GridColumn column in this.GridColumnsSource)
                {   //include new columns into layout
                    update.Add(column);
                }
                this.GridColumnsSource = update;
            }
        }

        /// <summary>
        /// Records visible columns except the settings column, in display order, with width and
        /// sort order. ApplySearchColumnStates later reads this back.
        /// </summary>
        private ColumnStates GetCurrentSearchColumnStates()
        {
            ColumnStates cs = new ColumnStates();
            cs.Version = 1;
            cs.Columns = new List<ColumnState>();
            cs.LastMajorChange = DateTime.UtcNow;
            cs.MinorChanges = null;
 
            foreach (GridColumn c in this.GridColumnsSource.OrderBy((a) => a.Index))
            {
                if (c.Visible && !String.Equals(c.FieldName, GridColumn.columnSettingsFieldName, StringComparison.OrdinalIgnoreCase))
                {
                    cs.Columns.Add(new ColumnState()
                    {
                        Id = c.FieldName,
                        Width = c.Width,
                        SortOrder = ToDmsSortOrder(c.SortOrder),
                        IsSystemColumn = true
                    });
                }
            }
         
            return cs;
        }

        /// <summary>
        /// Converts between the grid's and the server's sort enums. Values other than ascending and
        /// descending map to None in both directions.
        /// </summary>
        private static MelnoTec.DMS.ColumnSortOrder ToDmsSortOrder(DevExpress.Data.ColumnSortOrder sortOrder)
        {
            switch (sortOrder)
            {
                case DevExpress.Data.ColumnSortOrder.Ascending:
                    return MelnoTec.DMS.ColumnSortOrder.Ascending;
                case DevExpress.Data.ColumnSortOrder.Descending:
                    return MelnoTec.DMS.ColumnSortOrder.Descending;
                default:
                    return MelnoTec.DMS.ColumnSortOrder.None;
            }
        }

        private static DevExpress.Data.ColumnSortOrder ToDxSortOrder(MelnoTec.DMS.ColumnSortOrder sortOrder)
        {
            switch (sortOrder)
            {
                case MelnoTec.DMS.ColumnSortOrder.Ascending:
                    return DevExpress.Data.ColumnSortOrder.Ascending;
                case MelnoTec.DMS.ColumnSortOrder.Descending:
                    return DevExpress.Data.ColumnSortOrder.Descending;
                default:
                    return DevExpress.Data.ColumnSortOrder.None;
            }
        }
        /// <summary>
        /// Layout key per server user and view mode. Example: with server user id 42 in mail mode
        /// it yields "SearchLayout_42__EMail", because the suffix carries its own underscore.
        /// Without a selected folder the id part is empty.
        /// </summary>
        private string getSearchLayoutSectionName(bool showEmailColumns)
        {
            var suffix = showEmailColumns ? "_EMail" : "_Doc";  
            return $"SearchLayout_{SelectedFolder?.Connection?.ServerUserId}_{suffix}";
        }

        private string getSearchLayoutSectionName()
        {
            return getSearchLayoutSectionName(ShowEmailColumns);
        }

        /// <summary>
        /// The current mode's layout must be saved before ShowEmailColumns flips, because the save
        /// key is derived from the current mode. The saved layout of the new mode is then applied
        /// if one exists.
        /// </summary>
        private void ChangeLayoutMode(bool showEmailColumns)
        {
            if (this.ShowEmailColumns == showEmailColumns)
            {
                return;
            }
            this.SaveLayoutCurrentUserInternal(false);
            this.ShowEmailColumns = showEmailColumns;
            var cs = UIStateHelper.GetState(this.Connection.ServerUserId).GetColumnStates(getSearchLayoutSectionName(showEmailColumns));
            if (cs != null)
            {
                this.ApplySearchColumnStates(cs);
            }

            UpdateColumnSettingsColor();
        }

        private bool m_isApplyingLayout;

        /// <summary>
        /// Rebuilds column order from a stored state. The settings column goes first, then the
        /// stored columns in stored order made visible, and all other columns are hidden at the end
        /// with their sort cleared. Example: state [Subject, From] gives settings 0, Subject 1,
        /// From 2, and every other column index 3 onward, hidden.
        /// </summary>
        private void ApplySearchColumnStates(ColumnStates cs)
        {
            if (cs?.Columns == null || GridColumnsSource == null)
                return;

            // Suppresses the auto-save that each property change below would otherwise schedule.
            // It does not suppress the re-search that Column_PropertyChanged starts for a non-None
            // sort order.
            m_isApplyingLayout = true;
            try
            {
                int nextIndex = 0;
                HashSet<string> placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // ① Column settings column at the beginning                
                var columnsettings = GridColumnsSource.FirstOrDefault(c => String.Equals(c.FieldName, GridColumn.columnSettingsFieldName, StringComparison.OrdinalIgnoreCase));
                if (columnsettings != null)
                {
                    columnsettings.Visible = true;
                    columnsettings.Index = nextIndex++;
                    columnsettings.SortOrder = DevExpress.Data.ColumnSortOrder.None;
                    placed.Add(columnsettings.FieldName);
                }

                foreach (var cstate in cs.Columns)
                {
                    var col = GridColumnsSource.FirstOrDefault(c => string.Equals(c.FieldName, cstate.Id, StringComparison.OrdinalIgnoreCase));
                    if (col != null)
                    {
                        col.Width = cstate.Width;
                        col.SortOrder = ToDxSortOrder(cstate.SortOrder);
                        col.Index = nextIndex++;
                        col.Visible = true;
                        placed.Add(col.FieldName);
                    }
                }
                // ③ Invisible: columns not in state; clear its sort
                foreach (var col in GridColumnsSource.Where(c => !placed.Contains(c.FieldName)))
                {
                    col.SortOrder = DevExpress.Data.ColumnSortOrder.None;
                    col.Index = nextIndex++;
                    col.Visible = false;
                }
                // ④ Rebuild the collection ordered by index
                this.GridColumnsSource = new ObservableCollection<GridColumn>(this.GridColumnsSource.OrderBy(c => c.Index));
            }
            finally
            {
                m_isApplyingLayout = false;
            }
        }

        /// <summary>
        /// Loads the stored queries under a cancelable progress window. On failure it shows the
        /// error and returns null.
        /// </summary>
        private QueryEntry[] GetQueries(SystemConnection server)
        {
            SystemConnection thisServer = server;
            QueryEntry[] ret = null;
            try
            {
                ProgressWrapper.RunJob(this.Window,
                 tr._("Query queries"),
                 a =>
                 {
                     ret = thisServer.GetQuerys(null);
                 },
                 ProgressWindow.Options.Cancelable);
            }
            catch (Exception excep)
            {
                Message.ErrorBox(this.Window, excep.Unwrap().Message);
            }

            return ret;
        }

        public ICommand ResetLayoutCommand
        {
            get
            {
                if (m_ResetLayoutCommand == null)
                {
                    m_ResetLayoutCommand = new DelegateCommand(() =>
                    {
                        this.ApplyLayout(this.m_DefaultGridLayout);
                    });
                }
                return m_ResetLayoutCommand;
            }
        }

        public ObservableCollection<GridColumn> GridColumnsSource
        {
            get { return GetProperty(() => GridColumnsSource); }
            set { SetProperty(() => GridColumnsSource, value); }
        }

        public ObservableCollection<SearchGridItem> GridItemsSource
        {
            get { return GetProperty(() => GridItemsSource); }
            // The filtered-results indicator depends on the item count, so it is recomputed
            // whenever the source is replaced or cleared.
            set
            {
                SetProperty(() => GridItemsSource, value);
                this.UpdatePopulatedAndFiltered();
            }
        }

        public SearchGridItem GridCurrentItem
        {
            get { return GetProperty(() => GridCurrentItem); }
            // The PropertyChanged subscription moves from the old item to the new one only when
            // the value actually changes, so at most one row at a time drives action and preview
            // updates.
            set
            {
                var oldValue = this.GridCurrentItem;
                if (SetProperty(() => GridCurrentItem, value))
                {
                    if (oldValue != null)
                    {
                        oldValue.PropertyChanged -= this.GridCurrentItem_PropertyChanged;
                    }

                    UpdateParentActions();
                    UpdatePreview();

                    if (this.GridCurrentItem != null)
                    {
                        this.GridCurrentItem.PropertyChanged += this.GridCurrentItem_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Reacts on property changed events of the grid selected item.
        /// </summary>
        /// <param name="sender">object that raised the event.</param>
        /// <param name="e">arguments of the event.</param>
        private void GridCurrentItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.UpdateParentActions();
            this.UpdatePreview();
        }

        public IList<BaseItem> GridSelectedItems { get; private set; }

        public string GridFilterString
        {
            get { return GetProperty(() => GridFilterString); }
            // Filter edits refresh the indicator and schedule a layout save, which is skipped
            // while a stored layout is being applied.
            set
            {
                SetProperty(() => GridFilterString, value);
                this.UpdatePopulatedAndFiltered();
                this.ScheduleAutoSaveCurrentUserLayout();
            }
        }

        public bool GridIsFilterEnabled
        {
            get { return GetProperty(() => GridIsFilterEnabled); }
            set
            {
                SetProperty(() => GridIsFilterEnabled, value);
                this.UpdatePopulatedAndFiltered();
                this.ScheduleAutoSaveCurrentUserLayout();
            }
        }

        public bool ShowEmailColumns
        {
            get { return GetProperty(() => ShowEmailColumns); }
            set
            {
                // Switches which column group is visible only on a real change; ApplyLayout calls
                // UpdateVisibility directly to reapply it unconditionally.
                if (SetProperty(() => ShowEmailColumns, value))
                {
                    UpdateVisibility(value);
                }
            }
        }

        /// <summary>
        /// The Name column stays visible in both modes, and the mail and document groups are always
        /// set to opposite visibility.
        /// </summary>
        private void UpdateVisibility(bool value)
        {
            m_nameColumn.Visible = true;
            UpdateVisibility(m_MailColumns, value);
            UpdateVisibility(m_StdColumns, !value);
        }

        private void UpdateVisibility(IEnumerable<GridColumn> columns, bool visible)
        {
            foreach (var column in columns)
            {
                column.Visible = visible;
            }
        }

        /// <summary>
        /// Writes the current column state under the current mode's key. Errors are logged, and a
        /// message box is shown only when showError is true.
        /// </summary>
        private void SaveLayoutCurrentUserInternal(bool showError)
        {
            try
            {
                ColumnStates cs = this.GetCurrentSearchColumnStates();
                UIStateHelper.GetState(this.Connection.ServerUserId).SaveColumnState(getSearchLayoutSectionName(), cs, true);
            }
            catch (Exception exc)
            {
                Logging.WriteException(exc);
                if (showError)
                {
                    Message.ErrorBox(this.Window, tr._("Unable to save the column layout. The following error occured: '{0}'", exc.Unwrap().Message));
                }
            }
            UpdateColumnSettingsColor();
        }

        /// <summary>
        /// Saving is skipped while a layout is being applied and when there is no connection or
        /// folder to key it by. Otherwise the save is handed to DelayedExecute keyed on
        /// m_columnSaveDelay.
        /// </summary>
        private void ScheduleAutoSaveCurrentUserLayout()
        {
            if (m_isApplyingLayout || this.Connection is null || SelectedFolder == null) return;

            UpdateColumnSettingsColor();
            // scheduled with base delay
            this.m_columnSaveDelay.DelayedExecute(() => SaveLayoutCurrentUserInternal(false));
        }


        private void UpdateColumnSettingsColor()
        {
            ColumnSettingsColor = Colors.Gray;
        }

        /// <summary>
        /// Builds the fixed column set with running indices: settings 0, Name 1, 14 document
        /// columns at 2 to 15, and 6 mail columns at 16 to 21. SearchColumnName is the key
        /// GetSearchOrder sends for server sorting. Mail columns start hidden, and every column
        /// except the settings column reports changes to Column_PropertyChanged.
        /// </summary>
        private ObservableCollection<GridColumn> GetColumnsList()
        {
            int i = 0;

            ObservableCollection<GridColumn> columns = new ObservableCollection<GridColumn>()
            {
                new GridColumn() { Header = "", FieldName = GridColumn.columnSettingsFieldName, ColumnType = ColumnType.ColumnSettings, Index = i++, Width = 24, SortMode = DevExpress.XtraGrid.ColumnSortMode.Default},
                (m_nameColumn = new GridColumn() { Header = tr._("Name"), FieldName = "Name", ColumnType = ColumnType.Name, Index = i++, Width = 220, SearchColumnName = "%1" }),
            };

            m_StdColumns.Add(new GridColumn() { Header = tr._("Location"), FieldName = "Filepath", ColumnType = ColumnType.Default, Index = i++, Width = 200, SearchColumnName = "$" });
            m_StdColumns.Add(new GridColumn() { Header = "Link", FieldName = "PDF", ColumnType = ColumnType.PDF, Index = i++, Width = 35 });
            m_StdColumns.Add(new GridColumn() { Header = tr._("State"), FieldName = "State", ColumnType = ColumnType.State, SortMode = DevExpress.XtraGrid.ColumnSortMode.Custom, Index = i++, Width = 95, SearchColumnName = "%STATE" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Version"), FieldName = "Version", ColumnType = ColumnType.Default, SortMode = DevExpress.XtraGrid.ColumnSortMode.Custom, Index = i++, Width = 55, SearchColumnName = "%VERSION" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Size"), FieldName = "Size", ColumnType = ColumnType.Size, Index = i++, Width = 55, SearchColumnName = "%SIZE" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Creator"), FieldName = "Creator", ColumnType = ColumnType.Default, Index = i++, Width = 200, SearchColumnName = "%APPUSER" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Creation date"), FieldName = "CreationDate", ColumnType = ColumnType.Date, Index = i++, Width = 100, SearchColumnName = "%APPDATE" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Changed by"), FieldName = "ModificationUser", ColumnType = ColumnType.Default, Index = i++, Width = 150, SearchColumnName = "%MODIFICATIONAPPUSER" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Modification date"), FieldName = "ModificationDate", ColumnType = ColumnType.Date, Index = i++, Width = 100, SearchColumnName = "%MODIFICATIONAPPDATE" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Published by"), FieldName = "OpenUser", ColumnType = ColumnType.Default, Index = i++, Width = 150, SearchColumnName = "%OPENFILEAPPUSER" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Publication date"), FieldName = "OpenDate", ColumnType = ColumnType.Date, Index = i++, Width = 100, SearchColumnName = "%OPENFILEAPPDATE" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Released by"), FieldName = "ReserveUser", ColumnType = ColumnType.Default, Index = i++, Width = 150, SearchColumnName = "%RESERVEAPPUSER" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Release date"), FieldName = "ReserveDate", ColumnType = ColumnType.Date, Index = i++, Width = 100, SearchColumnName = "%RESERVEAPPDATE" });
            m_StdColumns.Add(new GridColumn() { Header = tr._("Checked out by"), FieldName = "CheckOutUser", ColumnType = ColumnType.Default, Index = i++, Width = 150, SearchColumnName = "%CHECKOUTAPPUSER" });

            m_MailColumns.Add(new GridColumn() { Header = tr._("Date"), FieldName = "ItemSentReceived", ColumnType = ColumnType.Date, SortMode = DevExpress.XtraGrid.ColumnSortMode.Value, Index = i++, Width = 100, SearchColumnName = "%EMAIL_DATE"  });
            m_MailColumns.Add(new GridColumn() { Header = tr._("Subject"), FieldName = "Subject", ColumnType = ColumnType.Default, Index = i++, Width = 300, SearchColumnName = "%EMAIL_TOPIC"  });
            m_MailColumns.Add(new GridColumn() { Header = tr._("Attachments"), FieldName = "Attachments", ColumnType = ColumnType.Image, Index = i++, Width = 70, SearchColumnName = "%EMAIL_ATTACHMENTENTRIES"  });
            m_MailColumns.Add(new GridColumn() { Header = tr._("Recipients"), FieldName = "To", ColumnType = ColumnType.Default, Index = i++, Width = 250, SearchColumnName = "%EMAIL_TO"  });
            m_MailColumns.Add(new GridColumn() { Header = tr._("Cc"), FieldName = "CC", ColumnType = ColumnType.Default, Index = i++, Width = 250, SearchColumnName = "%EMAIL_CC"  });
            m_MailColumns.Add(new GridColumn() { Header = tr._("From"), FieldName = "From", ColumnType = ColumnType.Default, Index = i++, Width = 250, SearchColumnName = "%EMAIL_FROM" });

            UpdateVisibility(m_MailColumns, false);
            m_nameColumn.PropertyChanged += Column_PropertyChanged;
            foreach (var column in m_StdColumns.Union(m_MailColumns))
            {
                column.PropertyChanged += Column_PropertyChanged;
                columns.Add(column);

            }
            return columns;
        }

        /// <summary>
        /// Layout-relevant changes schedule an auto-save. A column newly sorted ascending or
        /// descending also re-runs the search with selection and view guess kept, when the server
        /// supports sorting, because a truncated result must be re-fetched in the new order.
        /// </summary>
        private void Column_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e != null && (e.PropertyName == "Index" || e.PropertyName == "Width" || e.PropertyName == "Visible" || e.PropertyName == "SortOrder"))
            {
                this.ScheduleAutoSaveCurrentUserLayout();
            }

            if (e?.PropertyName == "SortOrder")
            {
                GridColumn col = sender as GridColumn;
                if (col != null && col.SortOrder != DevExpress.Data.ColumnSortOrder.None && CurrentConnectionSupportsSortingOfSearch())
                {
                    DoSearch(true, true); //saveId, keepGuess
                }

            }
        }

        /// <summary>
        /// The "filtered" indicator is visible only when a non-empty filter is enabled and the grid
        /// actually has rows.
        /// </summary>
        private void UpdatePopulatedAndFiltered()
        {
            this.GridIsPopulatedAndFiltered = this.GridIsFilterEnabled && !String.IsNullOrEmpty(this.GridFilterString) && this.GridItemsSource != null && this.GridItemsSource.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility GridIsPopulatedAndFiltered
        {
            get { return GetProperty(() => GridIsPopulatedAndFiltered); }
            set { SetProperty(() => GridIsPopulatedAndFiltered, value); }
        }

        private void GridSelectedItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateParentActions();
        }

        /// <summary>
        /// Raised with null sender and args; listeners re-query the selection themselves.
        /// </summary>
        private void UpdateParentActions()
        {
            this.UpdateActions?.Invoke(null, null);
        }

        // Used to determine if the search uses the mail view or the document view
        private void GuessView(int minNumOfDatas)
        {
            if (m_ViewGuessed)
                return;
            if (this.m_SearchGridItemsSource.Count < minNumOfDatas)
                return;

            int counter = 0;
            int minscore = (6 * minNumOfDatas / 2) + 1;
            for (int i = 0; i < minNumOfDatas; i++)
            {
                var item = this.m_SearchGridItemsSource[i];
                if (item != null)
                    counter += item.GetMailScore();
            }

            this.ShowEmailColumns = counter >= minscore;
            m_ViewGuessed = true;
            //if the dataset is predominantly e-mails, sorting should happen primarily via received date
            if (this.ShowEmailColumns && string.IsNullOrWhiteSpace(this.GetSearchOrder()))
            {
                var dateCol = this.GridColumnsSource.FirstOrDefault(c => c.ColumnType == ColumnType.Date && (m_MailColumns?.Any(a => string.Equals(a.SearchColumnName, c.SearchColumnName)) ?? false));
                if (dateCol != null)
                {
                    dateCol.SortOrder = DevExpress.Data.ColumnSortOrder.Descending;
                }
            }
        }

        public ICommand SetDocumentModeCommand
        {
            get
            {
                if (m_SetDocumentModeCommand == null)
                {
                    m_SetDocumentModeCommand = new DelegateCommand(() =>
                    {
                        this.ChangeLayoutMode(false);
                    });
                }
                return m_SetDocumentModeCommand;
            }
        }

        public ICommand SetMailModeCommand
        {
            get
            {
                if (m_SetMailModeCommand == null)
                {
                    m_SetMailModeCommand = new DelegateCommand(() =>
                    {
                        this.ChangeLayoutMode(true);
                    });
                }
                return m_SetMailModeCommand;
            }
        }

        #endregion GridView

        #region QueryAssistant

        /// <summary>
        /// Maps translated labels to state keys case-insensitively. The keys are passed to the
        /// expression converter and LoadQuery.
        /// </summary>
        internal static Dictionary<string, string> States
        {
            get
            {
                if (m_states == null)
                {
                    m_states = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                    m_states.Add(tr._("All files"), "");
                    m_states.Add(tr._("Checked-in files"), "CheckedIn");
                    m_states.Add(tr._("Published files"), "Open");
                    m_states.Add(tr._("Checked-out files"), "CheckedOut");
                    m_states.Add(tr._("Not checked-in files"), "NotCheckedIn");
                }
                return m_states;
            }
        }

        /// <summary>
        /// Inverse of States, built once from it. It relies on each state key appearing only once
        /// in States.
        /// </summary>
        internal static Dictionary<string, string> StatesReverse
        {
            get
            {
                if (m_statesReverse == null)
                {
                    m_statesReverse = new Dictionary<string, string>(States.Count);
                    foreach (var curr in States)
                    {
                        m_statesReverse.Add(curr.Value, curr.Key);
                    }
                }
                return m_statesReverse;
            }
        }

        /// <summary>
        /// Skips reloading while a load is in progress or when the cache is current and non-empty.
        /// Otherwise it loads under a cancelable progress window and reports failures in an error
        /// dialog.
        /// </summary>
        private void GetFields()
        {
            if (m_isLoadingFields)
                return;

            if (!m_fieldChanged && m_rootFieldGroup != null && m_fieldNames.Count > 0 && m_fields.Count > 0)
                return;

            try
            {
                ProgressWrapper.RunJob(this.Window,
                tr._("Update search fields"),
                a =>
                {
                    this.GetFieldsInternal();
                },
                ProgressWindow.Options.Cancelable);
            }
            catch (Exception excep)
            {
                Message.Error(this.Window, 97, excep, null, tr._("Unable to update search fields. The following error occured: '{0}'", excep.Unwrap().Message));
            }
        }

        /// <summary>
        /// Rebuilds every field map from scratch. It collects field and field-group entries,
        /// indexes children by parent id, requests metadata for user fields plus the system fields
        /// this server supports, and localizes their names. It then builds the system group and the
        /// user tree under the root. m_fieldChanged is cleared only when all of this completes; an
        /// early return without a folder leaves it set.
        /// </summary>
        private void GetFieldsInternal()
        {
            try
            {
                m_isLoadingFields = true;
                this.m_fieldNames.Clear();
                this.m_fields.Clear();
                this.m_FieldAndFieldGroupIDs.Clear();

                SystemConnection connection = SelectedFolder?.Connection;

                if (connection == null)
                {
                    return;
                }

                FileSystemEntry[] pFields = connection.GetEntries(null, FileSystemEntryType.Field).Entries;
                FileSystemEntry[] pFieldGroups = connection.GetEntries(null, FileSystemEntryType.FieldGroup).Entries;

                List<FileSystemEntry> list = new List<FileSystemEntry>(pFields.Length + pFieldGroups.Length);
                list.AddRange(pFields);
                list.AddRange(pFieldGroups);

                m_rootFieldGroup = new QueryFieldGroup()
                {
                    Children = new List<QueryFieldItem>(),
                    ID = SearchExpression.PARENT,
                    Name = "Filter properties"
                };

                List<string> fieldsToGet = new List<string>();
                Dictionary<string, List<string>> Children = new Dictionary<string, List<string>>();

                foreach (FileSystemEntry entry in pFields)
                {
                    fieldsToGet.Add(entry.Id);

                    if (!Children.ContainsKey(entry.Parent))
                    {
                        Children[entry.Parent] = new List<string>();
                    }
                    Children[entry.Parent].Add(entry.Id);


                }
                Dictionary<string, string> folderNames = new Dictionary<string, string>();

                foreach (FileSystemEntry folders in pFieldGroups)
                {

                    this.m_FieldAndFieldGroupIDs.Add(folders.Id);
                    // Groups without a parent are not attached to any tree and get no name entry,
                    // so only groups whose chain reaches the root id appear in the assistant.
                    if (folders.Parent != null)
                    {
                        if (!Children.ContainsKey(folders.Parent))
                        {
                            Children[folders.Parent] = new List<string>();
                        }

                        Children[folders.Parent].Add(folders.Id);
                        folderNames[folders.Id] = folders.Name;
                    }
                }
                fieldsToGet.AddRange(Helper.GetNameFields(this.Connection?.Configuration));
                fieldsToGet.AddRange(Helper.GetDateFields(this.Connection?.Configuration));
                fieldsToGet.Add("%1"); // Name
                // The "$" location field is requested under the same server-sort condition
                // CurrentConnectionSupportsSortingOfSearch uses, apart from the fulltext check.
                if (connection.ContentConnection is ServerConnection && !Helper.HasPermission(connection.Configuration, DMSConnection.NO_ELASTICSEARCH_SORTING))
                {
                    fieldsToGet.Add("$"); // Location
                }
                fieldsToGet.Add("%STATE"); // Status
                if (Helper.HasPermission(connection.Configuration, MelnoTec.DMS.ConfigurationFlags.FULLTEXT_SEARCH))
                {
                    fieldsToGet.Add("%FSEXPRESSION"); // Volltextsuche
                }

                Dictionary<string, MetaField> fields = new Dictionary<string, MetaField>();
                foreach (MetaField field in connection.GetFields(fieldsToGet.ToArray()))
                {
                    // Names are localized before being stored, so m_fieldNames and therefore query
                    // parsing use the translated names for system fields.
                    var newName = GetName(field.Id, field.Name);
                    field.Name = newName;
                    fields[field.Id] = field;
                    this.m_fieldNames[field.Id] = newName;
                }

                FillFieldsAndFolderWithSystemFields(fields); //Create Base for Systemfields
                FillFieldsAndFolderWithUserFields(fields, folderNames, Children, m_rootFieldGroup); //Create Base for Userfields

                // reset flag
                m_fieldChanged = false;
            }
            finally
            {
                m_isLoadingFields = false;
            }
        }


        /// <summary>
        /// Recursively attaches children of the given group. An id with metadata becomes a
        /// QueryField and is registered in m_fields; any other id is treated as a subgroup and
        /// named from folderNames. Each level is sorted after it is filled.
        /// </summary>
        private void FillFieldsAndFolderWithUserFields(Dictionary<string, MetaField> fields, Dictionary<string, string> folderNames, Dictionary<string, List<string>> Children, QueryFieldGroup parent)
        {
            if (Children.ContainsKey(parent.ID))
            {
                foreach (string cID in Children[parent.ID])
                {
                    if (fields.ContainsKey(cID))
                    {
                        QueryField curr = new QueryField()
                        {
                            ID = cID,
                            Name = fields[cID].Name,
                            Type = fields[cID].Type,
                            Config = fields[cID].Config
                        };
                        parent.Children.Add(curr);
                        this.m_fields[cID] = curr;
                    }
                    else
                    {
                        QueryFieldGroup curr = new QueryFieldGroup()
                        {
                            ID = cID,
                            Name = folderNames[cID],
                            Children = new List<QueryFieldItem>()
                        };
                        parent.Children.Add(curr);
                        FillFieldsAndFolderWithUserFields(fields, folderNames, Children, curr);
                    }
                }
                parent.Children.Sort();
            }
        }

        /// <summary>
        /// Adds a "System parameters" group and a normal-search entry to the root. Name fields,
        /// "%1" and "%STATE" are read from the metadata without a presence check, so the server
        /// must return them. Date, fulltext and "$" fields are added only when present.
        /// </summary>
        private void FillFieldsAndFolderWithSystemFields(Dictionary<string, MetaField> fields)
        {

            //System fields
            QueryFieldGroup systemfields = new QueryFieldGroup()
            {
                Name = "System parameters",
                Children = new List<QueryFieldItem>(),
                ID = FileSystemEntry.Static_Root
            };
            m_rootFieldGroup.Children.Add(systemfields);

            //Add special name and date fields
            QueryField currfield;
            foreach (string fieldProp in Helper.GetNameFields(this.Connection?.Configuration))
            {
                currfield = new QueryField()
                {
                    ID = fieldProp,
                    Name = GetName(fieldProp, string.Empty),
                    Config = fields[fieldProp].Config,
                    Type = fields[fieldProp].Type
                };
                systemfields.Children.Add(currfield);
                this.m_fields[fieldProp] = currfield;
            }

            foreach (string fieldDate in Helper.GetDateFields(this.Connection?.Configuration))
            {
                if (fields.ContainsKey(fieldDate))
                {
                    currfield = new QueryField()
                    {
                        ID = fieldDate,
                        Name = GetName(fieldDate, string.Empty),
                        Config = fields[fieldDate].Config,
                        Type = fields[fieldDate].Type
                    };
                    systemfields.Children.Add(currfield);
                    this.m_fields[fieldDate] = currfield;
                }
            }

            if (fields.ContainsKey("%FSEXPRESSION"))
            {
                currfield = new QueryField() //Fulltext search
                {
                    ID = "%FSEXPRESSION",
                    Name = GetName("%FSEXPRESSION", string.Empty),
                    Config = fields["%FSEXPRESSION"].Config,
                    Type = fields["%FSEXPRESSION"].Type,
                };
                systemfields.Children.Add(currfield);
                this.m_fields["%FSEXPRESSION"] = currfield;
            }

            currfield = new QueryField() //Document name
            {
                ID = "%1",
                Name = GetName("%1", string.Empty),
                Config = fields["%1"].Config,
                Type = fields["%1"].Type,
            };
            systemfields.Children.Add(currfield);
            this.m_fields["%1"] = currfield;

            if (fields.ContainsKey("$"))
            {
                // The "$" field starts enabled only when fulltext is available; the
                // SearchFullTextEnabled setter keeps it in step afterwards.
                currfield = new QueryField()
                {
                    ID = "$", // Directory
                    Name = GetName("$", string.Empty),
                    Config = fields["$"].Config,
                    Type = fields["$"].Type,
                    IsEnabled = this.SearchFullTextEnabled
                };
                systemfields.Children.Add(currfield);
                this.m_fields["$"] = currfield;
            }
            currfield = new QueryField() //Status
            {
                ID = "%STATE",
                Name = GetName("%STATE", string.Empty),
                Config = fields["%STATE"].Config,
                Type = fields["%STATE"].Type,
            };
            systemfields.Children.Add(currfield);
            this.m_fields["%STATE"] = currfield;

            //Normalsearch
            currfield = new QueryField()
            {
                ID = String.Empty,
                Name = QueryFieldItem.normalSearchName,
                Config = String.Empty,
                Type = "null"
            };
            m_rootFieldGroup.Children.Add(currfield);
            this.m_fields[String.Empty] = currfield;

            systemfields.Children.Sort();
        }

        /// <summary>
        /// Marks the field cache stale when a child is appended, deleted or edited under a known
        /// field group; the next GetFields call reloads everything.
        /// </summary>
        private void FieldChanged(object sender, DMSItemNotificationEventArgs args)
        {
            foreach (DMSItemNotification notify in args.Notifications.Where(a => a.Type == DMSItemNotification.NotificationType.ChildAppended || a.Type == DMSItemNotification.NotificationType.ChildDeleted || a.Type == DMSItemNotification.NotificationType.ChildEdited))
            {
                if (this.m_FieldAndFieldGroupIDs.Contains(notify.ParentId))
                {
                    this.m_fieldChanged = true;
                }
            }
        }

        /// <summary>
        /// Translates field names and field group names 
        /// </summary>
        /// <param name="id">ID of a system field or field group (filestream) as given by FI.</param>
        /// <param name="name">Name of the Field.</param>
        /// <returns>Localized name for the field or the group name if the id is not defined</returns>
        private string GetName(string id, string name)
        {
            switch (id)
            {
                case "%APPDATE":
                    return tr._("Creation date");
                case "%MODIFICATIONAPPUSER":
                    return tr._("Changed by");
                case "%MODIFICATIONAPPDATE":
                    return tr._("Modification date");
                case "%OPENFILEAPPUSER":
                    return tr._("Published by");
                case "%ISDELETED":
                    return tr._("Deleted");
                case "%FLAG":
                    return tr._("Workflow status");
                case "%OPENFILEAPPDATE":
                    return tr._("Publication date");
                case "%RESERVEAPPUSER":
                    return tr._("Released by");
                case "%RESERVEAPPDATE":
                    return tr._("Release date");
                case "%CHECKOUTAPPUSER":
                    return tr._("Checked out by");
                case "%1":
                    return tr._("Document");
                case "%STATE":
                    return tr._("State");
                case "%RECENTVERSION":
                    return tr._("Latest version");
                case "%FSEXPRESSION":
                    return tr._("Fulltext search");
                case "$":
                    return tr._("Filepath");
            }
            // Unknown ids fall back to the given name. The system-field builder passes an empty
            // name, so its labels come only from this table.
            return name;
        }

        #endregion QueryAssistant

        #region Disposing

        bool disposedValue;
        /// <summary>
        /// Runs only once: it detaches connection handlers and disposes the active result source,
        /// after which the instance no longer receives session or search events.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.UnsubscribeFromConnection();
                    this.DisposeSearchSource();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
        }

        #endregion Disposing
    }
}
