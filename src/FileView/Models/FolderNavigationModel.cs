/*
 * Drives a folder browser pane. A stack of items runs from the root down to the current folder,
 * and every move rebuilds a FileViewModel for the top of that stack. The pane's toolbar joins the
 * file actions with a path display and a navigate-up button. Each user move is recorded as a
 * MoveAction in a bounded back history; stepping back replays it in reverse and moves it to a
 * forward history, and stepping forward does the opposite. When the connection drops its caches,
 * the path is re-resolved by id and both histories are cleared.
 */
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.WPF.Toolbar;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMSApp.Connection;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TorroNix.Collections;

namespace TorroNix.FileView.Models
{
    /// <summary>
    /// Passes itself as the IFileViewParent to each FileViewModel it creates; the parent members
    /// for progress, columns and path jumps return fixed defaults or do nothing.
    /// </summary>
    internal class FolderNavigationModel : ViewModelBase, IFileViewParent, IDisposable
    {
        private FSActionToolbarModel m_actionToolbar = null;
        private CompositeCollection<IToolbarItem> m_toolbarItems = null;
        private ObservableCollection<IToolbarItem> m_additionalItems = null;
        private FSToolbarAction m_navUp = null;

        /// <summary>
        /// The bottom element is the root and the top is the current folder. It never becomes
        /// empty: the constructor pushes the root, NavigateToParentInt never pops the last element,
        /// and the cache handler falls back to Root.
        /// </summary>
        private Stack<BaseItem> m_path = new Stack<BaseItem>();

        private PathDisplayModel m_pathItem = null;
        public IList<string> AutoselectNodes { get; } = new List<string>();

        /// <summary>
        /// Only serves as the object on which DelayedExecute is called in ConnectionCachesDropped;
        /// it holds no data.
        /// </summary>
        private object m_dropCachesDelay = new object();

        public FolderNavigationModel(IParentWindow window, BaseItem root)
        {
            Window = window;
            Root = root;
            m_actionToolbar = new FSActionToolbarModel(true, true);
            m_pathItem = new PathDisplayModel(null);
            m_pathItem.ContentTemplate = FileViewMenuActions.Resources["pathTemplate"] as DataTemplate;

            // The command's CanExecute is CanNavigateToParent, so the button is disabled while
            // only the root is on the path.
            m_navUp = new FSToolbarAction()
            {
                Mode = DisplayMode.TextAndImage,
                IsEnabled = true,
                IsVisible = true,
                IconName = "d|EasyEditSrv|GoParentFolderHS.bmp|EasyEdit",
                ToolTip = tr._("NAVIGATE UP"),
                Command = new DelegateCommand(NavigateToParent, CanNavigateToParent)
            };

            // These items follow the main actions in the toolbar, in insertion order: separator,
            // path display, up button.
            m_additionalItems = new ObservableCollection<IToolbarItem>();
            m_additionalItems.Add(new FSToolbarAction() { IsSeparator = true });
            m_additionalItems.Add(m_pathItem);
            m_additionalItems.Add(m_navUp);

            m_toolbarItems = new CompositeCollection<IToolbarItem>();
            m_toolbarItems.AddCollection(m_actionToolbar.MainActions);
            m_toolbarItems.AddCollection(m_additionalItems);

            // The root must be pushed before SetCurrentItem, which peeks the stack; Peek on an
            // empty Stack throws.
            m_path.Push(root);
            SetCurrentItem();

            // The weak event manager keeps the connection from holding this model alive; Dispose
            // removes the same handler.
            WeakEventManager<SystemConnection, EventArgs>.AddHandler(Root.Connection, "CachesDropped", ConnectionCachesDropped);

            // Only windows that implement IParentWindowEx get toolbar refreshes on activation and
            // deactivation.
            if (window is IParentWindowEx exWindow)
            {
                WeakEventManager<IParentWindowEx, EventArgs>.AddHandler(exWindow, nameof(IParentWindowEx.FSActivated), UpdateToolbarActions);
                WeakEventManager<IParentWindowEx, EventArgs>.AddHandler(exWindow, nameof(IParentWindowEx.FSDeactivated), UpdateToolbarActions);
            }
        }
        internal event EventHandler SelectedItemsChanged;

        /// <summary>
        /// Marshals to the window, then runs the rebuild through DelayedExecute. The path is
        /// rebuilt root first by looking up each item's id again and stops at the first id that no
        /// longer resolves, so it keeps the longest resolvable prefix. For example, root, A, B with
        /// B gone becomes root', A'.
        /// </summary>
        private void ConnectionCachesDropped(object sender, EventArgs e)
        {
            Window.InvokeAsync(() =>
            {
                m_dropCachesDelay.DelayedExecute(() =>
                {
                    // History entries refer to the item instances being replaced below, so both
                    // lists are emptied.
                    m_forwardList.Clear();
                    m_backList.Clear();

                    // Enumerating a Stack goes from top to bottom; Reverse puts the root first, so
                    // pushing in this order rebuilds the same layering.
                    var path = m_path.Reverse().ToArray();
                    var newPath = new Stack<BaseItem>();

                    foreach (var item in path)
                    {
                        var newItem = Root.Connection.GetItem(item.Id);

                        if (newItem == null)
                        {
                            break;
                        }

                        newPath.Push(newItem);
                    }

                    // Covers the case where not even the root id resolves.
                    if (newPath.Count == 0)
                    {
                        newPath.Push(Root);
                    }

                    m_path = newPath;
                    SetCurrentItem();
                });
            });
        }

        /// <summary>
        /// The sender must be the IParentWindowEx itself, and actions are only refreshed while that
        /// window is visible.
        /// </summary>
        private void UpdateToolbarActions(object sender, EventArgs e)
        {
            if (sender is IParentWindowEx exWindow && exWindow.Visible)
            {
                m_actionToolbar?.UpdateActions();
            }
        }
        public IParentWindow Window { get; }

        public BaseItem Root { get; }

        public IExtProgressStatus Progress => null;

        public bool ConfigurableColumns => false;

        public IEnumerable<IToolbarItem> ToolbarItems => m_toolbarItems;

        /// <summary>
        /// Write-only; each assignment re-evaluates the toolbar actions at once against the new
        /// extension.
        /// </summary>
        public IFSExtension FSExtension
        {
            set
            {
                if (m_actionToolbar != null)
                {
                    m_actionToolbar.FSExtension = value;
                    m_actionToolbar.UpdateActions();
                }
            }
        }

        /// <summary>
        /// Stored through ViewModelBase's GetValue/SetValue, so replacing it raises a property
        /// change that bound views follow.
        /// </summary>
        public FileViewModel FileViewModel
        {
            get { return GetValue<FileViewModel>(); }
            set { SetValue<FileViewModel>(value); }
        }

        public void MainWindowActivate()
        {
        }

        /// <summary>
        /// Completes at once with null; this parent does not resolve paths.
        /// </summary>
        public Task<BaseItem> GotoPath(GotoPath p)
        {
            return Task.FromResult((BaseItem)null);
        }

        public Task<Tuple<FileViewCustomColumn[], ColumnStates>> GetCurrentColumnState(BaseItem item, FileViewSystemTreeColumn treeColumn, bool reset)
        {
            return null;
        }

        public void SaveColumns(BaseItem item, FileViewSystemTreeColumn treeColumn, bool? minorChanges)
        {
        }

        /// <summary>
        /// The old view model is unsubscribed and disposed before the new one is built, so it no
        /// longer forwards selection changes. The new one shows the top of the path with
        /// multi-selection, and the toolbar is pointed at it. A folder without loaded info first
        /// shows its Name, and info is loaded on a pool thread; UpdateFolderInfo later swaps in
        /// DisplayPath.
        /// </summary>
        private void SetCurrentItem()
        {
            if (FileViewModel != null)
            {
                FileViewModel.SelectedItemsChanged -= FileViewModel_SelectedItemsChanged;
                FileViewModel.Dispose();
            }

            FileViewModel = new FileViewModel(this, m_path.Peek(), null);
            FileViewModel.MultiSelection = true;
            FileViewModel.SelectedItemsChanged += FileViewModel_SelectedItemsChanged;
            m_actionToolbar.FileSystemView = FileViewModel;
            m_pathItem.Item = m_path.Peek();

            if (m_pathItem.Item is FolderItem folder)
            {
                if (!folder.HasInfo)
                {
                    Task.Run(() => UpdateFolderInfo(folder));

                    m_pathItem.DisplayPath = m_pathItem.Item.Name;
                }
                else
                {
                    m_pathItem.DisplayPath = folder.DisplayPath;
                }
            }
            else
            {
                m_pathItem.DisplayPath = m_pathItem.Item.Name;
            }
        }


        /// <summary>
        /// Re-raises the event with this model as sender, so listeners need not follow the view
        /// model being replaced.
        /// </summary>
        private void FileViewModel_SelectedItemsChanged(object sender, EventArgs e)
        {
            SelectedItemsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The Command attribute exposes this method as a bindable command. The current item is
        /// read before and after the move, and the pair is recorded as a Down move.
        /// </summary>
        [Command]
        public void NavigateToChild(EventArgs<BaseItem> args)
        {
            var from = m_pathItem?.Item;
            NavigateToChildInt(args.Data);
            AddToForwardBackwardActions(new MoveAction(from, m_pathItem?.Item, MoveAction.Direction.Down));
        }

        private void NavigateToChildInt(BaseItem item)
        {
            m_path.Push(item);
            SetCurrentItem();
        }

        /// <summary>
        /// Records an Up move from the item shown before the call to the item shown after it.
        /// </summary>
        public void NavigateToParent()
        {
            var from = m_pathItem?.Item;
            NavigateToParentInt();
            AddToForwardBackwardActions(new MoveAction(from, m_pathItem?.Item, MoveAction.Direction.Up));
        }

        private void NavigateToParentInt()
        {
            if (m_path.Count > 1)
            {
                m_path.Pop();
                SetCurrentItem();
            }
        }

        public bool CanNavigateToParent()
        {
            return m_path.Count > 1;
        }

        /// <summary>
        /// Both histories keep at most MaxHistory entries; pushing past that drops the oldest.
        /// </summary>
        private LimitedStack<MoveAction> m_backList = new LimitedStack<MoveAction>(MaxHistory);
        private LimitedStack<MoveAction> m_forwardList = new LimitedStack<MoveAction>(MaxHistory);

        /// <summary>
        /// A new move first discards forward entries equal to it, so redoing a step by hand
        /// consumes that forward step. For example, stepping back from B to A puts Down A→B on the
        /// forward list; opening B again pops it. The move then goes onto the back list unless it
        /// equals the current top.
        /// </summary>
        private void AddToForwardBackwardActions(MoveAction currentMove)
        {
            if (currentMove == null)
                return;

            while (m_forwardList.TryPeek(out var forwardMove) && currentMove.Equals(forwardMove))
            {
                m_forwardList.Pop();
            }

            m_backList.DistinctPush(currentMove);
        }

        private object m_lockObj = new object();
        
        private bool m_inUpdateFolderInfo = false;

        /// <summary>
        /// Runs on a pool thread. The lock makes concurrent calls wait, and HasInfo is checked
        /// again because an earlier call may already have loaded it. The display update is posted
        /// to the window and applied only if the path still shows this folder, so a slow load
        /// cannot overwrite a newer path. Exceptions are logged, not rethrown.
        /// </summary>
        private void UpdateFolderInfo(FolderItem item)
        {
            lock (m_lockObj)
            {
                if (!m_inUpdateFolderInfo)
                {
                    try
                    {
                        m_inUpdateFolderInfo = true;

                        if (!item.HasInfo)
                            item.UpdateInfo(false);

                        Window.InvokeAsync(() =>
                        {
                            if (m_pathItem.Item == item)
                                m_pathItem.DisplayPath = item.DisplayPath;
                        });
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                    }
                    finally
                    {
                        m_inUpdateFolderInfo = false;
                    }
                }
            }
        }
        public void UpdateAllowedActions(ViewActions actions, AllowedActionFlags flags)
        {
        }

        /// <summary>
        /// If replaying fails or throws, the whole back history is dropped.
        /// </summary>
        public void MoveBackward()
        {
            if (!CanMoveBackward())
                return;
            try
            {
                var res = MoveBackwardInt();

                if (!res)
                {
                    m_backList.Clear();
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                m_backList.Clear();
            }
        }

        /// <summary>
        /// The entry is popped before any check, so a failed replay still consumes it. A Down move
        /// is undone by going to the parent, which requires a non-root path. An Up move is undone
        /// by pushing its From item again, and returns false if that item has been collected. These
        /// internal moves do not record history; the entry itself moves to the forward list.
        /// </summary>
        private bool MoveBackwardInt()
        {
            if (!m_backList.TryPop(out var currentMove) || !(currentMove?.From?.TryGetTarget(out var splitItem) ?? false))
                return false;

            if (currentMove.MoveDirection == MoveAction.Direction.Down && CanNavigateToParent())
            {
                NavigateToParentInt();
            }
            else if (currentMove.MoveDirection == MoveAction.Direction.Up)
            {
                NavigateToChildInt(splitItem);
            }
            else
            {
                return false;
            }

            m_forwardList.Push(currentMove);
            return true;
        }

        public bool CanMoveBackward()
        {
            return m_backList.Count > 0;
        }

        /// <summary>
        /// Mirrors MoveBackward: if replaying fails or throws, the forward history is cleared.
        /// </summary>
        public void MoveForward()
        {
            if (!CanMoveForward())
                return;
            try
            {
                var res = MoveForwardInt();

                if (!res)
                {
                    m_forwardList.Clear();
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                m_forwardList.Clear();
            }
        }

        /// <summary>
        /// Mirrors MoveBackwardInt, using To. An Up move is replayed by going to the parent, and a
        /// Down move by pushing its To item.
        /// </summary>
        private bool MoveForwardInt()
        {
            if (!m_forwardList.TryPop(out var currentMove) || !(currentMove?.To?.TryGetTarget(out var splitItem) ?? false))
                return false;

            if (currentMove.MoveDirection == MoveAction.Direction.Up && CanNavigateToParent())
            {
                NavigateToParentInt();
            }
            else if (currentMove.MoveDirection == MoveAction.Direction.Down)
            {
                NavigateToChildInt(splitItem);
            }
            else
            {
                return false;
            }

            m_backList.Push(currentMove);
            return true;
        }

        public bool CanMoveForward()
        {
            return m_forwardList.Count > 0;
        }

        /// <summary>
        /// A stack on a linked list whose first node is the top. Push trims from the tail, so with
        /// a limit of 20 the twenty-first push drops the oldest entry.
        /// </summary>
        internal class LimitedStack<T>
        {
            private readonly int _limit;
            private readonly LinkedList<T> _list;

            public LimitedStack(int limit)
            {
                if (limit <= 0)
                    throw new ArgumentException("Limit must be greater than 0", nameof(limit));

                _limit = limit;
                _list = new LinkedList<T>();
            }

            private int Limit => _limit;

            private LinkedList<T> List => _list;

            public int Count => List.Count;

            public void Clear() => List.Clear();

            public bool Contains(T item) => List.Contains(item);

            public T[] ToArray => List.ToArray();

            public T Peek()
            {
                if (List.Count <= 0)
                    throw new InvalidOperationException();

                return List.First();
            }

            /// <summary>
            /// Yields default(T) when empty.
            /// </summary>
            public bool TryPeek(out T result)
            {
                result = List.FirstOrDefault();
                return List.Count > 0;
            }


            public T Pop()
            {
                if (List.Count <= 0)
                    throw new InvalidOperationException();

                T tmp = List.First();
                // LinkedList.Remove(T) searches from the head, so it removes the node just read.
                List.Remove(tmp);

                return tmp;
            }

            public bool TryPop(out T result)
            {
                result = default(T);
                if (List.Count > 0)
                {
                    result = Pop();
                    return true;
                }

                return false;
            }

            public void Push(T newValue)
            {
                List.AddFirst(newValue);

                while (List.Count > Limit)
                    List.RemoveLast();
            }

            /// <summary>
            /// If the top is non-null, the value is pushed unless it equals the top; a null value
            /// is pushed. If the list is empty or its top is null, only a non-null value is pushed.
            /// </summary>
            public void DistinctPush(T newValue)
            {
                T current = List.FirstOrDefault();

                if (current != null)
                {
                    if (newValue == null || !newValue.Equals(current))
                    {
                        Push(newValue);
                    }
                }
                else if (newValue != null)
                {
                    Push(newValue);
                }
            }
        }

        private const int MaxHistory = 20;

        /// <summary>
        /// Holds its items through weak references, so the history does not keep them alive; once
        /// either target is collected, replay fails and Equals reports inequality.
        /// </summary>
        internal class MoveAction
        {
            private readonly WeakReference<BaseItem> _from;
            private readonly WeakReference<BaseItem> _to;
            private readonly Direction _direction;
            public MoveAction(BaseItem from, BaseItem to, Direction dir)
            {
                _from = new WeakReference<BaseItem>(from);
                _to = new WeakReference<BaseItem>(to);
                _direction = dir;
            }

            public WeakReference<BaseItem> From => _from;

            public WeakReference<BaseItem> To => _to;

            public Direction MoveDirection => _direction;

            /// <summary>
            /// XORs the direction's hash with the ids of whichever targets are still alive and have
            /// an id; equal actions share the same items and so the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                var code = MoveDirection.GetHashCode();

                if ((From?.TryGetTarget(out var fr) ?? false) && fr.Id != null)
                    code ^= fr.Id.GetHashCode();

                if ((To?.TryGetTarget(out var t) ?? false) && t.Id != null)
                    code ^= t.Id.GetHashCode();

                return code;
            }

            /// <summary>
            /// True for the same instance, or when both actions have live targets, the same
            /// direction, and From and To compared with ==.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (ReferenceEquals(this, obj))
                    return true;

                if (!(From?.TryGetTarget(out var fr) ?? false))
                    return false;

                if (!(To?.TryGetTarget(out var t) ?? false))
                    return false;

                if (obj is MoveAction other && other.MoveDirection == MoveDirection)
                {
                    if ((other.From?.TryGetTarget(out var ofr) ?? false) && (other.To?.TryGetTarget(out var ot) ?? false))
                    {
                        if (ofr == fr && ot == t)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            public enum Direction { Up, Down }
        }

        /// <summary>
        /// disposedValue makes repeated calls detach the handlers only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    WeakEventManager<SystemConnection, EventArgs>.RemoveHandler(Root.Connection, "CachesDropped", ConnectionCachesDropped);

                    if (Window is IParentWindowEx exWindow)
                    {
                        WeakEventManager<IParentWindowEx, EventArgs>.RemoveHandler(exWindow, nameof(IParentWindowEx.FSActivated), UpdateToolbarActions);
                        WeakEventManager<IParentWindowEx, EventArgs>.RemoveHandler(exWindow, nameof(IParentWindowEx.FSDeactivated), UpdateToolbarActions);
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        private bool disposedValue = false;
    }
}
