using System;
using System.Linq.Expressions;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;

namespace TorroNix.Models
{
    internal class NewServerModel : ViewModelBase
    {
        /// <summary>
        ///     Callback für das Hauptfenster
        /// </summary>
        private Func<IParentWindow> m_getParent;

        /// <summary>
        ///     Ctor
        /// </summary>
        public NewServerModel(Func<IParentWindow> getParent)
        {
            m_getParent = getParent;

            // CanPerformAdd is passed as the can-execute check, so the command stays disabled
            // until both the name and the host are valid.
            AddCommand = new DelegateCommand(PerformAdd, CanPerformAdd, null);
        }

        /// <summary>
        ///     Anzeige des Servers
        /// </summary>
        public string ServerName
        {
            get => GetProperty(() => ServerName);
            set => SetProperty(() => ServerName, value);
        }

        /// <summary>
        ///     Der Host des neuen Servers
        /// </summary>
        public string Host
        {
            get => GetProperty(() => Host);
            set => SetProperty(() => Host, value);
        }

        /// <summary>
        ///     Gibt an, ob der Server hinzugefügt werden kann
        /// </summary>
        public DelegateCommand AddCommand
        {
            get => GetProperty(() => AddCommand);
            set => SetProperty(() => AddCommand, value);
        }

        /// <summary>
        ///     Setzt die Eingabewerte zurück.
        /// </summary>
        public void ResetValues()
        {
            ServerName = string.Empty;
            Host = string.Empty;
        }

        /// <summary>
        ///     Wird von der View aufgerufen, wenn der Benutzer Änderungen speichern will
        /// </summary>
        private void PerformAdd()
        {
            try
            {
                // The parent window may be null when no callback was given; AddServer receives
                // that null as it is.
                var connection = MainActions.AddServer(m_getParent?.Invoke(), ServerName, Host);
                if (connection != null)
                {
                    // A server that is returned but not yet connected is connected here before the
                    // connection is reported to listeners.
                    if (!connection.Connected)
                    {
                        connection.Connect(m_getParent?.Invoke(), false, false, false);
                    }

                    // Fields are only reset when a connection was returned, so a failed add keeps
                    // the input for correction.
                    ResetValues();
                    ConnectionAdded?.Invoke(this, new DataEventArgs<SystemConnection>(connection));
                }
            }
            catch (Exception e)
            {
                // Errors are only logged; the user sees no message here and ConnectionAdded is not
                // raised.
                Logging.WriteException(e);
            }
        }

        /// <summary>
        ///     Kann Änderungen übernommen werden?
        /// </summary>
        /// <returns></returns>
        private bool CanPerformAdd()
        {
            // Server Name muss angegeben werden
            if (string.IsNullOrEmpty(ServerName))
                return false;

            // Der Localhost soll nicht hinzugefügt werden dürfen
            if (!ConnectionManager.ValidServerName(ServerName))
                return false;

            // Der Host gültig sein
            if (!ConnectionManager.ValidServerUri(Host))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        ///     Wird aufgerufen, wenn eine Connection neu hinzugefügt wurde
        /// </summary>
        public event EventHandler<DataEventArgs<SystemConnection>> ConnectionAdded;
    }
}
