/*
 * Base for host windows that lets WinForms and WPF dialogs and message boxes be owned by a native
 * handle supplied by a subclass. Subclasses also supply thread marshalling through the Invoke
 * members.
 */
namespace TorroNix
{
using MelnoTec.Common;
	using MelnoTec.Common.WPF;
	using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Threading.Tasks;
using System.Windows;

	internal abstract class ParentWindow : System.Windows.Forms.IWin32Window, System.Windows.Interop.IWin32Window, IParentWindow, IWindow
	{
		public abstract string Id { get; }

		public abstract IntPtr Handle { get; }

		public virtual System.Windows.Forms.DialogResult HostDialog(System.Windows.Forms.Form form)
		{
			return form.ShowDialog(this);
		}

		public virtual bool? HostDialog(Window wnd)
		{
			return wnd.ShowDialog(Handle);
		}

		public abstract bool InvokeRequired { get; }

		public abstract void Invoke(Action action);

		public abstract T Invoke<T>(Func<T> action);
		
		public abstract Task InvokeAsync(Action action);

		public abstract Task<T> InvokeAsync<T>(Func<T> action);

		public abstract MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult);

		protected virtual MessageBoxResult InternalShowMessageBox(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
		{
			// Re-enters itself through Invoke, so the dummy window and message box are built on
			// the owning thread.
			if (InvokeRequired)
			{
				return Invoke(() => InternalShowMessageBox(message, caption, button, image, defaultResult));
			}

			// host the message box in a dummy window; defaultResult is returned if it is not shown
			MessageBoxResult ret = defaultResult;
			Views.MessageBoxDummyWindow dummy = new Views.MessageBoxDummyWindow();
			// The box is shown from Loaded so the dummy window already exists to own it. The dummy
			// is closed as soon as the box returns.
			dummy.Loaded += (s, e) =>
			{
				ret = Message.ShowMessageBox(dummy, message, caption, button, image, defaultResult, MessageBoxOptions.None);
				dummy.Close();
			};
			dummy.HostDialog(Handle);
			return ret;
		}
	}
}
