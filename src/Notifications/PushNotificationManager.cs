/*
 * Runs a background thread that gathers notifications from each connected server and cloud
 * connection (the dashboard plus every plugin) and pushes them to a per-session IPC service over a
 * named-pipe WCF channel. The IPC service is found by probing for a named mutex. Start and Stop
 * create and end the thread to follow the ShowNotifications setting. WakeUp, or a change to the
 * interval, cuts the thread's current wait short. Between passes, the state object each source
 * returns is kept per connection Uri and handed back on the next call. WakeUpIpc and CloseIpc send
 * one-off requests over a fresh channel.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using MelnoTec.Common;
using MelnoTec.DMS;
using TorroNix.IPC;
using TorroNix.Dashboard;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.ClientPlugin.API;
using System.Linq;

namespace TorroNix.Notifications
{
    internal class PushNotificationManager : Singleton<PushNotificationManager>
    {
        /// <summary>
        /// Only subscribes to the two settings; the thread does not run until Start is called or
        /// ShowNotifications changes.
        /// </summary>
        public PushNotificationManager()
        {
            ConfigManager.Instance.General.ShowNotifications.PropertyChanged += new PropertyChangedEventHandler( ShowNotifications_PropertyChanged );
            ConfigManager.Instance.General.NotificationInterval.PropertyChanged += new PropertyChangedEventHandler( NotificationInterval_PropertyChanged );
        }

        private Thread m_backgrundThread;
        private bool m_stopThread;
        /// <summary>
        /// Auto-reset: one Set releases the loop's pending WaitOne and then clears. A Set made
        /// while the thread is busy stays signalled until its next wait, which then returns at
        /// once.
        /// </summary>
        private AutoResetEvent m_wakeUpEvent = new AutoResetEvent( false );
        /// <summary>
        /// Keyed by connection Uri, then by plugin name or the dashboard key. Holds the state
        /// object each source returned on the last pass. Read and written by the background thread
        /// and by ResetToken.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> m_notificationStates = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// The session id is appended so that each Windows session has its own mutex name and pipe
        /// path; session 2 gives the pipe ID followed by "2".
        /// </summary>
        private static string ipcId = GlobalIDs.DMSManagerNotificationPipeID + Process.GetCurrentProcess().SessionId.ToString();

        private void ShowNotifications_PropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // Toggling the setting starts or stops the thread; Start still checks the value
            // itself.
            if( ConfigManager.Instance.General.ShowNotifications.Value )
                Start();
            else
                Stop();
        }

        public void Start()
        {
            // Prevents a second thread. Stop clears this field, so calling Start after Stop makes
            // a new thread.
            if( m_backgrundThread != null )
                return;

            if( !ConfigManager.Instance.General.ShowNotifications.Value )
                return;

            // Reset because an earlier Stop left it true, which would end the new loop at once.
            m_stopThread = false;

            m_backgrundThread = new Thread( ProcessNotifications );

            // A background thread does not keep the process alive on exit.
            m_backgrundThread.IsBackground = true;

            m_backgrundThread.Start();
        }

        public void Stop()
        {
            // We stop the thread here
            m_stopThread = true;

            // To give the thread a chance of a regular termination
            if( m_backgrundThread != null )
            {
                if( m_backgrundThread.IsAlive )
                {
                    // Ends any wait in progress so the loop sees m_stopThread without sitting out
                    // its interval. If the thread has not finished within 10 seconds, it is
                    // aborted.
                    m_wakeUpEvent.Set();
                    if( !m_backgrundThread.Join( 10000 ) )
                        m_backgrundThread.Abort();
                }
            }

            // Cleared even when the thread had already ended, so Start can run again.
            m_backgrundThread = null;
        }

        /// <summary>
        /// Wake up the notification thread and send notifications
        /// </summary>
        public void WakeUp()
        {
            m_wakeUpEvent.Set();
        }

        private IIPCNotificationService GetNotificationService()
        {
            bool IPCStarted = false;

            try
            {
                // OpenExisting throws when no mutex of that name exists, so reaching the next line
                // means the IPC server is up. The handle is released at once.
                using( System.Threading.Mutex mutex = System.Threading.Mutex.OpenExisting( ipcId ) )
                        IPCStarted = true;
            }
            catch( Exception )
            {
                // Mutex not exist, do nothing
            }

            if( !IPCStarted )
                return null;

            try
            {
                // The pipe address uses the same session-specific id as the mutex.
                string ipcUrl = "net.pipe://localhost/networking/" + ipcId + "/service/DMS";

                NetNamedPipeBinding bindning = new NetNamedPipeBinding( NetNamedPipeSecurityMode.None );

                MelnoTec.DMS.IPCGlobals.SetupBindingLimits( bindning, false );

                // Returns a proxy without connecting. An absent endpoint only shows up as an
                // exception on the first call, and every caller here catches that.
                return ChannelFactory<IIPCNotificationService>.CreateChannel( bindning, new EndpointAddress( ipcUrl ) );
            }
            catch( Exception ex )
            {
                Logging.WriteException( ex );
                return null;
            }
        }

        /// <summary>
        /// .Wake up the notification thread of the IPC server and send notifications
        /// </summary>
        public void WakeUpIpc()
        {
            try
            {
                IIPCNotificationService service = GetNotificationService();
                if( service != null )
                {
                    // The channel is closed straight after the request. A failure in either call
                    // is only logged.
                    service.WakeUp( new WakeUpRequest() );
                    ( service as ICommunicationObject )?.Close();
                }
            }
            catch( Exception ex )
            {
                Logging.WriteException( ex );
            }
        }

        /// <summary>
        /// Send a request from a shutting down instance of an outlook AddIn to close down the 
        /// notifications in the DMS-Manager / the IPC Hub
        /// </summary>
        public void CloseIpc()
        {
            try
            {
                IIPCNotificationService service = GetNotificationService();
                if( service != null )
                    service.Close( new CloseRequest() );
            }
            catch( Exception ex )
            {
                Logging.WriteException( ex );
            }
        }

        public void ResetToken( SystemConnection conn )
        {
            // Dropping the entry means every source for this connection gets a null state object
            // once notifications are enabled again.
            if( !conn.ShowNotifications )
                m_notificationStates.Remove( conn.Uri );
        }

        private void ProcessNotifications()
        {
            bool connHasChanged = false;
            // Each pass opens a new channel, performs the handshake, pushes one request per
            // connection, closes the channel and then waits. Any exception is logged and the loop
            // goes on.
            while( !m_stopThread )
            {
                try
                {
                    IIPCNotificationService service = GetNotificationService();

                    // No IPC server yet: the thread checks again after 15 seconds, or sooner if
                    // woken.
                    if( service == null )
                    {
                        if( m_stopThread )
                            break;
                        m_wakeUpEvent.WaitOne( 15000 );
                        continue;
                    }

                    try
                    {
                        // Check handshake
                        InitializeResult res = service.Initialize( new InitializeRequest()
                            {
                                MinAPIVersion = 1,
                                MaxAPIVersion = 1,
                            } );

                        // The server must accept API version 1. Any other answer skips the whole
                        // pass, but the channel is still closed in finally.
                        if( res != null && res.Type == RequestResultType.Ok )
                        {
                            // Union leaves out connections that compare equal across the server
                            // and cloud lists.
                            foreach( SystemConnection connection in ConnectionManager.GetServers().Union(ConnectionManager.GetCloudConnections()) )
                            {
                                // get the old hole connection out in the case the notification should not be displayed
                                if( !connection.ShowNotifications )
                                {
                                    m_notificationStates.Remove( connection.Uri );
                                    continue;
                                }

                                try
                                {
                                    // Disconnected connections are skipped but keep their state
                                    // for when they reconnect.
                                    if( connection.Connected )
                                    {
                                        try
                                        {
                                            if( !m_notificationStates.ContainsKey( connection.Uri ) )
                                                m_notificationStates[ connection.Uri ] = new Dictionary<string, object>();

                                            Dictionary<string, object> connObjects = m_notificationStates[ connection.Uri ];

                                            List<IPCNotificationsWithPlugin> notifications = new List<IPCNotificationsWithPlugin>();

                                            if( connection.Configuration.Permissions.Contains( DMSConnection.DASHBOARD ) )
                                            {
                                                // On the first pass TryGetValue leaves
                                                // dashboardObject null.
                                                connObjects.TryGetValue( DMSConnection.DASHBOARD, out object dashboardObject );
                                                var dashboardNotifications = DashboardNotifications.GetNotifications( connection, ref dashboardObject, out bool hasChanged );
                                                notifications.Add( new IPCNotificationsWithPlugin()
                                                    {
                                                        PluginName = DMSConnection.DASHBOARD,
                                                        HasChanged = hasChanged,
                                                        Notifications = IPCTypeMapping.MapTo<IEnumerable<IConnectionNotification>, IPCNotification[]>( dashboardNotifications )
                                                    } );

                                                // save the state for the next call
                                                connObjects[ DMSConnection.DASHBOARD ] = dashboardObject;
                                            }

                                            // Each plugin gets its last state by Name and hands
                                            // back an updated one through ref. The returned flag
                                            // becomes HasChanged.
                                            foreach( var addon in connection.Plugins )
                                            {
                                                object oldNotificationObject = null;
                                                if( connObjects.ContainsKey( addon.Name ) )
                                                    oldNotificationObject = connObjects[ addon.Name ];

                                                var connNotifications = addon.Addon.GetNotifications( ref oldNotificationObject, ref connHasChanged );
                                                notifications.Add( new IPCNotificationsWithPlugin()
                                                    {
                                                        PluginName = addon.Name,
                                                        HasChanged = connHasChanged,
                                                        Notifications = IPCTypeMapping.MapTo<IEnumerable<IConnectionNotification>, IPCNotification[]>( connNotifications )
                                                    } );
                                                // save the state for the next call
                                                connObjects[ addon.Name ] = oldNotificationObject;
                                            }

                                            // One push per connection. It holds the dashboard
                                            // entry, if permitted, and one entry for every plugin,
                                            // whether or not that plugin has notifications.
                                            PushNotificationsRequest notificationsRequest = new PushNotificationsRequest();
                                            notificationsRequest.ConnectionUri = connection.ConnectionUri.ToString();
                                            notificationsRequest.Notifications = notifications.ToArray();
                                            service.PushNotifications( notificationsRequest );

                                            if( res.Type != RequestResultType.Ok )
                                            {
                                                m_notificationStates.Remove( connection.Uri );
                                            }
                                        }
                                        catch( Exception ex )
                                        {
                                            // A failure on one connection is logged, and the loop
                                            // moves on to the next.
                                            Logging.WriteException( ex );
                                        }
                                    }
                                }
                                catch( Exception ex )
                                {
                                    Logging.WriteException( ex );
                                }
                            }
                        }
                    }
                    catch( Exception ex )
                    {
                        Logging.WriteException( ex );
                    }
                    finally
                    {
                        // Close can throw on a faulted channel; Abort then tears the channel down
                        // without the graceful shutdown.
                        ICommunicationObject channel = service as ICommunicationObject;
                        if( channel != null )
                        {
                            try
                            {
                                channel.Close();
                            }
                            catch( Exception )
                            {
                                channel.Abort();
                            }
                        }
                    }

                    if( m_stopThread )
                        break;
                    // Waits for the configured interval (5 minutes gives 300000 ms) unless WakeUp,
                    // an interval change or Stop sets the event first.
                    m_wakeUpEvent.WaitOne( (int)ConfigManager.Instance.General.NotificationInterval.Value.TotalMilliseconds );
                }
                catch( Exception ex )
                {
                    Logging.WriteException( ex );
                }
            }
        }

        private void NotificationInterval_PropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            // Ends the current wait so that the next wait uses the new interval.
            WakeUp();
        }
    }
}
