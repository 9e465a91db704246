/*
 * A DevExpress tree list view that builds its rows from an IFSModel, beginning with an FSNode for
 * the model's RootItem. Setting Model, or a RootItem change on the model, queues ReloadCore on the
 * dispatcher. ReloadCore cancels the previous load, rebuilds the root node, awaits its children
 * and then raises DataChanged. A per-root-id counter drives RootLoading. Expanding a node reloads
 * that node's children. Drag overrides track the hovered row and auto-scroll near the edges, and
 * ids added to AutoselectNodes select the matching children of the root.
 */
using TorroNix.FileView.Models;
using MelnoTec.DMS.Connection;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorroNix.FileView.Views
{
	internal class FSTreeListView : TreeListView
	{
		#region Dependency properties

		public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
			"Model",
			typeof(IFSModel),
			typeof(FSTreeListView),
			new FrameworkPropertyMetadata(default(IFSModel), FSTreeListView.OnModelChanged));

		/// <summary>
		/// Only later Add changes to the bound collection select rows; items already in a newly
		/// assigned list are not selected.
		/// </summary>
		public static readonly DependencyProperty AutoselectNodesProperty = DependencyProperty.Register(
			"AutoselectNodes",
			typeof(IList<string>),
			typeof(FSTreeListView),
			new FrameworkPropertyMetadata(default, OnAutoselectNodesChanged));

		public static readonly DependencyProperty RootLoadingProperty = DependencyProperty.Register(
			"RootLoading",
			typeof(bool),
			typeof(FSTreeListView),
			new FrameworkPropertyMetadata(default(bool)));

		public static readonly DependencyProperty InDragDropProperty = DependencyProperty.Register(
			"InDragDrop",
			typeof(bool),
			typeof(FSTreeListView),
			new FrameworkPropertyMetadata(false));

		/// <summary>
		/// -1 means no row is under the pointer; the drag overrides reset it to that value.
		/// </summary>
		public static readonly DependencyProperty DragOverRowHandleProperty = DependencyProperty.Register(
			"DragOverRowHandle",
			typeof(int),
			typeof(FSTreeListView),
			new FrameworkPropertyMetadata(-1));

		public static readonly DependencyProperty DisableNewItemSortProperty = DependencyProperty.Register(
			"DisableNewItemSort",
			typeof(bool),
			typeof(FSTreeListView),
			new FrameworkPropertyMetadata(true));

		#endregion

		#region Overridden properties

		/// <summary>
		/// Turns off the row indicator, grid lines, editing and the column menu by default for this
		/// view, and turns on node images and automatic scrollbars; a style or local value can
		/// still override them.
		/// </summary>
		static FSTreeListView()
		{
			TreeListView.ShowIndicatorProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(false));
			TreeListView.ShowHorizontalLinesProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(false));
			TreeListView.ShowVerticalLinesProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(false));
			TreeListView.AllowTreeIndentScrollingProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(true));
			TreeListView.ShowNodeImagesProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(true));
			TreeListView.VerticalScrollbarVisibilityProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(ScrollBarVisibility.Auto));
			TreeListView.HorizontalScrollbarVisibilityProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(ScrollBarVisibility.Auto));

			DataViewBase.AllowEditingProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(false));
			DataViewBase.IsColumnMenuEnabledProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(false));
			DataViewBase.AllowMoveColumnToDropAreaProperty.OverrideMetadata(typeof(FSTreeListView), new FrameworkPropertyMetadata(false));
		}

		#endregion

		#region Custom events

		public event EventHandler DataChanged;

		public event EventHandler<DropRowValidatingEventArgs> ValidateDropNode;

		public event EventHandler<TreeListNodeEventArgs> NodeLoaded;

		public event EventHandler<TreeListNodeEventArgs> RemovingNode;

		public event EventHandler<TreeListNodeEventArgs> NodeRemoved;

		#endregion

		#region Private members

		/// <summary>
		/// Replaced on every ReloadCore after the old source is cancelled, so only the latest root
		/// load keeps a live token.
		/// </summary>
		private CancellationTokenSource m_cancelSource;
		private IFSModel m_model;
		private FSNode m_rootNode;

		#endregion

		#region Lifecycle

		public FSTreeListView()
		{
			NodeExpanding += TreeNodeExpanding;
		}

		#endregion

		/// <summary>
		/// Counts the reloads in progress for each root id. For two overlapping refreshes of id X,
		/// the count goes 1, 2, then 1 after the first finishes (still loading), and 0 after the
		/// second (RootLoading false).
		/// </summary>
		private Dictionary<string, int> m_rootLoad = new Dictionary<string, int>();

		/// <summary>
		/// Offset step that InvalidateScrolling applies per drag-over event near an edge.
		/// </summary>
		public double ScrollSpacing = 1;
		public double ScrollSpeed = 1;

		/// <summary>
		/// The setter writes the field and the dependency property; OnModelChanged also writes the
		/// field, so a value set through binding reaches m_model too.
		/// </summary>
		internal IFSModel Model
		{
			get { return m_model; }
			set
			{
				m_model = value;
				SetValue(ModelProperty, value);
			}
		}

		public bool DisableNewItemSort
		{
			get { return (bool)GetValue(DisableNewItemSortProperty); }
			set { SetValue(DisableNewItemSortProperty, value); }
		}

		public bool RootLoading
		{
			get { return (bool)GetValue(RootLoadingProperty); }
			set { SetValue(RootLoadingProperty, value); }
		}

		public bool InDragDrop
		{
			get { return (bool)GetValue(InDragDropProperty); }
			set { SetValue(InDragDropProperty, value); }
		}

		public int DragOverRowHandle
		{
			get { return (int)GetValue(DragOverRowHandleProperty); }
			set { SetValue(DragOverRowHandleProperty, value); }
		}

		public IList<string> AutoselectNodes
		{
			get { return (IList<string>)GetValue(AutoselectNodesProperty); }

			set { SetValue(AutoselectNodesProperty, value); }
		}

		/// <summary>
		/// Moves the CollectionChanged subscription from the old list to the new one; a list that
		/// does not raise change notifications is held but never watched.
		/// </summary>
		static void OnAutoselectNodesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FSTreeListView treeView = d as FSTreeListView;

			INotifyCollectionChanged collection = e.OldValue as INotifyCollectionChanged;

			if (collection != null)
			{
				collection.CollectionChanged -= treeView.AutoselectNodesCollectionChanged;
			}

			collection = e.NewValue as INotifyCollectionChanged;

			if (collection != null)
			{
				collection.CollectionChanged += treeView.AutoselectNodesCollectionChanged;
			}
		}

		private void AutoselectNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				// Ids are matched only against the root's direct children by Item.Id, and ids with
				// no match are skipped. Each match is selected and focused in turn, so the last
				// matched id ends up focused.
				Action action = () =>
				{
					// Assumption: These are only root level nodes

					foreach (string id in e.NewItems.Cast<string>())
					{
						FSNode node = m_rootNode.Nodes.OfType<FSNode>().FirstOrDefault(n => n.Item.Id == id);

						if (node != null)
						{
							DataControl.SelectItem(node.RowHandle);
							FocusedNode = node;
						}
					}
				};

				// The collection may change off the UI thread; in that case the selection is
				// queued on the dispatcher rather than run inline.
				if (Dispatcher.CheckAccess())
				{
					action();
				}
				else
				{
					Dispatcher.BeginInvoke(action);
				}
			}
		}

		#region Property handlers

		/// <summary>
		/// RootLoading is set at once so the view shows loading before the queued reload runs; the
		/// reload is queued, so the DataContext assignment below happens first.
		/// </summary>
		private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			FSTreeListView treeView = d as FSTreeListView;

			IFSModel oldModel = e.OldValue as IFSModel;

			if (oldModel != null)
			{
				oldModel.PropertyChanged -= treeView.ModelPropertyChanged;
			}

			treeView.m_model = e.NewValue as IFSModel;

			IFSModel newModel = e.NewValue as IFSModel;

			if (newModel != null)
			{
				newModel.PropertyChanged += treeView.ModelPropertyChanged;
			}

			treeView.RootLoading = true;

			treeView.Dispatcher.BeginInvoke(new Action(() => treeView.ReloadCore(false)), DispatcherPriority.Normal);
			treeView.DataContext = newModel;
		}

		#endregion

		#region Public properties

		public FSNode RootNode
		{
			get { return m_rootNode; }
		}

		public FSTreeListDataProvider DataProvider
		{
			get { return DataProviderBase as FSTreeListDataProvider; }
		}

		public static IFSModel INotifyCollectionChanged { get; private set; }

		#endregion

		#region Public methods

		/// <summary>
		/// The next ReloadCore sees a null root and builds a fresh one.
		/// </summary>
		public void ClearRoot()
		{
			m_rootNode?.RemoveFromView(true);
			m_rootNode = null;
		}

		#endregion

		#region Reload

		/// <summary>
		/// Declared async void, so every exception is caught inside; refreshOnly true keeps the
		/// existing root node and reloads only its children.
		/// </summary>
		async void ReloadCore(bool refreshOnly = false)
		{
			// Cancelling the earlier load makes its awaited ReloadChildren end with
			// OperationCanceledException, which is ignored below.
			m_cancelSource?.Cancel();

			m_cancelSource = new CancellationTokenSource();

			string currentId = string.Empty;

			try
			{
				if (!refreshOnly) // If we are refreshing only, we don't need to reload the root node and destroy everything
				{
					if (!string.IsNullOrWhiteSpace(Model?.RootItem?.Id))
					{
						// A full reload drops the root's counter, so its count starts again from
						// zero.
						m_rootLoad.Remove(Model?.RootItem?.Id);
					}

					m_rootNode?.RemoveFromView(true);
					m_rootNode = null;
				}

				if (Model != null && Model.RootItem != null)
				{
					currentId = Model?.RootItem?.Id;

					if (!string.IsNullOrWhiteSpace(currentId))
					{
						if (!m_rootLoad.ContainsKey(currentId))
						{
							m_rootLoad.Add(currentId, 0);
						}

						// After the increment the count is at least 1, so RootLoading becomes
						// true.
						RootLoading = ++m_rootLoad[currentId] > 0;
					}

					if (m_rootNode == null)
					{
						// The static OverrideNodesCollection points at this view's Nodes only
						// while the root is constructed. It is cleared in finally so it does not
						// carry over to other FSNode constructions, even if the constructor
						// throws.
						FSNode.OverrideNodesCollection = Nodes;
						try
						{
							m_rootNode = new FSNode(this, Model.RootItem);
						}
						finally
						{
							FSNode.OverrideNodesCollection = null;
						}
					}

					await m_rootNode.ReloadChildren(m_cancelSource.Token);
				}
			}
			catch (OperationCanceledException)
			{

			}
			catch (Exception ex)
			{
				MelnoTec.Common.Logging.WriteException(ex);
			}
			finally
			{
				// Decrements this load's count; RootLoading stays true while other loads of the
				// same id remain. It becomes false when there was no root id or the counter was
				// removed.
				if (!string.IsNullOrWhiteSpace(currentId) && m_rootLoad.ContainsKey(currentId))
				{
					RootLoading = --m_rootLoad[currentId] > 0;
				}
				else
				{
					RootLoading = false;
				}
			}

			// Every exception is caught above, so DataChanged is raised after cancelled and failed
			// reloads as well.
			RaiseDataChanged();
		}

		/// <summary>
		/// Queued on the dispatcher so it can be called from any thread; it keeps the current root
		/// node.
		/// </summary>
		public void Refresh()
		{
			Dispatcher.BeginInvoke((Action)(() =>
			{
				ReloadCore(true);
			}));
		}

		#endregion

		#region Model handlers

		/// <summary>
		/// Only a RootItem change causes a full reload; other model properties are ignored.
		/// </summary>
		protected void ModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(IFSModel.RootItem))
			{
				Dispatcher.BeginInvoke(new Action(() => ReloadCore(false)));
			}
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Child reloads on expansion use no cancellation token, so a root reload does not stop
		/// them; nodes that are not FSNode are ignored.
		/// </summary>
		private async void TreeNodeExpanding(object sender, TreeListNodeAllowEventArgs e)
		{
			FSNode node = e.Node as FSNode;

			if (node!=null)
			{
				await node.ReloadChildren();
			}
		}

		#region Events

		public void RaiseDataChanged()
		{
			if (DataChanged!=null)
			{
				DataChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#endregion

		#region Overridden events

		/// <summary>
		/// The row handle stored is the value args.RowHandle holds after ValidateDropNode handlers
		/// ran; outside any row the value is -1.
		/// </summary>
		protected override void OnDragEnter(DragEventArgs e)
		{
			TreeListViewHitInfo hitinfo = CalcHitInfo(e.GetPosition(this));

			if (hitinfo.InRow)
			{
				DropRowValidatingEventArgs args = new DropRowValidatingEventArgs(hitinfo.RowHandle, e);

				if (ValidateDropNode!=null)
				{
					ValidateDropNode(this, args);
				}

				DragOverRowHandle = args.RowHandle;
			}
			else
			{
				DragOverRowHandle = -1;
			}

			InDragDrop = true;

			base.OnDragEnter(e);
		}

		/// <summary>
		/// Clears the hover row before the base handler and the drag flag after it.
		/// </summary>
		protected override void OnDragLeave(DragEventArgs e)
		{
			DragOverRowHandle = -1;

			base.OnDragLeave(e);

			InDragDrop = false;
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			TreeListViewHitInfo hitInfo = CalcHitInfo(e.GetPosition(this));
			if (hitInfo.InRow)
			{
				DropRowValidatingEventArgs args = new DropRowValidatingEventArgs(hitInfo.RowHandle, e);

				if (ValidateDropNode!=null)
				{
					ValidateDropNode(this, args);
				}

				DragOverRowHandle = args.RowHandle;
			}
			else
			{
				DragOverRowHandle = -1;
			}

			// The position is taken relative to the scroll content presenter so
			// InvalidateScrolling can compare it with that presenter's height.
			InvalidateScrolling(e.GetPosition(ScrollContentPresenter));

			base.OnDragOver(e);
		}

		protected override void OnDrop(DragEventArgs e)
		{
			base.OnDrop(e);

			DragOverRowHandle = -1;
			InDragDrop = false;
		}

		/// <summary>
		/// Scrolls one step whenever the pointer is within 10 units of an edge. Example: presenter
		/// height 300, pointer Y 295 gives 300 - 295 = 5 &lt; 10, so the view scrolls down by
		/// ScrollSpacing. Repeated drag-over events keep it scrolling.
		/// </summary>
		public virtual void InvalidateScrolling(Point point)
		{
			if (point.Y < 10)
			{
				ChangeVerticalScrollOffsetBy(-ScrollSpacing);
			}

			if (ScrollContentPresenter.ActualHeight - point.Y < 10)
			{
				ChangeVerticalScrollOffsetBy(ScrollSpacing);
			}
		}

		/// <summary>
		/// After an incremental search, the selection is replaced by the single focused row that
		/// the search found.
		/// </summary>
		protected override void UpdateAfterIncrementalSearch()
		{
			DataControl.UnselectAll();
			DataControl.SelectItem(FocusedRowHandle);
		}

		#endregion

		#region Node events

		/// <summary>
		/// These methods raise the node events with the given node, and do nothing when no handler
		/// is attached.
		/// </summary>
		public void OnNodeLoaded(FSNode node)
		{
			if (NodeLoaded!=null)
			{
				NodeLoaded(this, new TreeListNodeEventArgs(node));
			}
		}

		public void OnRemovingNode(FSNode node)
		{
			if (RemovingNode != null)
			{
				RemovingNode(this, new TreeListNodeEventArgs(node));
			}
		}

		public void OnNodeRemoved(FSNode node)
		{
			if (NodeRemoved != null)
			{
				NodeRemoved(this, new TreeListNodeEventArgs(node));
			}
		}

		#endregion

		#region Data provider override

		/// <summary>
		/// The DataProvider property returns this instance by casting DataProviderBase.
		/// </summary>
		protected override TreeListDataProvider CreateDataProvider()
		{
			return new FSTreeListDataProvider(this);
		}

		#endregion
	}
}
