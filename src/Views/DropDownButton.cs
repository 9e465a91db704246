using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DevExpress.Xpf.Bars;

namespace TorroNix.Views;

internal class DropDownButton : Button
{
    public DropDownButton()
    {
        PreviewMouseLeftButtonDown += DropDownButton_PreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonUp += DropDownButton_PreviewMouseLeftButtonUp;
    }

    // Using a DependencyProperty as the backing store for DropDown.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty DropDownProperty = DependencyProperty.Register("DropDown", typeof(PopupMenu), typeof(DropDownButton),
        new UIPropertyMetadata(OnMenuChanged));

    /// <summary>
    /// Popup state as recorded at mouse-down, read again at mouse-up.
    /// </summary>
    bool m_state;

    /// <summary>
    /// Toggles from the state captured at press. Throws when DropDown is unset.
    /// </summary>
    private void DropDownButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        DropDown.IsOpen = !m_state;
    }

    /// <summary>
    /// The popup's open state is captured before the click can close it, and the press is swallowed
    /// so the button takes no click.
    /// </summary>
    private void DropDownButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        m_state = DropDown.IsOpen;
        e.Handled = true;
    }

    /// <summary>
    /// Called on each DropDown assignment. The menu gets the button's current DataContext once, so
    /// a later DataContext change does not reach it.
    /// </summary>
    private void MenuChanged()
    {
        if (DropDown != null)
        {
            // inherit DataContext so command bindings work
            DropDown.DataContext = DataContext;
            DropDown.PlacementTarget = this;
            DropDown.Placement = PlacementMode.Bottom;
        }
    }

    // Static method called to discover when our DependencyProperty "DropDown" is set
    private static void OnMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DropDownButton)
        {
            (d as DropDownButton).MenuChanged();
        }
    }

    /// <summary>
    /// This property is used as the target for our button's dropdown.
    /// </summary>
    public PopupMenu DropDown
    {
        get => (PopupMenu)GetValue(DropDownProperty);
        set => SetValue(DropDownProperty, value);
    }
}
