/*
 * Toolbar submenu whose constructor only sets its glyph template to the shared icon template,
 * without setting a data context.
 */
using DevExpress.Xpf.Bars;

namespace TorroNix;

internal class IconTemplateBarSubItem : BarSubItem
{
    /// <summary>
    /// Konstruktor des IconTemplateBarSubItem.
    /// </summary>
    public IconTemplateBarSubItem()
    {
        GlyphTemplate = BarItemEx.IconTemplate;
    }
}
