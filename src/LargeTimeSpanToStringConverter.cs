/*
 * Formats a time span as a localized "ago" text in the largest unit that reaches one, using
 * average Gregorian year and month lengths.
 */
using MelnoTec.Common;
using System;
using System.Windows.Data;

namespace TorroNix
{
	/// <summary>
	/// Converts <see cref="TimeSpan"/> to a <see cref="string"/> with a unit that is appropriate for its magnitude:
	/// years, months, days, hours or minutes.
	/// </summary>
	public class LargeTimeSpanToStringConverter : IValueConverter
	{
		/// <summary>
		/// Converts a <see cref="TimeSpan"/> to a <see cref="string"/> with a unit that is appropriate for its magnitude:
		/// years, months, days, hours or minutes.
		/// </summary>
		/// <param name="value"><see cref="TimeSpan"/></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns>Converted <see cref="TimeSpan"/></returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Anything that is not a boxed TimeSpan, including null, yields null.
			var typeTo = value?.GetType();

			if (typeTo != typeof(TimeSpan))
			{
				return null;
			}

			TimeSpan time = (TimeSpan)value;

			var totalDays = time.TotalDays;
			// All units are rounded to one decimal before the comparisons. So 365 days gives
			// 0.99934 years, which rounds to 1.0 and picks the singular year text; 400 days gives
			// 1.1 years; 45 days gives 1.5 months.
			double years = Math.Round(totalDays/365.2425, 1);
			double months = Math.Round(totalDays / 30.436875, 1);
			double days = Math.Round(totalDays, 1);
			double hours = Math.Round((totalDays * 24.0), 1);
			double minutes = Math.Round((totalDays * 1440.0), 1);

			if (years > 1)
			{
				/// $AgoTxt.Plural.Years# {0} years ago
				return "AgoTxt.Plural.Years#".tr(years);
			}
			if (years == 1)
			{
				/// $AgoTxt.Singular.Years# 1 year ago
				return "AgoTxt.Singular.Years#".tr();
			}
			if (months > 1)
			{
				/// $AgoTxt.Plural.Months# {0} months ago
				return "AgoTxt.Plural.Months#".tr(months);
			}
			if (months == 1)
			{
				/// $AgoTxt.Singular.Months# 1 month ago
				return "AgoTxt.Singular.Months#".tr();
			}
			if (days > 1)
			{
				/// $AgoTxt.Plural.Days# {0} days ago
				return "AgoTxt.Plural.Days#".tr(days);
			}
			if (days == 1)
			{
				/// $AgoTxt.Singular.Days# 1 day ago
				return "AgoTxt.Singular.Days#".tr();
			}
			if (hours > 1)
			{
				/// $AgoTxt.Plural.Hours# {0} hours ago
				return "AgoTxt.Plural.Hours#".tr(hours);
			}
			if (hours == 1)
			{
				/// $AgoTxt.Singular.Hours# 1 hour ago
				return "AgoTxt.Singular.Hours#".tr();
			}
			// Below one hour there is no "> 1" test, so any value other than exactly 1.0 minute,
			// including 0 and negative spans, uses the plural minutes text.
			if (minutes == 1)
			{
				///  $AgoTxt.Singular.Minutes# 1 minute ago
				return "AgoTxt.Singular.Minutes#".tr();
			}
			///  $AgoTxt.Plural.Minutes# {0} minutes ago
			return "AgoTxt.Plural.Minutes#".tr(minutes);
		}


		/// <summary>
		/// Not implemented.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="targetType"></param>
		/// <param name="parameter"></param>
		/// <param name="culture"></param>
		/// <returns><see cref="NotImplementedException"/></returns>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Only one-way bindings are supported.
			throw new NotImplementedException();
		}
	}
}
