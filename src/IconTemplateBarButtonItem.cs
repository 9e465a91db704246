/*
 * Toolbar button whose constructor only sets its glyph template to the shared icon template,
 * without setting a data context.
 */
using DevExpress.Xpf.Bars;

namespace TorroNix;

internal class IconTemplateBarButtonItem : BarButtonItem
{
    /// <summary>
    /// Konstruktor des IconTemplateBarButtonItem.
    /// </summary>
    public IconTemplateBarButtonItem()
    {
        GlyphTemplate = BarItemEx.IconTemplate;
    }
}
