// Stand-in for MelnoTec.Common.WPF (maker's WPF dialog library): plain WPF windows SimpleTaskDialog, ShowHtml, WaitWindow, the helper-service contracts, icon registry, theme name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Mvvm;
using MelnoTec.Common.WPF.Models;
using TorroNix;

namespace MelnoTec.Common.WPF
{
	/// <summary>Window services a view offers its view model.</summary>
	public interface IHelperService
	{
		Window CurrentWindow { get; }
		Dispatcher ThreadDispatcher { get; }
		IWindow IWindow { get; }
		void CloseWindow();
		MessageResult ShowMessage(string message, string caption, MessageButton button, MessageIcon icon = MessageIcon.None, MessageResult defaultResult = MessageResult.None);
	}

	/// <summary>Grid services a view offers its view model.</summary>
	public interface IGridExtensionService
	{
		void Refresh();
		void EditSelectedRow();
	}

	/// <summary>Shows a WPF window modally over a native (Win32 / Windows Forms) owner or a WPF owner.</summary>
	public static class WindowHostExtensions
	{
		public static bool? ShowDialog(this Window wnd, IntPtr owner)
		{
			if (owner != IntPtr.Zero)
				new System.Windows.Interop.WindowInteropHelper(wnd).Owner = owner;
			return wnd.ShowDialog();
		}

		public static bool? ShowDialog(this Window wnd, Window owner)
		{
			if (owner != null && owner != wnd)
				wnd.Owner = owner;
			return wnd.ShowDialog();
		}

		/// <summary>Shows the window modelessly over a native owner (none for IntPtr.Zero).</summary>
		public static void Show(this Window wnd, IntPtr owner)
		{
			if (owner != IntPtr.Zero)
				new System.Windows.Interop.WindowInteropHelper(wnd).Owner = owner;
			wnd.Show();
		}

		/// <summary>Hosted dialogs of embedded windows stay out of the task bar.</summary>
		public static bool? HostDialog(this Window wnd, IntPtr owner)
		{
			wnd.ShowInTaskbar = false;
			return wnd.ShowDialog(owner);
		}
	}

	public static class ThemeManager
	{
		public const string CommonThemeName = "Office2019Colorful";
	}

	/// <summary>An image registered under a name for icon lookups.</summary>
	public class IconInfo
	{
		public IconInfo(string name) { Name = name; }
		public string Name { get; }
		public string Path { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
	}

	/// <summary>Icon names of the library and the registry of custom icons.</summary>
	public static class Icons
	{
		public const string History_Back256Devex = "History_Back256Devex";
		public const string History_Forward256Devex = "History_Forward256Devex";
		public const string Action_GoUp256Devex = "Action_GoUp256Devex";

		private static readonly Dictionary<string, IconInfo> s_custom = new Dictionary<string, IconInfo>(StringComparer.OrdinalIgnoreCase);

		public static void RegisterCustomIcon(IconInfo icon)
		{
			lock (s_custom) s_custom[icon.Name] = icon;
		}

		public static IconInfo GetCustomIcon(string name)
		{
			lock (s_custom) return s_custom.TryGetValue(name ?? string.Empty, out var i) ? i : null;
		}

		public static string[] CustomIconNames
		{
			get { lock (s_custom) return s_custom.Keys.OrderBy(k => k).ToArray(); }
		}
	}

	/// <summary>Plain WPF task dialog for a <see cref="SimpleTaskDialogModel"/> (set as DataContext): texts, one button per choice, optional check box.</summary>
	public class SimpleTaskDialog : Window
	{
		public SimpleTaskDialog()
		{
			Width = 480;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			DataContextChanged += (s, e) => Build(e.NewValue as SimpleTaskDialogModel);
		}

		private void Build(SimpleTaskDialogModel model)
		{
			if (model == null) return;
			Title = model.Title;
			var panel = new StackPanel { Margin = new Thickness(12) };
			foreach (var c in model.Controls)
			{
				var tpl = c.GetTemplate();
				if (tpl != null && !(c is SimpleTaskButton))
				{
					panel.Children.Add(new ContentControl { Content = c, ContentTemplate = tpl, Margin = new Thickness(0, 4, 0, 4) });
					continue;
				}
				var text = new StackPanel();
				text.Children.Add(new TextBlock { Text = c.Text, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
				if (!string.IsNullOrEmpty(c.Description))
					text.Children.Add(new TextBlock { Text = c.Description, TextWrapping = TextWrapping.Wrap });
				if (c is SimpleTaskButton b)
				{
					var btn = new Button { Content = tpl != null ? c : text, ContentTemplate = tpl, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8), Margin = new Thickness(0, 4, 0, 4) };
					btn.Click += (s, e) => { model.Choose(b); DialogResult = true; };
					panel.Children.Add(btn);
				}
				else
				{
					text.Margin = new Thickness(0, 4, 0, 8);
					panel.Children.Add(text);
				}
			}
			var bottom = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
			if (model.CheckBoxVisible)
			{
				var cb = new CheckBox { Content = (model.CheckBoxText ?? string.Empty).Replace('&', '_'), IsChecked = model.CheckBoxChecked, VerticalAlignment = VerticalAlignment.Center };
				cb.Checked += (s, e) => model.CheckBoxChecked = true;
				cb.Unchecked += (s, e) => model.CheckBoxChecked = false;
				DockPanel.SetDock(cb, Dock.Left);
				bottom.Children.Add(cb);
			}
			var close = new Button { Content = model.ButtonText ?? tr._("Cancel"), MinWidth = 80, IsCancel = true };
			close.Click += (s, e) => { model.Result = SimpleTaskResult.None; DialogResult = false; };
			DockPanel.SetDock(close, Dock.Right);
			bottom.Children.Add(close);
			panel.Children.Add(bottom);
			Content = panel;
		}
	}

	/// <summary>Plain WPF window showing an HTML page that is an embedded resource of the program (found by the end of its name).</summary>
	public class ShowHtml : Window
	{
		private readonly WebBrowser m_browser = new WebBrowser();

		public ShowHtml()
		{
			Width = 600;
			Height = 500;
			Content = m_browser;
			Loaded += (s, e) => Load();
		}

		public string HTMLResourceName { get; set; }

		private void Load()
		{
			if (string.IsNullOrEmpty(HTMLResourceName)) return;
			var asm = typeof(ShowHtml).Assembly;
			string res = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(HTMLResourceName, StringComparison.OrdinalIgnoreCase));
			if (res == null) { Logging.WriteWarn("HTML resource {0} not found", HTMLResourceName); return; }
			using (var r = new StreamReader(asm.GetManifestResourceStream(res)))
				m_browser.NavigateToString(r.ReadToEnd());
		}
	}

	/// <summary>Wait indication on a (DevExpress loading) decorator: a wait cursor with the message as tool tip.</summary>
	public class WaitWindow : Window
	{
		public static void ShowDecorator(object decorator, WaitWindowStatus status)
		{
			if (decorator is FrameworkElement fe)
			{
				fe.Cursor = Cursors.Wait;
				fe.ToolTip = status?.WaitMessage;
			}
		}

		public static void HideDecorator(object decorator, WaitWindowStatus status)
		{
			if (decorator is FrameworkElement fe)
			{
				fe.ClearValue(CursorProperty);
				fe.ClearValue(ToolTipProperty);
			}
		}
	}
}
