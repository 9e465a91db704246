/*
 * Flattens text to one line for display. Null or whitespace-only input becomes empty, carriage
 * returns are removed and line feeds become spaces, so a, CR, LF, b shows as "a b".
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix {
	public class NewlineToSpaceConverter : IValueConverter {
		public NewlineToSpaceConverter() { }

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value == null)
				return string.Empty;

			var str = System.Convert.ToString(value);
			if (string.IsNullOrWhiteSpace(str))
				return string.Empty;

			str = str.Replace("\r", string.Empty);
			str = str.Replace('\n', ' ');

			return str;
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}
