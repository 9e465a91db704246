/*
 * Adapts an IWindow to the ParentWindow contract by forwarding the handle, thread check and invoke
 * calls straight to the wrapped window. The id is built once, at construction, as "HWND:" followed
 * by the handle's numeric text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.Common.Delegates;

namespace TorroNix
{
    class WindowParentWindow : ParentWindow
    {
        private IWindow _window;
        private string _id;

        public WindowParentWindow(IWindow window)
        {
            _window = window;
            // Handle reads through _window, so _window must be assigned first. The id is captured
            // once, so it does not follow a later change of the wrapped window's handle.
            _id = "HWND:" + Handle.ToString();
        }

        public override MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            // Uses the base class helper rather than anything on the wrapped window.
            return InternalShowMessageBox(message, caption, button, image, defaultResult);
        }

        public override string Id
        {
            get { return _id; }
        }

        public override IntPtr Handle
        {
            get { return _window.Handle; }
        }

        public override bool InvokeRequired
        {
            get { return _window.InvokeRequired; }
        }

        public override void Invoke(Action action)
        {
            _window.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
            return _window.Invoke(action);
        }

        public override Task InvokeAsync(Action action)
        {
            return _window.InvokeAsync(action);
        }

        public override Task<T> InvokeAsync<T>(Func<T> action)
        {
            return _window.InvokeAsync(action);
        }
    }
}
