using System;
using System.Windows;
using System.Windows.Data;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// IValueConvertier, der zur Sichtbarkeitssteuerung verwendet wird, basierend auf der Zeichenkettenlänge.
    /// </summary>
    class StringLengthConverter : IValueConverter
    {
        /// <summary>
        /// Konvertiert eine Zeichenkette in einen Visibility-Wert, basierend auf der Länge der Zeichenkette.
        /// </summary>
        /// <param name="value">Die zu konvertierende Zeichenkette.</param>
        /// <param name="targetType">Der Zieltyp der Konvertierung (nicht verwendet).</param>
        /// <param name="parameter">Ein optionaler Parameter für die Konvertierung (nicht verwendet).</param>
        /// <param name="culture">Das CultureInfo-Objekt für die Konvertierung (nicht verwendet).</param>
        /// <returns>Visibility.Visible, wenn die Zeichenkette nicht null oder leer ist; andernfalls Visibility.Collapsed.</returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A value that is not a string becomes null here, so numbers or other objects always
            // collapse the element just like an empty text.
            string content = value as string;
            if (content != null && !string.IsNullOrEmpty(content))
            {
                // Any text with at least one character counts, including text made only of spaces.
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }

        /// <summary>
        /// Ermöglicht eine Rückverweisungskonvertierung von einem Visibility-Wert zurück in eine Zeichenkette.
        /// Diese Methode wird in dieser Anwendung nicht unterstützt.
        /// </summary>
        /// <exception cref="NotSupportedException">Diese Ausnahme wird geworfen, da diese Methode nicht unterstützt wird.</exception>
        /// <param name="value">Der zu konvertierende Wert (nicht verwendet).</param>
        /// <param name="targetType">Der Zieltyp der Konvertierung (nicht verwendet).</param>
        /// <param name="parameter">Ein optionaler Parameter für die Konvertierung (nicht verwendet).</param>
        /// <param name="culture">Das CultureInfo-Objekt für die Konvertierung (nicht verwendet).</param>
        /// <returns>Diese Methode hat keinen Rückgabewert, da sie nicht unterstützt wird.</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter only works one way, so bindings using it must not write back from the
            // target.
            throw new NotSupportedException();
        }
    }
}
