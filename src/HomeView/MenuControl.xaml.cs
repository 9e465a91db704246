/*
 * User control holding a ListBox named controlGrid. It exposes items, the selected item, a
 * RelativeTo element and two templates as bindable properties. Two attached flags, IsSelected and
 * IsExpanded, mark which item containers are shown expanded. Each selection change, and each
 * container that collapses, reruns a pass that expands selected containers only where no expanded
 * container already starts at the same vertical offset in the list. Deselected containers lose the
 * flag, and elements that grow taller are scrolled into view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace TorroNix.HomeView
{
    /// <summary>
    /// Interaction logic for MenuControl.xaml
    /// </summary>
    public partial class MenuControl : UserControl
    {
        public MenuControl()
        {
            this.InitializeComponent();
        }

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
            "Items", typeof(IEnumerable), typeof(MenuControl), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Two-way by default, so a binding on SelectedItem writes the control's selection back to
        /// its source without needing a Mode setting.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(Object), typeof(MenuControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty RelativeToProperty = DependencyProperty.Register(
            "RelativeTo", typeof(FrameworkElement), typeof(MenuControl), 
            new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty MainButtonTemplateProperty = DependencyProperty.Register(
            "MainButtonTemplate", typeof(DataTemplate), typeof(MenuControl), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty SubMenuTemplateProperty = DependencyProperty.Register(
            "SubMenuTemplate", typeof(DataTemplate), typeof(MenuControl), new FrameworkPropertyMetadata(null));

        
        public DataTemplate MainButtonTemplate
        {
            set { SetValue(MainButtonTemplateProperty, value); }
            get { return (DataTemplate)GetValue(MainButtonTemplateProperty); }
        }

        public DataTemplate SubMenuTemplate
        {
            set { SetValue(SubMenuTemplateProperty, value); }
            get { return (DataTemplate)GetValue( SubMenuTemplateProperty); }
        }

        public IEnumerable Items
        {
            get { return (IEnumerable)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public FrameworkElement RelativeTo
        {
            set { SetValue(RelativeToProperty, value); }
            get { return (FrameworkElement)GetValue(RelativeToProperty); }
        }

        #region Attached Behaviour

        /// <summary>
        /// Attached flag on item containers marking those the selection pass has expanded. It is
        /// separate from ListBoxItem.IsSelected, which the pass reads to find candidates.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.RegisterAttached(
                "IsSelected",
                typeof(bool),
                typeof(MenuControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static bool GetIsSelected(DependencyObject element)
        {
            return (bool?)element.GetValue(MenuControl.IsSelectedProperty) ?? false;
        }

        public static void SetIsSelected(DependencyObject element, bool value)
        {
            // A null element is ignored, which lets callers pass an as-cast that may have produced
            // null.
            if (element != null)
                element.SetValue(MenuControl.IsSelectedProperty, value);
        }

        /// <summary>
        /// Changes run ExpandedChanged, which reacts only to collapsing.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.RegisterAttached(
                "IsExpanded",
                typeof(bool),
                typeof(MenuControl),
                new FrameworkPropertyMetadata(
                    false, 
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    ExpandedChanged));

        public static bool GetIsExpanded(DependencyObject element)
        {
            return element == null ? false : ((bool?)element.GetValue(MenuControl.IsExpandedProperty) ?? false);
        }

        public static void SetIsExpanded(DependencyObject element, bool value)
        {
            if (element != null)
                element.SetValue(MenuControl.IsExpandedProperty, value);
        }

        /// <summary>
        /// A collapsing container frees its vertical slot, so the pass is rerun on the owning
        /// ListBox to let another selected container at that offset expand. Setting the flag to
        /// true, as the pass itself does, returns at once here, so the pass cannot recurse.
        /// </summary>
        public static void ExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue == false)
            {
                if (d is ListBoxItem item)
                {
                    // we hide an element in a listbox, so we need to check if a multiselection was made
                    var lb = GetParentOfType<ListBox>(d);
                    if (lb == null)
                        return;

                    IterateSelections(lb);
                }
            }
        }          

        /// <summary>
        /// Only generated containers are considered, because ContainerFromIndex yields null for the
        /// others and OfType drops them. For example, with A expanded at Y 0, a newly selected B at
        /// Y 0 stays collapsed, while C at Y 40 is flagged, expanded and claims 40.
        /// </summary>
        private static void IterateSelections(ListBox lb)
        {
            // select a bunch of items
            var list = lb;

            // collect all visible items
            var items = Enumerable.Range(0, list.Items.Count).Select(a => list.ItemContainerGenerator.ContainerFromIndex(a)).OfType<ListBoxItem>().ToArray();

            // get the Y coords of all expanded items (i.e. new selected items)
            var additionalSelected = new HashSet<double>();
            // Offsets are taken relative to the ListBox, so containers starting at the same height
            // share one key.
            foreach (var item in items.Where(a => MenuControl.GetIsExpanded(a)))
                additionalSelected.Add(item.TranslatePoint(new Point(0, 0), list).Y);
            // go over selected items and see which are not expanded, select them
            foreach (var item in items.Where(a => a.IsSelected && !MenuControl.GetIsSelected(a)))
            {
                // Candidates are containers the ListBox reports as selected but whose attached
                // flag is still false.
                var y = item.TranslatePoint(new Point(0, 0), list).Y;

                if (!additionalSelected.Contains(y))
                {
                    // The offset is recorded at once so that a second candidate at the same height
                    // does not also expand in this pass.
                    additionalSelected.Add(y);
                    SetIsSelected(item, true);
                    SetIsExpanded(item, true);
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree one parent at a time and returns the nearest ancestor of type
        /// T. It returns null once the root is passed without a match, and never returns the
        /// starting object itself.
        /// </summary>
        private static T GetParentOfType<T>(DependencyObject depObj) where T : class
        {
            if (depObj == null) return null;

            DependencyObject parent = VisualTreeHelper.GetParent(depObj);

            // we've reached the end of the tree
            if (parent == null) return null;

            // check if the parent matches the type we're looking for
            if (parent is T)
                return parent as T;
                
            return GetParentOfType<T>(parent);
        }

        /// <summary>
        /// Runs the expansion pass on every change, then clears the attached flag on containers of
        /// items that left the selection. ContainerFromItem gives null for ungenerated items, and
        /// SetIsSelected ignores those.
        /// </summary>
        private void controlGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems != null)
                IterateSelections(controlGrid);

            if (e.RemovedItems != null)
            {
                foreach (var r in e.RemovedItems)
                {
                    SetIsSelected(controlGrid.ItemContainerGenerator.ContainerFromItem(r) as ListBoxItem, false);
                }
            }
        }

        #endregion

        /// <summary>
        /// Only growth triggers scrolling; a shrinking element stays where it is.
        /// </summary>
        private void adornedCtrl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (e.HeightChanged)
            {
                if (e.PreviousSize.Height < e.NewSize.Height)
                    (sender as FrameworkElement)?.BringIntoView(); // make visible if height is raised
            }
        }
    }
}
