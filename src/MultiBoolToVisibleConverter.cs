/*
 * Combines several bound booleans into one Visibility for a WPF multi-binding. The values are
 * joined by AND by default or by OR when AsAnd is false, and the result can be inverted and can
 * hide instead of collapse.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace TorroNix {
	public class MultiBoolToVisibleConverter : IMultiValueConverter {
		private bool inverse;
		private bool hiddenInsteadOfCollapsed;
		private bool asAnd = true;

		public MultiBoolToVisibleConverter() { }

		public bool Inverse { get { return inverse; } set { inverse = value; } }
		public bool HiddenInsteadOfCollapsed { get { return hiddenInsteadOfCollapsed; } set { hiddenInsteadOfCollapsed = value; } }
		public bool AsAnd { get { return asAnd; } set { asAnd = value; } }

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
			// Null or empty input, or any value that is not a bool, returns the bool false rather
			// than a Visibility.
			if (values == null || !values.Any())
				return false;

			var boolValues = values.OfType<bool>();

			if (boolValues.Count() != values.Length)
				return false;

			bool result;
			if (!AsAnd) {
				result = boolValues.Any(a => a == true);
			} else {
				result = boolValues.All(a => a == true);
			}
						
			var hiddenValue = HiddenInsteadOfCollapsed ? Visibility.Hidden : Visibility.Collapsed;
			// Inverse flips the result by XOR: with AsAnd and the inputs true and false, the
			// result is false, so Inverse makes it Visible.
			return (result ^ Inverse) ? Visibility.Visible : hiddenValue;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}
