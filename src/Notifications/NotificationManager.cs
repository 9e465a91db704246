/*
 * Polls each configured server and cloud connection for notifications on one background thread and
 * accepts pushed notifications from other callers. A second background thread turns due or
 * postponed entries into active ones and shows them in a WPF window. Both threads and the push
 * path work on one shared notification dictionary under m_lock. That dictionary is loaded lazily
 * from a JSON file in the config folder and written back after changes. After each poll or push,
 * m_wakeSignalNotify is set so the display thread reacts at once instead of sleeping up to ten
 * minutes. Changes to the bound collection and all window handling are sent to the dispatcher
 * captured in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Threading;
using TorroNix.IPC;
using MelnoTec;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.App.Connect;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.Connection;
using DevExpress.Xpf.Core;
using Newtonsoft.Json;

namespace TorroNix.Notifications
{
    /// <summary>
    /// Manager for Notifications
    /// </summary>
    internal class NotificationManager : IDisposable
    {
        /// <summary>
        /// Runs NotificationCheckThread. Null until Start runs and again after Stop joins it.
        /// </summary>
        private Thread m_notificationCheckThread;
        /// <summary>
        /// Runs the display loop built in Start. Start does nothing while either thread field is
        /// set.
        /// </summary>
        private Thread m_wakeCheckThread;
        /// <summary>
        /// Runs KillThread. StartKill creates it and StopKill clears it.
        /// </summary>
        private Thread m_killThread;
        /// <summary>
        /// Stop flag shared by the polling and display loops. Each loop checks it before its pass
        /// and again before it sleeps.
        /// </summary>
        private bool m_stopped;
        /// <summary>
        /// Volatile so the kill loop sees the change made by StopKill or Dispose without taking a
        /// lock.
        /// </summary>
        private volatile bool m_killStopped;
        /// <summary>
        /// Guards the notification dictionary, m_pluginContexts, m_lastChange and the file access.
        /// GetNotifications, ReadNotifications and StoreNotifications take it again while callers
        /// already hold it, which Monitor locks allow.
        /// </summary>
        private object m_lock = new object();
        /// <summary>
        /// Wakes the polling thread early. It is set by WakeUpGet and Stop, and several Sets before
        /// one wait count as a single wake-up.
        /// </summary>
        private AutoResetEvent m_wakeSignal = new AutoResetEvent(false);
        /// <summary>
        /// Wakes the display loop early. It is set after each poll pass, after each push, and by
        /// WakeUpNotify and Stop.
        /// </summary>
        private AutoResetEvent m_wakeSignalNotify = new AutoResetEvent(false);
        /// <summary>
        /// Lets StopKill and Dispose end the kill loop without waiting out its five-second pause.
        /// </summary>
        private AutoResetEvent m_wakeSignalKill = new AutoResetEvent(false);
        /// <summary>
        /// Entries currently listed in the window. This class adds and removes entries only through
        /// the dispatcher, because the collection raises change events for the UI.
        /// </summary>
        private readonly ObservableCollection<DisplayNotification> m_displayNotifications = new ObservableCollection<DisplayNotification>();
        private NotificationTrayItem m_trayItem;
        /// <summary>
        /// Keyed by connection URI string, then by plugin name or the dashboard key. Each opaque
        /// context object is handed back by ref on the next poll of the same plugin.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> m_pluginContexts = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Null until GetNotifications first reads the file. After that every caller shares this
        /// one instance.
        /// </summary>
        private DisplayNotificationDictionary m_notifications;
        private Dispatcher m_dispatcher;
        /// <summary>
        /// Time of the last push per connection URI. The polling thread uses it to skip connections
        /// that pushed recently.
        /// </summary>
        private Dictionary<string, DateTime> m_lastChange = new Dictionary<string, DateTime>();
        /// <summary>
        /// Set just before the polling thread sleeps. It stays MinValue until the first pass ends,
        /// so no connection is skipped on the first pass.
        /// </summary>
        private DateTime m_lastWakeUp = DateTime.MinValue;
        /// <summary>
        /// The open window, or null. OnNotificationsClosed resets it so the next ShowDialog builds
        /// a new window.
        /// </summary>
        private ShowNotificationsWindow m_showNotificationsWindow;
        private object m_lockShowNotificationsWindow = new object();
        private bool m_disposed = false;

        /// <summary>
        /// Captures the dispatcher of the constructing thread. Every later Invoke and BeginInvoke
        /// in this class runs on that thread, which also owns DisplayNotifications and the window.
        /// </summary>
        public NotificationManager(NotificationTrayItem trayItem)
        {
            SetDispatcher(Dispatcher.CurrentDispatcher);
            m_trayItem = trayItem;

            Init();
        }

        /// <summary>
        /// Creates a notifications window on a short-lived STA thread and forces its native handle;
        /// the window is not kept. WPF windows need an STA thread, so SetApartmentState must come
        /// before Start. Failures while starting the thread are logged.
        /// </summary>
        private void Init()
        {
            try
            {
                Thread thread = new Thread(() =>
                {
                    ShowNotificationsWindow window = new ShowNotificationsWindow();
                    new WindowInteropHelper(window).EnsureHandle();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        public void StartKill()
        {
            // Reset before the thread is created so an earlier StopKill or Dispose does not end
            // the new loop at once. As a background thread it does not keep the process alive.
            m_killStopped = false;
            m_killThread = new Thread(KillThread);
            m_killThread.IsBackground = true;
            m_killThread.Start();
        }

        public void StopKill()
        {
            if (m_killThread?.IsAlive == true)
            {
                // The flag is set before the signal so the loop, once woken, sees it and exits.
                // After 10 seconds without exit the thread is aborted.
                m_killStopped = true;
                m_wakeSignalKill.Set();
                if (m_killThread?.Join(10000) == false)
                {
                    m_killThread?.Abort();
                }
                m_killThread = null;
            }
        }

        /// <summary>
        /// Reads the file on the first call only and returns the same cached instance afterwards.
        /// Changes made by the poll loop, the display loop and pushes therefore land in one object,
        /// which StoreNotifications persists.
        /// </summary>
        private DisplayNotificationDictionary GetNotifications()
        {
            lock (m_lock)
            {
                if (m_notifications == null)
                {
                    m_notifications = ReadNotifications();
                }
                return m_notifications;
            }
        }

        public Dispatcher Dispatcher { get { return m_dispatcher; } }

        private void SetDispatcher(Dispatcher dispatcher)
        {
            m_dispatcher = dispatcher;
        }

        /// <summary>
        /// All current Notifications
        /// </summary>
        public ObservableCollection<DisplayNotification> DisplayNotifications { get { return m_displayNotifications; } }

        public void Start()
        {
            // Guards against duplicate threads, so WakeUpGet can call Start every time the setting
            // is on.
            if (m_notificationCheckThread != null || m_wakeCheckThread != null)
            {
                return;
            }

            // Wenn die Einstellung "Status und Sprechblasen anzeigen" nicht aktiv ist, dann starten wir den Thread nicht
            if (!ConfigManager.Instance.General.ShowNotifications.Value)
            {
                return;
            }
            // Cleared so a restart after Stop lets both loops run.
            m_stopped = false;

            m_notificationCheckThread = new Thread(NotificationCheckThread);
            m_notificationCheckThread.IsBackground = true;
            m_notificationCheckThread.Start();
            // Display loop: each pass activates due entries, adds them to the display, opens the
            // window when something new appears, saves, and sleeps until the next due date or at
            // most ten minutes.
            m_wakeCheckThread = new Thread(() =>
            {
                while (!m_stopped)
                {
                    // 10 minutes is 600000 ms, the same cap applied after the pass.
                    int waitFor = 10 * 60 * 1000;
                    lock (m_lock)
                    {
                        // Prüfung, ob ein Benachrichtigungsdialog angezeigt ist.
                        var windowActive = DisplayNotifications.Any(x => x.State == NotificationState.Active);

                        DateTime now = DateTime.Now;
                        DateTime minDueDate = DateTime.MaxValue;
                        DisplayNotificationDictionary notifications = GetNotifications();
                        // Runs synchronously on the dispatcher while this thread holds m_lock. It
                        // drops displayed entries that are unloaded, discarded, postponed or no
                        // longer loaded in the dictionary, so postponed ones reappear only once
                        // their postpone time passes.
                        CheckLoadedNotifications(notifications);

                        try
                        {
                            bool doUpdate = false;

                            List<DisplayNotification> activatedDisplayNotifications = new List<DisplayNotification>();
                            // Zuerst zeigen wir ggf. die Benachrichtigungen alle an
                            foreach (var notification in notifications.GetNotifications())
                            {
                                if (!notification.Loaded 
                                    || notification.State == NotificationState.Discarded)
                                {
                                    continue;
                                }

                                // An entry that is already active is re-added to the display if it
                                // dropped out. doUpdate is raised only when it is not yet
                                // displayed, so the window opens only for something new.
                                if (notification.State == NotificationState.Active)
                                {
                                    doUpdate |= !DisplayNotifications.Any(x => x.Id == notification.Id);
                                    activatedDisplayNotifications.Add(notification);
                                    continue;
                                }

                                DateTime date;
                                // A postponed entry with a postpone time uses that time; every
                                // other entry uses its due date. Example: due 09:00, postponed to
                                // 09:30, now 09:15, so it stays inactive and minDueDate becomes
                                // 09:30.
                                if (notification.State == NotificationState.Postponed && notification.PostponeTime.HasValue) date = notification.PostponeTime.Value;
                                else date = notification.DueDate;

                                if (date < now)
                                {
                                    notification.State = NotificationState.Active;
                                    doUpdate |= !DisplayNotifications.Any(x => x.Id == notification.Id);
                                    activatedDisplayNotifications.Add(notification);
                                }
                                else if (date < minDueDate)
                                {
                                    minDueDate = date;
                                }
                            }
                            // Runs synchronously on the dispatcher and skips entries the
                            // collection already contains.
                            AddRangeDisplayNotifications(activatedDisplayNotifications);
                            if (doUpdate)
                            {
                                // Called from this worker thread, so ShowDialog queues the work on
                                // the dispatcher. An open window is only activated.
                                ShowDialog(false);
                            }
                            // Saved on every pass, because entries may have changed state to
                            // Active even when doUpdate is false.
                            StoreNotifications(notifications);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }

                        // The value is clamped to int range before the cast, then to 0..600000.
                        // Example: next date 90 s away gives 90000. With no future date, MaxValue
                        // minus now is huge, capped to 2147483647, then to 600000. A date that
                        // already passed since the loop gives a negative value, so 0.
                        double sleepTimeDouble = Math.Min((minDueDate - DateTime.Now).TotalMilliseconds, 2147483647);
                        waitFor = Math.Max(0, Math.Min((int)sleepTimeDouble, 600000));

                        if (windowActive)
                        {
                            // Closes the window through the dispatcher once no displayed entry is
                            // still active.
                            CheckClose();
                        }
                    }
                    if (m_stopped)
                    {
                        return;
                    }
                    // Woken early by a poll pass, a push, WakeUpNotify or Stop.
                    m_wakeSignalNotify.WaitOne(waitFor);
                }
            });
            m_wakeCheckThread.IsBackground = true;
            m_wakeCheckThread.Start();
        }

        private void Stop()
        {
            // The flag is set before each signal so a woken loop exits instead of starting another
            // pass. Each thread gets 10 seconds before it is aborted.
            m_stopped = true;
            if (m_notificationCheckThread != null && m_notificationCheckThread.IsAlive)
            {
                m_wakeSignal.Set();
                if (!m_notificationCheckThread.Join(10000))
                {
                    m_notificationCheckThread.Abort();
                }
                m_notificationCheckThread = null;
            }
            if (m_wakeCheckThread != null && m_wakeCheckThread.IsAlive)
            {
                m_wakeSignalNotify.Set();
                if (!m_wakeCheckThread.Join(10000))
                {
                    m_wakeCheckThread.Abort();
                }
                m_wakeCheckThread = null;
            }
        }

        /// <summary>
        /// Reloads both configuration sources and refreshes the tray item. It then starts or stops
        /// the threads to match ShowNotifications and wakes the polling thread. Because Set comes
        /// after Start, a freshly started polling thread skips its initial 60-second wait.
        /// </summary>
        public void WakeUpGet()
        {
            ConfigManager.Instance.Reload();
            TorroNix.Properties.Settings.Default.Reload();
            m_trayItem?.UpdateConfig();

            if (ConfigManager.Instance.General.ShowNotifications.Value)
            {
                Start();
            }
            else if (m_notificationCheckThread != null)
            {
                Stop();
            }

            m_wakeSignal.Set();

        }

        public void WakeUpNotify()
        {
            m_wakeSignalNotify.Set();
        }

        /// <summary>
        /// Returns false when Connect returns false or throws. Otherwise it waits for the
        /// connection's plugin loading task and returns its result.
        /// </summary>
        private async Task<bool> GetNewNotificationsForConnection(SystemConnection connection)
        {
            try
            {
                if (!connection.Connect(false, false, true))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return await connection.PluginLoadingTask;
        }

        /// <summary>
        /// Waits up to 60 s or until woken, then polls every connection under m_lock each pass and
        /// sleeps for NotificationInterval in between.
        /// </summary>
        private void NotificationCheckThread()
        {
            // Passed by ref to every plugin and never reset here, so its value carries over from
            // one plugin and one pass to the next.
            bool notifiyState = false;

            m_wakeSignal.WaitOne(60000);

            while (!m_stopped)
            {
                lock (m_lock)
                {
                    try
                    {
                        bool doUpdate = false;
                        DisplayNotificationDictionary allNotifications = GetNotifications();
                        // Connections are reset before the server and cloud lists are read. Union
                        // drops any connection that appears in both lists.
                        ConnectionManager.ResetConnections();
                        var connections = ConnectionManager.GetServers().Union(ConnectionManager.GetCloudConnections());
                        foreach (var connection in connections)
                        {
                            string connectionId = connection.ConnectionUri?.ToString();

                            // Benachrichtigungen deaktiviert? Dann werden alle Benachrichtigungen dieser Verbindung entfernt
                            if (!connection.ShowNotifications)
                            {
                                m_pluginContexts.Remove(connectionId);
                                RemoveFromDisplayNotifications(connectionId, allNotifications);
                                continue;
                            }
                            // letzten Push-Eingang prüfen, um wiederholtes Abholen zu minimieren
                            if (m_lastChange.TryGetValue(connectionId, out DateTime lastChange))
                            {
                                // wenn zuletzt vor der Hälfte des Timeouts das letzte Mal gepusht wurde, dann holen wir die Daten nicht ab
                                if (lastChange.AddMilliseconds(ConfigManager.Instance.General.NotificationInterval.Value.TotalMilliseconds / 2) > m_lastWakeUp)
                                {
                                    continue;
                                }
                            }

                            try
                            {
                                bool doDisconnect = false;
                                try
                                {
                                    // Connects only when not already connected, and disconnects
                                    // afterwards only if this code opened the connection. Wait
                                    // blocks this dedicated thread on the async connect.
                                    if (!connection.Connected)
                                    {
                                        var connectionAwaiter = GetNewNotificationsForConnection(connection);
                                        connectionAwaiter.Wait();
                                        // we do not consume notifications and exit silently, if the connection fails
                                        if (!connectionAwaiter.Result)
                                        {
                                            // Leaving via continue still runs the finally, but
                                            // doDisconnect is still false there.
                                            continue;
                                        }
                                        doDisconnect = connection.Connected;
                                    }

                                    if (!m_pluginContexts.ContainsKey(connectionId))
                                    {
                                        m_pluginContexts[connectionId] = new Dictionary<string, object>();
                                    }
                                    Dictionary<string, object> pluginContext = m_pluginContexts[connectionId];

                                    // Dashboard notifications are fetched only when the
                                    // connection's permissions include DMSConnection.DASHBOARD.
                                    // They are stored and inserted under the key that
                                    // ID.Get(650022) returns.
                                    if (connection.Configuration.Permissions.Contains(DMSConnection.DASHBOARD))
                                    {
                                        pluginContext.TryGetValue(ID.Get(650022), out object context);
                                        var notifications = TorroNix.Dashboard.DashboardNotifications.GetNotifications(connection, ref context, out bool dashboardNotifyState);
                                        // Inserted only when the dashboard reports a state and
                                        // returns a list. The updated context is saved either way
                                        // so the next call can continue from it.
                                        if (dashboardNotifyState && notifications != null)
                                        {
                                            doUpdate |= allNotifications.Insert(this, connection, ID.Get(650022), notifications);
                                        }
                                        pluginContext[ID.Get(650022)] = context;
                                    }

                                    foreach (var plugin in connection.Plugins)
                                    {
                                        object pluginContext2;

                                        // A plugin polled for the first time receives a null
                                        // context.
                                        if (!pluginContext.ContainsKey(plugin.Name))
                                        {
                                            pluginContext2 = null;
                                        }
                                        else
                                        {
                                            pluginContext2 = pluginContext[plugin.Name];
                                        }

                                        // Insert reports whether anything changed; the results are
                                        // OR-combined across all plugins and connections.
                                        var notifications = plugin.Addon.GetNotifications(ref pluginContext2, ref notifiyState);
                                        if (notifiyState && notifications != null)
                                        {
                                            doUpdate |= allNotifications.Insert(this, connection, plugin.Name, notifications);
                                        }
                                        pluginContext[plugin.Name] = pluginContext2;
                                    }
                                }
                                finally
                                {
                                    // Runs even when a plugin throws, so a connection opened only
                                    // for this poll is closed again.
                                    if (doDisconnect)
                                    {
                                        connection.Disconnect();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Caught per connection, so one failing connection does not stop
                                // the others from being polled.
                                Logging.WriteException(ex);
                            }
                        }
                        if (doUpdate)
                        {
                            StoreNotifications(allNotifications);
                        }
                        // Wakes the display loop after every pass, even when nothing changed.
                        m_wakeSignalNotify.Set();
                    }
                    catch (Exception ex)
                    {
                        // werfen wir eine Exception und der Thread stirbt, können am Ende keine 
                        // Benachrichtigungen mehr angezeigt werden. Also fangen wir die Exceptions 
                        // hier ab und loggen sie, damit wir sie als Entwickler untersuchen können.
                        Logging.WriteException(ex);
                    }
                }

                if (m_stopped)
                {
                    return;
                }
                // Stamped before sleeping; the next pass compares push times against it.
                m_lastWakeUp = DateTime.Now;
                // NotificationInterval is converted to whole milliseconds for WaitOne.
                m_wakeSignal.WaitOne((int)ConfigManager.Instance.General.NotificationInterval.Value.TotalMilliseconds);
            }
        }

        /// <summary>
        /// Merges pushed lists into the shared dictionary under m_lock, mapping the IPC types to
        /// the plugin notification type. Groups without HasChanged or with a null list are ignored.
        /// The push time is recorded even when nothing changed, so the poll loop skips this
        /// connection for a while.
        /// </summary>
        public void PushNotifications(SystemConnection connection, IPCNotificationsWithPlugin[] notifications)
        {
            lock (m_lock)
            {
                bool doUpdate = false;
                DisplayNotificationDictionary allNotifications = GetNotifications();

                foreach (var notificationsByPlugin in notifications)
                {
                    if (notificationsByPlugin.HasChanged && notificationsByPlugin.Notifications != null)
                    {
                        doUpdate |= allNotifications.Insert(this, connection, notificationsByPlugin.PluginName, IPCTypeMapping.MapTo<IPCNotification[], MelnoTec.DMS.ClientPlugin.Base.ConnectionNotification[]> (notificationsByPlugin.Notifications));
                    }
                }
                // wir merken uns den letzten Push
                m_lastChange[connection.ConnectionUri.ToString()] = DateTime.Now;
                if (doUpdate)
                {
                    StoreNotifications(allNotifications);
                }
                m_wakeSignalNotify.Set();
            }
        }

        /// <summary>
        /// Every 5 s, when Program.FindOtherSession returns null, KillApplication runs
        /// synchronously on the dispatcher. The loop keeps running after that until the stop flag
        /// is set.
        /// </summary>
        private void KillThread()
        {
            while (!m_killStopped)
            {
                var session = Program.FindOtherSession();
                if (session == null)
                {
                    if (Dispatcher != null)
                        Dispatcher.Invoke(new Action(KillApplication));
                }
                m_wakeSignalKill.WaitOne(5000);
            }
        }
        /// <summary>
        /// Invoke is synchronous, so all entries are in the collection before the display loop
        /// continues under m_lock.
        /// </summary>
        private void AddRangeDisplayNotifications(IEnumerable<DisplayNotification> notifications)
        {
            Dispatcher.Invoke(new Action<IEnumerable<DisplayNotification>>(AddRangeDisplayNotificationsFunc), notifications);
        }

        private void AddRangeDisplayNotificationsFunc(IEnumerable<DisplayNotification> notifications)
        {
            foreach (var notification in notifications)
            {
                if (!DisplayNotifications.Contains(notification))
                {
                    DisplayNotifications.Add(notification);
                }
            }
        }
        
        private void RemoveFromDisplayNotifications(string connectionId, DisplayNotificationDictionary notifications)
        {
            Dispatcher.Invoke(new Action<string, DisplayNotificationDictionary>(RemoveFromDisplayNotificationsFunc), connectionId, notifications);
        }

        private void RemoveFromDisplayNotificationsFunc(string connectionId, DisplayNotificationDictionary notifications)
        {
            // The dictionary nests connection, then plugin, then entries. Every entry of the
            // connection is marked unloaded, whether or not it was displayed.
            if (notifications.ContainsKey(connectionId))
            {
                foreach (var notification in notifications[connectionId].SelectMany(x => x.Value).Select(x => x.Value))
                {
                    notification.Loaded = false;
                    if (DisplayNotifications.Contains(notification))
                    {
                        DisplayNotifications.Remove(notification);
                    }
                }
            }
        }

        private void CheckLoadedNotifications(DisplayNotificationDictionary allNotifications)
        {
            // Uses two passes, each copying to a list first because an ObservableCollection cannot
            // change while it is enumerated. The first drops entries flagged unloaded, discarded
            // or postponed. The second drops those the dictionary returns as null or unloaded.
            Dispatcher.Invoke(new Action<DisplayNotificationDictionary>((notifications) =>
            {
                List<DisplayNotification> notificationsToRemove = new List<DisplayNotification>(DisplayNotifications.Where(x => !x.Loaded || x.State == NotificationState.Discarded || x.State == NotificationState.Postponed));
                foreach (var notification in notificationsToRemove)
                {
                    DisplayNotifications.Remove(notification);
                }

                notificationsToRemove.Clear();

                foreach (var notification in DisplayNotifications)
                {
                    if (notifications[notification]?.Loaded != true)
                    {
                        notificationsToRemove.Add(notification);
                    }
                }
                foreach (var notification in notificationsToRemove)
                {
                    DisplayNotifications.Remove(notification);
                }
            }), allNotifications);
        }

        /// <summary>
        /// Returns an empty dictionary when the file is missing, fails to parse or deserializes to
        /// null, and logs any error. The next StoreNotifications then overwrites the file.
        /// </summary>
        private DisplayNotificationDictionary ReadNotifications()
        {
            lock (m_lock)
            {
            string notificationXmlPath = UtilityFunctions.PathFileCombine(Helper.ConfigPath, GlobalInstances.GetNotificationsFileName);
            if (File.Exists(notificationXmlPath))
            {
                try
                {
                    using (StreamReader file = File.OpenText(notificationXmlPath))
                    {
                        return new JsonSerializer().Deserialize(file, typeof(DisplayNotificationDictionary)) as DisplayNotificationDictionary ?? new DisplayNotificationDictionary();
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
                }
            }
            
            return new DisplayNotificationDictionary();           
        }

        /// <summary>
        /// File.CreateText overwrites the whole file with indented JSON. Errors are logged and not
        /// thrown, so the in-memory state stays in use.
        /// </summary>
        private void StoreNotifications(DisplayNotificationDictionary notifications)
        {
            lock (m_lock)
            {
            string notificationXmlPath = UtilityFunctions.PathFileCombine(Helper.ConfigPath, GlobalInstances.GetNotificationsFileName);
            try
            {
                using (StreamWriter sw = File.CreateText(notificationXmlPath))

                    new JsonSerializer() { Formatting = Formatting.Indented }.Serialize(sw, notifications);

                }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }
        }

        public void ShowDialog(bool showSplash)
        {
            // We need Dispatcher because we receive the call from NotificationThread
            if (Dispatcher?.CheckAccess() == false)
            {
                Dispatcher.BeginInvoke((Action)(() => { ShowDialogInternal(showSplash); }));
                return;
            }
            ShowDialogInternal(showSplash);

        }

        private void ShowDialogInternal(bool showSplash)
        {
            // only thread acces
            lock (m_lockShowNotificationsWindow)
            {
                try
                {
                    // An open window is reused by activating it. If Activate throws, the window is
                    // closed and a new one is built below.
                    if (m_showNotificationsWindow != null)
                    {
                        try
                        {
                            m_showNotificationsWindow.Activate();
                            return;
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                            CloseDialog();
                        }
                    }

                    // The splash closes in the Activated handler below once the window is
                    // activated.
                    if (showSplash)
                    {
                        try
                        {
                            DXSplashScreen.Show((o) => DXSplashScreen.DefaultSplashScreenWindowCreator(o), (o) => DXSplashScreen.DefaultSplashScreenContentCreator(o), new object[] { WindowStartupLocation.CenterScreen, null, SplashScreenClosingMode.Default }, typeof(SplashScreenLoad));
                            DXSplashScreen.SetState(tr._("Lade Benachrichtigungen"));
                        }
                        catch (Exception ex)
                        {
                            MelnoTec.Common.Logging.WriteException(ex);
                        }
                    }

                    m_showNotificationsWindow = new ShowNotificationsWindow();
                    m_showNotificationsWindow.Activated += delegate (object x, EventArgs a) { if (DXSplashScreen.IsActive) { DXSplashScreen.Close(); } };
                    m_showNotificationsWindow.DataContext = new ShowNotificationsModel(this);
                    // Clears m_showNotificationsWindow when the user closes the window, so a later
                    // call builds a new one.
                    m_showNotificationsWindow.Closed += OnNotificationsClosed;
                    m_showNotificationsWindow.Show(IntPtr.Zero);
                    m_showNotificationsWindow.Activate();
                    // Forwards keyboard messages to this modeless WPF window while a Windows Forms
                    // message loop is running.
                    ElementHost.EnableModelessKeyboardInterop(m_showNotificationsWindow);
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Checks the active state on the calling thread and queues the close on the dispatcher.
        /// </summary>
        public void CheckClose()
        {
            try
            {
                if (!DisplayNotifications.Any(x => x.State == NotificationState.Active))
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CloseDialog();
                    }));
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        private void CloseDialog()
        {
            try
            {
                // The field is cleared only if Close succeeds; a failure is logged.
                m_showNotificationsWindow.Close();
                m_showNotificationsWindow = null;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// Only the first call acts. It closes the window, stops the poll and display threads, and
        /// signals the kill loop to stop without joining it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_showNotificationsWindow != null && Dispatcher != null)
                    {
                        CloseDialog();
                    }
                    Stop();
                    m_killStopped = true;
                    m_wakeSignalKill.Set();
                }
                m_disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void KillApplication()
        {
            // Runs on the dispatcher through KillThread.
            m_trayItem?.Exit();
        }

        private void OnNotificationsClosed(object sender, EventArgs e)
        {
            m_showNotificationsWindow = null;
        }

    }
}
