/*
 * Adapts a plugin IParentWindow to the ParentWindow base class by forwarding every member to the
 * wrapped parent, with no null handling. ShowMessage first moves itself onto the parent's thread
 * when InvokeRequired is true, then forwards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using MelnoTec.DMS.ClientPlugin.API;
using Message = TorroNix.Message;

namespace TorroNix
{
    class ExtParentWindow : ParentWindow
    {
        private IParentWindow m_oParent;

        public ExtParentWindow(IParentWindow parent)
        {
            m_oParent = parent;
        }

        public override string Id
        {
            get
            {
                return m_oParent.Id;
            }
        }

        public override MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image,
            MessageBoxResult defaultResult)
        {
            // Re-enters itself through Invoke; on the parent's thread InvokeRequired is false, so
            // the second call reaches the forwarding line and its result is returned.
            if (this.InvokeRequired)
            {
                return this.Invoke(() => ShowMessage(message, caption, button, image, defaultResult) );
            }
            return m_oParent.ShowMessage(message, caption, button, image, defaultResult);
        }

        public override IntPtr Handle
        {
            get { return m_oParent.Handle; }
        }

        public override bool InvokeRequired
        {
            get { return m_oParent.InvokeRequired; }
        }

        public override void Invoke(Action action)
        {
            m_oParent.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
            return m_oParent.Invoke(action);
        }

        public override Task InvokeAsync(Action action)
        {
            return m_oParent.InvokeAsync(action);
        }

        public override Task<T> InvokeAsync<T>(Func<T> action)
        {
            return m_oParent.InvokeAsync(action);
        }

        public override bool? HostDialog(Window wnd)
        {
            return m_oParent.HostDialog(wnd);
        }

        public override DialogResult HostDialog(Form form)
        {
            return m_oParent.HostDialog(form);
        }
    }


}
