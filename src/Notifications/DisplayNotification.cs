/*
 * Holds one notification from a system connection as the UI shows it, together with the user's
 * choice to postpone or discard it. Update copies the connection's data in on the manager's
 * dispatcher and sets Loaded; no command can run before that. Postponing and discarding change
 * State and PostponeTime and, when asked, call the manager's CheckClose and WakeUpNotify. Of the
 * properties declared here, only State and PostponeTime lack JsonIgnore, so JSON holds just the
 * user's decision. Equality depends on Id, connection URI and plugin name.
 */
using TorroNix.Models;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;
using DevExpress.Mvvm;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Notifications {
	class DisplayNotification : BindableClass {

		#region fields

		private NotificationManager m_manager;
		/// <summary>
		/// Filled once, the first time TimeWithContext is read.
		/// </summary>
		private List<TimeWithContext> m_times;
		private NotificationState m_state;

		#endregion fields

		#region constructor

		public DisplayNotification() {
			// Postpone uses Discard's check, so both need a loaded, active item; a null span falls
			// back to the default in DoPostpone.
			PostponeCommand = new DelegateCommand<TimeSpan?>(ts => DoPostpone(true, ts), ts => CanDiscard());
			DiscardCommand = new DelegateCommand(() => DoDiscard(true), CanDiscard);
			DefaultCommand = new DelegateCommand(DoDefaultAction, CanDefaultAction);
		}

        #endregion constructor


        #region Commands


        [JsonIgnore]
		public DelegateCommand<TimeSpan?> PostponeCommand {
			get;
			private set;
		}

		[JsonIgnore]
		public DelegateCommand DiscardCommand {
			get;
			private set;
		}

		[JsonIgnore]
		public DelegateCommand DefaultCommand {
			get;
			private set;
		}

		[JsonIgnore]
		public bool Loaded {
			get;
			set;
		}

		[JsonIgnore]
		public IEnumerable<TimeWithContext> TimeWithContext {
			get {
				if (m_times == null) {
					m_times = new List<TimeWithContext>();
					// One entry per time in ShowNotificationsModel.PostponeTimes, each paired with
					// this item; the same list is returned on later reads.
					foreach (var t in ShowNotificationsModel.PostponeTimes) {
						m_times.Add(new TimeWithContext(t, this));
					}
				}
				return m_times;
			}
		}

		/// <summary>
		/// True if PostponeCommand or DiscardCommand is allowed.
		/// </summary>
		/// <returns>True if PostponeCommand or DiscardCommand is allowed</returns>

		public bool CanDiscard() { 
			return Loaded && m_manager != null && State == NotificationState.Active; 
		}

		private bool CanDefaultAction() {
			if (Loaded && m_manager != null) {
				return Actions.Any(a => a.IsDefault);
			}

			return false;
		}

		private void DoDefaultAction() {
			var action = Actions.FirstOrDefault(a => a.IsDefault);
			if (action != null) {
				// Quotes inside the link become %22 so they cannot end the quoted argument; a null
				// link leaves only the prefix.
				Program.OpenDMSInstance("-connection \"" + action.ActionLink?.Replace("\"", "%22"));
			}
		}

		#endregion Commands


		#region functions

		public void DoDiscard(bool nofityAfter) {
			State = NotificationState.Discarded;
			PostponeTime = null;
			// When nofityAfter is false, only the item changes and the manager is not told.
			if (nofityAfter) {
				m_manager.CheckClose();
				m_manager.WakeUpNotify();
			}
		}

		public void DoPostpone(bool nofityAfter, TimeSpan? ts) {
			State = NotificationState.Postponed;
			// A null span means 15 minutes, so postponing at 10:00 with no choice gives 10:15 in
			// local time.
			PostponeTime = DateTime.Now.Add(ts.GetValueOrDefault(TimeSpan.FromMinutes(15)));
			if (nofityAfter) {
				m_manager.CheckClose();
				m_manager.WakeUpNotify();
			}
		}

		#endregion functions 


		#region properties

		public NotificationState State {
			get { return m_state; } 
			set {
				m_state = value;
				// The change notice is raised under the name Available, not State.
				RaisePropertyChanged("Available");
			}
		}
		public DateTime? PostponeTime {
			get;
			set;
		}

		[JsonIgnore]
		public string SortField { get; set; }

		[JsonIgnore]
		public string Id { get; set; }
		/// <summary>
		/// The uri of the connection behind this system connection as string
		/// </summary>
		[JsonIgnore]
		public string ConnectionUri { get { return Connection?.ConnectionUri.ToString(); } }
		[JsonIgnore]
		public SystemConnection Connection { get; set; }
		[JsonIgnore]
		public string Plugin { get; set; }

		[JsonIgnore]
		public string DisplayTime {
			get {
				if (DisplayDate.HasValue) {
					// The text comes from the time elapsed since DisplayDate, so it changes with
					// the clock; UpdateTime must be called to refresh bindings.
					var diff = DateTime.Now - DisplayDate.Value;
					var helper = new TimespanDisplayHelper(diff, false);
					return helper.Text;
				}
				return null;
			}
		}

		public void UpdateTime() {
			RaisePropertyChanged("DisplayTime");
		}

		[JsonIgnore]
		public DateTime DueDate {
			get { return GetProperty(() => DueDate); }
			private set { SetProperty(() => DueDate, value); }
		}

		[JsonIgnore]
		public DateTime? DisplayDate {
			get { return GetProperty(() => DisplayDate); }
			private set { SetProperty(() => DisplayDate, value); }
		}
		[JsonIgnore]
		public string Title {
			get { return GetProperty(() => Title); }
			private set { SetProperty(() => Title, value); }
		}
		[JsonIgnore]
		public string Description {
			get { return GetProperty(() => Description); }
			private set { SetProperty(() => Description, value); }
		}
		[JsonIgnore]
		public IEnumerable<IConnectionNotificationAction> Actions {
			get { return GetProperty(() => Actions); }
			private set { SetProperty(() => Actions, value); }
		}


		public void Update(NotificationManager manager, IConnectionNotification connNot, SystemConnection connection, string plugIn) {
			m_manager = manager;
			// Invoke waits until the dispatcher has applied every field, and Loaded is set last,
			// after all values are in place.
			m_manager.Dispatcher.Invoke(new Action(() => {
				this.Id = connNot.Id;
				this.DueDate = connNot.DueDate;
				// A missing display date, or one equal to MinValue, falls back to DueDate.
				this.DisplayDate = connNot.DisplayDate.HasValue && connNot.DisplayDate != DateTime.MinValue ? connNot.DisplayDate : connNot.DueDate;
				// A missing SortValue becomes UInt32.MaxValue times 1000, which is 3e7fffffc18 in
				// hex. "x8" pads to at least eight lowercase hex digits, so 255 gives 000000ff
				// followed by a dash and the title.
				var ts = connNot.SortValue ?? UInt32.MaxValue * (long)1000;
				this.SortField = $"{ts.ToString("x8")}-{connNot.Title}";
				this.Title = connNot.Title;
				this.Description = connNot.Description;
				this.Actions = connNot.Actions;
				this.Connection = connection;
				this.Plugin = plugIn;
				this.Loaded = true;
			}));
		}

		#endregion properties

		#region overrides

		public override bool Equals(object obj) {
			if (this == obj)
				return true;
			if (!(obj is DisplayNotification))
				return false;
			DisplayNotification item = obj as DisplayNotification;

			// Two items are equal when Id, connection URI and plugin match, whatever their state
			// or text.
			return item.Id == this.Id && item.ConnectionUri == ConnectionUri && item.Plugin == Plugin;
		}

		public override int GetHashCode() {
			return this.Id.GetHashCode() + this.ConnectionUri.GetHashCode() + this.Plugin.GetHashCode();
		}

		#endregion overrides
	}
}
