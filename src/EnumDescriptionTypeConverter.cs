/*
 * Type converter that turns enum values into strings. It uses the EnumDisplayNameAttribute display
 * name when one is set and not empty, and otherwise the member name; either is passed through
 * tr._. Other destination types are left to EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using MelnoTec.Common;

namespace TorroNix
{
    public class EnumDescriptionTypeConverter : EnumConverter
    {
        public EnumDescriptionTypeConverter(Type type)
            : base(type)
        {
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                if (value != null)
                {
                    // A value that is not a named member gives no field, so the method returns
                    // null. For example, an undefined numeric value 5 has ToString "5", and
                    // GetField("5") is null.
                    FieldInfo fi = value.GetType().GetField(value.ToString());
                    if (fi != null)
                    {
                        EnumDisplayNameAttribute[] attributes = (EnumDisplayNameAttribute[])fi.GetCustomAttributes(typeof(EnumDisplayNameAttribute), false);
                        return ((attributes.Length > 0) && (!String.IsNullOrEmpty(attributes[0].DisplayName)))
                            ? tr._(attributes[0].DisplayName)
                            : tr._(value.ToString());
                    }
                }

                return null;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
