/*
 * Wraps a WPF Window as a ParentWindow and runs work on the window's dispatcher thread. The native
 * handle and the "HWND:" id are created on first read, through a dispatcher call that forces the
 * Win32 window to exist even if it was never shown. When the window closes, the wrapper drops its
 * reference. After that, Invoke runs work inline on the caller's thread, InvokeAsync hands it to
 * the thread pool, and Handle returns zero.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Threading.Tasks;

using MelnoTec.Common;
using MelnoTec.Common.Delegates;
using MelnoTec.Common.WPF;

namespace TorroNix
{
    class WpfParentWindow : ParentWindow
    {
        private Window _window;
        private WindowInteropHelper _interopHelper;
        private IntPtr _handle;
        private string _id;

        public WpfParentWindow(Window window)
        {
            _window = window;

            if (_window != null)
                _window.Closed += OnWindowClosed;
        }

        private void OnWindowClosed(object a, EventArgs b)
        {
            // Detaching removes the window's reference to this wrapper. It must happen while
            // _window is still set. _id is not cleared, so Id keeps returning the old string after
            // the window closes.
            _window.Closed -= OnWindowClosed;

            _window = null;
            _interopHelper = null;
            _handle = IntPtr.Zero;
        }

        public override MessageBoxResult ShowMessage(
	        string message, string caption, 
	        MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            // Re-enters on the dispatcher thread, where InvokeRequired is false, so the recursion
            // stops after one hop. After close, InvokeRequired is false and the owner passed on is
            // null.
            if (InvokeRequired)
                return Invoke(() => ShowMessage(message, caption, button, image, defaultResult));

            return Message.ShowMessageBox(_window, message, caption, button, image, defaultResult, MessageBoxOptions.None);
        }

        public override string Id
        {
            get
            {
                // If the window closed before the first read, SetWindowHandleInternal does nothing
                // and Id returns null.
                if (string.IsNullOrEmpty(_id))
                    SetWindowHandle();

                return _id;
            }
        }

        public override IntPtr Handle
        {
            get
            {
                if (_handle == IntPtr.Zero)
                    SetWindowHandle();

                return _handle;
            }
        }

        private void SetWindowHandle()
        {
            // Runs on the dispatcher thread because WPF objects, including WindowInteropHelper,
            // may only be used from the thread that owns them.
            Invoke(SetWindowHandleInternal);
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

        public override bool? HostDialog(Window wnd)
        {
            // Reading Handle here may create the native window. A window with a Win32 parent is
            // hosted by handle. Otherwise the WPF window itself is passed to ShowDialog.
            if (Win32.GetParent(Handle) != IntPtr.Zero)
                return wnd.HostDialog(Handle);

            return wnd.ShowDialog(_window);
        }

        public override Task InvokeAsync(Action action)
        {
            // After close, the work goes to the thread pool instead of running inline, so the
            // caller still receives a task that runs asynchronously.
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
    }
}
