// Code-behind of the text value dialog (QueryStringDialog.xaml): OK only when every value passes its Criteria.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorroNix.Models;

namespace TorroNix.Views
{
    public partial class QueryStringDialog : Window
    {
        /// <summary>
        /// This is set by the first box that loads, so boxes loaded later do not take the focus.
        /// </summary>
        private bool m_focusSet;

        public QueryStringDialog()
        {
            InitializeComponent();
        }

        public string DialogTitle
        {
            get => Title;
            set => Title = value;
        }

        public QueryStringValuesProperties[] Values
        {
            // The as-cast gives null for any other ItemsSource, and UpdateOk treats null as valid.
            get => valueList.ItemsSource as QueryStringValuesProperties[];
            set => valueList.ItemsSource = value;
        }

        /// <summary>A value without Criteria only has to be non-empty.</summary>
        private static bool IsValid(QueryStringValuesProperties v)
        {
            // Criteria receives the new value and the existing values. Without Criteria, a value
            // made only of whitespace fails.
            return v.Criteria != null ? v.Criteria(v.NewValue, v.ExistingValues) : !string.IsNullOrWhiteSpace(v.NewValue);
        }

        private void UpdateOk()
        {
            // OK is enabled when Values is null. An empty array also passes, because All over no
            // items is true.
            btnOk.IsEnabled = Values == null || Values.All(IsValid);
        }

        private void valueBox_Loaded(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)sender;
            var v = box.DataContext as QueryStringValuesProperties;
            // The stored selection is applied only when it lies within the box's text; a length of
            // 0 selects nothing.
            if (v != null && v.SelectionLength > 0 && v.SelectionStart + v.SelectionLength <= box.Text.Length)
                box.Select(v.SelectionStart, v.SelectionLength);
            // The first value box gets the focus.
            if (!m_focusSet)
            {
                m_focusSet = true;
                box.Focus();
            }
            // Running the check on each load makes OK reflect the initial values before any
            // typing.
            UpdateOk();
        }

        private void valueBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateOk();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set to true only when every value passes.
            if (Values != null && !Values.All(IsValid))
                return;
            // For a window opened with ShowDialog, setting DialogResult closes it.
            DialogResult = true;
        }
    }
}
