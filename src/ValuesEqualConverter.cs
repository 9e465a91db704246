/*
 * Multi-binding converter that yields true when every bound value equals the first one, and false
 * when there are no values. Only the source-to-target direction produces a result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace TorroNix
{
    /// <summary>
    /// Gibt <c>true</c> zurück, wenn alle angefragten Wert gleich sind
    /// </summary>
    public class ValuesEqualConverter : IMultiValueConverter
    {
        /// <summary>Converts source values to a value for the binding target. The data binding engine calls this method when it propagates the values from source bindings to the binding target.</summary>
        /// <param name="values">The array of values that the source bindings in the <see cref="T:System.Windows.Data.MultiBinding" /> produces. The value <see cref="F:System.Windows.DependencyProperty.UnsetValue" /> indicates that the source binding has no value to provide for conversion.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value.If the method returns null, the valid null value is used.A return value of <see cref="T:System.Windows.DependencyProperty" />.<see cref="F:System.Windows.DependencyProperty.UnsetValue" /> indicates that the converter did not produce a value, and that the binding will use the <see cref="P:System.Windows.Data.BindingBase.FallbackValue" /> if it is available, or else will use the default value.A return value of <see cref="T:System.Windows.Data.Binding" />.<see cref="F:System.Windows.Data.Binding.DoNothing" /> indicates that the binding does not transfer the value or use the <see cref="P:System.Windows.Data.BindingBase.FallbackValue" /> or the default value.
        /// </returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // No values gives false rather than a vacuous true.
            if (values.Length == 0)
            {
                return false;
            }

            if (values[0] == null)
            {
                // A null first value cannot call Equals, so the result is true only when every
                // value is null; for example {null, null} gives true.
                return values.All(v => v == null);
            }

            // Uses the first value's Equals, so types must match: a boxed int 1 and a long 1
            // differ, while {1, 1, 1} gives true and {"a", null} gives false.
            // DependencyProperty.UnsetValue is compared like any other value.
            return values.All(v => values[0].Equals(v));
        }

        /// <summary>Converts a binding target value to the source binding values.</summary>
        /// <param name="value">The value that the binding target produces.</param>
        /// <param name="targetTypes">The array of types to convert to. The array length indicates the number and types of values that are suggested for the method to return.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// An array of values that have been converted from the target value back to the source values.
        /// </returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
