/*
 * Toolbar submenu whose glyph uses the shared icon template, with the submenu itself as its data
 * context and IconName stored in BarItemEx's property.
 */
using DevExpress.Xpf.Bars;

namespace TorroNix;

internal class IconBarSubItem : BarSubItem
{
    public IconBarSubItem()
    {
        GlyphTemplate = BarItemEx.IconTemplate;
        DataContext = this;
    }
    public string IconName
    {
        get => (string)GetValue(BarItemEx.IconNameProperty);
        set => SetValue(BarItemEx.IconNameProperty, value);
    }
}
