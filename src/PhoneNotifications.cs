using System;
using System.Threading.Tasks;
using DevExpress.Mvvm.UI;
using System.Windows;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;

namespace TorroNix
{
    /// <summary>
    /// Handles all notifictions being display by the IPhoneIntegration
    /// </summary>
    class PhoneNotifications : Singleton<PhoneNotifications>
    {
        /// <summary>
        /// Creates one popup service shared by every notice this class shows; it allows only one
        /// visible popup at a time.
        /// </summary>
        NotificationService notificationService;
        INotification activeNotification;
        Task closeTask;

        /// <summary>
        /// Initializes the <see cref="PhoneNotifications"/> class.
        /// </summary>
        public PhoneNotifications()
        {
            PhoneNotification notificationResource = new PhoneNotification();

            notificationService = new NotificationService();
            notificationService.UseWin8NotificationsIfAvailable = false;
            notificationService.CustomNotificationPosition = NotificationPosition.BottomRight;
            notificationService.CustomNotificationTemplate = (DataTemplate)notificationResource[@"PhoneNotification"];
            notificationService.CustomNotificationStyle = (Style)notificationResource[@"PhoneNotificationPopupStyle"];
            notificationService.CustomNotificationVisibleMaxCount = 1;

            // Notices stay up for an hour, so in practice a notice closes through the model's
            // Close event or when the next call replaces it.
            notificationService.CustomNotificationDuration = new TimeSpan(1, 0, 0);
        }

        /// <summary>
        /// Shows a notification.
        /// </summary>
        /// <param name="model">The model.</param>
        internal void ShowNotification(PhoneNotificationModel model)
        {
            // All work runs on the service's dispatcher, so a notice that is still showing is
            // hidden before the next one is created.
            notificationService.Dispatcher.InvokeAsync(async delegate
            {
                if (activeNotification != null)
                {
                    activeNotification?.Hide();
                    // Waiting for the previous show task lets its continuation clear the active
                    // notice and dispose its model before the new one is shown.
                    await closeTask; //hide existing notification before showing next one
                }

                model.BeforeShow();

                INotification notification = notificationService.CreateCustomNotification(model);

                // The model can raise Close from any thread, so the hide is marshalled back to the
                // dispatcher.
                var closeHandler = new EventHandler((o, e) => notificationService.Dispatcher.Invoke(() => notification.Hide()));
                model.Close += closeHandler;

                // The continuation runs after the popup closes, whatever the cause, and unhooks
                // and disposes the model exactly once.
                closeTask = notification.ShowAsync().ContinueWith(delegate
                {
                    activeNotification = null;
                    model.Close -= closeHandler;
                    model.Dispose();
                });
                activeNotification = notification;
            });
        }

        /// <summary>
        /// Displays a notification about a new incoming call.
        /// </summary>
        /// <param name="call">The call.</param>
        public void NewCall(IPhoneCall call)
        {
            // The created model is not kept here.
            new PhoneNotificationModel(call, false, null);
        }
        /// <summary>
        /// Displays a notification about dialing a number.
        /// </summary>
        /// <param name="call">The call.</param>
        /// <param name="number">The number.</param>
        public void Dialing(IPhoneCall call, string number)
        {
            new PhoneNotificationModel(call, true, number);
        }
    }
}
