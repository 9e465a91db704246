/*
 * Backs a dashboard grid. It fetches the dashboard query from the content connection, wraps OData
 * results in an instant-feedback data source and exposes that source's list as DataSource for
 * binding. When the connection raises DashboardChanged, a reload is posted to the dispatcher. With
 * a grid and its async list wrapper at hand, the reload shows a wait indicator, refreshes,
 * reselects rows by Id and holds back overlapping reloads. Row selection is handed to the view
 * through the PerformSelectByKey events, and double-click and context-menu commands run entry
 * actions as links or copy cell text to the clipboard.
 */
using MelnoTec.Common;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using DevExpress.Data;
using DevExpress.Data.Filtering;
using DevExpress.Data.Helpers;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Xpf;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core.DataSources;
using DevExpress.Xpf.Core.ServerMode;
using DevExpress.Xpf.Grid;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace TorroNix.Dashboard
{
    /// <summary>
    /// Disposing clears the data source references and removes the weak DashboardChanged handler
    /// added in the constructor.
    /// </summary>
    internal class DashboardViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Single-cast hooks that the view attaches to. SelectByKey and SelectByKeyAsync only raise
        /// them, so the attached handler does the actual selecting.
        /// </summary>
        public SingleCastEvent<SelectByKeyEventArgs> PerformSelectByKey;
        public SingleCastEvent<SelectByKeyAsyncEventArgs> PerformSelectByKeyAsync;
        public SingleCastEvent PerformSelectFirstRow;
        /// <summary>
        /// The current data source object; DataSource holds only its Data list. It is kept so that
        /// DashboardChanged can reload the same source.
        /// </summary>
        private DevExpress.Xpf.Core.DataSources.ListSourceDataSourceBase m_dataSource = null;
        public event EventHandler DataSourceUpdated;
        private bool disposedValue;
        /// <summary>
        /// m_activeReload is the running grid reload task. m_nextRefresh holds at most one reload
        /// requested while that task runs, and each later request overwrites it, so only the last
        /// one is replayed.
        /// </summary>
        private Task m_activeReload = null;
        private Action m_nextRefresh = null;

        public DashboardViewModel(IParentWindow pwin, SystemConnection connection, Dispatcher dispatcher)
        {
            ParentWindow = pwin;
            Connection = connection;
            Dispatcher = dispatcher;
            // Filter is set only here, so FilterChanged always compares against this starting
            // value.
            Filter = CriteriaOperator.Parse("");
            ShowStatusbar = false;
            // Passing null loads the first data source without reselecting any rows.
            UpdateDataSource(null);
            // Subscribed through the weak event manager, so the connection's event does not keep
            // this view model alive; Dispose removes the same handler.
            WeakEventManager<DMSConnection, EventArgs>.AddHandler(connection.ContentConnection, nameof(DMSConnection.DashboardChanged), DashboardChanged);
        }

        private void DashboardChanged(object sender, EventArgs e)
        {
            // The reload touches grid objects, so it is posted to the dispatcher. It reuses the
            // current m_dataSource and does not move focus.
            Dispatcher.BeginInvoke(() => ReloadDataSource(m_dataSource, false));
        }

        public ISMEHelperService HelperService => GetService<ISMEHelperService>();

        /// <summary>
        /// May be missing; ReloadDataSource then takes its fallback path.
        /// </summary>
        private IGridService GridService => GetService<IGridService>();

        public SystemConnection Connection { get; }
        public Dispatcher Dispatcher { get; }
        public IParentWindow ParentWindow { get; }

        public IListSource DataSource { get => GetValue<IListSource>(); protected set => SetValue(value); }
        public bool ShowStatusbar { get => GetValue<bool>(); protected set => SetValue(value); }
        public CriteriaOperator Filter { get => GetValue<CriteriaOperator>(); private set => SetValue(value); }
        
        /// <summary>
        /// disposedValue turns repeated calls into no-ops. Cleanup only clears references and
        /// unsubscribes, and only when disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.m_dataSource = null;
                    this.DataSource = null;
                    WeakEventManager<DMSConnection, EventArgs>.RemoveHandler(Connection.ContentConnection, nameof(DMSConnection.DashboardChanged), DashboardChanged);
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// GetDashboard runs on the calling thread, while the data source is built and assigned on
        /// the dispatcher. DataSourceUpdated is raised on the dispatcher right after assignment,
        /// before any delayed selection of ids.
        /// </summary>
        public void UpdateDataSource(object[] ids)
        {
            var ds = Connection.ContentConnection.GetDashboard();
            Dispatcher.BeginInvoke(() =>
            {
                m_dataSource = GetDataSource(ds);
                DataSource = m_dataSource?.Data;

                if (ids?.Length > 0)
                {
                    // assume DataSource is updated async, wait until done
                    ThreadPool.QueueUserWorkItem(a =>
                    {
                        Thread.Sleep(200);
                        // The delayed selection raises PerformSelectByKey from a thread-pool
                        // thread about 200 ms later, without moving focus, and any exception it
                        // throws is ignored.
                        try { SelectByKey(nameof(IDashboardEntry.Id), false, ids); } catch { }
                    });
                }
                DataSourceUpdated?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// With no handler attached, this does nothing.
        /// </summary>
        public void SelectByKey(string key, bool focus, object[] values)
        {
            PerformSelectByKey?.Invoke(this, new SelectByKeyEventArgs(key, focus, values));
        }

        /// <summary>
        /// A null dataSource does nothing, and null ids become an empty array, so no rows are
        /// reselected. With a grid and async wrapper, the reload runs in place with the data
        /// controller batched; otherwise the source is refreshed and selection is handed to the
        /// event.
        /// </summary>
        public void ReloadDataSource(DevExpress.Xpf.Core.DataSources.ListSourceDataSourceBase dataSource, bool doFocus, object[] ids = null)
        {
            ids ??= Array.Empty<object>();

            if (dataSource is not null)
            {
                var grid = GridService?.GridControl as GridControl;
                var asyncWrapper = grid?.DataController?.ListSource as AsyncListWrapper;
                // Looked up by reflection over public and non-public instance members; if it is
                // not found, the fallback path runs.
                var propWaitIndicator = typeof(DataControlBase).GetProperty("WaitIndicatorVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (asyncWrapper != null && propWaitIndicator != null)
                {
                    // make waitting indicator visible
                    if (m_activeReload?.IsCompleted == false)
                    {
                        // A reload is still running, so this request is stored and replaces any
                        // earlier stored one. For example, three changes during one reload lead to
                        // just one more reload, using the third call's arguments.
                        m_nextRefresh = () =>
                        {
                            ReloadDataSource(dataSource, doFocus, ids);
                        };
                        return;
                    }

                    // Saved so it can be restored at the end of the task; the panel type is shown
                    // while reloading.
                    var itype = grid.View.WaitIndicatorType;
                    grid.View.WaitIndicatorType = WaitIndicatorType.Panel;
                    propWaitIndicator.SetValue(grid, true);
                    // Selection and data updates are batched from here until EndUpdate and
                    // EndSelection inside the task, which close these two calls.
                    grid.DataController.Selection.BeginSelection();
                    grid.DataController.BeginUpdate();

                    // Refresh only acts on WCF sources; Entity and OData instant-feedback sources
                    // are refreshed through the view inside the task.
                    Refresh(dataSource);
                    Func<Task> getTask = async () =>
                    {
                        if (dataSource is EntityInstantFeedbackDataSource || dataSource is ODataInstantFeedbackDataSource)
                        {
                            await grid.View.RefreshDataSourceAsync();
                        }

                        // it's not possible to check real update state
                        // wait a while until it's at least maybe done
                        for (int i = 0; i < 20; i++)
                        {
                            // Polled up to 20 times at 100 ms, so the wait lasts at most about two
                            // seconds. After that the task continues whether or not the wrapper
                            // became valid.
                            if (asyncWrapper.IsValidState)
                            {
                                break;
                            }
                            await Task.Delay(100);
                        }

                        // Looks up the row handle for each id concurrently. It keeps, in the order
                        // of ids, the handles not equal to the int.MinValue literal below.
                        var rh = (await Task.WhenAll(ids.Select(async a => await grid.FindRowByValueAsync(nameof(IDashboardEntry.Id), a))))
                            .Where(a => a != -2147483648L)
                            .ToArray();

                        // Pairs with BeginUpdate before the task.
                        grid.DataController.EndUpdate();

                        propWaitIndicator.SetValue(grid, true);

                        if (ids.Length > 0)
                        {
                            grid.DataController.WaitForAsyncEnd();
                            // Replaces the selection with the found rows. Focus moves to the first
                            // found row only when the focused row is not already one of them.
                            if (rh.Length > 0)
                            {
                                grid.UnselectAll();
                                foreach (var rhh in rh)
                                    grid.SelectItem(rhh);
                                if (!rh.Contains(grid.View.FocusedRowHandle))
                                {
                                    grid.View.FocusedRowHandle = rh.First();
                                }
                            }
                        }

                        // Closes the selection batch opened before the task and raises one change
                        // notification for all rows selected.
                        grid.DataController.Selection.EndSelection();
                        grid.DataController.Selection.RaiseChanged();

                        // make waitting indicator invisible
                        await Task.Delay(100);

                        propWaitIndicator.SetValue(grid, false);

                        // Together with the 100 ms delay above, each reload task lasts at least a
                        // second, so a stored request waits at least that long before it runs.
                        await Task.Delay(900);

                        ((IDataControllerVisualClient)grid).UpdateLayout();
                        grid.View.WaitIndicatorType = itype;
                    };
                    // The continuation runs on the captured synchronization context, which is the
                    // dispatcher's when called through it. It clears m_nextRefresh before
                    // replaying it, so the replay can store a new request.
                    m_activeReload = getTask();
                    m_activeReload.ContinueWith(a =>
                    {
                        var act = m_nextRefresh;
                        m_nextRefresh = null;
                        act?.Invoke();
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                    return;
                }

                // Fallback when the grid or the async wrapper is not available: refresh (through
                // the grid's view only where there is a grid), then select by raising the event.
                Refresh(dataSource);

                // Without a grid, only the WCF refresh happens. Instant-feedback sources are
                // refreshed through the view only when a grid exists, and that task is not
                // awaited.
                if (dataSource is EntityInstantFeedbackDataSource || dataSource is ODataInstantFeedbackDataSource)
                {
                    grid?.View.RefreshDataSourceAsync();
                }

                // Selection happens right away through the event, with doFocus passed on.
                SelectByKey(nameof(IDashboardEntry.Id), doFocus, ids);
            }
        }

        /// <summary>
        /// Only WCF instant-feedback sources are refreshed here; any other type, including null, is
        /// left alone.
        /// </summary>
        public static void Refresh(DevExpress.Xpf.Core.DataSources.ListSourceDataSourceBase ds)
        {
            if (ds is WcfInstantFeedbackDataSource wcfSource)
            {
                wcfSource.Refresh();
            }
        }

        /// <summary>
        /// Builds the args, lets the attached handler start the selection, then awaits the task the
        /// args carry and returns its value array.
        /// </summary>
        public async Task<object[]> SelectByKeyAsync(string key, bool moveFocus, params object[] values)
        {
            var args = new SelectByKeyAsyncEventArgs(key, moveFocus, values);
            PerformSelectByKeyAsync?.Invoke(this, args);
            return await args.Task;
        }

        /// <summary>
        /// Only OData results produce a data source. Any other query type returns null, and
        /// DataSource is then set to null, so the dashboard stays empty.
        /// </summary>
        public static DevExpress.Xpf.Core.DataSources.ListSourceDataSourceBase GetDataSource(QueryableResult<IDashboardEntry> query)
        {
            switch (query.Type)
            {
                case QueryableType.OData:
                    // Rows are keyed by Id, the same key that FindRowByValueAsync and SelectByKey
                    // use.
                    return new MelnoTec.DMS.ODataInstantFeedbackDataSourceEx()
                    {
                        KeyExpression = nameof(IDashboardEntry.Id),
                        DataServiceContext = query.DataService,
                        Query = query.Queryable,
                        AreSourceRowsThreadSafe = true,
                    };
                default: return null;
            }
        }

        /// <summary>
        /// Disposes the source only if it implements IDisposable; null is ignored.
        /// </summary>
        public static void Dispose(DevExpress.Xpf.Core.DataSources.ListSourceDataSourceBase ds)
        {
            (ds as IDisposable)?.Dispose();
        }
        /// <summary>
        /// Runs the main action of a double-clicked dashboard entry. Rows of other types, and
        /// entries without data or a main action, do nothing.
        /// </summary>
        [Command]
        public void RowDoubleClick(RowClickArgs args)
        {
            if (args.Item is IDashboardEntry e)
            {
                ExecuteAction(e.Data?.MainAction);
            }
        }
        private void ExecuteAction(IDashboardEntryAction action)
        {
            if (action == null)
            {
                return;
            }
            // A null Link becomes empty. The {{SERVERURI}} placeholder is replaced with the
            // connection's value before validation, so the link is checked in its final form.
            var link = (action.Link ?? string.Empty).Replace("{{SERVERURI}}", Singleton<LinkHelper, LinkHelper>.Instance.GetServerUriReplacement(Connection));
            // Invalid links, and links that resolve to null, are ignored without notice.
            if (Singleton<LinkHelper, LinkHelper>.Instance.IsValidLink(link))
            {
                var r = Singleton<LinkHelper, LinkHelper>.Instance.ResolveLink(HelperService, link, null, true, true);
                if (r != null)
                {
                    r.Process(HelperService, LinkOpenType.SME);
                }
            }
        }
        /// <summary>
        /// The button captures its action and runs it through ExecuteAction, with the same link
        /// handling as a double-click.
        /// </summary>
        private BarItem ToBarItem(IDashboardEntryAction action)
        {
            return new IconBarButtonItem()
            {
                Content = action.Name,
                Command = new DelegateCommand(() => ExecuteAction(action)),
                IconName = action.Icon,
            };
        }

        /// <summary>
        /// Only row-cell menus are changed. Inserted items get consecutive indexes from 0, so they
        /// appear in this order: main action, additional actions, separator, cell copy, copy
        /// submenu. With a main action and two extra actions, the actions take 0 to 2, the
        /// separator 3, the cell item 4 and the submenu 5. Exceptions are logged, not passed on.
        /// </summary>
        [Command]
        public void ShowGridMenu(GridMenuEventArgs e)
        {
            try
            {
                // here, it is possible to customize context menu
                if(e.MenuType == GridMenuType.RowCell)
                {
                    var cmenu = e.MenuInfo as GridCellMenuInfo;
                    // Entries that are not dashboard entries, or that have no data, leave the menu
                    // unchanged.
                    var item = cmenu?.Row.Row as IDashboardEntry;

                    if (item?.Data != null)
                    {
                        var itemIndex = 0;

                        // main function
                        if (item.Data.MainAction != null)
                        {
                            e.Customizations.Add(new InsertBarItemAction() { ItemIndex = itemIndex++, Item = ToBarItem(item.Data.MainAction) });                           
                        }

                        // additional function
                        if (item.Data.AdditionalActions?.Count() > 0)
                        {
                            foreach (var child in item.Data.AdditionalActions)
                            {
                                e.Customizations.Add(new InsertBarItemAction() { ItemIndex = itemIndex++, Item = ToBarItem(child) });
                            }
                        }

                        // separator
                        e.Customizations.Add(new InsertBarItemAction() { ItemIndex = itemIndex++, Item = new BarItemSeparator() });

                        // copy to clipboard
                        var gc = e.Source.DataControl as GridControl;
                        // The copy items only appear when the menu comes from a GridControl.
                        if (null != gc)
                        {
                            var cell = new IconBarButtonItem()
                            {
                                Content = tr._("&Zelle"),
                                Command = new DelegateCommand(() => Clipboard.SetText(gc.GetCellDisplayText(cmenu.Row.RowHandle.Value, cmenu.Column as GridColumn))),
                                IconName = "copy16x16.png",
                            };
                            e.Customizations.Add(new InsertBarItemAction() { ItemIndex = itemIndex++, Item = cell });

                            var sub = new IconBarSubItem()
                            {
                                Content = tr._("&Kopieren"),
                                IconName = "copy16x16.png",
                            };

                            sub.Items.Add(new IconBarButtonItem()
                            {
                                Content = tr._("Z&eile"),
                                Command = new DelegateCommand(() => 
                                {
                                    var vals = new List<string>();
                                    // Takes visible columns in display order and joins their
                                    // display texts with the current culture's list separator. For
                                    // example, cells A, B and C with a ';' separator give "A;B;C".
                                    foreach(var v in gc.Columns.OrderBy(a => a.VisibleIndex).Where(a => a.Visible))
                                    {
                                        vals.Add(gc.GetCellDisplayText(cmenu.Row.RowHandle.Value, v));
                                    }
                                    Clipboard.SetText(string.Join(CultureInfo.CurrentCulture.TextInfo.ListSeparator, vals));
                                }),
                                IconName = "GridView/GridViewRowsCopy_16x16.png|BaseCollection/BaseCollectionRowCopy_16x16",
                            });
                            sub.Items.Add(new IconBarButtonItem()
                            {
                                Content = tr._("Zeilen + Kopfzeile"),
                                Command = new DelegateCommand(() =>
                                {
                                    var vals = new List<string>();
                                    var heads = new List<string>();
                                    foreach (var v in gc.Columns.OrderBy(a => a.VisibleIndex).Where(a => a.Visible))
                                    {
                                        // A column without a header adds an empty field, since
                                        // string.Join treats null as empty.
                                        heads.Add(v.Header?.ToString());
                                        vals.Add(gc.GetCellDisplayText(cmenu.Row.RowHandle.Value, v));
                                    }
                                    // This entry joins the same cells with tabs, below a line of
                                    // the column headers.
                                    Clipboard.SetText(string.Join("\t", heads) + Environment.NewLine + string.Join("\t", vals));
                                }),
                                IconName = "GridView/GridViewRowsLinesCopy_16x16.png|BaseCollection/BaseCollectionRowCopyWithHeadline_16x16",
                            });

                            e.Customizations.Add(new InsertBarItemAction() { ItemIndex = itemIndex++, Item = sub });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Shows the status bar when the new criteria differ from Filter. Null criteria also show
        /// it: the null-conditional call yields null, and ?? turns that into true.
        /// </summary>
        internal void FilterChanged(DevExpress.Data.Filtering.CriteriaOperator filterCriteria)
        {
            ShowStatusbar = !filterCriteria?.Equals(Filter) ?? true;
        }
    }
}
