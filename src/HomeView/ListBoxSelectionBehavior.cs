/*
 * Attached behavior that leaves a ListBox with at most one selected item after each
 * click-selection. Enabling it switches the list to multiple selection and subscribes a handler;
 * on every addition, the handler deselects every other item.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.HomeView
{
    public static class ListBoxSelectionBehavior
    {
        public static readonly DependencyProperty ClickSelectionProperty = DependencyProperty.RegisterAttached("ClickSelection", typeof(bool), typeof(ListBoxSelectionBehavior), new UIPropertyMetadata(false, ClickSelectionEnabled));

        public static bool GetClickSelection(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClickSelectionProperty);
        }

        public static void SetClickSelection(DependencyObject obj, bool value)
        {
            obj.SetValue(ClickSelectionProperty, value);
        }

        static void ClickSelectionEnabled(DependencyObject s, DependencyPropertyChangedEventArgs e)
        {
            if (s is ListBox lb)
            {
                if ((bool)e.NewValue == true)
                {
                    lb.SelectionMode = SelectionMode.Multiple;
                    lb.SelectionChanged += lb_SelectionChanged;
                }
                else
                {
                    // Disabling only detaches the handler; the selection mode stays as it was set.
                    lb.SelectionChanged -= lb_SelectionChanged;
                }
            }
        }

        static void lb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A deselection, such as clicking the selected item again in multiple mode, adds
            // nothing and is left alone, so the list can end up with no selection.
            if (e.AddedItems.Count > 0)
            {
                var list = sender as ListBox;
                // Only the first added item is kept. For example, with A selected, clicking B adds
                // B and the loop removes A.
                var singleItem = e.AddedItems[0];

                // The selection is copied first because removing from SelectedItems while
                // enumerating it would invalidate the enumerator.
                foreach (var item in new ArrayList(list.SelectedItems))
                {
                    if (item != singleItem)
                        list.SelectedItems.Remove(item);
                }
            }
        }
    }
}
