/*
 * Grid that refreshes some of its own bindings whenever the Reevaluate property changes, so
 * binding a changing value to Reevaluate makes Visibility, Width, Height and IsLoading re-read
 * their sources even when those sources raise no change notification.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView.Views
{
    public class ReevalGrid : Grid
    {
        public ReevalGrid() : base()
        {
        }

        public static readonly DependencyProperty ReevaluateProperty = DependencyProperty.Register(
            "Reevaluate",
            typeof(object),
            typeof(ReevalGrid),
            new PropertyMetadata(ReevaluateChanged));

        /// <summary>
        /// Registered with type object and default false; the IsLoading getter casts the stored
        /// value to bool.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty = DependencyProperty.Register(
            "IsLoading",
            typeof(object),
            typeof(ReevalGrid),
            new PropertyMetadata(false));


        public object Reevaluate
        {
            get { return GetValue(ReevaluateProperty); }
            set { SetValue(ReevaluateProperty, value); }
        }

        public bool IsLoading
        {
            get { return (bool)GetValue(IsLoadingProperty); }
            set { SetValue(IsLoadingProperty, value); }
        }


        /// <summary>
        /// Called only when the Reevaluate value actually changes, so setting an equal value again
        /// refreshes nothing.
        /// </summary>
        static void ReevaluateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ReevalGrid g = d as ReevalGrid;

            if(g != null)
            {
                // A property with no binding has no expression, and the null-conditional call
                // skips it.
                g.GetBindingExpression(ReevalGrid.VisibilityProperty)?.UpdateTarget();
                g.GetBindingExpression(ReevalGrid.WidthProperty)?.UpdateTarget();
                g.GetBindingExpression(ReevalGrid.HeightProperty)?.UpdateTarget();
                g.GetBindingExpression(IsLoadingProperty)?.UpdateTarget();
            }
        }
    }
}
