/*
 * Extended WPF wrapper for ParentWindowEx. Like the plain wrapper, it marshals work to the
 * window's dispatcher and creates the handle and id lazily. It also relays the window's Closing
 * and Closed events to the base class hooks, reports visibility, focus and whether the window may
 * close, and can show, close or bring the window forward. The type string passed in is stored
 * unchanged. Once the window has closed, CanFocus, Visible and IsFocussed report false, CanClose
 * reports true, and work runs on the caller's thread or the thread pool.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading.Tasks;

using MelnoTec.Common;
using MelnoTec.Common.Delegates;
using MelnoTec.Common.WPF;

namespace TorroNix
{
    class WpfParentWindowEx : ParentWindowEx
    {
        private Window _window;
        private WindowInteropHelper _interopHelper;
        private IntPtr _handle;
        private string _type;
        private string _id;

        public WpfParentWindowEx(Window window, string type)
        {
            _window = window;
            _type = type;

            if (_window != null)
            {
                _window.Closing += OnWindowClosing;
                _window.Closed += OnWindowClosed;
            }
        }

        private void SetWindowHandle()
        {
            Invoke(SetWindowHandleInternal);
        }

        private void OnWindowClosed(object a, EventArgs b)
        {
            _window.Closing -= OnWindowClosing;
            _window.Closed -= OnWindowClosed;

            // Called before _window is cleared, so base class handlers can still reach the live
            // window through this object.
            OnClosed();

            _window = null;
            _interopHelper = null;
            _handle = IntPtr.Zero;
        }

        public override MessageBoxResult ShowMessage(
	        string message, string caption, 
	        MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            if (InvokeRequired)
                return Invoke(() => ShowMessage(message, caption, button, image, defaultResult));

            return Message.ShowMessageBox(_window, message, caption, button, image, defaultResult, MessageBoxOptions.None);
        }

        public override bool CanClose()
        {
            // A closed window never blocks closing.
            if (_window == null)
                return true;

            // The window may close only when none of its owned windows is visible. Off the UI
            // thread, the same check is marshalled through a synchronous Dispatcher.Invoke, so
            // result is already set when the method returns.
            if (_window.Dispatcher.CheckAccess())
                return !_window.OwnedWindows.Cast<Window>().Any(a => a.IsVisible);

            bool result = false;

            _window.Dispatcher.Invoke(() =>
            {
                result = !_window.OwnedWindows.Cast<Window>().Any(a => a.IsVisible);
            });

            return result;
        }

        public override bool? HostDialog(Window wnd)
        {
            // A window with a Win32 parent is hosted by handle. Otherwise the WPF window is passed
            // to ShowDialog. Reading Handle may create the native window first.
            if (Win32.GetParent(Handle) != IntPtr.Zero)
                return wnd.HostDialog(Handle);


            return wnd.ShowDialog(_window);
        }

        private void OnWindowClosing(object a, System.ComponentModel.CancelEventArgs b)
        {
            // The |= keeps a cancel already requested by another handler. OnClosing can add a veto
            // but cannot remove one.
            b.Cancel |= OnClosing();
        }

        public override string Type
        {
            get { return _type; }
        }

        public override string Id
        {
            get
            {
                if (string.IsNullOrEmpty(_id))
                    SetWindowHandle();

                return _id;
            }
        }

        public override IntPtr Handle
        {
            get
            {
                // After close, this returns zero without trying to create a handle, unlike Id,
                // which still calls SetWindowHandle while _id is empty.
                if (_window != null && _handle == IntPtr.Zero)
                    SetWindowHandle();

                return _handle;
            }
        }

        public override bool InvokeRequired
        {
            get
            {
                if (_window == null)
                    return false;

                return !_window.Dispatcher.CheckAccess();
            }
        }

        public override void Invoke(Action action)
        {
            if (_window == null)
            {
                action();

                return;
            }

            _window.Dispatcher.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
            if (_window == null)
                return action();

            return _window.Dispatcher.Invoke(action);
        }

        public override Task InvokeAsync(Action action)
        {
            if (_window == null)
                return Task.Run(action);

            return _window.Dispatcher.InvokeAsync(action).Task;
        }

        public override Task<T> InvokeAsync<T>(Func<T> action)
        {
            if (_window == null)
                return Task.Run(action);

            return _window.Dispatcher.InvokeAsync(action).Task;
        }

        public override bool CanFocus
        {
            get
            {
                // Comparing with true makes a missing window count as not focusable, not visible
                // and not active, instead of yielding null.
                return _window?.IsVisible == true && _window?.IsEnabled == true;
            }
        }

        public override bool Visible
        {
            get
            {
                return _window?.IsVisible == true;
            }
        }

        public override bool IsFocussed
        {
            get
            {
                return _window?.IsActive == true;
            }
        }

        public override void Show()
        {
            _window?.Show();
            // The request hook is raised even when no window is left to show. Close below behaves
            // the same way.
            OnShowWindowRequest();
        }

        public override void Close()
        {
            _window?.Close();
            OnCloseWindowRequest();
        }

        public override void Activate()
        {

            // OnActivated is raised only while a window exists, after the focus attempt has
            // finished on the dispatcher thread.
            if (_window != null)
            {
                Invoke(FocusWindow);
                OnActivated();
            }
        }

        private void SetWindowHandleInternal()
        {
            if (_window != null)
            {
                _interopHelper = new WindowInteropHelper(_window);
                _interopHelper.EnsureHandle();
                _handle = _interopHelper.Handle;
                _id = "HWND:" + _handle.ToString();
            }
        }

        private void FocusWindow()
        {
            // Does nothing for a window that is not loaded yet. A minimized window is restored
            // through Win32 first.
            if (_window.IsLoaded)
            {
                try
                {
                    if (_window.WindowState == WindowState.Minimized)
                    {
                        Win32.ShowWindow(Handle, Win32.SW_RESTORE);
                    }

                    // Window.Activate returns false when activation fails. In that case the window
                    // is handed to the IPC main service to be brought to the front.
                    if (!_window.Activate())
                    {
                        IPC.MainService.BringWindowToFrontSingle(this);
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are logged and not passed on, so a focus problem does not
                    // escape Activate.
                    Logging.WriteException(ex);
                }
            }
        }
    }
}
