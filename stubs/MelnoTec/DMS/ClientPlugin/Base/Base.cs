// Stand-in for MelnoTec.DMS.ClientPlugin.Base (base classes of the plug-in API): menu items with property storage, notification and scan-import results.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DevExpress.Mvvm;
using MelnoTec.DMS.ClientPlugin.API;

namespace MelnoTec.DMS.ClientPlugin.Base
{
	public class MenuItemBase : BindableBase, IMenuItem
	{
		public MenuItemBase(string id, string name)
		{
			Id = id;
			Name = name;
			IsVisible = true;
		}

		public string Id { get; }
		public string Name { get => GetProperty(() => Name); set => SetProperty(() => Name, value); }
		public string IconName { get => GetProperty(() => IconName); set => SetProperty(() => IconName, value); }
		public bool IsVisible { get => GetProperty(() => IsVisible); set => SetProperty(() => IsVisible, value); }
		public int SortIndex { get => GetProperty(() => SortIndex); set => SetProperty(() => SortIndex, value); }
		public ICommand Command { get => GetProperty(() => Command); set => SetProperty(() => Command, value); }
		public ICommand MainItemCommand { get => GetProperty(() => MainItemCommand); set => SetProperty(() => MainItemCommand, value); }
		public string MainItemName { get => GetProperty(() => MainItemName); set => SetProperty(() => MainItemName, value); }
		public string MainItemIcon { get => GetProperty(() => MainItemIcon); set => SetProperty(() => MainItemIcon, value); }
		public bool ShowOldMenu { get => GetProperty(() => ShowOldMenu); set => SetProperty(() => ShowOldMenu, value); }
		public bool ShowIndicator { get => GetProperty(() => ShowIndicator); set => SetProperty(() => ShowIndicator, value); }
		public int IndicatorValue { get => GetProperty(() => IndicatorValue); set => SetProperty(() => IndicatorValue, value); }
		public IndicatorType IndicatorFlags { get => GetProperty(() => IndicatorFlags); set => SetProperty(() => IndicatorFlags, value); }
		public ObservableCollection<IMenuItem> SubItems { get => GetProperty(() => SubItems); set => SetProperty(() => SubItems, value); }
		public virtual bool HasView => false;
		public virtual IViewControlWrapper CreateView() => null;
	}

	public class ConnectionNotification : IConnectionNotification
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string Description { get; set; }
		public DateTime? DisplayDate { get; set; }
		public DateTime DueDate { get; set; }
		public int? SortValue { get; set; }
		public IEnumerable<IConnectionNotificationAction> Actions { get; set; }
	}

	public class ConnectionNotificationAction : IConnectionNotificationAction
	{
		public string DisplayName { get; set; }
		public string ActionLink { get; set; }
		public bool IsDefault { get; set; }
	}

	public class ScanImportElementResult
	{
		public string Name { get; set; }
		public int Count { get; set; }
		public string Detail { get; set; }
	}

	public class ScanImportResult
	{
		public List<ScanImportElementResult> Sucessfull { get; set; } = new List<ScanImportElementResult>();
		public List<ScanImportElementResult> Failed { get; set; } = new List<ScanImportElementResult>();
		public List<ScanImportElementResult> Invalid { get; set; } = new List<ScanImportElementResult>();
	}
}
