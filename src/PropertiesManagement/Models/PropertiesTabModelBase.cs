using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using DevExpress.Mvvm;

using TorroNix.PropertiesManagement.Models.Editors;

using MelnoTec.Common.Diag;
using MelnoTec.SME;

namespace TorroNix.PropertiesManagement.Models
{
	/// <summary>
	/// Base class for all properties tab models. Such models are contained in 
	/// <see cref="PropertiesObjectModelBase"/> objects.
	/// </summary>
	abstract class PropertiesTabModelBase : ViewModelBase
	{
		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="PropertiesTabModelBase"/> class.
		/// </summary>
		internal PropertiesTabModelBase()
		{
			// Placeholder until a derived tab sets its own image.
			this.ImageName = "?";
		}

		#endregion

		#region Properties
		/// <summary>
		/// Raised if the associated <see cref="PropertiesTabModelBase"/> has been assigned a Gotopath
		/// </summary>
		public event EventHandler<GotoEventArgs> GotoPath = delegate { };

		/// <summary>
		/// Name, ImageName, ItemType and Path are bindable property-bag values that notify on
		/// change.
		/// </summary>
		public string Name
		{
			get { return this.GetValue<string>(); }
			set { this.SetValue(value); }
		}

		public string ImageName
		{
			get { return this.GetValue<string>(); }
			set { this.SetValue(value); }
		}

		public string ItemType
		{
			get { return this.GetValue<string>(); }
			set { this.SetValue(value); }
		}

		public string Path
		{
			get { return this.GetValue<string>(); }
			set { this.SetValue(value); }
		}

		public virtual bool IsReadOnly
		{
			get
			{
				// A tab that needs a lock but does not hold one is always read-only, whatever
				// value was stored.
				if (this.NeedsLock && this.NoLock)
					return true;

				// Otherwise the stored value applies, false until set.
				return this.GetValue<bool>();
			}
			set { this.SetValue(value); }
		}

		public virtual bool NeedsLock
		{
			get
			{
				return true;
			}
		}

		public virtual bool NoLock
		{
			get { return this.GetValue<bool>(); }
			set
			{
				// IsReadOnly depends on NoLock, so its binding is refreshed only when NoLock
				// actually changed.
				if (this.SetValue(value))
					this.RaisePropertyChanged("IsReadOnly");
			}
		}

		internal virtual bool HasChanges
		{
			get
			{
				return false;
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// See whether the properties are valid to be committed. Displays message box it this is not the case
		/// </summary>
		/// <returns>Check result</returns>
		internal virtual bool CheckData()
		{
			return true;
		}

		/// <summary>
		/// Reload the data from Server. Will be called after commit is performed. 
		/// </summary>
		internal virtual void ReloadData()
		{
		}

		/// <summary>
		/// commit all changes currently made to this model.
		/// </summary>
		internal virtual bool CommitData()
		{
			return true;
		}


		/// <summary>
		/// Calculates a date common to the given objects, using the function provided to get the value from the object.
		/// If none can be found, returns a string saying "- multiple -".
		/// </summary>
		/// <typeparam name="T"> The type of objects for which to find the common date </typeparam>
		/// <param name="source"> The objects to consider </param>
		/// <param name="func"> The function to retrieve the date properties </param>
		public static string CommonDate<T>(IEnumerable<T> source, Func<T, DateTime> func)
		{
			// Empty source makes times[0] below throw, since AllEqual must then pass and the first
			// branch returns.
			DateTime[] times = source.Select(a => func(a)).ToArray();
			// Levels are tried from finest to coarsest: e.g. 10:15:30.100 and 10:15:30.900 differ
			// only in milliseconds, so the full time is shown; 10:15:30 and 10:15:45 show the
			// short time only.
			if (times.AllEqual(a => a.Subtract(TimeSpan.FromTicks(a.Ticks % TimeSpan.TicksPerSecond))))
				return times[0].ToLongDateString() + " " + times[0].ToLongTimeString();
			else if (times.AllEqual(a => a.Subtract(TimeSpan.FromTicks(a.Ticks % TimeSpan.TicksPerMinute))))
				return times[0].ToLongDateString() + " " + times[0].ToShortTimeString();
			else if (times.AllEqual(a => a.Subtract(TimeSpan.FromTicks(a.Ticks % TimeSpan.TicksPerDay))))
				return times[0].ToLongDateString();
			else if (times.AllEqual(a => (a.Year + a.Month * 10000)))
				return times[0].ToString("MMMM yyyy");
			else if (times.AllEqual(a => a.Year))
				return times[0].ToString("yyyy");
			else
				return MelnoTec.Common.tr._("- multiple -");
		}


		/// <summary>
		/// The true flag is passed on to every GotoPath handler; an empty delegate is subscribed,
		/// so raising never meets a null event.
		/// </summary>
		public void OnGotoPath(GotoPath gotoPath)
		{
			this.GotoPath(this, new GotoEventArgs(gotoPath, true));
		}
		#endregion
	}
}
