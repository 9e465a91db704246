// Code-behind of the save-query dialog (SaveQuery.xaml): stores the query (with its parameters) on the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.Views
{
    internal partial class SaveQuery : Window
    {
        /// <summary>
        /// The existing queries. The constructor turns null into an empty array, so the name lookup
        /// in btnSave_Click can always run. The same array supplies the names offered in nameBox.
        /// </summary>
        private readonly QueryEntry[] m_queries;
        private readonly string m_query;
        private readonly SystemConnection m_connection;
        private readonly Dictionary<string, string> m_parameters;

        public SaveQuery(QueryEntry[] queries, string query, SystemConnection connection, Dictionary<string, string> parameters)
        {
            m_queries = queries ?? new QueryEntry[0];
            m_query = query;
            m_connection = connection;
            m_parameters = parameters;
            InitializeComponent();
            nameBox.ItemsSource = m_queries;
            queryText.Text = query;
            // Focus moves to the name box once the window has loaded, so the user can type a name
            // at once.
            Loaded += (s, a) => nameBox.Focus();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding whitespace is dropped. A null, empty or blank name makes Save do nothing
            // and leaves the dialog open.
            var name = nameBox.Text?.Trim();
            if (string.IsNullOrEmpty(name))
                return;
            // A query of the same name is replaced only after the user agreed.
            var existing = m_queries.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
            // Names match ignoring case, so "Sales" replaces "sales". Answering No keeps the
            // dialog open with nothing changed.
            if (existing != null && MessageBox.Show(this, tr._("A query named '{0}' already exists. Replace it?", name), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // The old entry is removed by its QueryID. Then a new entry is added with the
                // trimmed name, the query text and the parameters.
                if (existing != null)
                    m_connection.RemoveQuery(existing.QueryID);
                m_connection.AddQuery(new QueryEntry { Name = name, Query = m_query, Parameters = m_parameters });
            }
            catch (Exception ex)
            {
                // A failure in either call is logged and shown with the unwrapped exception's
                // message. The early return keeps the dialog open and leaves DialogResult unset.
                Logging.WriteException(ex);
                MessageBox.Show(this, tr._("The query could not be saved.\n{0}", ex.Unwrap().Message), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Reached only on success: setting DialogResult closes the window and makes ShowDialog
            // return true.
            DialogResult = true;
        }
    }
}
