/*
 * Provides the dashboard menu entry, whose indicator counts the dashboard entries that are already
 * due. The count is recalculated at construction, after each push change of the content
 * connection, and once a day by a timer. CreateView builds a new view model for every view it
 * creates.
 */
using System;
using TorroNix.Dashboard;
using TorroNix.Notifications;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace TorroNix
{
	class DashboardMenuItem : MenuItemBase, IDisposable
	{
		private SystemConnection _connection;
		private DateTime _lastCheck = DateTime.MinValue;
        private Timer _timer;
        private readonly IParentWindow _window;

		public DashboardMenuItem(IParentWindow pwin, SystemConnection connection)
			: base("Dashboard", tr._("Dashboard"))
		{
            _window = pwin;
			_connection = connection;
			IconName = "dashboard1";
			// The first tick comes ten seconds after the next midnight and then repeats every 24
			// hours; at 23:00 the due time is 1 h 10 s, or 3,610,000 ms.
			_timer = new Timer(OnTimerElapsed, null, (int)(DateTime.Today.AddDays(1).AddSeconds(10) - DateTime.Now).TotalMilliseconds, (int)new TimeSpan(1, 0, 0, 0).TotalMilliseconds);
            Refresh();
			// The weak handler does not keep this item alive through the connection, and Dispose
			// removes it.
			WeakEventManager<DMSConnection, EventArgs>.AddHandler(connection.ContentConnection, "PushChanged", OnPushChange);
        }

		public void Dispose()
		{
            WeakEventManager<DMSConnection, EventArgs>.RemoveHandler(_connection.ContentConnection, "PushChanged", OnPushChange);
        }

        private void OnPushChange(object sender, EventArgs e)
        {
            Refresh();
            Singleton<PushNotificationManager, PushNotificationManager>.Instance.WakeUp();
        }
        
        public IParentWindow ParentWindow
		{
			get { return _window; }
		}
		public override bool HasView
		{
			get { return true; }
		}

		public override IViewControlWrapper CreateView()
		{
            var dashboardViewModel = new DashboardViewModel(ParentWindow, _connection, Dispatcher.CurrentDispatcher);
            return new ViewControlWrapper(new DaschboardView { DataContext = dashboardViewModel });
		}
        private void Refresh()
		{

            try
			{
				// An entry counts when both its notification start and its visibility start lie
				// before tomorrow's midnight, so entries that start today are included.
				var allcount = _connection.ContentConnection.GetDashboard().Queryable.Where(n =>
					( n.NotifyFrom < DateTime.Today.AddDays(1) ) && // Benachrichtigungsbeginn
					( n.ShowFrom < DateTime.Today.AddDays(1))	// Sichtbarkeit

				).Count();
                if (allcount > 0)
				{
					ShowIndicator = true;
					IndicatorValue = allcount;
					IndicatorFlags = IndicatorType.None;
				}
				else
				{
					this.ShowIndicator = false;
					this.IndicatorValue = 0;
				}
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
                ShowIndicator = true;
                // A failed query shows the indicator with the value -1.
                IndicatorValue = -1;
			}

		}

        private void OnTimerElapsed(object state)
        {
            Refresh();
        }
    }
}
