/*
 * A one-way WPF converter: if the bound value's text equals the string tr._ returns for its key,
 * it yields a relative 16x16 icon path, and otherwise null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix.FileView
{
    public class HasAttachmentConverter : IValueConverter
    {
        public HasAttachmentConverter()
        {
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null && value.ToString() == MelnoTec.Common.tr._("THumbsDB"))
            {
                return "Resources/16x16/AttachmentHS.png";
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported; null is returned for any input.
            return null;
        }
    }
}
