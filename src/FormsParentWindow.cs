/*
 * Presents a WinForms form as a parent window, capturing its handle and id when constructed.
 * Closing the form drops the form and handle while the id stays set. With no form, Invoke runs the
 * delegate inline on the calling thread and InvokeAsync runs it on the thread pool; otherwise
 * calls go through the form's Invoke and BeginInvoke.
 */
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Windows;
using System.Windows.Forms;

namespace TorroNix
{
    class FormsParentWindow : ParentWindow
    {
        Form _form;
        IntPtr _formPtr;
        string _Id;
        bool _useDummyForm = false;

        /// <summary>
        /// Reading Handle here creates the form's handle if it does not exist yet; a null form
        /// leaves Id null and Handle zero.
        /// </summary>
        public FormsParentWindow(Form form, bool useDummyForm = false)
        {
            _useDummyForm = useDummyForm;
            _form = form;
            if (form != null) {
                _formPtr = _form.Handle;
                _Id = "WINHANDLE:" + _formPtr.ToString();
                _form.Closed += FormClosed;
            }  
        }

        /// <summary>
        /// After this, InvokeRequired is false and Handle is zero.
        /// </summary>
        private void FormClosed(object sender, EventArgs e)
        {
            _form.Closed -= FormClosed;
            _form = null;
            _formPtr = IntPtr.Zero;
        }

        public override string Id => _Id;

        public override MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            return InternalShowMessageBox(message, caption, button, image, defaultResult);
        }

        public override System.Windows.Forms.DialogResult HostDialog(Form form)
        {
            // After the form has closed, the owner passed here is null.
            return form.ShowDialog(_form);
        }

        public override bool? HostDialog(System.Windows.Window wnd)
        {
            // useDummyForm selects HostDialog over ShowDialog, both given the stored handle.
            return _useDummyForm ? wnd.HostDialog(Handle) : wnd.ShowDialog(Handle);
        }

        public override IntPtr Handle => _formPtr;

        public override bool InvokeRequired => _form?.InvokeRequired ?? false;

        public override void Invoke(Action action)
        {
            if (_form == null)
            {
                action();
                return;
            }
            
            _form.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
            if (_form == null)
                return action();
            return (T)_form.Invoke(action);
        }

        public override System.Threading.Tasks.Task InvokeAsync(Action action)
        {
            if (_form == null)
                return System.Threading.Tasks.Task.Run(action);
            return System.Threading.Tasks.Task<object>.Factory.FromAsync(_form.BeginInvoke(action), a => _form.EndInvoke(a));
        }

        public override System.Threading.Tasks.Task<T> InvokeAsync<T>(Func<T> action)
        {
            if (_form == null)
                return System.Threading.Tasks.Task.Run(action);
            // Completion is read through EndInvoke on the form's async result and cast to T.
            return System.Threading.Tasks.Task<T>.Factory.FromAsync(_form.BeginInvoke(action), EndInvoke<T>);
        }

        object EndInvoke(IAsyncResult result)
        {
            return _form.EndInvoke(result);
        }

        T EndInvoke<T>(IAsyncResult result)
        {
            return (T)_form.EndInvoke(result);
        }
    }
}
