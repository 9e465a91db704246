/*
 * Menu entry that shows a server-request form whose content is loaded only when the view becomes
 * visible while still empty. Loading goes through ServerContentPresenter.Load. Both a null load
 * result and a completed request clear the parent's menu selection and empty the view, so the next
 * showing loads afresh.
 */
using System;
using MelnoTec.DMS.ClientPlugin.Base;

namespace TorroNix.HomeView
{
    internal class InitialRequestItem : MenuItemBase
    {
        private Models.IHomeViewContent m_parent;
        SimpleViewControlWrapper m_view;
        Views.ServerRequestView m_ctrl;
        /// <summary>
        /// Set while a load is queued or running, so repeated visibility changes do not queue a
        /// second load.
        /// </summary>
        bool m_loading;

        public InitialRequestItem(Models.IHomeViewContent parent) : base("btn_new_conn_request", MelnoTec.Common.tr._("New Server Request"))
        {
            m_parent = parent;
            IconName = IconNames.BTN_NEW_CONN_REQUEST;
        }

        public override bool HasView => true;

        public override MelnoTec.DMS.ClientPlugin.API.IViewControlWrapper CreateView()
        {
            if (m_view == null)
            {
                m_view = new SimpleViewControlWrapper();
                // DataContext starts null, which is the condition the visibility handler checks
                // before loading.
                m_ctrl = new Views.ServerRequestView() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, DataContext = null };

                m_view.Control = m_ctrl;

                //Reload request view on show... (if DataContext is not set yet)
                m_ctrl.IsVisibleChanged += (s, a) =>
                {
                    if (a.NewValue is bool && (bool)a.NewValue == true)
                    {
                        if (m_ctrl.DataContext == null && !m_loading)
                        {
                            m_loading = true;
                            // The load is queued on the dispatcher rather than run inside the
                            // visibility event.
                            m_ctrl.Dispatcher.InvokeAsync(ReloadContent);
                        }
                    }
                };
            }

            return m_view;
        }

        private void ReloadContent()
        {
            try
            {
                var content = ServerContentPresenter.Load(m_parent.Parent.ParentWindow, null, RequestDone);

                // On a null result the entry deselects itself and leaves the view empty.
                if (content == null)
                {
                    m_parent.SelectedMenuItem = null;
                    m_ctrl.DataContext = null;
                }
                else
                {
                    content.Content.Visibility = System.Windows.Visibility.Visible;
                    m_ctrl.DataContext = content.Content;
                }
            }
            catch (Exception ex)
            {
                MelnoTec.Common.Logging.WriteException(ex);
            }
            // Cleared after the try block, so that after a thrown exception a later showing can
            // still retry the load.
            m_loading = false;
        }

        /// <summary>
        /// Passed to Load as a callback. Clearing DataContext makes the next showing load a fresh
        /// request form.
        /// </summary>
        private void RequestDone()
        {
            m_parent.SelectedMenuItem = null;
            m_ctrl.DataContext = null;
        }
    }
}
