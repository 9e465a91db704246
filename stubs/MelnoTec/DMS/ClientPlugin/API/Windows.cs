// Stand-in for the window contracts of MelnoTec.DMS.ClientPlugin.API (host windows handed to plug-ins).
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace MelnoTec.DMS.ClientPlugin.API
{
	public interface IParentWindow : System.Windows.Forms.IWin32Window
	{
		string Id { get; }
		bool InvokeRequired { get; }
		System.Windows.Forms.DialogResult HostDialog(System.Windows.Forms.Form form);
		bool? HostDialog(Window wnd);
		void Invoke(Action action);
		T Invoke<T>(Func<T> action);
		Task InvokeAsync(Action action);
		Task<T> InvokeAsync<T>(Func<T> action);
		MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None);
	}

	public interface IParentWindowEx : IParentWindow
	{
		string Type { get; }
		bool Visible { get; }
		bool IsFocussed { get; }
		bool CanFocus { get; }
		void Show();
		void Close();
		void Activate();
		event CancelEventHandler Closing;
		event EventHandler Closed;
		event EventHandler Activated;
		event EventHandler Deactivated;
		event EventHandler FSActivated;
		event EventHandler FSDeactivated;
		event EventHandler ShowWindowRequest;
		event EventHandler CloseWindowRequest;
	}

	public interface IAppParentWindow : IParentWindowEx
	{
	}

	public interface IAppWindow
	{
		string Id { get; }
		string Type { get; }
		UIElement Control { get; }
	}

	public interface IConnectionAppWindow : IAppWindow
	{
		string AddonId { get; }
	}

	public interface IFavoriteAppWindow : INotifyPropertyChanged
	{
		string AddonId { get; }
		string RestoreId { get; }
		string RestoreParameters { get; }
	}

	public interface IEmbeddedWindow
	{
	}
}
