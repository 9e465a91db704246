/*
 * Holds WPF helper types for the file view. A converter maps a boolean to a light grey or a
 * transparent background, and an event args class pairs a grid row handle with drag data. The
 * context-menu action descriptor holds delegates that decide enabled, visible, highlight, tooltip
 * and check state from ViewActions, plus a Cmd that runs on click; the fluent extensions fill it
 * in and turn it into bar items.
 */
using System.Windows.Media;

namespace TorroNix.FileView
{
    using System;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using DevExpress.Xpf.Bars;
    using DevExpress.Xpf.Grid.TreeList;

    public class BackgroundConverter : IValueConverter
    {
        /// <summary>
        /// Using one byte for all three channels gives a light neutral grey.
        /// </summary>
        private const byte m_ColorByte = 227;

        private Brush m_Brush =
            new SolidColorBrush(Color.FromRgb(m_ColorByte, m_ColorByte, m_ColorByte));

        public bool ShowActiveColorOn { get; set; }

        /// <summary>
        /// Returns the grey brush only for a boxed bool equal to ShowActiveColorOn; null or any
        /// other type falls through to transparent. Example: with ShowActiveColorOn false, a value
        /// of false gives grey and true gives transparent.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value.GetType() == typeof(bool))
            {
                if ((bool)value == ShowActiveColorOn) return m_Brush;
            }

            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }

    public class DropRowValidatingEventArgs : EventArgs
    {
        public DropRowValidatingEventArgs(int rowHandle, DragEventArgs args)
        {
            RowHandle = rowHandle;
            DragEventArgs = args;
        }

        public DragEventArgs DragEventArgs { get; private set; }

        /// <summary>
        /// RowHandle has a public setter, while DragEventArgs is fixed after construction.
        /// </summary>
        public int RowHandle { get; set; }
    }

    internal class FSContextMenuAction
    {
        public Func<ViewActions, bool>? IsEnabled { get; set; }

        public Func<ViewActions, bool>? IsVisible { get; set; }

        public Func<ViewActions, bool>? DoHighlight { get; set; }

        public string? Name { get; set; }

        public string? IconName { get; set; }

        public ImageSource? Image { get; set; }

        public string? KeyGesture { get; set; }

        public Func<ViewActions, string>? DoToolTip { get; set; }

        public Func<ViewActions, string>? DoDisabledToolTip { get; set; }

        public Func<ViewActions, bool?>? DoCheckState { get; set; }

        public FSContextMenuAction(string? name = null, string? iconName = null)
        {
            Name = name;
            IconName = iconName;
        }

        /// <summary>
        /// Public field that the Command extension methods set and that the click handlers from
        /// BuildButton and BuildCheck invoke; when it is null, no click handler is attached.
        /// </summary>
        public Action<object, FileSystemViewHelper>? Cmd;
    }
}
