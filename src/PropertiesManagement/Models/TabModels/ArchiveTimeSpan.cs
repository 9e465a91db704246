/*
 * Wraps an archive timespan as an editable row, copying its years, months, days and name on
 * construction and rebuilding a fresh timespan from the edited values. Changes are judged against
 * the untouched source and against the row's starting index in the shared list.
 */
using System;

using DevExpress.Mvvm;

using MelnoTec.DMS.PAC;
using System.Collections.Generic;
using System.Windows;
using MelnoTec.Common.Diag;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
	public class ArchiveTimeSpan : ViewModelBase
	{
		private int m_initialPosition;
		private PacArchiveTimespan m_TimeSpan;
		private IList<ArchiveTimeSpan> m_All;

		/// <summary>
		/// others should be the list holding this row, since HasChanges compares initialPosition
		/// with this row's index there.
		/// </summary>
		internal ArchiveTimeSpan(IList<ArchiveTimeSpan> others, PacArchiveTimespan pacArchiveTimespan, int initialPosition)
		{
			this.m_initialPosition = initialPosition;
			this.m_TimeSpan = pacArchiveTimespan;
			this.m_All = others;


			this.Years = this.m_TimeSpan.Years;
			this.Months = this.m_TimeSpan.Months;
			this.Days = this.m_TimeSpan.Days;
			this.Name = this.m_TimeSpan.Name;
		}

		internal PacArchiveTimespan TimeSpan
		{
			get
			{
				// Each read builds a new object, so editing the result leaves this row unchanged.
				return new PacArchiveTimespan()
				{
					Name = this.Name,
					Days = this.Days,
					Months = this.Months,
					Years = this.Years
				};
			}
		}

		public int Days
		{
			get { return this.GetValue<int>(); }
			set { this.SetValue(value); }
		}

		public int Months
		{
			get { return this.GetValue<int>(); }
			set { this.SetValue(value); }
		}

		public int Years
		{
			get { return this.GetValue<int>(); }
			set { this.SetValue(value); }
		}

		public string Name
		{
			get { return this.GetValue<string>(); }
			set { this.SetValue(value); }
		}

		internal bool HasChanges
		{
			get
			{
				if (this.m_TimeSpan.Years != this.Years ||
						this.m_TimeSpan.Months != this.Months ||
						this.m_TimeSpan.Days != this.Days ||
						this.m_TimeSpan.Name != this.Name)
				{
					return true;
				}
				// A moved row with unchanged values still counts as changed; a row absent from the
				// list gets -1 here.
				if (this.m_initialPosition != this.m_All.IndexOf(this))
					return true;


				return false;
			}
		}
	}
}
