/*
 * Picks the toolbar data template for each item: separators and the three display modes of a
 * toolbar action map to their templates, and any file-system model gets the path template. Any
 * other item, or a mode not listed in the switch, yields null.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView;

internal class ActionToolbarTemplateSelector : DataTemplateSelector
{
    public DataTemplate? ButtonToolbarTemplate { get; set; }

    public DataTemplate? SplitButtonToolbarTemplate { get; set; }

    public DataTemplate? DropDownToolbarTemplate { get; set; }

    public DataTemplate? SeparatorTemplate { get; set; }

    public DataTemplate? PathToolbarTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        if (item is Models.FSToolbarAction a)
        {
            // The separator check comes before the mode, so a separator action gets the separator
            // template whatever its Mode is.
            if (a.IsSeparator)
                return SeparatorTemplate;

            return a.Mode switch
            {
                MelnoTec.Common.WPF.Toolbar.DisplayMode.Button => ButtonToolbarTemplate,
                MelnoTec.Common.WPF.Toolbar.DisplayMode.DropDown => DropDownToolbarTemplate,
                MelnoTec.Common.WPF.Toolbar.DisplayMode.SplitButton => SplitButtonToolbarTemplate,
                _ => null
            };
        }

        if (item is Models.IFSModel)
            return PathToolbarTemplate;

        return null;
    }
}
