// Stand-in for DevExpress.Xpf.Core (+ .Native, .DataSources, .ServerMode, .ConditionalFormatting): plain WPF replacements.
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DevExpress.Xpf.Core
{
	// The caption buttons are not drawn; they exist so callers can find and hide them by part name.
	public class ThemedWindow : Window
	{
		Button[] m_captionButtons;
		public static bool RoundCorners { get; set; }
		public ThemedWindow() { }
		internal Button[] CaptionButtons => m_captionButtons ??= Array.ConvertAll(Enum.GetNames(typeof(DXWindow.ButtonParts)), n => new Button { Name = n });
	}

	public class DXWindow : Window
	{
		public enum ButtonParts { PART_Minimize, PART_Maximize, PART_Restore, PART_CloseButton }
	}

	public enum SplashScreenClosingMode { Default, OnParentClosed, ManualOnly }

	// Keeps only the shown/closed state; no splash window is created.
	public static class DXSplashScreen
	{
		public static bool IsActive { get; private set; }
		public static object State { get; private set; }
		/// <summary>
		/// Both creators return null and are never called by Show. The library's default creators
		/// build the splash window and its content.
		/// </summary>
		public static Window DefaultSplashScreenWindowCreator(object parameter) => null;
		public static object DefaultSplashScreenContentCreator(object parameter) => null;
		public static void Show(Func<object, Window> windowCreator, Func<object, object> splashScreenCreator, object windowCreatorParameter, object splashScreenCreatorParameter) => IsActive = true;
		public static void SetState(object state) => State = state;
		public static void Close() { IsActive = false; State = null; }
	}

	public static class ApplicationThemeHelper
	{
		/// <summary>
		/// Setting this only stores the name, and UpdateApplicationThemeName does nothing. No theme
		/// is applied to any window, unlike the library.
		/// </summary>
		public static string ApplicationThemeName { get; set; }
		public static void UpdateApplicationThemeName() { }
	}

	public static class ThemeManager
	{
		static object lockObject = new object();
	}

	public enum HeaderLocation { None, Left, Top, Right, Bottom }

	public class DXTabItem : TabItem { }

	public class TabControlCommonEventArgsBase : CancelEventArgs
	{
		public TabControlCommonEventArgsBase(int tabIndex, object item) { TabIndex = tabIndex; Item = item; }
		public int TabIndex { get; }
		public object Item { get; }
	}

	public class TabControlTabStartDraggingEventArgs : TabControlCommonEventArgsBase
	{
		public TabControlTabStartDraggingEventArgs(int tabIndex, object item) : base(tabIndex, item) { }
	}

	// A plain TabControl: tab headers and the selected item's content.
	public class DXTabControl : TabControl
	{
		public DXTabControl() { }
		public event EventHandler<TabControlTabStartDraggingEventArgs> TabStartDragging;
		protected virtual TabControlTabStartDraggingEventArgs RaiseTabStartDragging(DXTabItem item)
		{
			var args = new TabControlTabStartDraggingEventArgs(IndexOf(item), item);
			TabStartDragging?.Invoke(this, args);
			return args;
		}
		/// <summary>
		/// raiseEvents is ignored, so no hiding events are raised; the method only collapses the
		/// tab's container. An index with no generated container is skipped without notice.
		/// </summary>
		public virtual void HideTabItem(int index, bool raiseEvents = true)
		{
			if (ItemContainerGenerator.ContainerFromIndex(index) is UIElement e)
				e.Visibility = Visibility.Collapsed;
		}
		public int IndexOf(DXTabItem item) => item == null ? -1 : ItemContainerGenerator.IndexFromContainer(item) is int i && i >= 0 ? i : Items.IndexOf(item);
		protected override DependencyObject GetContainerForItemOverride() => new DXTabItem();
		protected override bool IsItemItsOwnContainerOverride(object item) => item is DXTabItem;
	}

	public class DropDownButton : Button
	{
		/// <summary>
		/// PopupContent is only stored. Clicking the button opens no popup, unlike the library's
		/// DropDownButton.
		/// </summary>
		public static readonly DependencyProperty PopupContentProperty = DependencyProperty.Register(nameof(PopupContent), typeof(object), typeof(DropDownButton));
		public object PopupContent { get => GetValue(PopupContentProperty); set => SetValue(PopupContentProperty, value); }
	}

	public class LoadingDecorator : Decorator { }

	public class ColumnWaitIndicator : ContentControl
	{
		public ColumnWaitIndicator() { }
	}

	public interface IDropTarget { }
}

namespace DevExpress.Xpf.Core.Native
{
	public static class LayoutHelper
	{
		public static FrameworkElement FindElementByName(FrameworkElement treeRoot, string name)
		{
			if (treeRoot == null) return null;
			if (treeRoot.Name == name) return treeRoot;
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(treeRoot); i++)
				if (VisualTreeHelper.GetChild(treeRoot, i) is FrameworkElement c && FindElementByName(c, name) is FrameworkElement f)
					return f;
			return Array.Find((treeRoot as ThemedWindow)?.CaptionButtons ?? new Button[0], b => b.Name == name);
		}
	}
}

namespace DevExpress.Xpf.Core.ConditionalFormatting.Native
{
	public static class ConditionalFormattingHelper<T> { }
}

namespace DevExpress.Xpf.Core.DataSources
{
	public abstract class ListSourceDataSourceBase : FrameworkElement
	{
		public IListSource Data => GetData();
		protected abstract IListSource GetData();
	}
}

namespace DevExpress.Xpf.Core.ServerMode.Native
{
	// Creates the list source with the delegates it is given and applies the settings to it.
	public class WcfInstantFeedbackDataSourceWrapper : IDisposable
	{
		readonly Func<IListSource> m_createList; readonly Action<IListSource> m_onRefresh, m_addGetSource, m_addDismissSource, m_removeGetSource, m_removeDismissSource;
		readonly Action<IListSource, bool> m_setThreadSafe; readonly Action<IListSource, string> m_setDefaultSorting, m_setKeyExpressions, m_setFilter;
		IListSource m_list;

		public WcfInstantFeedbackDataSourceWrapper(Func<IListSource> createList, Action<IListSource> onRefresh, Action<IListSource, bool> setAreSourceRowsThreadSafe,
			Action<IListSource, string> setDefaultSorting, Action<IListSource, string> setKeyExpressions, Action<IListSource> addGetSource, Action<IListSource> addDismissSource,
			Action<IListSource> removeGetSource, Action<IListSource> removeDismissSource, Action<IListSource, string> setFilter)
		{
			m_createList = createList; m_onRefresh = onRefresh; m_setThreadSafe = setAreSourceRowsThreadSafe; m_setDefaultSorting = setDefaultSorting;
			m_setKeyExpressions = setKeyExpressions; m_addGetSource = addGetSource; m_addDismissSource = addDismissSource;
			m_removeGetSource = removeGetSource; m_removeDismissSource = removeDismissSource; m_setFilter = setFilter;
		}

		public IListSource GetList(bool threadSafe, string defaultSorting, string keyExpression, string filter)
		{
			if (m_list != null) return m_list;
			m_list = m_createList();
			m_setThreadSafe(m_list, threadSafe);
			m_setDefaultSorting(m_list, defaultSorting);
			m_setKeyExpressions(m_list, keyExpression);
			m_setFilter(m_list, filter);
			m_addGetSource(m_list);
			m_addDismissSource(m_list);
			return m_list;
		}
		public void Refresh() { if (m_list != null) m_onRefresh(m_list); }
		public void Dispose()
		{
			if (m_list == null) return;
			m_removeGetSource(m_list);
			m_removeDismissSource(m_list);
			(m_list as IDisposable)?.Dispose();
			m_list = null;
		}
	}
}

namespace DevExpress.Xpf.Core.ServerMode
{
	using DevExpress.Data.ODataLinq;
	using DevExpress.Xpf.Core.DataSources;
	using DevExpress.Xpf.Core.ServerMode.Native;

	public class WcfInstantFeedbackDataSource : ListSourceDataSourceBase, IDisposable
	{
		WcfInstantFeedbackDataSourceWrapper m_wrapper;
		public string KeyExpression { get; set; }
		public object DataServiceContext { get; set; }
		public object Query { get; set; }
		public bool AreSourceRowsThreadSafe { get; set; }
		public string DefaultSorting { get; set; }
		public string FixedFilter { get; set; }

		protected object ContextField => DataServiceContext;
		protected object QueryField => Query;
		protected string KeyExpressionField => KeyExpression;

		/// <summary>
		/// Returns null here, so Data is null and Refresh does nothing unless a subclass overrides
		/// it. No rows are loaded as the library's data source loads them.
		/// </summary>
		protected virtual WcfInstantFeedbackDataSourceWrapper CreateDataSourceWrapper() => null;
		WcfInstantFeedbackDataSourceWrapper Wrapper => m_wrapper ??= CreateDataSourceWrapper();
		protected override IListSource GetData() => Wrapper?.GetList(AreSourceRowsThreadSafe, DefaultSorting, KeyExpression, FixedFilter);
		public void Refresh() => Wrapper?.Refresh();
		public void Dispose() { m_wrapper?.Dispose(); m_wrapper = null; }

		protected void Data_GetSource(object sender, GetSourceEventArgs e)
		{
			e.Query = QueryField;
			e.KeyExpression = KeyExpression;
			e.AreSourceRowsThreadSafe = AreSourceRowsThreadSafe;
		}
		protected void Data_DismissSource(object sender, GetSourceEventArgs e) { e.Query = null; }
	}

	public class ODataInstantFeedbackDataSource : WcfInstantFeedbackDataSource { }

	public class EntityInstantFeedbackDataSource : ListSourceDataSourceBase
	{
		protected override IListSource GetData() => null;
	}
}
