/*
 * Defines two simple task dialog item types, an HTML label and an info button, and picks the
 * DataTemplate each is shown with. Each item's GetTemplate override passes itself to the shared
 * selector. The selector loads the template dictionary once per thread and returns the entry that
 * matches the item's runtime type. The label also builds its own HTML page and a style sheet
 * derived from the helper's font settings.
 */
using System;
using System.CodeDom;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MelnoTec.Common.WPF.Models;
using MelnoTec.Common;
using TorroNix.Views;

namespace TorroNix.Models
{
    internal static class SimpleTaskDialogTemplateSelector 
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy, so every UI thread loads and uses templates
        /// created on that thread.
        /// </summary>
        [ThreadStatic]
        private static ResourceDictionary _SimpleTaskDialogTemplates;

        internal static DataTemplate GetTemplate(object item)
        {
            // Created lazily on the first call on a thread, and reused by later calls on that
            // thread.
            if (SimpleTaskDialogTemplateSelector._SimpleTaskDialogTemplates == null)
                SimpleTaskDialogTemplateSelector._SimpleTaskDialogTemplates = new SimpleTaskDialogTemplates();

            // Matching is by runtime type, so subclasses of these items get the same template.
            if (item is SimpleTaskHTMLLabel)
                return SimpleTaskDialogTemplateSelector._SimpleTaskDialogTemplates["HTMLLabelTemplate"] as DataTemplate;
            if (item is SimpleTaskInfoButton)
                return SimpleTaskDialogTemplateSelector._SimpleTaskDialogTemplates["InfoButtonTemplate"] as DataTemplate;

            // Any other item type gets no template.
            return null;
        }
    }

    
    public class SimpleTaskHTMLLabel : SimpleTaskControl
    {
        public SimpleTaskHTMLLabel() : base()
        {
        }

        public override DataTemplate GetTemplate()
        {
            return SimpleTaskDialogTemplateSelector.GetTemplate(this);
        }

        /// <summary>
        /// Rebuilt on every read, so it follows the current helper font settings. Sizes use the
        /// invariant culture so the decimal point stays a dot: for example, a size of 10.5 gives
        /// body 10.5pt and h1 12.5pt.
        /// </summary>
        public static string StyleSheet 
        { 
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("body ");
                sb.Append("{font-size: ");
                sb.Append(Helper.HtmlFontSize.ToString(CultureInfo.InvariantCulture));
                sb.Append("pt; ");
                sb.Append("font-family: ");
                sb.Append(Helper.HtmlFont);
                sb.Append(";");
                sb.Append(" margin: 0px;");
                sb.Append(" padding: 0px;");
                sb.AppendLine("}");
                sb.AppendLine("a:link {color: blue;}");
                sb.AppendLine("a.visited {color: blue;}");
                sb.AppendLine("a.hover {color: yellow;}");
                sb.AppendLine("a.active {color: red;}");
                sb.Append("h1 ");
                sb.Append("{font-size: ");
                sb.Append((Helper.HtmlFontSize + 2f).ToString(CultureInfo.InvariantCulture));
                sb.Append("pt; ");
                sb.Append(" font-family: ");
                sb.Append("Segoe UI");
                sb.Append(";");
                sb.AppendLine("}");
                sb.AppendLine("h2");
                sb.Append("{font-family: ");
                sb.Append("Segoe UI");
                sb.Append(";");
                sb.AppendLine("}");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Builds a full page on each read, with Text as an h2 heading and Description as a single
        /// paragraph, both inserted as given.
        /// </summary>
        public string HTML
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<!doctype html>");
                sb.AppendLine("<HTML>");
                sb.AppendLine("<HEAD>");
                sb.AppendLine("	<META http-equiv=Content-Type content=\"text/html; charset: UTF-8\">");
                sb.AppendLine("</HEAD>");
                sb.AppendLine("<BODY>");
                sb.Append("<h2>");
                sb.Append(this.Text);
                sb.AppendLine("</h2>");
                sb.Append("<p>");
                sb.Append(this.Description);
                sb.AppendLine("</p>");
                sb.AppendLine(string.Empty);
                sb.AppendLine("</BODY>");
                sb.AppendLine("</HTML>");

                return sb.ToString();
            }
        }
    }

    #region SimpleTaskInfoButton
    public class SimpleTaskInfoButton : SimpleTaskButton
    {
        public SimpleTaskInfoButton() : base()
        {
        }

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public SimpleTaskButtonInfos Infos { get; set; }

        public override DataTemplate GetTemplate()
        {
            return SimpleTaskDialogTemplateSelector.GetTemplate(this);
        }
    }
    #endregion
}
