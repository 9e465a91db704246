using System;
using System.Reflection;
using System.ServiceModel;

namespace TorroNix.IPC
{
    /// <summary>
    /// WCF service used by the client plugin to communicate with TorroNix for notifications.
    /// </summary>
    [ServiceBehavior(Namespace = @"http://schemas.melnotec.com/TelneTec/", InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue)]
    internal class IPCNotificationInterface : IDisposable, IIPCNotificationService
    {
        /// <summary>
        /// The version window this side accepts in Initialize; both bounds must stay in step with
        /// the request checks below.
        /// </summary>
        internal const uint MinSupportedAsClientAPIVersion = 1;
        internal const uint MaxSupportedAsClientAPIVersion = 1;
        /// <summary>
        /// The tray item, set by the TorroNix.
        /// </summary>
        private static NotificationTrayItem trayItem;
        public IPCNotificationInterface()
        {
        }

        /// <summary>
        /// Static so that every WCF call on the single service instance sees the tray item once the
        /// manager assigns it; until then the calls report InstanceNotReady.
        /// </summary>
        public static NotificationTrayItem TrayItem
        {
            get { return trayItem; }
            set { trayItem = value; }
        }

        public static Notifications.NotificationManager NotificationManager
        {
            // Null while TrayItem is unset, which is what the InstanceNotReady checks rely on.
            get { return TrayItem?.Manager; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Called by clients to initialize the connection
        /// </summary>
        /// <param name="req">Request parameters</param>
        /// <returns>Result</returns>
        public InitializeResult Initialize(InitializeRequest req)
        {
            try
            {
                InitializeResult result = new InitializeResult();
                // Pre-set so that a rejected request still tells the client the highest version
                // this side supports.
                result.APIVersion = MaxSupportedAsClientAPIVersion;
                result.ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                // Rejects when the client's maximum is below our minimum, when no maximum is given
                // and its minimum is below ours, or when its minimum is above our maximum.
                if ((req.MaxAPIVersion > 0 && req.MaxAPIVersion < MinSupportedAsClientAPIVersion) ||
                     (req.MaxAPIVersion == 0 && req.MinAPIVersion < MinSupportedAsClientAPIVersion) ||
                     req.MinAPIVersion > MaxSupportedAsClientAPIVersion)
                {
                    result.Type = RequestResultType.InvalidAPIVersion;
                    return IPCHelper.OnReturn(result);
                }

                // Picks the highest version both sides accept. With MaxAPIVersion 0 this yields 0,
                // not 1, because 0 means no maximum was sent.
                result.APIVersion = req.MaxAPIVersion == 0 ? MaxSupportedAsClientAPIVersion : Math.Min(req.MaxAPIVersion, MaxSupportedAsClientAPIVersion);

                return IPCHelper.OnReturn(result);
            }
            catch (Exception ex)
            {
                return IPCHelper.OnReturn<InitializeResult>(ex);
            }
        }

        /// <summary>
        /// Called by clients to make the application reload/refresh its notifications. This function returns immediately.
        /// </summary>
        /// <param name="req">Request parameters</param>
        /// <returns>Result</returns>
        public WakeUpResult WakeUp(WakeUpRequest req)
        {
            try
            {
                WakeUpResult result = new WakeUpResult();

                // Checked before anything else so a call that arrives before the tray item is set
                // does not throw.
                if (NotificationManager == null)
                {
                    result.Type = RequestResultType.InstanceNotReady;
                    return result;
                }

                result.Type = RequestResultType.Ok;

                // Called after Type is set; per the summary this call returns without waiting for
                // the refresh.
                NotificationManager.WakeUpGet();

                return result;
            }
            catch (Exception ex)
            {
                return IPCHelper.OnReturn<WakeUpResult>(ex);
            }
        }

        /// <summary>
        /// Called by client plugin to push notifications. This call waits for the notifications to be handled by the manager.
        /// </summary>
        /// <param name="req">Request parameters</param>
        /// <returns>Result</returns>
        public PushNotificationsResult PushNotifications(PushNotificationsRequest req)
        {
            try
            {
                PushNotificationsResult result = new PushNotificationsResult();

                if (NotificationManager == null)
                {
                    result.Type = RequestResultType.InstanceNotReady;
                    return result;
                }

                string connectionId;
                // new Uri throws on a null or malformed ConnectionUri, and the catch below turns
                // that into an error result.
                SystemConnection connection = ConnectionManager.ConnectionForUri(new Uri(req.ConnectionUri), out connectionId);

                // An unknown connection is reported to the caller rather than thrown.
                if (connection == null)
                {
                    result.Type = RequestResultType.InvalidConnection;
                    return result;
                }

                result.Type = RequestResultType.Ok;

                NotificationManager.PushNotifications(connection, req.Notifications);

                return result;
            }
            catch (Exception ex)
            {
                return IPCHelper.OnReturn<PushNotificationsResult>(ex);
            }
        }

        /// <summary>
        /// Called by clients to close this application. 
        /// </summary>
        /// <param name="req">Request parameters</param>
        /// <returns>Result</returns>
        public CloseResult Close(CloseRequest req)
        {
            try
            {
                CloseResult result = new CloseResult();

                // TrayItem is checked here, not NotificationManager, because Exit is called on the
                // tray item. The dispatcher is still reached through the manager.
                if (TrayItem == null)
                {
                    result.Type = RequestResultType.InstanceNotReady;
                    return result;
                }

                result.Type = RequestResultType.Ok;

                // exit should be called from the ui thread otherwise VisualTreeHelper.Draw may not work because the main loop is no longer running (see <see cref="NotificationRemindersWindow.CaptureAndSlide"/>
                NotificationManager.Dispatcher.Invoke(TrayItem.Exit);

                return result;
            }
            catch (Exception ex)
            {
                return IPCHelper.OnReturn<CloseResult>(ex);
            }
        }
    }
}
