/*
 * Holds the open tabs and the selected tab, and records selected tab ids in SelectedTabHistory
 * with the most recent last and each id at most once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DevExpress.Mvvm;

namespace TorroNix.HomeView.Models
{
	class TabWindowModel : ViewModelBase
	{
		public TabWindowModel() { }

		public ObservableCollection<ITabModel> Tabs { get; } = new ObservableCollection<ITabModel>();
		public List<string> SelectedTabHistory { get; } = new List<string>();

		public ITabModel SelectedTab
		{
			get { return GetProperty(() => SelectedTab); }
			set
			{
				if(SetProperty(() => SelectedTab, value))
				{
					var id = value?.Id;
					if(!String.IsNullOrEmpty(id))
					{
						lock(SelectedTabHistory)
						{
							// Reselecting the latest id changes nothing. Otherwise older copies
							// are removed before appending, e.g. [a,b,c] followed by selecting a
							// gives [b,c,a]. Tabs with no Id are not recorded.
							if(SelectedTabHistory.Count == 0
								|| SelectedTabHistory.Last() != id)
							{
								SelectedTabHistory.RemoveAll(i => i == id);
								SelectedTabHistory.Add(id);
							}
						}
					}
				}
			}
		}
	}
}
