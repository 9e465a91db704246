/*
 * Adapts a plugin IParentWindowEx to ParentWindowEx. It forwards calls to the parent and relays
 * the parent's Closing, Closed, Activated and Deactivated events as its own On* notifications. Id
 * and Type are copied at construction, so they survive after the parent closes. Once Closed fires,
 * the events are detached and the parent reference is dropped. From then on, members fall back to
 * local behavior: Invoke runs inline, InvokeAsync uses Task.Run, status flags are false, Handle is
 * zero and ShowMessage returns defaultResult.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using MelnoTec.DMS.ClientPlugin.API;
using Message = TorroNix.Message;

namespace TorroNix
{
    class ExtParentWindowEx : ParentWindowEx
    {
        private IParentWindowEx m_oParent;
        private string m_sId;
        private string m_sType;


        public ExtParentWindowEx(IParentWindowEx parent)
        {
            m_oParent = parent;
            if (m_oParent != null)
            {
                // Copied here so Id and Type stay available after Parent_Closed clears the parent.
                m_sId = m_oParent.Id;
                m_sType = m_oParent.Type;

                m_oParent.Closing   += Parent_Closing;
                m_oParent.Closed    += Parent_Closed;
                m_oParent.Activated += Parent_Activated;
                m_oParent.Deactivated += Parent_Deactivated;
            }
        }

        public IParentWindowEx Parent
        {
            get { return m_oParent;}
        }

        public override System.Windows.Forms.DialogResult HostDialog(System.Windows.Forms.Form form)
        {
            // Without a parent, no dialog is shown and the result is DialogResult.None.
            return m_oParent?.HostDialog(form) ?? System.Windows.Forms.DialogResult.None;
        }

        public override System.Windows.MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            if (InvokeRequired)
            {
                return this.Invoke(() => ShowMessage(message, caption, button, image, defaultResult));
            }
            // Without a parent, no message is shown and the caller's defaultResult is returned as
            // the answer.
            return m_oParent?.ShowMessage(message, caption, button, image, defaultResult) ?? defaultResult;
        }

        public override bool? HostDialog(Window wnd)
        {
            return m_oParent?.HostDialog(wnd);
        }

        private void Parent_Activated(object sender, EventArgs e)
        {
            OnActivated();
        }

        private void Parent_Deactivated(object sender, EventArgs e)
        {
            OnDeactivated();
        }

        private void Parent_Closed(object sender, EventArgs e)
        {
            // The handlers are detached first and OnClosed is raised while m_oParent is still set,
            // so listeners can still reach the parent; only then is the reference dropped.
            m_oParent.Closing   -= Parent_Closing;
            m_oParent.Closed    -= Parent_Closed;
            m_oParent.Activated -= Parent_Activated;
            m_oParent.Deactivated -= Parent_Deactivated;

            OnClosed();

            m_oParent = null;
        }

        private void Parent_Closing(object sender, CancelEventArgs e)
        {
            // The result is OR-ed in, so a cancel set by an earlier handler is never cleared, and
            // OnClosing returning true cancels the close.
            e.Cancel |= OnClosing();
        }

        public override string Id
        {
            get
            {
                return m_sId;
            }
        }

        public override string Type
        {
            get
            {
                return m_sType;
            }
        }

        public override IntPtr Handle
        {
            get
            {
                // A handle is available only when the parent also implements IWin32Window;
                // otherwise IntPtr.Zero is returned.
                return m_oParent as System.Windows.Forms.IWin32Window == null ? IntPtr.Zero :
                    ((System.Windows.Forms.IWin32Window)m_oParent).Handle;
            }
        }

        public override bool InvokeRequired
        {
            get
            {
                //always false if there is no parent
                return m_oParent?.InvokeRequired ?? false;
            }
        }

        public override void Invoke(Action action)
        {
            //execute action always sync if there is no parent
            if (m_oParent == null)
            {
                action();
                return;
            }

            m_oParent.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
			//execute action always sync if there is no parent
			if (m_oParent == null)
            {
				return action();
            }
			
			return m_oParent.Invoke(action);
        }

        public override Task InvokeAsync(Action action)
        {
			//execute action always async if there is no parent
			if (m_oParent == null)
            {
				return Task.Run(action);
			}

            return m_oParent.InvokeAsync(action);
        }

        public override Task<T> InvokeAsync<T>(Func<T> action)
        {
			//execute action always async if there is no parent
			if (m_oParent == null)
            {
				return Task.Run(action);
            }

			return m_oParent.InvokeAsync(action);
        }

        public override bool CanFocus
        {
            get
            {
                return m_oParent?.CanFocus ?? false;
            }
        }

        public override bool Visible
        {
            get
            {
                return m_oParent?.Visible ?? false;
            }
        }

        public override bool IsFocussed
        {
            get
            {
                return m_oParent?.IsFocussed ?? false;
            }
        }

        public override void Show()
        {
            m_oParent?.Show();
            // The show and close requests are raised even when there is no parent to forward to.
            OnShowWindowRequest();
        }

        public override void Close()
        {
            m_oParent?.Close();
            OnCloseWindowRequest();
        }

        public override void Activate()
        {
            // Activation runs through Invoke, so it happens on the parent's thread; with no parent
            // the lambda runs inline and the null-conditional call makes it do nothing.
            this.Invoke(() => m_oParent?.Activate());
        }
    }
}
