/*
 * Supplies CSS and file-type icons to HTML content. Both style sheets are rebuilt on every read
 * from Helper's current font size and face, with pixel lengths computed by EmPixels. Font changes
 * therefore appear the next time a sheet is requested.
 */
using System;
using System.Globalization;
using System.Drawing;
using MelnoTec.Common.GUI;

namespace TorroNix
{
  static class HtmlBridge
  {
    /// <summary>
    /// Scales Helper.HtmlFontSizePx by factor, rounds to a whole number and formats it with the
    /// invariant culture, so the CSS never gets a comma as the decimal mark. For example, a 16 px
    /// font with factor 0.6 gives 9.6, written as 10px.
    /// </summary>
    static string EmPixels(float factor)
    {
      return Math.Round( Helper.HtmlFontSizePx * factor).ToString(CultureInfo.InvariantCulture)+ "px";
    }

    /// <summary>
    /// Pixel lengths follow HtmlFontSizePx, while the body size uses HtmlFontSize in points.
    /// </summary>
    public static string StyleSheet
    {
      get
      {
        return
          "body { font-size: " + Helper.HtmlFontSize.ToString(CultureInfo.InvariantCulture) + "pt; font-family: " + Helper.HtmlFont + "; }" +
"	h2 { font-size: " + EmPixels(0.3f) + "; font-weight: normal; margin-top: " + EmPixels(5.3f) + "; }" +
"	h3 { font-size: " + EmPixels(0.3f) + "; font-weight: normal; margin-top: " + EmPixels(0.6f) + "; }" +
"	.notification-box { border-color: rgb(195,208,222); padding: " + EmPixels(14.4f) + "; border-width: " + EmPixels(0.6f) + "; border-style: solid; }" +
"	tr th { padding-bottom: " + EmPixels(0.6f) + "; text-align: left; }" +
"  tr td { padding-bottom: " + EmPixels(0.6f) + "; }" +
"  table { border-collapse: collapse; }" +
"	.td-indent { padding-left: " + EmPixels(0.6f) + "; }" +
"	.notification-available-actions-list { margin-top: " + EmPixels(0.3f) + ";}";
      }
    }

    public static string StyleSheetDetail
    {
      get
      {
        // Here h2 uses the point size plus 2 instead of an EmPixels length.
        return
          "body { font-size: " + Helper.HtmlFontSize.ToString(CultureInfo.InvariantCulture) + "pt; font-family: " + Helper.HtmlFont + "; }" +
"	.no-notifications-box { border-color: rgb(195,208,222); padding: " + EmPixels(0.6f) + "; border-style: solid; }" +
"	h2 { font-size: " + (Helper.HtmlFontSize + 2).ToString(CultureInfo.InvariantCulture) + "pt; font-weight: normal; margin-top: " + EmPixels(0.2f) + "; }" +
"	h3 { font-size: " + EmPixels(0.3f) + "; font-weight: normal; margin-top: " + EmPixels(0.8f) + "; margin-bottom: " + EmPixels(0.3f) + "; }" +
"	.notification-box { margin-top: " + EmPixels(1.5f) + "; padding-top: " + EmPixels(-1.8f) + "; margin-bottom: " + EmPixels(0.6f) + "; padding-bottom: " + EmPixels(0.3f) + "; }" +
"	.notification-info { padding-left: " + EmPixels(0.6f) + "; }" +
"	.notification-info { white-space: nowrap; }" +
"	.notification-available-actions { white-space: nowrap; margin-top: " + EmPixels(10f) + "; }" +
" .sep { width: 2px !important; }" +
" .tool { padding: 0; padding-right: 0px; padding-left: 0px; margin: 0; margin-right: 8px; }" +
" .text { font-weight: bold; margin: 0; vertical-align: top; }";
      }
    }

    public static System.Windows.Media.ImageSource TypeImageBig(string type)
    {
      // The large-icon wrapper is created on the first call and reused afterwards; it is created
      // even when type is null, and that call then returns null.
      if (m_sysIconsBig is null)
        m_sysIconsBig = new SystemIconWrapper(MelnoTec.Common.IconSize.LargeIcon);

      if (type is null)
        return null;
      return m_sysIconsBig.getSystemIconForExtension(type);
    }
    private static SystemIconWrapper m_sysIconsBig;
  }
}
