/*
 * Wraps one DMS connection as a view model: it forwards the connection's events (item
 * notifications, session start and loss, quota, configuration) to its own events, and it turns
 * server entries into item objects. It keeps three caches under one sync object: live items by id,
 * held weakly; child lists per parent; and field data. Edit calls are forwarded to the connection
 * and then refresh the affected entries. Refreshes can be held back with RequestDelayedUpdates and
 * are replayed when the last hold ends. Each new session starts connection plugins on a background
 * thread and completes PluginLoadingTask; session loss unloads them and replaces that task. A
 * static observable collection lists the connections registered through RegisterRoot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TorroNix.Collections;
using TorroNix.Config;
using TorroNix.FileView.Models;
using TorroNix.Notifications;
using TorroNix.SystemItems;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Views;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using Newtonsoft.Json;

namespace TorroNix
{
	/// <summary>
	/// SyncObject guards the item cache, the field cache, the child-list cache and the
	/// delayed-update state. The plugin fields use m_pluginLock instead, and the field-data cache
	/// locks on its own dictionary.
	/// </summary>
	internal class SystemConnection : ViewModelBase, IBgProgressCommunication, IDisposable
	{
		public delegate void ObjectFetchCompleted(object obj);
		public delegate void ObjectFetchFailed(Exception ex);

		/// <summary>
		/// Each of the four fetchers turns an array of ids into results through the content
		/// connection. PerformDisconnect aborts all of them.
		/// </summary>
		private BackgroundFileFetcher m_fileInfoFetcher;
		private BackgroundFolderFetcher m_folderInfoFetcher;
		private BackgroundFieldFetcher m_fieldInfoFetcher;
		private BackgroundFileSystemFetcher m_fileSystemEntryFetcher;
		private FieldRootItem m_fieldRootItem;
		private CheckoutsRootItem m_checkoutsRootItem;
		/// <summary>
		/// Set when LoadPlugins runs while SuspendPluginLoad is true. Clearing the suspension later
		/// runs the skipped load once.
		/// </summary>
		private bool m_pluginLoadSuspended;
		private bool m_suspendPluginLoad;
		private FavoritesRootItem m_favoritesRootItem;
		private Favorites m_favorites;
		private RecentEditsRootItem m_recentEditsRootItem;
		private RecentEdits m_recentEdits;
		private bool m_lastConnectFailed;
		/// <summary>
		/// Nesting depth of RequestDelayedUpdates holds. While it is above zero, UpdateItems and
		/// UpdateCache queue their ids in the two sets below instead of refreshing at once.
		/// </summary>
		private int m_delayedUpdates;

		/// <summary>
		/// Shared by all instances. RegisterRoot and UnregisterRoot change it under a lock on the
		/// collection itself, and Connections copies it under the same lock.
		/// </summary>
		private static ObservableCollection<SystemConnection> m_connections = new ObservableCollection<SystemConnection>();

		/// <summary>
		/// Replaced by a new GUID in the constructor. Plugin instance ids are built from this
		/// value.
		/// </summary>
		private string m_id = string.Empty;
		private DMSConnection m_connection;
		private BaseItem m_item;
		private bool m_diskQuotaInformationShown;
		/// <summary>
		/// Lets one GetItems fetch run at a time, but a caller waits at most 500 ms. After that it
		/// proceeds without the semaphore and does not release it.
		/// </summary>
		private SemaphoreSlim m_getItemsLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// True while ConfirmTwoFactor runs, so that a TwoFactorAuthRequired raised during
		/// confirmation opens no second prompt.
		/// </summary>
		private bool m_inInitTwoFactor;
		private Thread m_loadThread;
		private object m_syncObject = new object();
		/// <summary>
		/// Item ids queued while updates are delayed. ReleaseLock drains them through
		/// UpdateItemsDirect.
		/// </summary>
		private HashSet<string> m_delayedItemUpdates = new HashSet<string>();
		/// <summary>
		/// Parent ids queued while updates are delayed. ReleaseLock drains them through
		/// UpdateCacheDirect.
		/// </summary>
		private HashSet<string> m_delayedCacheUpdates = new HashSet<string>();

		/// <summary>
		/// Child lists per parent id. ReturnChildItems counts the collections handed out for a list
		/// and calls Release when the last one is released.
		/// </summary>
		private ItemCache Cache { get; } = new ItemCache();

		/// <summary>
		/// Items are held weakly so that items no view still uses can be collected. The constructor
		/// and ClearCachesInt re-seed it with the four fixed root items, which this class also
		/// holds strongly in fields.
		/// </summary>
		private Dictionary<string, WeakReference<BaseItem>> m_itemCache =
			new Dictionary<string, WeakReference<BaseItem>>();

		/// <summary>
		/// MetaField results by id. The field fetcher fills it, GetFieldAsync reads it, and item
		/// notifications drop the ids they invalidate.
		/// </summary>
		private Dictionary<string, MetaField> m_fieldCache = new Dictionary<string, MetaField>();
		/// <summary>
		/// Every value of the Credential enum. GetCredentials returns it in its fallback branch.
		/// </summary>
		private Credential[] m_allCredentials = ((Credential[])Enum.GetValues(typeof(Credential))).Cast<Credential>().ToArray();
		/// <summary>
		/// MetadataField wrappers made on demand by GetField. Code touching it locks the
		/// dictionary, not SyncObject.
		/// </summary>
		private Dictionary<string, MetadataField> m_fieldDataCache = new Dictionary<string, MetadataField>();

		public GlobalSettingsState GlobalSettingsState { get; set; } = GlobalSettingsState.UserCandidateForGlobalSettings;

		public List<string> UriAliases { get; } = new List<string>();

		/// <summary>
		/// Builds the fetchers and the root items, seeds the item cache, and picks the root item
		/// class from the connection type. Then it subscribes to conn's events. Because conn holds
		/// those handlers, it keeps this instance reachable.
		/// </summary>
		public SystemConnection(DMSConnection conn)
		{
			m_id = System.Guid.NewGuid().ToString();

			m_favorites = new Favorites(this);
			m_recentEdits = new RecentEdits(this);
			m_fileInfoFetcher = new BackgroundFileFetcher(this);
			m_folderInfoFetcher = new BackgroundFolderFetcher(this);
			m_fieldInfoFetcher = new BackgroundFieldFetcher(this);
			m_fileSystemEntryFetcher = new BackgroundFileSystemFetcher(this);

			m_fieldRootItem = new FieldRootItem(this);
			m_checkoutsRootItem = new CheckoutsRootItem(this);
			m_favoritesRootItem = new FavoritesRootItem(this);
			m_recentEditsRootItem = new RecentEditsRootItem(this);
			m_itemCache[FieldRootItem.Id] = new WeakReference<BaseItem>(FieldRootItem);
			m_itemCache[CheckoutsRootItem.Id] = new WeakReference<BaseItem>(CheckoutsRootItem);
			m_itemCache[FavoritesRootItem.Id] = new WeakReference<BaseItem>(FavoritesRootItem);
			m_itemCache[RecentEditsRootItem.Id] = new WeakReference<BaseItem>(RecentEditsRootItem);

			m_connection = conn;
			// The cloud root is chosen only for connections that are also ServerConnection,
			// because IsCloudConnection is checked inside the server branch.
			if (!IsServerConnection)
			{
				m_item = new PACItem(this);
			}
			else if (IsCloudConnection)
			{
				m_item = new CloudItem(this);
			}
			else
			{
				m_item = new ServerItem(this);
			}

			conn.ConnectionStatusChanged += (s, a) => OnConnectionStatusChanged();
			// Ids from one notification batch go into sets, so each id is refreshed once per
			// batch. For example, three Added notifications under folder P cause one
			// UpdateCacheDirect(P) and one item refresh of P.
			conn.ItemNotifications += (s, a) =>
			{
				HashSet<string> parentItems = new HashSet<string>();
				HashSet<string> invalidates = new HashSet<string>();
				HashSet<string> invalidateCredentials = new HashSet<string>();
				foreach (DMSItemNotification n in a.Notifications)
				{
					switch (n.Type)
					{
						case DMSItemNotification.NotificationType.Added:
							parentItems.Add(n.ParentId);
							invalidates.Add(n.ParentId);
							break;
						// A copy can change the path elements of items already in memory, so every
						// live FileSystemEntryItem checks the copied id against its own path.
						case DMSItemNotification.NotificationType.Copied:
							parentItems.Add(n.ParentId);
							invalidates.Add(n.ParentId);
							invalidates.Add(n.ItemId);
							lock (SyncObject)
							{
								foreach (var wRef in m_itemCache.Values)
								{
									if (wRef.TryGetTarget(out var v))
									{
										if (v is FileSystemEntryItem fsi)
										{
											fsi.CheckPathElementChange(n.ItemId);
										}
									}
								}
							}

							break;
						case DMSItemNotification.NotificationType.Destroyed:
							// Destroying the root id updates the connection's registration instead
							// of invalidating a single item.
							if (n.ItemId == Constants.RootId)
							{
								ConnectionManager.UpdateConnection(this);
							}
							else
							{
								invalidates.Add(n.ItemId);
							}
							break;
						case DMSItemNotification.NotificationType.PermanentLockAdded:
							invalidates.Add(n.ItemId);
							break;
						// Removing a permanent lock only refreshes the credentials of cached items
						// whose parent chain holds the id; the entry itself is not reloaded.
						case DMSItemNotification.NotificationType.PermanentLockDeleted:
							invalidateCredentials.Add(n.ItemId);
							break;
					}
				}
				
				// Uses the direct path, so these refreshes run even while updates are delayed. The
				// ids also leave the field cache, so the next GetFieldAsync fetches them again.
				if (invalidates.Count > 0)
				{
					UpdateItemsDirect(invalidates.ToArray());
					lock (SyncObject)
					{
						foreach (var i in invalidates.ToArray())
						{
							if (m_fieldCache.ContainsKey(i))
							{
								m_fieldCache.Remove(i);
							}
						}
					}
				}

				// Parent child lists are rebuilt after the item entries are updated.
				foreach (var p in parentItems)
				{
					UpdateCacheDirect(p);
				}

				if (invalidateCredentials.Count > 0)
				{
					UpdateCredentials(invalidateCredentials);
				}

				// Subscribers get the batch only after the caches above have been refreshed.
				ItemNotifications?.Raise(this, a);
			};

			// Caches from the previous session are cleared before plugins load, then the root view
			// is told to rebuild.
			conn.NewSession += (s, a) =>
			{
				ClearCachesInt();
				LoadPlugins();
				RootItem.OnStructureChanged();

				// Updates the connection's registration when ConnectionManager does not know it
				// yet or knows it only as temporary.
				if (!ConnectionManager.HasConnectionId(this) || ConnectionManager.IsTemporary(this))
				{
					ConnectionManager.UpdateConnection(this);
				}

				NewSession?.Invoke(this, EventArgs.Empty);

				// Push notifications are woken only when plugin loading ends with true.
				// LoadPlugins reports false when the connection is not connected.
				PluginLoadingTask.ContinueWith(b =>
				{
					if (b.Result)
					{
						// wakeup
						PushNotificationManager.Instance.WakeUp();
					}
				});

				// A server or cloud session sets Helper.NewPACAllowed to true.
				if (IsServerConnection || IsCloudConnection)
				{
					Helper.NewPACAllowed = true;
				}
			};

			conn.PerformReconnect += (s, a) =>
			{
				Connect(false, false);
			};

			// The order is: caches cleared, plugins unloaded, subscribers told, then a new
			// completion source. Code that awaits PluginLoadingTask afterwards therefore waits for
			// the next session's load, not the old result.
			conn.SessionLost += (s, a) =>
			{
				ClearCachesInt();
				UnloadPlugins();
				RootItem.OnStructureChanged();
				// plugins were unloaded => create new load completion source
				SessionLost?.Invoke(this, a);
				m_pluginsLoadedSource = new TaskCompletionSource<bool>();
				FileSystemViewHelper.CleanupConnection(this);
			};

			// Quota information is forwarded once per instance. The flag is set only when a
			// handler exists, so information that arrives before anyone subscribes does not count
			// as shown.
			conn.DiskQuotaInformation += (s, a) =>
			{
				if (!m_diskQuotaInformationShown)
				{
					m_diskQuotaInformationShown = DiskQuotaInformation != null; DiskQuotaInformation?.Invoke(this, a);
				}
			};

			conn.DMSInformation += (s, a) =>
			{
				DMSInformation?.Invoke(this, a);
			};

			conn.ServerConfigurationChanged += (s, a) =>
			{
				ServerConfigurationChanged?.Invoke(this, a);
			};

			conn.MailConfigurationChanged += (s, a) =>
			{
				MailConfigurationChanged?.Invoke(this, a);
			};

			conn.TwoFactorAuthRequired += TwoFactorAuthRequired;

			// On application exit the connection is closed directly, without the plugin veto or
			// the Disconnecting event that Disconnect uses.
			System.Windows.Forms.Application.ApplicationExit += (s, a) => PerformDisconnect(false);
		}

		public event EventHandler<SessionLostEventArgs> SessionLost;

		/// <summary>
		/// Fires if a new connection is established
		/// </summary>
		public event EventHandler NewSession;

		/// <summary>
		/// Provides a way to cancel the connection teardown
		/// </summary>
		public event CancelEventHandler Disconnecting;

		public event EventHandler ConnectionStatusChanged;

		/// <summary>
		/// Occurs whenever the server configuration of this connection changed
		/// </summary>
		public event EventHandler ServerConfigurationChanged;

		/// <summary>
		/// Occurs whenever the mail configuration of this connection changed
		/// </summary>
		public event EventHandler MailConfigurationChanged;

		public event EventHandler<DMSItemNotificationEventArgs> ItemNotifications;

		public event EventHandler<DMSDiskQuotaNotificationArgs> DiskQuotaInformation;

		public event EventHandler<DMSStringEventArgs> DMSInformation;

		public event EventHandler<DataEventArgs<BaseItem>> FolderAccessDenied;

		public event EventHandler CachesDropped;

		public static event EventHandler<DataEventArgs<BaseItem>> RootItemAdded;
		public static event EventHandler<DataEventArgs<BaseItem>> RootItemRemoved;

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while connections are
		/// added or removed.
		/// </summary>
		public static SystemConnection[] Connections
		{
			get
			{
				lock (m_connections)
				{
					return m_connections.ToArray();
				}
			}
		}

		public static ObservableCollection<SystemConnection> ConnectionList => m_connections;

		#region IDisposable Support

		/// <summary>
		/// The finalizer passes false, so UnregisterRoot runs only on an explicit Dispose.
		/// </summary>
		~SystemConnection()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				UnregisterRoot();
			}
		}

		#endregion

		public string Id => m_id;

		public Task<FileVersionData> GetFileAsync(string id) => m_fileInfoFetcher.Get(id);
		public Task<FolderInfo> GetFolderAsync(string id) => m_folderInfoFetcher.Get(id);
		/// <summary>
		/// Inside SyncedTask it returns null when disconnected, and a cached MetaField unless force
		/// is set. Otherwise it returns the fetcher's task, which also stores the result in
		/// m_fieldCache.
		/// </summary>
		public Task<MetaField> GetFieldAsync(string id, bool force = false)
		=> 	SyncedTask<MetaField>(() =>
			{
				TaskCompletionSource<MetaField> t = new TaskCompletionSource<MetaField>();
				if (!Connected)
				{
					t.SetResult(null);
					return t.Task;
				}

				if (!force && m_fieldCache.ContainsKey(id))
				{
					return Task.FromResult<MetaField>(m_fieldCache[id]);
				}

				return m_fieldInfoFetcher.Get(id);
			});

		/// <summary>
		/// Tries the sync lock for 100 ms and runs func inline. If the lock is busy, func runs on
		/// the thread pool under a blocking lock, so the caller does not block. Only the creation
		/// of the task is locked; the returned task may finish after the lock is released.
		/// </summary>
		private Task<T> SyncedTask<T>(Func<Task<T>> func)
		{
			if (Monitor.TryEnter(SyncObject, TimeSpan.FromMilliseconds(100)))
			{
				try
				{
					return func();
				}
				finally
				{
					Monitor.Exit(SyncObject);
				}
			}
			else
			{
				return Task.Run<Task<T>>(() =>
				{
					lock (SyncObject)
					{
						return func();
					}
				}).Unwrap();
			}
		}

		/// <summary>
		/// An empty id or the root id faults the task with NotImplementedException, whereas GetItem
		/// returns RootItem for those. When disconnected the result is null. A live cached item
		/// completes at once; anything else goes to the file-system fetcher.
		/// </summary>
		public Task<BaseItem> GetItemAsync(string id)
		{
			TaskCompletionSource<BaseItem> t = new TaskCompletionSource<BaseItem>();
			if (string.IsNullOrEmpty(id) || id == Constants.RootId)
			{
				t.SetException(new NotImplementedException());
				return t.Task;
			}

			lock (SyncObject)
			{
				if (!Connected)
				{
					t.SetResult(null);
					return t.Task;
				}

				BaseItem item = null;
				if (m_itemCache.ContainsKey(id))
				{
					m_itemCache[id].TryGetTarget(out item);
				}

				if (item != null)
				{
					t.SetResult(item);
					return t.Task;
				}

				return m_fileSystemEntryFetcher.Get(id);
			}
		}

		public FieldRootItem FieldRootItem => m_fieldRootItem;
		public CheckoutsRootItem CheckoutsRootItem => m_checkoutsRootItem;

		/// <summary>
		/// Turning the suspension off resumes a load that was skipped while it was on. Setting the
		/// same value again does nothing.
		/// </summary>
		public bool SuspendPluginLoad
		{
			get => m_suspendPluginLoad;
			set
			{
				if (value != m_suspendPluginLoad)
				{
					m_suspendPluginLoad = value;
					if (!m_suspendPluginLoad && m_pluginLoadSuspended)
					{
						m_pluginLoadSuspended = false;
						LoadPlugins();
					}
				}
			}
		}

		public FavoritesRootItem FavoritesRootItem => m_favoritesRootItem;

		public Favorites Favorites => m_favorites;
		public RecentEditsRootItem RecentEditsRootItem => m_recentEditsRootItem;
		public RecentEdits RecentEdits => m_recentEdits;

		public ConnectionConfiguration Configuration => m_connection.Configuration;
		public MailConnectionConfiguration MailConfiguration => m_connection.MailConfiguration;
		private Credential[] AllCredentials => m_allCredentials;

		/// <summary>
		/// True for any status except Disconnected.
		/// </summary>
		public bool Connected => Status != ConnectionStatus.Disconnected;

		/// <summary>
		/// The setter raises the property change and the full status change even when the value is
		/// unchanged.
		/// </summary>
		public bool LastConnectFailed
		{
			get => m_lastConnectFailed;
			set
			{
				m_lastConnectFailed = value;
				RaisePropertyChanged(() => LastConnectFailed);
				OnConnectionStatusChanged();
			}
		}

		public string LastConnectFailedMessage { get => GetProperty(() => LastConnectFailedMessage); set => SetProperty(() => LastConnectFailedMessage, value); }

		/// <summary>
		/// In simple mode no window is passed, so no app window is started for the login.
		/// </summary>
		public bool Connect(bool byAutoConnect = false, bool checkIfCanShowCredDialog = true, bool simpleMode = false)
		{
			return ConnectInt(simpleMode ? null : WindowManager.Instance.GetOrStartAppWindow(), byAutoConnect, checkIfCanShowCredDialog, simpleMode);
		}

		public bool Connect(IParentWindow pwin, bool checkIfCanShowCredDialog = true, bool byAutoConnect = false, bool supressLoginFailed = false)
		{
			return ConnectInt(pwin, byAutoConnect, checkIfCanShowCredDialog, false, supressLoginFailed);
		}

		/// <summary>
		/// Retries taking the sync lock until a login attempt runs or the calling thread's
		/// dispatcher is gone. It returns true only when PerformLogin returns true, or when the
		/// connection is already up.
		/// </summary>
		private bool ConnectInt(IParentWindow pwin, bool byAutoConnect = false, bool checkIfCanShowCredDialog = true, bool simpleMode = false, bool supressLoginFailed = false)
		{
			// Static counter over all instances. PerformsConnect is true while any connect attempt
			// is running.
			Interlocked.Increment(ref m_numConnecting);
			Connecting = true;
			try
			{
				// if pwin is null try to make one min main wpf window or a winforms mainwin
				if (checkIfCanShowCredDialog && pwin is null)
				{
					pwin = WindowManager.Instance.GetAppWindow();
				}

				while (true)
				{
					// On the thread that owns pwin it waits only 500 ms, then pumps the dispatcher
					// and tries again, so queued work can run while another thread holds the lock.
					// Other threads wait without limit.
					if (Monitor.TryEnter(SyncObject, pwin != null && !pwin.InvokeRequired ? 500 : Timeout.Infinite))
					{
						try
						{
							LastConnectFailed = false;
							LastConnectFailedMessage = null;
							if (Connected)
							{
								return true;
							}

							// With this check, the UI can stay inactive without showing the dialog that cannot be used.
							if (checkIfCanShowCredDialog && pwin is ParentWindowEx pwex)
							{
								// Ensure that this thread has the proper "ownership" over the ParentWindowEx window
								if (pwex.InvokeRequired)
								{
									if (pwex.Invoke(() => !pwex.Visible || !pwex.CanFocus))
										return false;
								}
								else
								{
									if (!pwex.Visible || !pwex.CanFocus)
										return false;
								}
							}

							// PerformLogin may change byAutoConnect through ref. The check below
							// reads the changed value, so a failed automatic login does not set
							// LastConnectFailed.
							bool? ret = LoginHandling.PerformLogin(pwin, m_connection, simpleMode, ref byAutoConnect, supressLoginFailed, out string msg);
							LastConnectFailedMessage = msg;
							if (ret == false && !byAutoConnect)
							{
								LastConnectFailed = true;
							}

							// After a successful login, the saved UI state for the server user id
							// is loaded on the thread pool.
							if (ret == true)
							{
								Task.Run(() =>
								{
									// load last state
									if (!string.IsNullOrEmpty(m_connection?.ServerUserId))
									{
										UIStateHelper.GetState(m_connection?.ServerUserId);
									}
								});
							}

							return ret == true;
						}
						finally
						{
							Monitor.Exit(SyncObject);
						}
					}

					// A thread with no dispatcher, or one that is shutting down, gives up instead
					// of looping.
					Dispatcher d = Dispatcher.FromThread(Thread.CurrentThread);
					if (d is null || d.HasShutdownStarted || d.HasShutdownFinished)
					{
						return false;
					}

					// An empty callback at Background priority only lets messages of higher
					// priority run before the next lock attempt.
					d.Invoke(DispatcherPriority.Background, (Action)(() =>
					{	// Just do nothing,but let the thread process the push notifications
					}));
				}
			}
			finally
			{
				Connecting = false;
				Interlocked.Decrement(ref m_numConnecting);
			}
		}

		/// <summary>
		/// Logs in with the given user name and password under a blocking lock, with no dispatcher
		/// pumping. Unlike ConnectInt, it does not reset LastConnectFailedMessage, and it loads the
		/// UI state by ConnectionId.
		/// </summary>
		public bool Connect(IParentWindow pwin, string username, string password)
		{
			Interlocked.Increment(ref m_numConnecting);
			Connecting = true;
			try
			{
				lock (SyncObject)
				{
					LastConnectFailed = false;
					if (Connected)
						return true;
					var login = new LoginHelper(m_connection,
						LoginHandling.GetSimpleLoginHandler(pwin, m_connection, username, password));
					bool? ret = login.PerformLogin(false, true);
					if (ret == false)
					{
						LastConnectFailed = true;
					}

					if (ret == true)
					{
						Task.Run(() =>
						{
							// load last state
							if (!string.IsNullOrEmpty(m_connection?.ConnectionId))
							{
								UIStateHelper.GetState(m_connection?.ConnectionId);
							}
						});
					}

					return ret == true;
				}
			}
			finally
			{
				Connecting = false;
				Interlocked.Decrement(ref m_numConnecting);
			}
		}

		public bool Connecting { get => GetProperty(() => Connecting); set => SetProperty(() => Connecting, value); }
		private static long m_numConnecting = 0;
		public static bool PerformsConnect => m_numConnecting > 0;

		/// <summary>
		/// Plugins may veto first, then Disconnecting subscribers may cancel; either gives false.
		/// Exceptions from PerformDisconnect are logged, the inner one if present, and reported as
		/// false. When not connected it returns true at once.
		/// </summary>
		public bool Disconnect()
		{
			if (Connected)
			{
				if (!PluginsClosingConnection())
				{
					return false;
				}

				var cea = new CancelEventArgs();
				Disconnecting?.Invoke(this, cea);
				if (cea.Cancel)
				{
					return false;
				}

				bool ret;
				try
				{
					ret = PerformDisconnect(false);
				}
				catch (Exception ex)
				{
					if (ex.InnerException != null)
					{
						ex = ex.InnerException;
					}

					Logging.WriteException(ex);
					ret = false;
				}

				return ret;
			}
			else
			{
				return true;
			}
		}

		/// <summary>
		/// Same veto steps as Disconnect, but the disconnect runs as a progress job whose window
		/// appears after 1000 ms. Errors are shown to the user, and the result stays false.
		/// </summary>
		public bool UIDisconnect(IParentWindow pwin, string status, string errMsg, bool dropCredentials)
		{
			if (Connected)
			{
				if (!PluginsClosingConnection())
				{
					return false;
				}

				var cea = new CancelEventArgs();
				Disconnecting?.Invoke(this, cea);
				if (cea.Cancel)
				{
					return false;
				}

				bool flag = false;
				try
				{
					ProgressWrapper.RunJob(pwin, status, pw => flag = PerformDisconnect(dropCredentials),
						ProgressWindow.Options.PopupAfter1000ms);
				}
				catch (Exception ex)
				{
					if (ex.InnerException != null)
					{
						ex = ex.InnerException;
					}

					Message.Error(pwin, ExceptionCode.E_CONNECTIONERROR, ex, null, tr._("{0} {1}", errMsg, ex.Unwrap().Message));
				}

				return flag;
			}

			return true;
		}

		public VersionInfo GetVersion(VersionItem item, bool withMetadata)
		{
			// Formats the version with three components, for example 1.2.3, which is the form the
			// connection's version calls use.
			return GetVersion(item.FileId, item.Version.ToString(3), withMetadata);
		}

		public string UploadNewFile(IProgressStatus progress, string parent, string name, FieldData[] metadata,
			FileSystemEditOptions opt = 0)
		{
			return UploadNewFile(progress, parent, name, name, metadata, opt);
		}

		/// <summary>
		/// The file is opened read-only and shared for reading. Open failures are rethrown as a new
		/// exception carrying the path and the original message. The stream is closed even when the
		/// upload throws.
		/// </summary>
		public string UploadNewFile(IProgressStatus progress, string parent, string srcName, string dstName,
			FieldData[] metadata = null, FileSystemEditOptions opt = 0)
		{
			FileStream fs;
			try
			{
				var fi = new FileInfo(srcName);
				fs = new FileStream(srcName, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception ex)
			{
				throw new Exception(tr._("Could not read file from disk '{0}'. {1}", srcName, ex.Message));
			}

			try
			{
				return UploadNewFile(progress, parent, fs, dstName, metadata, opt);
			}
			finally
			{
				fs.Close();
				fs = null;
			}
		}

		/// <summary>
		/// Same open and close steps as UploadNewFile, then the stream overload refreshes the
		/// file's item.
		/// </summary>
		public void UpdateFile(IProgressStatus progress, string fileId, string srcName, FileSystemEditOptions opt = 0)
		{
			FileStream fs;
			try
			{
				fs = new FileStream(srcName, FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			catch (Exception ex)
			{
				throw new Exception(tr._("Could not read file from disk '{0}'. {1}", srcName, ex.Message));
			}

			try
			{
				UpdateFile(progress, fileId, fs, opt);
			}
			finally
			{
                fs.Close();
				fs = null;
			}
		}

		public void RevertToVersion(IActionItem item, FileSystemEditOptions opt = 0)
		{
			RevertToVersion(item.FileId, item.Version.ToString(3), opt);
		}

		/// <summary>
		/// The child fetch runs on the thread pool. Only a caller that got the semaphore releases
		/// it.
		/// </summary>
		public async Task<IBaseItemCollection> GetItems(BaseItem parent, System.Type[] types, bool ignorePermissionDenied = false)
		{
			bool locked = await m_getItemsLock.WaitAsync(500);
			try
			{
				return await Task.Run(() => GetItemsInt(parent, types, ignorePermissionDenied));
			}
			finally
			{
				if (locked)
				{
					m_getItemsLock.Release();
				}
			}
        }

		/// <summary>
		/// Serves children from the per-parent cache and asks the server only for item types not
		/// cached yet. For example, with FileItem cached and FileItem plus FolderItem requested,
		/// only folder entries are fetched and appended. Then both types are marked as cached.
		/// </summary>
		private IBaseItemCollection GetItemsInt(BaseItem parent, System.Type[] types, bool ignorePermissionDenied)
		{
			CacheItems ci;

			Exception e = null;
			lock (SyncObject)
			{
				// Retrieve the cache state 
				ci = Cache.Get(parent.Id);
				// HasTypes true means every requested type is already present, so the list is
				// retained and returned without a server call.
				if (ci?.HasTypes(types) == true)
				{
					// everything is cached
					Cache.Retain(parent.Id, ci);
					return ReturnChildItems(ci, types);
				}

				if (ci == null)
				{
					ci = new CacheItems(parent);
				}

				// get missing types for the cache item
				Cache.Retain(parent.Id, ci);
				var missingTypes = new List<System.Type>();
				foreach (var t in types)
				{
					if (!ci.HasType(t))
					{
						missingTypes.Add(t);
					}
				}

				try
				{
					// When the missing types map to no entry flag, there is no server call; the
					// types are still marked as cached below.
					if (EntryTypes(missingTypes) != FileSystemEntryType.Invalid)
					{
						EntriesResult rs = ContentConnection.GetChildEntries(parent.Id,
							EntryTypes(missingTypes));

						// A null result or a denied permission drops the parent's cache entry and
						// marks the parent LoadFailed. Only a permission denial raises
						// FolderAccessDenied, and only when ignorePermissionDenied is false.
						if (rs == null)
						{
							parent.LoadFailed = true;
							Cache.Remove(parent.Id);
							return null;
						}

						if (rs.PermissionDenied)
						{
							if (!ignorePermissionDenied)
							{
								parent.LoadFailed = true;
								Cache.Remove(parent.Id);
								FolderAccessDenied?.Invoke(this, new DataEventArgs<BaseItem>(parent));
							}

							return null;
						}

						parent.LoadFailed = false;

						if (parent is ICredentialItem)
						{
							((ICredentialItem)parent).SetCredentials(rs.Credentials);
						}

						// Ids already in the list are skipped, so entries that a notification
						// handler inserted meanwhile are not added twice.
						var existing = new HashSet<string>(ci.Items.Select(a => a.Id));
						foreach (var fi in rs.Entries)
						{
							// avoid duplicates. e.g. if a new item is added to the cache by the notification handler
							if (!existing.Contains(fi.Id))
							{
								ci.Items.Add(GetOrCreateItem(fi));
								existing.Add(fi.Id);
							}
						}
					}

					foreach (var t in types)
					{
						ci.AddType(t);
					}

					return ReturnChildItems(ci, types);
				}
				catch (ThreadAbortException)
				{
					return null;
				}
				catch (Exception ex)
				{
					e = ex;
					parent.LoadFailed = true;
				}
			}

			// The error dialog is shown after the lock has been released.
			if (e != null)
			{
				Exception e2 = e.Unwrap();
				Message.InternalError(WindowManager.Instance.GetAppWindow(),
					ExceptionCode.E_INVALID_PARAMS, e2, null, e2.Message);
			}
			return null;
		}

		/// <summary>
		/// Each returned collection raises RefCnt. Its release callback lowers RefCnt under the
		/// lock and calls Cache.Release for the parent when the count reaches zero.
		/// </summary>
		private ChildItemCollection ReturnChildItems(CacheItems src, System.Type[] types)
		{
			src.RefCnt++;
			return new ChildItemCollection(src.Items, types, () =>
			{
				lock (SyncObject)
				{
					src.RefCnt--;
					if (src.RefCnt == 0)
					{
						Cache.Release(src.Parent.Id);
					}
				}
			});
		}

		/// <summary>
		/// Reuses a live cached item only if it is a FileSystemEntryItem; otherwise it creates a
		/// new item and replaces the cache entry. For entry types CreateItem does not map, the
		/// result is null.
		/// </summary>
		private FileSystemEntryItem GetOrCreateItem(FileSystemEntry fi)
		{
			lock (SyncObject)
			{
				BaseItem item;
				if (m_itemCache.ContainsKey(fi.Id) && m_itemCache[fi.Id].TryGetTarget(out item) &&
				    item is FileSystemEntryItem)
				{
					return item as FileSystemEntryItem;
				}
				else
				{
					var v = CreateItem(fi);
					m_itemCache[fi.Id] = new WeakReference<BaseItem>(v);
					return v;
				}
			}
		}

		/// <summary>
		/// Maps item classes by full name onto a flag set. An empty name or any other class that
		/// is no entry type adds nothing.
		/// </summary>
		private FileSystemEntryType EntryTypes(IEnumerable<System.Type> types)
		{
			// For example, FileItem and FolderLinkItem give Invalid | File | FolderLink.
			var o = FileSystemEntryType.Invalid;
			foreach (var t in types)
			{
				switch (t.FullName)
				{
					case "TorroNix.SystemItems.FileItem":
						o |= FileSystemEntryType.File;
						break;
					case "TorroNix.SystemItems.FolderItem":
						o |= FileSystemEntryType.Folder;
						break;
					case "TorroNix.SystemItems.FieldGroupItem":
						o |= FileSystemEntryType.FieldGroup;
						break;
					case "TorroNix.SystemItems.FieldItem":
						o |= FileSystemEntryType.Field;
						break;
					case "TorroNix.SystemItems.FileLinkItem":
						o |= FileSystemEntryType.FileLink;
						break;
					case "TorroNix.SystemItems.FolderLinkItem":
						o |= FileSystemEntryType.FolderLink;
						break;
					default:
						break;
				}
			}

			return o;
		}

		/// <summary>
		/// Calls UpdateCredentials on every live credential item whose ParentItemIds contain any of
		/// the given ids. The root item is handled separately, because it is matched only by
		/// Constants.RootId.
		/// </summary>
		public void UpdateCredentials(IEnumerable<string> objs)
		{
			lock (SyncObject)
			{
				foreach (var rItem in m_itemCache.Values)
				{
					BaseItem item;
					if (rItem.TryGetTarget(out item))
					{
						var e = item as ICredentialItem;
						if (e != null && objs.Any(a => e.ParentItemIds.Contains(a)))
						{
							e.UpdateCredentials();
						}
					}
				}

				if (objs.Contains(Constants.RootId))
				{
					var r = RootItem as ICredentialItem;
					if (r != null)
					{
						r.UpdateCredentials();
					}
				}
			}
		}

		/// <summary>
		/// An empty id or the root id returns RootItem. When disconnected it returns null. A cache
		/// miss loads the entry synchronously while holding the sync lock, creates the item and
		/// caches it. Lookup failures are logged and give null.
		/// </summary>
		public BaseItem GetItem(string id)
		{
			BaseItem item = null;
			if (string.IsNullOrEmpty(id) || id == Constants.RootId)
			{
				return RootItem;
			}

			if (!Connected)
			{
				return null;
			}

			lock (SyncObject)
			{
				if (m_itemCache.ContainsKey(id) && m_itemCache[id].TryGetTarget(out item) && item != null)
				{
					return item;
				}

				FileSystemEntry fi = null;
				try
				{
					fi = GetEntries(id).FirstOrDefault();
				}
				catch (Exception ex)
				{
					Logging.WriteError("Couldn't retrieve information for '" + id + "'", ex);
					return null;
				}

				if (fi == null)
				{
					Logging.WriteError("Couldn't retrieve information for '" + id + "'");
					return null;
				}

				item = CreateItem(fi);
				m_itemCache[id] = new WeakReference<BaseItem>(item);
				return item;
			}
		}

		/// <summary>
		/// Select is deferred, so GetOrCreateItem runs when the caller enumerates the result, after
		/// this try block has already returned.
		/// </summary>
		public IEnumerable<FileSystemEntryItem> GetFavorites(System.Type[] types)
		{
			try
			{
				var favorites = GetFavorites(EntryTypes(types));
				if (favorites is null)
				{
					return null;
				}

				return favorites.Select(e => GetOrCreateItem(e));
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				return null;
			}
		}

		public IEnumerable<string> GetUserNotificationFavorites()
		{
			try
			{
				var favorites = m_connection.GetUserNotificationFavorites();
				if (favorites is null)
				{
					return null;
				}

				return favorites;
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				return null;
			}
		}

		public IEnumerable<FileSystemEntryItem> GetRecentEdits()
		{
			try
			{
				var recentEdits = m_connection.GetRecentEdits();
				if (recentEdits is null)
				{
					return null;
				}

				return recentEdits.Select(e => GetOrCreateItem(e));
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				return null;
			}
		}

		/// <summary>
		/// Any failure of the version call counts as a null result and sets LoadFailed. LoadFailed
		/// is cleared only when the version items are built.
		/// </summary>
		public IEnumerable<VersionItem> GetVersions(BaseItem parent)
		{
			if (parent == null || string.IsNullOrEmpty(parent.Id))
			{
				return null;
			}

			var ret = new List<VersionItem>();
			try
			{
				if (!Connected)
				{
					parent.LoadFailed = true;
					return null;
				}

				IEnumerable<VersionInfo> vers = null;
				try
				{
					vers = GetVersions(new string[] { parent.Id }, false);
				}
				catch
				{
				}

				if (vers == null)
				{
					parent.LoadFailed = true;
					return null;
				}

				foreach (var i in vers)
				{
					ret.Add(new VersionItem(this, i, parent));
				}
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception ex)
			{
				parent.LoadFailed = true;
				Message.Error(WindowManager.Instance.GetAppWindow(), ExceptionCode.E_GET_VERSIONS, ex, null,
					ex.Unwrap().Message);
				return null;
			}

			parent.LoadFailed = false;
			return ret;
		}

		/// <summary>
		/// Async form of GetVersions with the same LoadFailed rules. It returns an array, built
		/// eagerly.
		/// </summary>
		public async Task<VersionItem[]> GetVersionsAsync(BaseItem parent)
		{
			if (parent == null || string.IsNullOrEmpty(parent.Id))
			{
				return null;
			}

			var ret = new List<VersionItem>();
			try
			{
				if (!Connected)
				{
					parent.LoadFailed = true;
					return null;
				}

				IEnumerable<VersionInfo> vers = null;
				try
				{
					vers = await GetVersionsAsync(new string[] { parent.Id }, false);
				}
				catch
				{
				}

				if (vers == null)
				{
					parent.LoadFailed = true;
					return null;
				}

				ret.AddRange(vers.Select(a => new VersionItem(this, a, parent)));
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception ex)
			{
				parent.LoadFailed = true;
				Message.Error(WindowManager.Instance.GetAppWindow(), ExceptionCode.E_GET_VERSIONS, ex, null,
					ex.Unwrap().Message);
				return null;
			}

			parent.LoadFailed = false;
			return ret.ToArray();
		}

		/// <summary>
		/// Wraps the single id in an array; see the array overload for how items are refreshed.
		/// </summary>
		public EntryLock AcquireLock(string item, bool noExceptions = false)
		{
			return AcquireLock(new string[] { item }, noExceptions);
		}

		/// <summary>
		/// Subscribes the handlers and raises RootItemAdded only on the first registration, so
		/// calling it twice adds nothing. RootItemAdded is raised with a null sender.
		/// </summary>
		public void RegisterRoot()
		{
			lock (m_connections)
			{
				if (!m_connections.Contains(this))
				{
					NewSession += SystemConnection_NewSession;
					ServerConfigurationChanged += SystemConnection_ServerConfigurationChanged;
					MailConfigurationChanged += SystemConnection_MailConfigurationChanged;
					m_connections.Add(this);
					RootItemAdded.Raise(null, new DataEventArgs<BaseItem>(RootItem));
				}
			}
		}

		/// <summary>
		/// Mirror of RegisterRoot. RootItemRemoved is raised before the connection leaves the list,
		/// and view helpers for this connection are cleaned up afterwards.
		/// </summary>
		private void UnregisterRoot()
		{
			lock (m_connections)
			{
				if (m_connections.Contains(this))
				{
					NewSession -= SystemConnection_NewSession;
					ServerConfigurationChanged -= SystemConnection_ServerConfigurationChanged;
					MailConfigurationChanged -= SystemConnection_MailConfigurationChanged;
					RootItemRemoved.Raise(this, new DataEventArgs<BaseItem>(RootItem));
					m_connections.Remove(this);
					FileSystemViewHelper.CleanupConnection(this);
				}
			}
		}

		/// <summary>
		/// Runs only for connected server or cloud connections. Client configuration is loaded only
		/// for the global-settings connection, and failures there are ignored. The language and
		/// add-in settings are then applied when the configuration grants the matching permissions.
		/// </summary>
		private void SystemConnection_NewSession(object sender, EventArgs e)
		{
			if (Connected)
			{
				if (IsServerConnection || IsCloudConnection)
				{
					ConnectionManager.UpdateLicenseState();
					try
					{
						if (ConnectionManager.IsGlobalSettingsConnection(this))
						{
							var sc = m_connection as ServerConnection;
							if (sc != null)
							{
								ConfigManager.Instance.LoadConfigurationString(sc.ClientConfiguration);
								ConnectionManager.UpdateLanguageSettings();
							}
						}
					}
					catch
					{
					}

					// update language setting per connection. 
					if (Configuration != null && Helper.HasPermission(Configuration, DMSConnection.CURRENT_LANGUAGE_UPDATE))
					{
						try
						{
							m_connection.UpdateCurrentLanguage(
								Helper.GetLanguageSettings().ClientLanguage);
						}
						catch (Exception ex)
						{
							Logging.WriteError("Couldn't update language", ex);
						}
					}

					// if no push is disabled
					if (Configuration != null &&
					    !Helper.HasPermission(Configuration, DMSConnection.NO_PUSH_SETTINGS))
					{
						if (Configuration.Configuration != null)
						{
							UpdateOfficeAddOnIni(Configuration.Configuration);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the server information again and pushes its configuration to the add-in settings.
		/// Any exception is ignored.
		/// </summary>
		private void SystemConnection_ServerConfigurationChanged(object sender, EventArgs e)
		{
			try
			{
				if (sender is SystemConnection sc)
				{
					if (sc.Connected)
					{
						var srvInfo = sc.GetServerInformations();
						if (srvInfo?.Configuration != null)
						{
							UpdateOfficeAddOnIni(srvInfo.Configuration.Configuration);
						}
					}
				}
			}
			catch
			{
			}
		}

		private void SystemConnection_MailConfigurationChanged(object sender, EventArgs e)
		{
			try
			{
				if (sender is SystemConnection sc)
				{
					if (sc.Connected)
					{
						var mailConf = sc.GetMailConfiguration();
					}
				}
			}
			catch
			{
			}
		}

		public void ConfigurationChanged()
		{
			UpdateOfficeAddOnIni(Configuration.Configuration);
		}

		/// <summary>
		/// Async void, so callers cannot await it. It first sends the push setting and one of two
		/// configuration keys; the anonymizing key wins over the property key. Then it waits for
		/// plugin loading and feeds each plugin's configuration into the collector, logging each
		/// plugin's failure separately.
		/// </summary>
		private async void UpdateOfficeAddOnIni(IDictionary<string, string> configuration)
		{
			try
			{
				var toUpdate =
					new Dictionary<string, string>();
				if (configuration != null && configuration.ContainsKey(Constants.AOIniPushSettings))
				{
					toUpdate.Add(Constants.AOIniPushSettings, configuration[Constants.AOIniPushSettings]);
				}

				if (configuration != null && configuration.ContainsKey(Constants.AOAnonymizing))
				{
					toUpdate.Add(Constants.AOAnonymizing, configuration[Constants.AOAnonymizing]);
				}
				else if (configuration != null && configuration.ContainsKey(Constants.AOPropIni))
				{
					toUpdate.Add(Constants.AOPropIni, configuration[Constants.AOPropIni]);
				}

				if (toUpdate.Count > 0)
				{
					UpdateCollector(toUpdate);
				}
			}
			catch (Exception ex)
			{
				Logging.WriteError(ex.Message);
			}

			// wait until all connection plugins have been loaded
			await PluginLoadingTask;

			foreach (var plugin in Plugins)
			{
				try
				{
					var cfg = await plugin.Addon.GetConfiguration();
					UpdateCollector(cfg);
				}
				catch (Exception ex)
				{
					Logging.WriteError(ex.Message);
				}
			}
		}

		/// <summary>
		/// A key with the first prefix is passed with that prefix removed and true; a key with only
		/// the second prefix is passed with its prefix removed and false. For example, prefix1 +
		/// "Save" passes "Save" and true. Other keys are ignored.
		/// </summary>
		private void UpdateCollector(IDictionary<string, string> configuration)
		{
			// Update the server actions collector for outlook items
			foreach (var key in configuration.Keys)
			{
				if(key.StartsWith(OutlookAddinSettingsCollector.c_ConfigKey_ActionsOutlookPrefix) is var isEnable && isEnable
					|| key.StartsWith(OutlookAddinSettingsCollector.c_ConfigKey_ActionsOfficePrefix) is var isHighlight && isHighlight)
				{
					OutlookAddinSettingsCollector.Instance.UpdateServerActions(this
															, key.Substring(isEnable ? OutlookAddinSettingsCollector.c_ConfigKey_ActionsOutlookPrefix.Length 
																					 : OutlookAddinSettingsCollector.c_ConfigKey_ActionsOfficePrefix.Length)
															, isEnable
															, configuration[key]);
				}
			}

		}

		/// <summary>
		/// Maps the exact entry flags to an item class. File with LinkTarget also becomes a
		/// FileItem; any other combination returns null.
		/// </summary>
		private FileSystemEntryItem CreateItem(FileSystemEntry fi)
		{
			switch (fi.Type)
			{
				case FileSystemEntryType.File:
					return new FileItem(this, fi);
				case FileSystemEntryType.File | FileSystemEntryType.LinkTarget:
					return new FileItem(this, fi);
				case FileSystemEntryType.Folder:
					return new FolderItem(this, fi);
				case FileSystemEntryType.Field:
					return new FieldItem(this, fi);
				case FileSystemEntryType.FieldGroup:
					return new FieldGroupItem(this, fi);
				case FileSystemEntryType.FileLink:
					return new FileLinkItem(this, fi);
				case FileSystemEntryType.FolderLink:
					return new FolderLinkItem(this, fi);
				default:
					return null;
			}
		}

		/// <summary>
		/// Each call deepens the hold, and the returned EntryLock runs ReleaseLock. For example,
		/// with two nested holds, UpdateItems("a") in between is queued, and "a" is refreshed once
		/// after both are released.
		/// </summary>
		public EntryLock RequestDelayedUpdates()
		{
			lock (SyncObject)
			{
				m_delayedUpdates++;
				return new EntryLock(true, new Action(ReleaseLock));
			}
		}

		/// <summary>
		/// When the depth returns to zero, queued item refreshes run before queued child-list
		/// refreshes, and both queues are emptied.
		/// </summary>
		private void ReleaseLock()
		{
			lock (SyncObject)
			{
				m_delayedUpdates--;
				if (m_delayedUpdates == 0)
				{
					if (m_delayedItemUpdates.Count > 0)
					{
						UpdateItemsDirect(m_delayedItemUpdates.ToArray());
						m_delayedItemUpdates.Clear();
					}

					if (m_delayedCacheUpdates.Count > 0)
					{
						foreach (string id in m_delayedCacheUpdates.ToArray())
							UpdateCacheDirect(id);
						m_delayedCacheUpdates.Clear();
					}
				}
			}
		}

		private object SyncObject => m_syncObject;

		/// <summary>
		/// Awaits each loaded plugin's flag. The first true value sets and saves the application
		/// setting and stops the loop.
		/// </summary>
		public async Task<bool> CheckHasDatev()
		{
			foreach (var plugin in m_plugins)
			{
				if (await plugin.Addon.HasDatev)
				{
					Properties.Settings.Default.DatevConnectAvailable = true;
					Properties.Settings.Default.Save();
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True when a child list exists for the parent, whatever types it holds.
		/// </summary>
		public bool HasCacheValues(BaseItem parent)
		{
			lock (SyncObject)
			{
				return Cache.Get(parent.Id) != null;
			}
		}

		public void DropCache(string item)
		{
			lock (SyncObject)
			{
				Cache.Remove(item);
			}
		}

		/// <summary>
		/// While updates are delayed, the parent id is queued; otherwise the child list is
		/// refreshed now.
		/// </summary>
		public void UpdateCache(string parentId)
		{
			lock (SyncObject)
			{
				if (m_delayedUpdates > 0)
				{
					m_delayedCacheUpdates.Add(parentId);
				}
				else
				{
					UpdateCacheDirect(parentId);
				}
			}
		}

		/// <summary>
		/// Reloads the cached child list of parentId for the types it holds. It removes children
		/// the server no longer lists, updates existing ones in place, and appends new ones. Then
		/// it checks link items whose source was removed. Parents without a cached list are
		/// skipped.
		/// </summary>
		private void UpdateCacheDirect(string parentId)
		{
			CacheItems ci;
			const bool bHasChanged = true;

			List<BaseItem> insertedItems = new List<BaseItem>();
			List<int> inserted = new List<int>();
			List<BaseItem> del_i = new List<BaseItem>();
			List<BaseItem> changes = new List<BaseItem>();

			lock (SyncObject)
			{
				// Removed from the queue because this refresh does the queued work now.
				m_delayedCacheUpdates.Remove(parentId);
				// abort if the item hasn't been cached
				ci = Cache.Get(parentId);
				if (ci is null)
				{
					return;
				}

				try
				{
					EntriesResult rs = GetEntries(parentId, EntryTypes(ci.Types));
					if (rs is null || rs.PermissionDenied)
					{
						return;
					}

					if (ci.Parent is ICredentialItem item)
					{
						item.SetCredentials(rs.Credentials);
					}

					// Dictionary.Add throws on a duplicate id in the server result. The catch
					// below then shows an error and leaves the list unchanged from that point.
					Dictionary<string, bool> set = new Dictionary<string, bool>();
					foreach (var d in rs.Entries)
					{
						set.Add(d.Id, true);
					}

					// Remove all items if they're deleted
					foreach (var i in ci.Items)
					{
						if (!set.ContainsKey(i.Id))
						{
							del_i.Add(i);
						}
					}

					// Removed children also lose their own child lists when they belong to this
					// parent. DropCache takes the same lock again, which Monitor allows on the
					// same thread.
					foreach (var d in del_i)
					{
						ci.Items.Remove(d);
						if (d.Parent != null)
						{
							if (d.Parent.Id == parentId)
							{
								DropCache(d.Id);
							}
						}
					}

					// update existant ones, calculate inserts
					int idx = int.MaxValue - rs.Entries.Length;
					foreach (var i in rs.Entries)
					{
						var itm = ci.Items.FirstOrDefault(a => a.Id == i.Id);
						if (itm != null)
						{
							bool bHasChanges = false;
							FileSystemEntryItem fsi = itm as FileSystemEntryItem;
							if (fsi != null)
							{
								// IgnorePropertyChanges is set while fields are assigned and
								// cleared after the lock check.
								fsi.IgnorePropertyChanges = true;
								if (fsi.ParentId != i.Parent)
								{
									fsi.ParentId = i.Parent;
									bHasChanges = true;
								}
							}

							if (bHasChanges || itm.Name != i.Name || itm.NumChildren != i.NumChildren ||
							    itm.NumContainers != i.NumContainers || itm.Timestamp != i.Timestamp)
							{
								itm.SetName(null, i.Name);
								itm.NumChildren = i.NumChildren;
								itm.NumContainers = i.NumContainers;
								itm.Timestamp = i.Timestamp;
								bHasChanges = true;
								itm.Update();
							}

							var lit = itm as ILockableItem;
							// When exactly one of the old and new lock is null, the item counts as
							// changed. When both exist, flags, owner and expiry are compared.
							if (lit != null && (lit.LockInfo != null || i.Lock != null))
							{
								if (lit.LockInfo != null && i.Lock != null)
								{
									if (bHasChanges || lit.LockInfo.Flags != i.Lock.Flags ||
									    lit.LockInfo.LockedBy != i.Lock.LockedBy ||
									    lit.LockInfo.Expires != i.Lock.Expires)
									{
										bHasChanges = true;
									}
								}
								else
								{
									bHasChanges |= bHasChanged;
								}
							}

							if (lit != null)
							{
								lit.LockInfo = i.Lock;
							}

							if (itm is FileSystemEntryItem i1)
							{
								i1.IgnorePropertyChanges = false;
							}

							if (bHasChanges)
							{
								changes.Add(itm);
							}
						}
						else
						{
							// New entries may reuse a live item from the item cache; its fields
							// are overwritten with the server values, and it is appended at the
							// end of the list.
							var fni = GetOrCreateItem(i);
							fni.IgnorePropertyChanges = true;
							if (fni.ParentId != i.Parent)
							{
								fni.ParentId = i.Parent;
							}

							fni.SetName(null, i.Name);
							fni.NumChildren = i.NumChildren;
							fni.NumContainers = i.NumContainers;
							fni.Timestamp = i.Timestamp;
							fni.LockInfo = i.Lock;
							fni.IgnorePropertyChanges = false;
							insertedItems.Add(fni);
							inserted.Add(idx);
							ci.Items.Add(fni);
							idx++;
						}
					}
				}
				catch (Exception ex)
				{
					Message.Error(WindowManager.Instance.GetAppWindow(), ExceptionCode.E_UNKNOWN, ex, null, ex.Unwrap().Message);
					return;
				}

				// The list is retained again after it has been changed.
				Cache.Retain(parentId, ci);

				// Update delayed Links, check for changed sources
				if (del_i.Count > 0)
				{
					var deleted_ids = new HashSet<string>(del_i.Select(a => a.Id));
					var linkItems = new List<ILinkItem>();
					foreach (var linkItem in m_itemCache.Values.Select(a =>
					{
						a.TryGetTarget(out var ti);
						return ti;
					}).Where(a => a != null).OfType<ILinkItem>())
					{
						if (deleted_ids.Contains(linkItem.SourceId))
						{
							linkItems.Add(linkItem);
						}
					}

					if (linkItems.Count > 0)
					{
						var existing = GetEntries(linkItems.Select(a => a.SourceId).ToArray());
						var srcExists = new HashSet<string>(existing.Select(a => a.Id));
						foreach (var item in linkItems)
						{
							if (!srcExists.Contains(item.SourceId))
							{
								item.SourceRemoved();
							}
						}
					}
				}
			}
		}

		private bool HasItem(string id)
		{
			return m_itemCache.ContainsKey(id);
		}

		/// <summary>
		/// CachesDropped is raised only when connected, after the caches have been cleared.
		/// </summary>
		public void ClearCaches()
		{
			ClearCachesInt();
			if (Connected)
			{
				CachesDropped?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Clears the child lists, the item cache and the field cache, and re-seeds the four fixed
		/// roots. The field-data cache is cleared under its own lock.
		/// </summary>
		private void ClearCachesInt()
		{
			lock (SyncObject)
			{
				Cache.Clear();
				m_itemCache.Clear();
				m_itemCache[FieldRootItem.Id] = new WeakReference<BaseItem>(FieldRootItem);
				m_itemCache[CheckoutsRootItem.Id] = new WeakReference<BaseItem>(CheckoutsRootItem);
				m_itemCache[FavoritesRootItem.Id] = new WeakReference<BaseItem>(FavoritesRootItem);
				m_itemCache[RecentEditsRootItem.Id] = new WeakReference<BaseItem>(RecentEditsRootItem);
				m_fieldCache.Clear();
			}
			lock (m_fieldDataCache)
			{
				m_fieldDataCache.Clear();
			}
		}

		/// <summary>
		/// While updates are delayed, the ids are queued without duplicates; otherwise they are
		/// refreshed now.
		/// </summary>
		public void UpdateItems(params string[] ids)
		{
			lock (SyncObject)
			{
				if (m_delayedUpdates > 0)
				{
					foreach (string id in ids)
						m_delayedItemUpdates.Add(id);
				}
				else
				{
					UpdateItemsDirect(ids);
				}
			}
		}

		/// <summary>
		/// Refreshes only ids already present in the item cache, using one batched entry lookup.
		/// Ids the server no longer returns and dead weak references are pruned. Live items are
		/// updated the same way as in UpdateCacheDirect, and OnStructureChanged is raised for
		/// changed items after the lock is released.
		/// </summary>
		private void UpdateItemsDirect(params string[] ids)
		{
			const bool bHasChanged = true;
			if (ids == null || ids.Length == 0)
			{
				return;
			}

			var changed = new Dictionary<BaseItem, BaseItem[]>();
			lock (SyncObject)
			{
				foreach (var id in ids)
				{
					m_delayedItemUpdates.Remove(id);
				}

				var eids = ids.Where(id => m_itemCache.ContainsKey(id)).ToArray();
				if (eids.Length == 0)
				{
					return;
				}

				FileSystemEntry[] fi = null;
				try
				{
					fi = GetEntries(eids);
				}
				catch
				{
				}

				// A failed lookup or an empty result returns before any pruning, so the cache
				// stays as it was.
				if (fi is null || fi.Length == 0)
				{
					return;
				}

				var missing = eids.Where(a => !fi.Any(b => b.Id == a)).ToArray();
				// Remove non existant entries from the cache
				foreach (var id in m_itemCache.ToArray())
				{
					BaseItem bi = null;
					if (!id.Value.TryGetTarget(out bi) || missing.Contains(id.Key))
					{
						m_itemCache.Remove(id.Key);
					}
				}

				foreach (var i in fi)
				{
					BaseItem item = null;
					if (m_itemCache.ContainsKey(i.Id) && m_itemCache[i.Id].TryGetTarget(out item) && item != null)
					{
						List<BaseItem> changedSubItems = new List<BaseItem>();
						try
						{
							bool bHasChanges = false;
							FileSystemEntryItem fsi = item as FileSystemEntryItem;
							if (fsi != null)
							{
								fsi.IgnorePropertyChanges = true;
								if (fsi.ParentId != i.Parent)
								{
									fsi.ParentId = i.Parent;
									bHasChanges = true;
								}
							}

							if (bHasChanges || item.Name != i.Name || item.NumChildren != i.NumChildren ||
							    item.NumContainers != i.NumContainers || item.Timestamp != i.Timestamp)
							{
								item.SetName(null, i.Name);
								item.NumChildren = i.NumChildren;
								item.NumContainers = i.NumContainers;
								item.Timestamp = i.Timestamp;
								bHasChanges = true;
								item.Update();
							}

							var lit = item as ILockableItem;
							if (lit != null && (lit.LockInfo != null || i.Lock != null))
							{
								if (lit.LockInfo != null && i.Lock != null)
								{
									if (bHasChanges || lit.LockInfo.Flags != i.Lock.Flags ||
									    lit.LockInfo.LockedBy != i.Lock.LockedBy ||
									    lit.LockInfo.Expires != i.Lock.Expires)
									{
										bHasChanges = true;
									}
								}
								else
								{
									bHasChanges |= bHasChanged;
								}

							}

							if (lit != null)
							{
								lit.LockInfo = i.Lock;
							}

							if (item is FileSystemEntryItem i1)
							{
								i1.IgnorePropertyChanges = false;
							}

							if (bHasChanges)
							{
								changedSubItems.Add(item);
							}
						}
						catch (Exception ex)
						{
							Message.Error(WindowManager.Instance.GetAppWindow(), ExceptionCode.E_UPDATE_ITEMS, ex, null, ex.Unwrap().Message);
							// An error on one item returns from the method, which skips the
							// remaining items and every OnStructureChanged call.
							return;
						}

						if (changedSubItems.Count > 0)
						{
							changed[item] = changedSubItems.ToArray();
						}
					}
				}
			}

			foreach (var ci in changed)
			{
				ci.Key.OnStructureChanged();
			}
		}

		/// <summary>
		/// The lookup and the creation run under the lock that clearing the cache takes, so each
		/// id gets one entry.
		/// </summary>
		public MetadataField GetField(string id)
		{
			lock (m_fieldDataCache)
			{
				if (m_fieldDataCache.ContainsKey(id))
				{
					return m_fieldDataCache[id];
				}

				m_fieldDataCache[id] = new MetadataField(this, id);

				return m_fieldDataCache[id];
			}
		}

		/// <summary>
		/// The flag is cleared in finally, even when confirmation throws.
		/// </summary>
		public void ConfirmTwoFactor(string code)
		{
			try
			{
				m_inInitTwoFactor = true;
				ContentConnection.ConfirmTwoFactor(code);
			}
			finally
			{
				m_inInitTwoFactor = false;
			}
		}

		/// <summary>
		/// Marshals itself onto the application dispatcher. It picks an owner: the last active,
		/// non-transparent window that is not a WaitWindow, otherwise the last non-minimized one,
		/// then walks up out of embedded windows. A repeated request first shows a failure message.
		/// Cancel is set when the user gives no code.
		/// </summary>
		public void TwoFactorAuthRequired(object sender, TwoFactorEventArgs args)
		{
			if (m_inInitTwoFactor)
			{
				return;
			}

			if (!(Application.Current.Dispatcher.CheckAccess()))
			{
				Application.Current.Dispatcher.Invoke(() => TwoFactorAuthRequired(sender, args));
				return;
			}

			Window w = null;
			w = Application.Current.Windows.OfType<Window>().Reverse().FirstOrDefault(a =>
				a.IsActive && a.Background != System.Windows.Media.Brushes.Transparent &&
				!(a is WaitWindow));
			if (w is null)
			{
				w = Application.Current.Windows.OfType<Window>().Reverse().FirstOrDefault(a =>
					a.WindowState != WindowState.Minimized &&
					a.Background != System.Windows.Media.Brushes.Transparent && !(a is WaitWindow));
			}

			while (w is IEmbeddedWindow)
			{
				w = w.Owner;
			}

			if (!args.IsInitial)
			{
				if (w != null)
				{
					Message.ErrorBox(new WpfParentWindow(w),tr._("Two factor authorization failed. Sign in again."));
				}
				else
				{
					Message.ErrorBox(null,tr._("Two factor authorization failed. Sign in again."));
				}
			}

			args.Cancel = !AskTwoFactor.GetSecondFactor(new WpfParentWindow(w), this, out string code);
			args.Code = code;
		}

		/// <summary>
		/// Announces Connected, StatusText and OverlayIcon together with the status event.
		/// </summary>
		private void OnConnectionStatusChanged()
		{
			ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
			RaisePropertiesChanged("Connected", "StatusText", "OverlayIcon");
		}

		/// <summary>
		/// Renaming also updates the connection's registration through ConnectionManager.
		/// </summary>
		public string Name
		{
			get => m_connection.Name;
			set
			{
				m_connection.Name = value;
				ConnectionManager.UpdateConnection(this);
				RaisePropertyChanged(() => Name);
			}
		}

		public bool IsServerConnection => m_connection is ServerConnection;

		public bool IsCloudConnection => m_connection is CloudConnection;

		public BaseItem RootItem => m_item;
		public string ServerUserId => m_connection.ServerUserId;
		public string ConnectionId => m_connection.ConnectionId;
		public string UserName => m_connection.UserName;
		public ConnectionStatus Status => m_connection.Status;
		public string Uri => m_connection.Uri;

		/// <summary>
		/// Empty for connections that are not cloud connections.
		/// </summary>
		public string ClientId
		{
			get {
				if (IsCloudConnection)
					return ((CloudConnection) m_connection).ClientId;
				else
					return string.Empty;
			}
		}

		/// <summary>
		/// The items are refreshed when the lock is taken (in finally, so also on failure) and
		/// again when the returned lock is released. It returns null when the connection grants no
		/// lock.
		/// </summary>
		public EntryLock AcquireLock(string[] item, bool noExceptions, bool customEntry = false)
		{
			try
			{
				string[] items = item.ToArray();
				MelnoTec.DMS.Connection.EntryLock l = m_connection.AcquireLock(items, noExceptions, customEntry);
				if (l is null)
				{
					return null;
				}

				return new EntryLock(new Action(() =>
				{
					l?.Release();
					UpdateItems(items);
				}));
			}
			finally
			{
				UpdateItems(item);
			}
		}

		public void AcquirePermanentLock(string groupId, string[] items, string machineId, DateTime? expire = null)
		{
			m_connection.AcquirePermanentLock(groupId, items, machineId, expire);
			UpdateItems(items);
		}

		/// <summary>
		/// Raises a local notification, so subscribers react as they would to a server
		/// notification. It goes straight to ItemNotifications and skips the cache handling in the
		/// constructor's handler.
		/// </summary>
		public void AddFavorite(string item)
		{
			m_connection.AddFavorite(item);
			Dictionary<string, string> props = new Dictionary<string, string>();
			props.Add("ParentId", item);
			ItemNotifications?.Raise(this,
				new DMSItemNotificationEventArgs(new[] { new DMSItemNotification(DMSItemNotification.NotificationType.UserFavoriteAdded, props) }));
		}

		public void EnableFavoriteChangeNotifications(string item)
		{
			m_connection.EnableFavoriteChangeNotifications(item);
			Dictionary<string, string> props = new Dictionary<string, string>();
			props.Add("ParentId", item);
			props.Add("Mode", "Enable");
			ItemNotifications?.Raise(this,
				new DMSItemNotificationEventArgs(new[] { new DMSItemNotification(DMSItemNotification.NotificationType.FavoriteChanged, props) }));
		}

		

		public void ArchiveFile(string id, DateTime expirationDate, bool keepDate = false,
			FileSystemEditOptions opt = 0)
		{
			try
			{
				m_connection.ArchiveFile(id, expirationDate, keepDate, opt);
			}
			finally
			{
				UpdateItems(id);
			}
		}

		public void CancelBackgroundJob(int id)
		{
			m_connection.CancelBackgroundJob(id);
		}

		public bool ChangePassword(IParentWindow pwin)
		{
			return LoginHandling.ChangePassword(pwin, m_connection) == true;
		}

		public int CopyEntries(IProgressStatus progress, string[] ids, string destination,
			FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			return m_connection.CopyEntries(progress, ids, destination, opt);
		}

		/// <summary>
		/// The create methods refresh the parent's child list and then the parent's own entry,
		/// whose child counts change. Both run even when the call throws.
		/// </summary>
		public string CreateField(BaseItem parent, MetaField field)
		{
			try
			{
				return m_connection.CreateField(parent.Id, field);
			}
			finally
			{
				UpdateCache(parent.Id);
				UpdateItems(parent.Id);
			}
		}

		public string CreateFieldGroup(BaseItem parent, string name)
		{
			try
			{
				return m_connection.CreateFieldGroup(parent.Id, name);
			}
			finally
			{
				UpdateCache(parent.Id);
				UpdateItems(parent.Id);
			}
		}

		public string CreateFolder(string parent, FolderInfo info,
			FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			try
			{
				return m_connection.CreateFolder(parent, info, opt);
			}
			finally
			{
				UpdateCache(parent);
				UpdateItems(parent);
			}
		}

		public string CreateLink(string parent, string source, string name)
		{
			try
			{
				return m_connection.CreateLink(parent, source, name);
			}
			finally
			{
				UpdateCache(parent);
				UpdateItems(parent);
			}
		}

		public void CreateVersion(VersionInfo info, bool keepDate = false,
			FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			try
			{
				m_connection.CreateVersion(info, keepDate, opt);
			}
			finally
			{
				UpdateItems(info.Id);
			}
		}

		public int DeleteEntries(string[] ids)
		{
			return m_connection.DeleteEntries(ids);
		}

		public int DestroyEntries(string[] ids, bool ignoreDependencies = false, string comment = null)
		{
			return m_connection.DestroyEntries(ids, ignoreDependencies, comment);
		}

		public void DropItemLock(string item, string lockGroup)
		{
			m_connection.DropLock(lockGroup, new string[] { item });
			UpdateItems(item);
		}

		public void ExtractToStream(IProgressStatus progress, BaseItem item, Stream stream, bool reloadHash = false)
		{
			var fsi = item as IActionItem;
			if (fsi is null)
			{
				throw new Exception("Invalid file information");
			}

			m_connection.DownloadToStream(progress, fsi.FileId, fsi.Version.ToString(3), stream, fsi.Hash, reloadHash);
		}

		/// <summary>
		/// Exactly one returned field means the field exists; any exception means false.
		/// </summary>
		public bool FieldExists(string id)
		{
			try
			{
				return m_connection.GetFieldData(new string[] { id }).Count() == 1;
			}
			catch
			{
				return false;
			}
		}

		public FolderInfo[] FoldersWithField(string field)
		{
			return m_connection.GetFoldersWithField(field);
		}

		public Credential[] GetCredentials(string obj)
		{
			if (Helper.HasPermission(Configuration, Constants.HIERARCHICAL_EA) || Helper.HasPermission(Configuration, ""))
			{
				return m_connection.GetCredentials(obj);
			}
			else
			{
				return AllCredentials;
			}
		}
		
		public IEnumerable<Credential> GetConnectionCredentials()
		{
			return m_connection.GetConnectionCredentials();
		}

		/// <summary>
		/// Virtual groups are filtered out when the configuration forbids them. Without the
		/// hierarchical permission the result is null.
		/// </summary>
		public CredObject[] GetCredObjects(string parent, CredObjectType[] types)
		{
			if (Helper.HasPermission(Configuration, Constants.HIERARCHICAL_EA))
			{
				if (m_connection.Configuration.Permissions.Contains(DMSConnection.NO_VIRTUAL_GROUPS))
				{
					types = types.Where(a => a != CredObjectType.Virtual).ToArray();
				}

				return m_connection.GetCredObjects(parent, types);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// The out values are set before the permission check, so callers get false and null when
		/// permission is missing.
		/// </summary>
		public CredRule[] GetCredRules(string obj, out bool stopInheritance, out bool? hideInaccessible)
		{
			stopInheritance = false;
			hideInaccessible = null;
			if (Helper.HasPermission(Configuration, Constants.HIERARCHICAL_EA))
			{
				return m_connection.GetCredRules(obj, out stopInheritance, out hideInaccessible);
			}
			else
			{
				return null;
			}
		}

		public FileSystemEntry[] GetEntries(params string[] ids)
		{
			return m_connection.GetEntries(ids);
		}

		public EntriesResult GetEntries(string parent, FileSystemEntryType types)
		{
			return m_connection.GetChildEntries(parent, types);
		}

		public IEnumerable<FileSystemEntry> GetFavorites(FileSystemEntryType types)
		{
			return m_connection.GetFavorites(types);
		}

		public IEnumerable<MetaField> GetFields(params string[] ids)
		{
			return m_connection.GetFieldData(ids);
		}

		/// <summary>
		/// First throws when the server returns no file, whereas GetFolder returns null in that
		/// case.
		/// </summary>
		public FileDataInfo GetFile(string id)
		{
			return m_connection.GetFiles(new[] { id }, GetFilesFlag.None).First();
		}

		public FileDataInfo[] GetFiles(params string[] ids)
		{
			return m_connection.GetFiles(ids, GetFilesFlag.None);
		}

		public FolderInfo GetFolder(string id)
		{
			return m_connection.GetFolders(new[] { id }).FirstOrDefault();
		}

		public FolderInfo[] GetFolders(string[] ids)
		{
			return m_connection.GetFolders(ids);
		}

		public Notification[] GetJobNotifications(int id)
		{
			return m_connection.GetJobNotifications(id);
		}

		/// <summary>
		/// Unlike GetFavorites, the items are built eagerly, inside the try block.
		/// </summary>
		public IEnumerable<FileSystemEntryItem> GetLockedItems(params System.Type[] types)
		{
			try
			{
				var lockedEntries = m_connection.GetLockedEntries(EntryTypes(types));
				if (lockedEntries is null)
				{
					return null;
				}

				var ret = new FileSystemEntryItem[lockedEntries.Length];
				for (var i = 0; i < lockedEntries.Length; i++)
				{
					ret[i] = GetOrCreateItem(lockedEntries[i]);
				}

				return ret;
			}
			catch (ThreadAbortException)
			{
				return null;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				return null;
			}
		}

		public CredRule[] GetServerRules()
		{
			return m_connection.GetConnectionRules();
		}

		public VersionInfo GetVersion(string fileId, string version, bool withMetadata)
		{
			return m_connection.GetVersion(fileId, version, withMetadata);
		}

		public IEnumerable<VersionInfo> GetVersions(string[] fileIds, bool withMetadata = false)
		{
			return m_connection.GetVersions(fileIds, withMetadata);
		}
		
		public Task<VersionInfo[]> GetVersionsAsync(string[] fileIds, bool withMetadata)
		{
			return m_connection.GetVersionsAsync(fileIds, withMetadata);
		}

		public void ModifyFile(FileDataInfo info, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			m_connection.ModifyFile(info, opt);
		}

		public void ModifyFolder(FolderInfo info, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			m_connection.ModifyFolder(info, opt);
			UpdateItems(info.Id);
		}

		public void MoveEntry(BaseItem item, BaseItem newParent, string newName,
			FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			MoveEntry(item.Id, newParent.Id, newName, opt);
		}

		/// <summary>
		/// The connection's MoveEntry takes the new name before the destination.
		/// </summary>
		public void MoveEntry(string src, string dst, string newName,
			FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			m_connection.MoveEntry(src, newName, dst, opt);
		}

		public IEnumerable<SearchFileResult> PerformSearch(string query, Dictionary<string, string> options)
		{
			return m_connection.PerformSearch(query, options);
		}

		public bool ReleasePermanentLock(string groupId, string[] items, bool noExceptions)
		{
			var ret = m_connection.ReleasePermanentLock(groupId, items, noExceptions);
			UpdateItems(items);
			return ret;
		}
		
		public void RemoveFavorite(string item)
		{
			m_connection.RemoveFavorite(item);
			Dictionary<string, string> props = new Dictionary<string, string>();
			props.Add("ParentId", item);
			ItemNotifications?.Raise(this,
				new DMSItemNotificationEventArgs(new[] { new DMSItemNotification(DMSItemNotification.NotificationType.UserFavoriteDeleted, props) }));
		}

		public void DisableFavoriteChangeNotifications(string item)
		{
			m_connection.DisableFavoriteChangeNotifications(item);
			Dictionary<string, string> props = new Dictionary<string, string>();
			props.Add("ParentId", item);
			props.Add("Mode", "Disable");
			ItemNotifications?.Raise(this,
				new DMSItemNotificationEventArgs(new[] { new DMSItemNotification(DMSItemNotification.NotificationType.FavoriteChanged, props) }));
		}

		public void RemoveField(FieldItem item)
		{
			try
			{
				m_connection.RemoveField(item.Id);
			}
			finally
			{
				UpdateCache(item.ParentId);
				UpdateItems(item.ParentId);
			}
		}

		public void RemoveFieldGroup(FieldGroupItem item)
		{
			try
			{
				m_connection.RemoveFieldGroup(item.Id);
			}
			finally
			{
				UpdateCache(item.ParentId);
				UpdateItems(item.ParentId);
			}
		}

		/// <summary>
		/// When the server rejects the delete with FileIsMaster, the user is asked, and a Yes
		/// deletes with the force flag. Other errors propagate. The parent is refreshed in every
		/// case.
		/// </summary>
		public void RemoveFile(IParentWindow pwin, FileItem item)
		{
			try
			{
				m_connection.RemoveFile(item.Id, false);
			}
			catch (DMSException exv) when (exv.Type == RequestResultType.FileIsMaster)
			{
				if (Message.Question(pwin,
					    tr._(
						    "The file '{0}' contains variables. There might be files which depend from its variables. Delete anyway?",
						    item.Name)) == MessageBoxResult.Yes)
				{
					m_connection.RemoveFile(item.Id, true);
				}
			}
			finally
			{
				UpdateCache(item.ParentId);
				UpdateItems(item.ParentId);
			}
		}

		public void RemoveFolder(FolderItem item)
		{
			try
			{
				m_connection.RemoveFolder(item.Id);
			}
			finally
			{
				UpdateCache(item.ParentId);
				UpdateItems(item.ParentId);
			}
		}

		public void RenameEntry(BaseItem item, string newName)
		{
			try
			{
				m_connection.RenameEntry(item.Id, newName);
			}
			finally
			{
				UpdateItems(item.Id);
			}
		}

		public void RenameEntry(string itemId, string newName)
		{
			try
			{
				m_connection.RenameEntry(itemId, newName);
			}
			finally
			{
				UpdateItems(itemId);
			}
		}

		public void ResumeBackgroundJob(int id, Dictionary<string, string> args)
		{
			m_connection.ResumeBackgroundJob(id, args);
		}

		public void RevertToVersion(string file, string version, FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			m_connection.RevertToVersion(file, version, opt);
			UpdateItems(file);
		}

		/// <summary>
		/// A null obj is sent as an empty string. Credentials are refreshed even when saving fails.
		/// Without the permission it throws before any server call.
		/// </summary>
		public void SaveCredRules(string obj, CredRule[] rules, bool stopInheritance = false, bool? hideInaccessible = default)
		{
			if (Helper.HasPermission(Configuration, Constants.HIERARCHICAL_EA))
			{
				if (obj == null)
				{
					obj = string.Empty;
				}

				try
				{
					m_connection.SaveCredRules(obj, rules, stopInheritance, hideInaccessible, String.Empty);
				}
				finally
				{
					UpdateCredentials(new[] { obj });
				}
			}
			else
			{
				throw new InvalidOperationException("You don't have the permission to change access rights");
			}
		}

		/// <summary>
		/// Same permission check as SaveCredRules, but no cached credentials are refreshed
		/// afterwards.
		/// </summary>
		public void SaveServerRules(CredRule[] rules)
		{
			if (Helper.HasPermission(Configuration, Constants.HIERARCHICAL_EA))
			{
				m_connection.SaveConnectionRules(rules);
			}
			else
			{
				throw new InvalidOperationException("You don't have the permission to change access rights");
			}
		}

		public void UpdateFieldData(MetaField data)
		{
			try
			{
				m_connection.UpdateFieldData(data);
			}
			finally
			{
				UpdateItems(data.Id);
			}
		}

		public void UpdateFile(IProgressStatus progress, string fileId, Stream stream,
			FileSystemEditOptions opt = FileSystemEditOptions.None)
		{
			try
			{
				m_connection.UpdateFile(progress, fileId, stream, opt);
			}
			finally
			{
				UpdateItems(fileId);
			}
		}

		public int DMSXImport(string parent, Stream stream, string password)
		{
			try
			{
				return m_connection.DMSXImport(parent, stream, password);
			}
			finally
			{
				UpdateItems(parent);
			}
		}

		/// <summary>
		/// Refreshes only the parent's child list, not the parent's own entry.
		/// </summary>
		public string UploadNewFile(IProgressStatus progress, string parent, Stream src, string dstName,
			FieldData[] metadata, FileSystemEditOptions opt = FileSystemEditOptions.None, FileImportDates importDates = null)
		{
			try
			{
				return m_connection.CreateFile(progress, parent, dstName, src, metadata, opt, importDates);
			}
			finally
			{
				UpdateCache(parent);
			}
		}

		/// <summary>
		/// Under the sync lock, fetch jobs are aborted and plugin link handlers are reset before
		/// the connection closes. Saved credentials are dropped first when requested. The caches
		/// are cleared even when Disconnect throws.
		/// </summary>
		private bool PerformDisconnect(bool dropCredentials)
		{
			if (!Connected)
			{
				return true;
			}

			lock (SyncObject)
			{
				// cancel all background fetch jobs
				m_fileInfoFetcher.Abort();
				m_folderInfoFetcher.Abort();
				m_fieldInfoFetcher.Abort();
				m_fileSystemEntryFetcher.Abort();
				m_pluginLinkHandler = m_emptyPluginLinkHandler;
				try
				{
					if (dropCredentials)
					{
						LoginHandling.DropCredentials(m_connection);
					}

					m_connection.Disconnect(dropCredentials);
				}
				finally
				{
					ClearCachesInt();
				}
			}

			return true;
		}

		public DMSConnection ContentConnection => m_connection;

		/// <summary>
		/// Only PAC connections can have journal entries.
		/// </summary>
		public bool HasJournalEntries => ContentConnection is PACConnection &&
		                                 (ContentConnection as PACConnection).PacFile.HasJournalEntries;

		public void SaveJournalEntries(string filename)
		{
			if (ContentConnection is PACConnection)
			{
				(ContentConnection as PACConnection).SaveJournalTo(filename);
			}
		}
		
		public string AddQuery(QueryEntry query)
		{
			return m_connection.AddQuery(query);
		}

		public void RemoveQuery(string id)
		{
			m_connection.RemoveQuery(id);
		}

		public QueryEntry[] GetQuerys(string id)
		{
			return m_connection.GetQueries(id);
		}

		public string CreateGroup(UserManagementGroup group)
		{
			return m_connection.CreateGroup(group);
		}

		public string CreateUser(UserManagementUser user)
		{
			return m_connection.CreateUser(user);
		}

		public void CreatePasswordPolicy(UserManagementPasswordPolicy pwdPolicy)
		{
			m_connection.CreatePasswordPolicy(pwdPolicy);
		}
	
		public void DeleteGroup(string groupID)
		{
			m_connection.DeleteGroup(groupID);
		}

		public void DeleteUser(string userID)
		{
			m_connection.DeleteUser(userID);
		}

		public void DeletePasswordPolicy(string pwdPolicyName)
		{
			m_connection.DeletePasswordPolicy(pwdPolicyName);
		}

		public void ModifyGroup(UserManagementGroup group)
		{
			m_connection.ModifyGroup(group);
		}

		public void ModifyUser(UserManagementUser user)
		{
			m_connection.ModifyUser(user);
		}

		public void UnlockUser(UserManagementUser user)
		{
			m_connection.UnlockUser(user);
		}
		
		public void UnlockUser(string userId)
		{
			m_connection.UnlockUser(userId);
		}

		public void ModifyPasswordPolicy(UserManagementPasswordPolicy pwdPolicy)
		{
			m_connection.ModifyPasswordPolicy(pwdPolicy);
		}

		public UserManagementGroup[] GetAllGroups()
		{
			return m_connection.GetAllGroups();
		}

		public UserManagementUser[] GetAllUser()
		{
			return m_connection.GetAllUser();
		}

		public UserManagementPasswordPolicy[] GetAllPasswordPolicies()
		{
			return m_connection.GetAllPasswordPolicies();
		}

		public IEnumerable<SavedLogin> GetSavedLogins()
		{
			return m_connection.GetSavedLogins();
		}

		public void DropSavedLogins(SavedLogin[] logins)
		{
			m_connection.DropSavedLogins(logins);
		}

		public ServerInformations GetServerInformations()
		{
			return m_connection.GetServerInformation();
		}

		public ConfigurationPart[] GetConfigurationParts(string[] groupIds)
		{
			return m_connection.GetConfigurationParts(groupIds);
		}

		public void SetConfigurationParts(ConfigurationPart[] parts)
		{
			m_connection.SetConfigurationParts(parts);
		}

		public IDictionary<string, string> GetConfigurationStrings()
		{
			return m_connection.GetConfigurationStrings();
		}

		public void SetConfigurationStrings(IDictionary<string, string> configurations)
		{
			m_connection.SetConfigurationStrings(configurations);
		}

		public MailConnectionConfiguration GetMailConfiguration()
		{
			return m_connection.GetMailConfiguration();
		}

		public void SetMailConfiguration(MailConnectionConfiguration mcc)
		{
			m_connection.SetMailConfiguration(mcc);
		}

		public void GenerateNewMailCertificate(string profileName)
		{
			m_connection.GenerateNewMailCertificate(profileName);
		}

		public void ModifyDmsParameters(DmsParameters dmsParams)
		{
			m_connection.ModifyDmsParameters(dmsParams);
		}

		/// <summary>
		/// Unlike AcquireLock, no items are refreshed when the lock is taken or released.
		/// </summary>
		public EntryLock AcquireNamedLock(string name)
		{
			MelnoTec.DMS.Connection.EntryLock l = m_connection.AcquireNamedLock(name);
			if (l is null)
			{
				return null;
			}

			return new EntryLock(new Action(() => { l?.Release(); }));
		}

		public void OcrFile(BaseItem item)
		{
			try
			{
				m_connection.OcrFile(item.Id);
			}
			finally
			{
				UpdateItems(item.Id);
			}
		}

		public void SendSystemMail(string To, string subject, string profile, string[] cc = null,
			string[] bcc = null, string language = null)
		{
			m_connection.SendSystemMail(To, cc, bcc, subject, profile, language);
		}

		#region Config/Connection settings

		public bool ReadOnly { get; set; }
		public bool AutoConnect { get; set; }
		public bool ShowNotifications { get; set; }
		public bool DoPhoneLookup { get; set; }

		#endregion

		#region Directory helpers

		/// <summary>
		/// Splits name at "-" and walks one folder level per part. For example, "Clients-North"
		/// finds or creates Clients, then North inside it. When a level is missing and creation is
		/// off, it returns the deepest folder found.
		/// </summary>
		public BaseItem GetOrCreateDirectory(BaseItem parent, string name, bool createIfNotExists = true)
		{
			if (string.IsNullOrEmpty(name))
			{
				return parent;
			}

			string[] parts = name.Split(new string[] { "-", "" }, StringSplitOptions.RemoveEmptyEntries);
			BaseItem current = parent;
			foreach (string part in parts)
			{
				BaseItem next = GetOrCreateDirectoryInternal(current, part, createIfNotExists);
				if (next == null)
				{
					return current;
				}

				current = next;
			}

			return current;
		}

		/// <summary>
		/// The name is made file-system-valid first, and a blank result skips the level. Folder
		/// names are compared case-insensitively. A new folder is reloaded through GetItem. When
		/// nothing matches and creation is off, the result is null.
		/// </summary>
		private BaseItem GetOrCreateDirectoryInternal(BaseItem parent, string name, bool createIfNotExists)
		{
			string validName = UtilityFunctions.CreateValidFileSystemName(name);
			if (string.IsNullOrWhiteSpace(validName))
			{
				return parent;
			}

			FileSystemEntry entry = GetEntries(parent.Id, FileSystemEntryType.Folder).Entries
				.FirstOrDefault(a => a.Name.ToLower() == validName.ToLower());
			if (entry == null && createIfNotExists)
			{
				var info = new FolderInfo { Name = validName };
				return GetItem(CreateFolder(parent.Id, info));
			}

			return entry == null ? null : GetOrCreateItem(entry);
		}

		#endregion

		#region Plugin loading/unloading/enumeration

		private object m_pluginLock = new object();
		private ObservableCollection<BaseItem> m_pluginItems = new ObservableCollection<BaseItem>();
		/// <summary>
		/// Shared empty lists mark "no plugins loaded"; UnloadPlugins and PerformDisconnect swap
		/// them back in.
		/// </summary>
		private static List<AddonInfo> m_emptyPlugins = new List<AddonInfo>();
		private List<AddonInfo> m_plugins = m_emptyPlugins;
		private static List<BaseItem> m_emptyPluginItems = new List<BaseItem>();
		private static List<ILinkHandler> m_emptyPluginLinkHandler = new List<ILinkHandler>();
		private List<ILinkHandler> m_pluginLinkHandler = m_emptyPluginLinkHandler;
		/// <summary>
		/// Completed by an early exit in LoadPlugins or by the loader thread. A suspended load
		/// leaves it pending until the suspension ends.
		/// </summary>
		private TaskCompletionSource<bool> m_pluginsLoadedSource = new TaskCompletionSource<bool>();

		public ILinkHandler FindLinkHandler(string handlerName, FileSystemViewModel fw)
		{
			return GetLinkHandler(fw).FirstOrDefault(a =>
				a.CanProcessLink(handlerName));
		}

		/// <summary>
		/// An iterator: the two built-in handlers are yielded without waiting, and the wait of up
		/// to 10 seconds for plugins happens only when enumeration goes past them. FindLinkHandler
		/// stops at the first handler that accepts.
		/// </summary>
		private IEnumerable<ILinkHandler> GetLinkHandler(FileSystemViewModel fw)
		{
			yield return new DMSLinkHandler(this, fw);
			yield return new PluginLinkHandler(this);
			PluginLoadingTask.Wait(10000);
			if (m_pluginLinkHandler != null && m_pluginLinkHandler.Any())
			{
				foreach (var plugin in m_pluginLinkHandler)
				{
					yield return plugin;
				}
			}
		}

		/// <summary>
		/// Not connected completes the task with false. Missing plugin configuration or no
		/// available connection plugins completes it with true. Otherwise a loader thread starts.
		/// </summary>
		private void LoadPlugins()
		{
			if (!Connected)
			{
				m_pluginsLoadedSource.SetResult(false);
				return;
			}

			if (SuspendPluginLoad)
			{
				m_pluginLoadSuspended = true;
				return;
			}

			lock (m_pluginLock)
			{
				var conf = m_connection.PluginConfig?.Select(a =>
					new PluginConfiguration
					{
						PlugIn = a.PlugIn, Key = a.Key,
						Value = a.Value
					}).ToArray();
				
				if (conf == null || conf.Length == 0)
				{
					m_pluginsLoadedSource.SetResult(true);
					return;
				}

				if (!MelnoTec.Common.Singleton<PluginManager, PluginManager>.Instance.ConnectionPlugins.Any())
				{
					m_pluginsLoadedSource.SetResult(true);
					return;
				}

				// The loader runs on a background STA thread and completes the task after
				// PluginLoading. Meanwhile a single PluginLoaderItem placeholder is shown, which
				// PluginLoading replaces.
				m_loadThread = new Thread(() =>
				{
					PluginLoading(conf);
					m_pluginsLoadedSource.SetResult(true);

					if(!TorroNix.Properties.Settings.Default.DatevConnectAvailable)
						CheckHasDatev();

				});
				m_loadThread.Name = "Plugin Loader Thread for " + Name;
				m_loadThread.IsBackground = true;
				m_loadThread.SetApartmentState(ApartmentState.STA);
				m_pluginItems.Clear();
				m_pluginItems.Add(new PluginLoaderItem(this));
				m_loadThread.Start();
			}
		}

		public Task<bool> PluginLoadingTask => m_pluginsLoadedSource.Task;

		/// <summary>
		/// The running loader thread is interrupted first. Every loaded plugin must agree to the
		/// disconnect; All stops at the first plugin that refuses.
		/// </summary>
		private bool PluginsClosingConnection()
		{
			if (!Connected)
			{
				return true;
			}

			List<AddonInfo> plugins;
			lock (m_pluginLock)
			{
				if (m_loadThread != null && m_loadThread.IsAlive)
				{
					try
					{
						m_loadThread.Abort(); // Since this is in a thread, aborting the thread is needed to break any sleeps wait, etc.
					}
					catch
					{
					}
				}

				plugins = m_plugins;
			}

			if (plugins == null || plugins.Count == 0)
			{
				return true;
			}

			return plugins.All(a => a.Addon.Disconnecting());
		}

		/// <summary>
		/// Creates an instance of each available connection plugin named at least once in the
		/// configuration. Each instance gets its own entries plus the entries whose PlugIn is
		/// "-U-". Failures are reported per plugin. Duplicate keys make ToDictionary throw, which
		/// fails only that plugin.
		/// </summary>
		private void PluginLoading(PluginConfiguration[] conf)
		{
			try
			{
				var plugins = new List<AddonInfo>();
				var rootItems = new List<BaseItem>();
				var linkHandler = new List<ILinkHandler>();

				foreach (var plugin in MelnoTec.Common.Singleton<PluginManager, PluginManager>.Instance
					.ConnectionPlugins)
				{
					try
					{
						// Must be present somewhere in config at least once
						if (conf.Any(a => a.PlugIn == plugin.Metadata.Name))
						{
							// The instance id is the connection Id, "-" and a new GUID;
							// GetAddonById looks plugins up by it.
							var id = Id + "-" + Guid.NewGuid();
							var p = plugin.Value.Createinstance(ConnectionUri.ToString(),
								id,
								conf.Where(a => a.PlugIn == plugin.Metadata.Name || a.PlugIn == "-U-")
									.ToDictionary(a => a.Key, a => a.Value));
							if (p != null)
							{
								plugins.Add(new AddonInfo { Name = plugin.Metadata.Name, Addon = p, Id = id });
								if (p.LinkHandler != null)
								{
									linkHandler.AddRange(p.LinkHandler);
								}

								if (p.RootItems != null)
								{
									rootItems.AddRange(
										p.RootItems.Select(a => new PluginItem(this, plugin.Metadata.Name, a)
										{
											Parent = RootItem
										}));
								}
							}
						}
					}
					catch (Exception ex)
					{
						Logging.WriteException(ex);
						Message.Error(WindowManager.Instance.GetAppWindow(), ExceptionCode.E_GENERAL, ex, null,
							tr._("An error occured while trying to load a DMS client plugin. {0}",
								ex.Unwrap().Message));
					}
				}

				// When no plugin was created, only the placeholder is removed and m_plugins stays
				// as it was.
				if (plugins.Count == 0)
				{
					lock (m_pluginLock)
					{
						m_pluginItems.Clear();
					}

					return;
				}
				else
				{
					lock (m_pluginLock)
					{
						m_pluginLinkHandler = linkHandler;
						m_plugins = plugins;
						m_pluginItems.Clear();
						foreach (var i in rootItems)
						{
							m_pluginItems.Add(i);
						}
					}
				}
			}
			finally
			{
				// The root rebuilds in every case, including after an abort.
				RootItem.OnStructureChanged();
			}
		}

		/// <summary>
		/// The lists are swapped under the plugin lock; the add-ons are disposed outside it. An
		/// exception from one Dispose is logged and ends the loop, so the remaining add-ons are not
		/// disposed.
		/// </summary>
		public void UnloadPlugins()
		{
			List<AddonInfo> plugins;
			lock (m_pluginLock)
			{
				if (m_loadThread != null && m_loadThread.IsAlive)
				{
					try
					{
						m_loadThread.Abort(); // Since this is in a thread, aborting the thread is needed to break any sleeps wait, etc.
					}
					catch
					{
					}
				}

				plugins = m_plugins;
				m_plugins = m_emptyPlugins;
				m_pluginItems.Clear();
				m_loadThread = null;
				m_pluginsLoadedSource = new TaskCompletionSource<bool>();
			}

			try
			{
				foreach (var p in plugins.ToArray())
				{
					p.Addon.Dispose();
				}

				plugins.Clear();
				plugins = null;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
		}

		/// <summary>
		/// Returns a copy made under the plugin lock.
		/// </summary>
		public IEnumerable<AddonInfo> Plugins
		{
			get
			{
				lock (m_pluginLock)
				{
					return m_plugins.ToArray();
				}
			}
		}

		public System.Uri ConnectionUri
		{
			get
			{
				if (m_connection is CloudConnection)
				{
					return new System.Uri("cloud://" + ((CloudConnection)m_connection).ClientId);
				}
				else
				{
					return new System.Uri(m_connection.Uri);
				}
			}
		}

		internal System.Uri DirectConnectionUri
		{
			get
			{
				if (m_connection is CloudConnection)
				{
					return new System.Uri(((ServerConnection)(CloudConnection)m_connection).ConnectionUri);
				}
				else
				{
					return new System.Uri(m_connection.Uri);
				}
			}
		}

		public AddonInfo GetAddonById(string addonId)
		{
			return m_plugins.FirstOrDefault(a => a.Id == addonId);
		}

		public AddonInfo GetAddonByName(string name)
		{
			return m_plugins.FirstOrDefault(a => a.Name == name);
		}

		/// <summary>
		/// Returns the live collection, which the loader and UnloadPlugins change under
		/// m_pluginLock.
		/// </summary>
		public ObservableCollection<BaseItem> GetPluginRootItems()
		{
			return m_pluginItems;
		}

		public class AddonInfo
		{
			public string Name { get; set; }
			public IConnectionAddon Addon { get; set; }
			public string Id { get; set; }
		}

		#endregion

		#region Background fetchers

		private sealed class BackgroundFileSystemFetcher : BackgroundItemFetcher<BaseItem>
		{
			public BackgroundFileSystemFetcher(SystemConnection connection) : base(connection)
			{
			}

			/// <summary>
			/// The server call runs outside the sync lock. The item cache is read and filled under
			/// it, and a live cached item wins over a new one.
			/// </summary>
			protected override BaseItem[] Fetch(string[] ids)
			{
				FileSystemEntry[] entries = Connection.ContentConnection.GetEntries(ids.ToArray());
				lock (Connection.SyncObject)
				{
					return entries.Select(e =>
					{
						BaseItem item = null;
						if (Connection.m_itemCache.ContainsKey(e.Id))
						{
							Connection.m_itemCache[e.Id].TryGetTarget(out item);
						}

						if (item == null)
						{
							item = Connection.CreateItem(e);
							Connection.m_itemCache[e.Id] = new WeakReference<BaseItem>(item);
						}

						return item;
					}).ToArray();
				}
			}

			protected override string GetId(BaseItem item)
			{
				return item.Id;
			}
		}

		private sealed class BackgroundFileFetcher : BackgroundItemFetcher<FileVersionData>
		{
			public BackgroundFileFetcher(SystemConnection connection) : base(connection)
			{
			}

			/// <summary>
			/// For files on their last version, it builds ids of the form file id + separator +
			/// MaxVersion and loads those versions with metadata. A null reply throws. Files not on
			/// their last version get null version data.
			/// </summary>
			protected override FileVersionData[] Fetch(string[] ids)
			{
				VersionInfo[] versions = null;
				FileDataInfo[] files = Connection.ContentConnection.GetFiles(ids.ToArray(), GetFilesFlag.None);
				string[] versionIds = files.Where(f => f.OnLastVersion)
					.Select(f => f.Id + VersionGroupItem.IdSeparator + f.MaxVersion).ToArray();
				if (versionIds.Length != 0)
				{
					versions = Connection.ContentConnection.GetVersions(versionIds, true);
					if (versions == null)
					{
						throw new Exception("");
					}
				}

				return files.Select(f =>
				{
					if (f.OnLastVersion)
					{
						VersionInfo version = versions.FirstOrDefault(v => v.Id == f.Id && v.Version == f.MaxVersion);
						return new FileVersionData(f, version);
					}

					return new FileVersionData(f, null);
				}).ToArray();
			}

			protected override string GetId(FileVersionData data)
			{
				return data.FileInfo.Id;
			}
		}

		private sealed class BackgroundFolderFetcher : BackgroundItemFetcher<FolderInfo>
		{
			public BackgroundFolderFetcher(SystemConnection connection) : base(connection)
			{
			}

			protected override FolderInfo[] Fetch(string[] ids)
			{
				return Connection.ContentConnection.GetFolders(ids.ToArray());
			}

			protected override string GetId(FolderInfo info)
			{
				return info.Id;
			}
		}

		private sealed class BackgroundFieldFetcher : BackgroundItemFetcher<MetaField>
		{
			public BackgroundFieldFetcher(SystemConnection connection) : base(connection)
			{
			}

			/// <summary>
			/// Every fetched field is written into m_fieldCache under the sync lock before the
			/// array is returned.
			/// </summary>
			protected override MetaField[] Fetch(string[] ids)
			{
				MetaField[] fields = Connection.ContentConnection.GetFieldData(ids.ToArray());
				lock (Connection.SyncObject)
				{
					return fields.Select(f =>
					{
						Connection.m_fieldCache[f.Id] = f;
						return f;
					}).ToArray();
				}
			}

			protected override string GetId(MetaField field)
			{
				return field.Id;
			}
		}

		#endregion
	}
}
