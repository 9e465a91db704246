
/*
 * Adapts a tab model to the parent-window interface. Each call looks up the window hosting the tab
 * through the WindowManager singleton and forwards visibility, focus, handle, dialogs and messages
 * to it. When no host is found, it falls back to defaults or the base class. Because the host is
 * resolved on every call rather than stored, a tab moved to another window follows its new host.
 * Thread marshalling always goes through the WPF application dispatcher.
 */
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Windows;
using System.Windows.Forms;
using MelnoTec.Common;
using Application = System.Windows.Application;
using WindowsFormsApplication = System.Windows.Forms.Application;
using System.Threading.Tasks;
using TorroNix.HomeView.Models;
using DevExpress.Xpf.Utils.Themes;

namespace TorroNix
{
    internal class TabParentWindow : ParentWindowEx, IAppParentWindow
    {
        private readonly AppWindowTabModel m_model;

        public TabParentWindow(AppWindowTabModel model)
        {
            m_model = model;
        }

        public AppWindowTabModel Model => m_model;

        private WindowManager.TabWindowInfo GetParent()
        {
            return Singleton<WindowManager, WindowManager>.Instance.GetTabWindow(Model);
        }

        public override string Type => Model.Type;

        public override bool Visible
        {
            get
            {
                WindowManager.TabWindowInfo pwin = GetParent();
                // A tab counts as visible only when its host window is shown and this tab is the
                // host's selected tab.
                if ((pwin?.Window as UIElement)?.IsVisible != true)
                    return false;
                return pwin.Model.SelectedTab == Model;
            }
        }

        public override bool IsFocussed => GetParent()?.Window?.IsActive ?? false;

        public override bool CanFocus
        {
            get
            {
                WindowManager.TabWindowInfo pwin = GetParent();
                // Returns false when there is no host or the host's window cannot take focus.
                if (pwin == null || pwin.Window.Window?.CanFocus != true)
                    return false;
                return true;
            }
        }

        public override string Id
        {
            get { return Model.Id; }
        }

        public override IntPtr Handle
        {
            get {
                // Prefers the host window's handle, then the host's initial window handle, and
                // finally IntPtr.Zero.
                return GetParent()?.Window.Window?.Handle ?? GetParent()?.InitialWindow?.Handle ?? IntPtr.Zero;
            }
        }

        public override bool? HostDialog(Window wnd)
        {
            // The host window shows the dialog when there is one; otherwise the base class handles
            // it.
            if (GetParent()?.Window.Window != null)
                return GetParent().Window.Window.HostDialog(wnd);
            return base.HostDialog(wnd);
        }

        public override DialogResult HostDialog(Form form)
        {
            if (GetParent()?.Window.Window != null)
                return GetParent().Window.Window.HostDialog(form);
            return base.HostDialog(form);
        }

        public override bool InvokeRequired => !Application.Current.Dispatcher.CheckAccess();

        public string Title
        {
            get => Model.Title;
            set => Model.Title = value;
        }

        public string IconName
        {
            get => Model.IconName;
            set => Model.IconName = value;
        }

        public override void Activate()
        {
            // Selects this tab in its host, restores a minimized host with the Win32 restore
            // command, and then activates it. It does nothing when no host is found.
            var pwin = GetParent();
            if (pwin != null)
            {
                pwin.Model.SelectedTab = m_model;
                if ((pwin.Window as Window)?.WindowState == WindowState.Minimized)
                {
                    if (pwin.Window.Window != null)
                        Win32.ShowWindow(pwin.Window.Window.Handle, Win32.SW_RESTORE);
                }

                pwin.Window?.ActivateWindow();
            }
        }

        public override void Close()
        {
            // The close request is raised whether or not CloseInt reports that closing went ahead.
            CloseInt();
            OnCloseWindowRequest();
        }

        internal bool CloseInt()
        {
            // When OnClosing returns false, Closed is raised and true is returned; otherwise
            // nothing is raised and false is returned.
            if (!OnClosing())
            {
                OnClosed();
                return true;
            }
            return false;
        }

        public override void Invoke(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        public override T Invoke<T>(Func<T> action)
        {
            return Application.Current.Dispatcher.Invoke(action);
        }

        public override Task InvokeAsync(Action action)
        {
            return Application.Current.Dispatcher.InvokeAsync(action).Task;
        }

        public override Task<T> InvokeAsync<T>(Func<T> action)
        {
            return Application.Current.Dispatcher.InvokeAsync(action).Task;
        }

        public override void Show()
        {
            // Shows and activates the host when it is found, and raises the show request in either
            // case.
            var pwin = GetParent();
            if (pwin != null)
            {
                pwin.Window.Window?.Show();
                Activate();
            }
            OnShowWindowRequest();
        }

        public override MessageBoxResult ShowMessage(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            WindowManager.TabWindowInfo mgrWin = GetParent();
            // Without a host window no message is shown, and Cancel is returned.
            if (mgrWin?.Window?.Window != null)
            {
                return mgrWin.Window.Window.ShowMessage(message, caption, button, image, defaultResult);
            }
            return MessageBoxResult.Cancel;
        }

        /// <summary>
        /// Public wrappers that expose the base class activation notifications.
        /// </summary>
        public void OnActivated()
        {
            base.OnActivated();
        }

        public void OnDeactivated()
        {
            base.OnDeactivated();
        }

    }
}
