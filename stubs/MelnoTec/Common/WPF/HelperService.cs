// Stand-in for the helper service of MelnoTec.Common.WPF / MelnoTec.SME.GUI (maker's library): a view behaviour offering the view's window to its view model; WPFExtensions.GetWindowSize.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Core;
using MelnoTec.SME.GUI;
using TorroNix;

namespace MelnoTec.Common.WPF
{
	/// <summary>Registered in a view's Interaction.Behaviors; works on the window that holds the view, window work goes through <see cref="WpfParentWindow"/>.</summary>
	public class HelperService : ServiceBase, ISMEHelperService
	{
		private Window m_window;
		private WpfParentWindow m_parent;

		public Window CurrentWindow => Invoke(() => AssociatedObject == null ? null : Window.GetWindow(AssociatedObject));

		public Dispatcher ThreadDispatcher => AssociatedObject?.Dispatcher ?? Dispatcher;

		public IWindow IWindow => Parent;

		/// <summary>Adapter of the current window, made on the UI thread (it hooks the window's Closed event).</summary>
		private WpfParentWindow Parent => Invoke(() =>
		{
			var w = CurrentWindow;
			if (m_parent == null || m_window != w)
			{
				m_window = w;
				m_parent = new WpfParentWindow(w);
			}
			return m_parent;
		});

		public string Id => Parent.Id;
		public IntPtr Handle => Parent.Handle;
		public bool InvokeRequired => !ThreadDispatcher.CheckAccess();

		public void Invoke(Action action)
		{
			if (InvokeRequired) ThreadDispatcher.Invoke(action); else action();
		}

		public T Invoke<T>(Func<T> action) => InvokeRequired ? ThreadDispatcher.Invoke(action) : action();
		public Task InvokeAsync(Action action) => ThreadDispatcher.InvokeAsync(action).Task;
		public Task<T> InvokeAsync<T>(Func<T> action) => ThreadDispatcher.InvokeAsync(action).Task;

		public System.Windows.Forms.DialogResult HostDialog(System.Windows.Forms.Form form) => Invoke(() => Parent.HostDialog(form));
		public bool? HostDialog(Window wnd) => Invoke(() => Parent.HostDialog(wnd));

		/// <summary>Closes the window holding the view (a window already closed or not shown is left alone).</summary>
		public void CloseWindow() => Invoke(() =>
		{
			var w = CurrentWindow;
			if (w?.IsVisible == true) w.Close();
		});

		public MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
			=> Invoke(() => Parent.ShowMessage(message, caption, button, image, defaultResult));

		public MessageResult ShowMessage(string message, string caption, MessageButton button, MessageIcon icon = MessageIcon.None, MessageResult defaultResult = MessageResult.None)
			=> Map<MessageResult>(ShowMessage(message, caption, Map<MessageBoxButton>(button), Map<MessageBoxImage>(icon), Map<MessageBoxResult>(defaultResult)));

		public MessageBoxResult Show(string message, string caption, MessageBoxButton button, MessageBoxImage image) => ShowMessage(message, caption, button, image, MessageBoxResult.None);

		/// <summary>The first loading decorator inside the view, null if it has none.</summary>
		public LoadingDecorator GetLoadingDecorator() => Invoke(() => Find(AssociatedObject));

		private static LoadingDecorator Find(DependencyObject d)
		{
			if (d == null || d is LoadingDecorator) return d as LoadingDecorator;
			return LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().Select(Find).FirstOrDefault(x => x != null);
		}

		// The DevExpress message enums carry the same names as the WPF ones.
		private static T Map<T>(Enum value) => (T)Enum.Parse(typeof(T), value.ToString());
	}

	public static class WPFExtensions
	{
		/// <summary>Working-area size (device independent) of the screen showing the visual, else the application's main window; infinite while neither is shown.</summary>
		public static void GetWindowSize(Window window, Visual visual, out double height, out double width)
		{
			height = width = double.PositiveInfinity;
			var main = window?.Owner ?? Application.Current?.MainWindow;
			var src = ((visual == null ? null : PresentationSource.FromVisual(visual)) ?? (main == null ? null : PresentationSource.FromVisual(main))) as HwndSource;
			if (src?.CompositionTarget == null) return;
			var area = System.Windows.Forms.Screen.FromHandle(src.Handle).WorkingArea;
			var size = src.CompositionTarget.TransformFromDevice.Transform(new Vector(area.Width, area.Height));
			height = size.Y;
			width = size.X;
		}
	}
}
