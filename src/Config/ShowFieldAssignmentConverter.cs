/*
 * Multi-value converter that shows the field-assignment row. values[0] is a FieldMapping array,
 * values[1] is IsReadOnly and values[2] is HasChanges. Missing or mistyped entries fall back to
 * read-only, unchanged and no mappings. The row is Visible only with at least one mapping and when
 * the item is editable or has changes. E.g. two mappings, read-only, unchanged gives Collapsed;
 * the same with changes gives Visible. Exceptions yield Collapsed.
 */
using MelnoTec.DMS;
using System;
using System.Windows;
using System.Globalization;
using System.Windows.Data;

namespace TorroNix.Config
{
    /// <summary>
    /// Stellt einen Converter dar, mit welchem die Anzeige der Zeile für die Feldzuweisung geregelt werden kann.
    /// </summary>
    public class ShowFieldAssignmentConverter : IMultiValueConverter
    {
        /// <summary>
        /// Konvertiert
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                Boolean IsReadOnly = true;
                Boolean HasChanges = false;
                FieldMapping[] fMappings = null;

                if (values != null && values.Length >= 1)
                {
                    if (values[0] is FieldMapping[])
                        fMappings = values[0] as FieldMapping[];

                    if (values.Length > 1 && values[1] is Boolean)
                        IsReadOnly = (Boolean)values[1];

                    if (values.Length > 2 && values[2] is Boolean)
                        HasChanges = (Boolean)values[2];
                }

                if ((!IsReadOnly || HasChanges) && fMappings != null && fMappings.Length > 0)
                {
                    return Visibility.Visible;
                }
            }
            catch
            {
                // Fehler ignorieren
            }
            return Visibility.Collapsed;
        }

        /// <summary>
        /// Konvertiert zurück
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
