/*
 * Presents a WinForms control as a parent window whose handle and id are those of the form
 * containing the control. When the control has no handle yet, it listens to HandleCreated and
 * VisibleChanged and resolves the handle on the first event that yields a non-zero form handle,
 * then detaches. Until then Id reads "INVALID" and Handle looks the form up again on each call.
 * Invocation is forwarded to the control's Invoke, BeginInvoke and EndInvoke.
 */
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Windows;
using System.Windows.Forms;

namespace TorroNix
{
    class FormsControlParentWindow : ParentWindow
    {
        /// <summary>
        /// Cached form handle; zero until a form handle has been found.
        /// </summary>
        private Control _control;
        private string _Id;
        private IntPtr _Handle = IntPtr.Zero;

        public FormsControlParentWindow(Control ctrl)
        {
            _control = ctrl;
            if (_control.IsHandleCreated)
            {
                _Handle = GetHandle();
                if (_Handle != IntPtr.Zero)
                {
                    _Id = "WINHANDLE:" + _Handle.ToString();

                }
            } else
            {
                _control.HandleCreated += ParentControlHandleCreated;
                _control.VisibleChanged += ParentControlVisibleChanged;
            }
        }

        public override MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return InternalShowMessageBox(message, caption, button, image, defaultResult);
        }

        /// <summary>
        /// Retries on each visibility change, because a control can have a handle before it is
        /// placed on a form.
        /// </summary>
        private void ParentControlVisibleChanged(object sender, EventArgs e)
        {
            _Handle = GetHandle();
            if (_Handle != IntPtr.Zero)
            {
                _Id = "WINHANDLE:" + _Handle.ToString();
                _control.VisibleChanged -= ParentControlVisibleChanged;
                _control.HandleCreated -= ParentControlHandleCreated;
            }
        }

        private void ParentControlHandleCreated(object sender, EventArgs e)
        {
            // Detaches at once even on failure, leaving VisibleChanged as the only retry path.
            _control.HandleCreated -= ParentControlHandleCreated;
            _Handle = GetHandle();
            if (_Handle != IntPtr.Zero)
            {
                _Id = "WINHANDLE:" + _Handle.ToString();
                _control.VisibleChanged -= ParentControlVisibleChanged;
            }
        }

        public override string Id => _Id ?? "INVALID";

        /// <summary>
        /// Off the UI thread this marshals GetHandleInternal, which re-enters Handle and then
        /// GetHandle on the control's thread, where FindForm is read.
        /// </summary>
        private IntPtr GetHandle()
        {
            if (InvokeRequired)
                return Invoke(GetHandleInternal);
            return _control?.FindForm()?.Handle ?? IntPtr.Zero;
        }

        /// <summary>
        /// A handle found here is returned but not cached; only the constructor and the event
        /// handlers store it.
        /// </summary>
        public override IntPtr Handle { get  {
                if (_Handle != IntPtr.Zero)
                    return _Handle;
                return GetHandle();
            } }

        public override bool InvokeRequired => _control?.InvokeRequired ?? false;

        public override void Invoke(Action action)
        {
            _control.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
            return (T)_control.Invoke(action);
        }

        public override System.Threading.Tasks.Task InvokeAsync(Action action)
        {
            // Wraps the BeginInvoke/EndInvoke pair in a task that completes when the delegate has
            // run on the control's thread.
            return System.Threading.Tasks.Task<object>.Factory.FromAsync(_control.BeginInvoke(action), a => _control.EndInvoke(a));
        }

        public override System.Threading.Tasks.Task<T> InvokeAsync<T>(Func<T> action)
        {
            return System.Threading.Tasks.Task<T>.Factory.FromAsync(_control.BeginInvoke(action), EndInvoke<T>);
        }

        public override bool? HostDialog(System.Windows.Window wnd)
        {
            return wnd.HostDialog(Handle);
        }

        IntPtr GetHandleInternal()
        {
            return Handle;
        }

        object EndInvoke(IAsyncResult result)
        {
            return _control.EndInvoke(result);
        }

        T EndInvoke<T>(IAsyncResult result)
        {
            return (T)_control.EndInvoke(result);
        }
    }
}
