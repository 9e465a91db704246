using System;
using System.Collections.Generic;
using System.Windows.Media;

using MelnoTec.Common;

namespace TorroNix
{
    /// <summary>
    /// Helferklasse die zentral die Farben für Icons beschreibt
    /// </summary>
    public static class IconColors
    {
        /// <summary>
        /// Internes Array für Brushes
        /// </summary>
        private static readonly Dictionary<string, SolidColorBrush> m_brushes = new Dictionary<string, SolidColorBrush>();

        /// <summary>
        /// Internes Array für Farben
        /// </summary>
        private static readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        /// <summary>
        /// Standardfarbe
        /// </summary>
        private static readonly Color DefaultColor = Colors.Gray;

        #region Brushes
        /// <summary>
        /// Brush für Icon im Zustand der Verbindungsfehler
        /// </summary>
        public static SolidColorBrush BrushConnectionFailed
        {
            // Each getter reads the setting on every call, so changed settings take effect, and
            // conversions are cached per string.
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionFailed);
        }

        /// <summary>
        /// Brush für Icon im Zustand der aufgebaute Verbindung
        /// </summary>
        public static SolidColorBrush BrushConnectionConnected
        {
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionConnected);
        }

        /// <summary>
        /// Brush für Icon im Zustand der unterbrochenen Verbindung
        /// </summary>
        public static SolidColorBrush BrushConnectionDisconnected
        {
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionDisconnected);
        }

        /// <summary>
        /// Brush für Icon im Zustand ohne Verbindung
        /// </summary>
        public static SolidColorBrush BrushConnectionNoConnection
        {
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionNoConnection);
        }

        /// <summary>
        /// Brush für Icon im Zustand ohne Verbindung im Debugmodus
        /// </summary>
        public static SolidColorBrush BrushConnectionNoConnectionLevel1
        {
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionNoConnectionLevel1);
        }

        /// <summary>
        /// Brush für Icon im Zustand ohne Verbindung mit besonderem Verhalten
        /// </summary>
        public static SolidColorBrush BrushConnectionNoConnectionLevel2
        {
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionNoConnectionLevel2);
        }

        /// <summary>
        /// Brush für Icon im Zustand des Ladefehler
        /// </summary>
        public static SolidColorBrush BrushStringLoadFailed
        {
            // Reads the same setting as BrushConnectionNoConnection, so both return the same
            // cached brush.
            get => GetBrush(Properties.Settings.Default.IconColor_ConnectionNoConnection);
        }
        #endregion

        #region Colors
        /// <summary>
        /// Farbe für Icon im Zustand der Verbindungsfehler
        /// </summary>
        public static Color? ColorConnectionFailed
        {
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionFailed);
        }

        /// <summary>
        /// Farbe für Icon im Zustand der aufgebaute Verbindung
        /// </summary>
        public static Color? ColorConnectionConnected
        {
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionConnected);
        }

        /// <summary>
        /// Farbe für Icon im Zustand der unterbrochenen Verbindung
        /// </summary>
        public static Color? ColorConnectionDisconnected
        {
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionDisconnected);
        }
       
        /// <summary>
        /// Farbe für Icon im Zustand ohne Verbindung
        /// </summary>
        public static Color? ColorConnectionNoConnection
        {
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionNoConnection);
        }

        /// <summary>
        /// Farbe für Icon im Zustand ohne Verbindung im Debugmodus
        /// </summary>
        public static Color? ColorConnectionNoConnectionLevel1
        {
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionNoConnectionLevel1);
        }

        /// <summary>
        /// Farbe für Icon im Zustand ohne Verbindung mit besonderem Verhalten
        /// </summary>
        public static Color? ColorConnectionNoConnectionLevel2
        {
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionNoConnectionLevel2);
        }

        /// <summary>
        /// Farbe für Icon im Zustand des Ladefehler
        /// </summary>
        public static Color? ColorLoadFailed
        {
            // Reads the same setting as ColorConnectionNoConnection.
            get => GetColor(Properties.Settings.Default.IconColor_ConnectionNoConnection);
        }

        #endregion

        #region Methods
        /// <summary>
        /// Versucht die definierte Farbe in das benötigte Objekt zu wandeln
        /// </summary>
        /// <param name="color">Farbbeschreibung</param>
        /// <returns>Konvertiertes Farbobjekt oder die Standardfarbe</returns>
        private static Color GetColor(string color)
        {
            // TryGetValue overwrites result on a miss, so the default is set again inside the
            // branch.
            var result = DefaultColor;
            if (!m_colors.TryGetValue(color, out result))
            {
                result = DefaultColor;
                try
                {
                    // The cast assumes ColorConverter returns a Color for a parsable string. A
                    // parse failure falls through to the catch blocks.
                    result = (Color)ColorConverter.ConvertFromString(color);
                    // Only successful conversions are cached, so a bad string is parsed and logged
                    // again on every call and yields Gray.
                    m_colors.Add(color, result);
                }
                catch (FormatException)
                {
                    // An unparsable string is logged only at debug level and the gray default is
                    // kept.
                    Logging.WriteDebug("IconColors: The specified color could not be converted: {0}", color);
                }
                catch (Exception convertException)
                {
                    // Any other failure is logged as an exception, and the gray default is still
                    // returned.
                    Logging.WriteException(convertException);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Versucht die definierte Farbe in das benötigte Objekt zu wandeln
        /// </summary>
        /// <param name="color">Farbbeschreibung</param>
        /// <returns>Konvertiertes Farbobjekt oder null</returns>
        private static SolidColorBrush GetBrush(string color)
        {
            // Unlike GetColor there is no default brush. A failed conversion yields null, and
            // callers must allow for it.
            var result = (SolidColorBrush)null;
            if (!m_brushes.TryGetValue(color, out result))
            {
                try
                {
                    // BrushConverter reports unknown strings as NotSupportedException rather than
                    // FormatException.
                    result = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
                }
                catch (NotSupportedException)
                {
                    Logging.WriteDebug("IconColors: The specified brush could not be converted: {0}", color);
                }
                catch (Exception convertException)
                {
                    Logging.WriteException(convertException);
                }
                // The result is cached even when it is null, so a bad string is converted and
                // logged only once.
                m_brushes.Add(color, result);
            }

            return result;
        }
        #endregion
    }
}
