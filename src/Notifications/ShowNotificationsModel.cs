/*
 * View model for the notification list. It exposes the manager's DisplayNotifications, commands
 * that postpone or discard every active notification with a given title, a shared list of postpone
 * durations and a filter for active items. A one-minute dispatcher timer refreshes each
 * notification's time until StopTimer is called. After either command changes notifications, the
 * manager is asked to check whether to close and is woken to notify.
 */
using MelnoTec.Common;
using DevExpress.Data.Filtering;
using DevExpress.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;

namespace TorroNix.Notifications
{
    class ShowNotificationsModel : ViewModelBase
    {
        #region Constructor
        public ShowNotificationsModel(NotificationManager manager)
        {
            this.m_manager = manager;
            // Postpone takes a two-item array: first the title, then the chosen duration.
            this.PostponeCommand = new DelegateCommand<object[]>(DoPostpone, CanPostpone);
            this.DiscardCommand = new DelegateCommand<string>(DoDiscard, CanDiscard);
            this.InitTimer();
        }
        #endregion
        #region Commands
        public DelegateCommand<object[]> PostponeCommand { get; }
        public DelegateCommand<string> DiscardCommand { get; }
        /// <summary>
        /// Enabled when at least one active notification with this title can be discarded.
        /// Postponing uses the same test.
        /// </summary>
        private bool CanDiscard(string title) => Notifications.Where(x => x.State == NotificationState.Active && x.Title == title).Any(x => x.CanDiscard());
        private bool CanPostpone(object[] objects)
        {
            // Only the array's length and the title are checked; the second item is not.
            if (objects == null || objects.Length != 2)
                return false;

            var title = objects[0] as string;
            if (string.IsNullOrEmpty(title))
                return false;

            return Notifications.Where(x => x.State == NotificationState.Active && x.Title == title).Any(x => x.CanDiscard());
        }

        private void DoPostpone(object[] objects)
        {
            if (!CanPostpone(objects))
                return;

            var title = objects[0] as string;
            // A second item that is not a TimeSpan becomes null and is still passed on.
            var time = objects[1] as TimeSpan?;

            // ToArray fixes the list before the loop, so state changes made by DoPostpone do not
            // alter what is being enumerated.
            foreach (var n in this.Notifications.Where(x => x.State == NotificationState.Active && x.Title == title).ToArray())
            {
                if (n.CanDiscard())
                    n.DoPostpone(false, time);
            }

            // Called once after all matching notifications are handled, not once per item.
            m_manager.CheckClose();
            m_manager.WakeUpNotify();
        }

        private void DoDiscard(string title)
        {
            foreach (var n in this.Notifications.Where(x => x.State == NotificationState.Active && x.Title == title).ToArray())
            {
                if (n.CanDiscard())
                    n.DoDiscard(false);
            }

            m_manager.CheckClose();
            m_manager.WakeUpNotify();
        }
        #endregion
        public ObservableCollection<DisplayNotification> Notifications => this.m_manager.DisplayNotifications;
        static object m_staticLockObj = new object();
        /// <summary>
        /// Built once for all instances, under a lock, with 15 choices from 5 minutes to 14 days.
        /// Each helper builds its text on construction.
        /// </summary>
        public static ObservableCollection<TimespanDisplayHelper> PostponeTimes
        {
            get
            {
                lock (m_staticLockObj)
                {
                    if (m_postponeTimes == null)
                    {
                        m_postponeTimes = new ObservableCollection<TimespanDisplayHelper>();
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(0, 5, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(0, 10, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(0, 15, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(0, 30, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(1, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(2, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(4, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(8, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(12, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(1, 0, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(2, 0, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(3, 0, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(4, 0, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(7, 0, 0, 0)));
                        m_postponeTimes.Add(new TimespanDisplayHelper(new TimeSpan(14, 0, 0, 0)));
                    }
                    return m_postponeTimes;
                }
            }
        }
        /// <summary>
        /// Created on first read and reused afterwards; it matches items whose State is Active.
        /// </summary>
        public CriteriaOperator Filter => m_filter ??= new BinaryOperator("State", NotificationState.Active);

        #region Private

        private void InitTimer()
        {
            this.m_dispatcherTimer = new DispatcherTimer();
            // Ticks every minute on the dispatcher's thread, refreshing each notification's time.
            this.m_dispatcherTimer.Interval = TimeSpan.FromMinutes(1);
            this.m_dispatcherTimer.Tick += new EventHandler(CurrentTimeText);
            this.m_dispatcherTimer.Start();
        }

        /// <summary>
        /// The timer keeps ticking until this is called; the window calls it on close.
        /// </summary>
        public void StopTimer()
        {
            this.m_dispatcherTimer?.Stop();
        }

        private void CurrentTimeText(object sender, EventArgs e)
        {
            foreach (var notification in Notifications)
            {
                notification.UpdateTime();
            }
        }
        #endregion

        #region private fields

        private DispatcherTimer m_dispatcherTimer;
        private NotificationManager m_manager;
        private CriteriaOperator m_filter;
        private static ObservableCollection<TimespanDisplayHelper> m_postponeTimes;
        #endregion
    }
}
