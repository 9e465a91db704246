/*
 * A multi-binding converter that passes all bound values through as a copied array. Converting
 * back is not supported.
 */
namespace TorroNix
{
    using System;
    using System.Windows.Data;

    /// <summary>
    /// Just gets the parameters and clones them to an array.
    /// </summary>
    class SimpleMultiValueConverter : IMultiValueConverter
    {
        #region Public Methods

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Clone creates a new array that holds the same element references.
            return values.Clone();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            // Throws on every call, so bindings that use this converter can only flow from source
            // to target.
            throw new NotSupportedException();
        }

        #endregion
    }
}
