// Stand-in for MelnoTec.Common.WPF.Toolbar and .TreeView (maker's toolbar item and dynamic tree contracts).
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;

namespace MelnoTec.Common.WPF.Toolbar
{
	/// <summary>How a toolbar item is shown (and the selection state kinds it is shown for).</summary>
	public enum DisplayMode
	{
		None, Button, ToggleButton, DropDown, SplitButton, ButtonLocalVisible, MenuItemVisible, MenuItemWithCheck,
		TextAndImage, IconWithText,
		Empty, NotPossible, Posible, Multi, OnlyEmpty, OnlyNotPossible, OnlyPosible,
	}

	/// <summary>An entry of a toolbar (bound by the toolbar templates).</summary>
	public interface IToolbarItem
	{
		int OrderIndex { get; }
		string Name { get; }
		string IconName { get; }
		ImageSource Image { get; }
		ICommand Command { get; }
		DisplayMode Mode { get; }
		bool IsSeparator { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		bool IsChecked { get; }
		bool AlignRight { get; }
		bool IsPermanent { get; }
		string ToolTip { get; }
		System.Collections.Generic.IEnumerable<IToolbarItem> SubItems { get; }
		System.Collections.Generic.IEnumerable<string> AlternativeNames { get; }
	}

	/// <summary>Toolbar item with settable properties.</summary>
	public class BaseToolbarItem : IToolbarItem, INotifyPropertyChanged
	{
		private bool m_visible = true, m_enabled = true, m_checked;

		public event PropertyChangedEventHandler PropertyChanged;

		public int OrderIndex { get; set; }
		public string Name { get; set; }
		public string IconName { get; set; }
		public ImageSource Image { get; set; }
		public ICommand Command { get; set; }
		public DisplayMode Mode { get; set; } = DisplayMode.Button;
		public bool IsSeparator { get; set; }
		public bool IsVisible { get => m_visible; set { m_visible = value; Raise(nameof(IsVisible)); } }
		public bool IsEnabled { get => m_enabled; set { m_enabled = value; Raise(nameof(IsEnabled)); } }
		public bool IsChecked { get => m_checked; set { m_checked = value; Raise(nameof(IsChecked)); } }
		public bool AlignRight { get; set; }
		public bool IsPermanent { get; set; }
		public string ToolTip { get; set; }
		public System.Collections.Generic.IEnumerable<IToolbarItem> SubItems { get; set; }
		public System.Collections.Generic.IEnumerable<string> AlternativeNames { get; set; } = new string[0];

		private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}

namespace MelnoTec.Common.WPF.TreeView
{
	/// <summary>Node of a tree whose children are built on demand.</summary>
	public interface IDynTreeItem
	{
		string Id { get; }
		bool IsExpanded { get; set; }
		ObservableCollection<IDynTreeItem> ChildItems { get; }
	}

	/// <summary>Tree list view for <see cref="IDynTreeItem"/> trees: a node's children are its ChildItems, its expanded state is IsExpanded.</summary>
	public class DynTreeListView : DevExpress.Xpf.Grid.TreeListView
	{
		public DynTreeListView()
		{
			ChildNodesPath = nameof(IDynTreeItem.ChildItems);
			ExpandStateFieldName = nameof(IDynTreeItem.IsExpanded);
		}
	}
}
