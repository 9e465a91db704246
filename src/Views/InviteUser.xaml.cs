/*
 * Dialog for inviting a user over a system connection. While the window is loaded, it listens for
 * the connection's SessionLost event and closes with a false result when the session is lost; the
 * handler is removed again on Closed. Keyboard helpers move focus to the next field, and the label
 * toggles the write-access checkbox.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using DevExpress.Xpf.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorroNix.Views
{
    /// <summary>
    /// Dialog für die Einladung acuvieller Nutzer.
    /// </summary>
    internal partial class InviteUser
    {
        private SystemConnection m_systemConnection;

        #region Ctor
        /// <summary>
        /// Initialisiert ein neues Objekt der <see cref="InviteUser"/> Klasse.
        /// </summary>
        public InviteUser(SystemConnection conn)
        {
            this.InitializeComponent();
            m_systemConnection = conn;
        }
        #endregion

        #region Events
        /// <summary>
        /// Cancel-Button wurde gedrückt.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void window1_Loaded(object sender, RoutedEventArgs e)
        {
            // Removed again in window1_Closed, so the connection does not keep the closed window
            // referenced.
            m_systemConnection.SessionLost += OnSessionLost;

            Keyboard.Focus(this.nameBox);
        }

        private void window1_Closed(object sender, EventArgs e)
        {
            m_systemConnection.SessionLost -= OnSessionLost;
        }

        /// <summary>
        /// The event may arrive on another thread, so the handler re-posts itself to the UI thread
        /// before setting DialogResult, which closes the dialog.
        /// </summary>
        private void OnSessionLost(object sender, SessionLostEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new EventHandler<SessionLostEventArgs>(OnSessionLost), sender, e);
                return;
            }

            this.DialogResult = false;
        }

        private void NextFieldExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            TraversalRequest x = new TraversalRequest(FocusNavigationDirection.Next);
            UIElement uiElement = Keyboard.FocusedElement as UIElement;
            if (uiElement != null)
            {
                uiElement.MoveFocus(x);
            }
        }

        private void AllowWriteAccessLabelMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicking the label toggles the checkbox; an unset state counts as unchecked.
            this.allowWriteAccessCheckBox.IsChecked = ! this.allowWriteAccessCheckBox.IsChecked.GetValueOrDefault(false);
        }
        #endregion
    }
}
