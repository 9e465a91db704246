/*
 * Holds a settable text and icon name for a toolbar action.
 */
namespace TorroNix
{
    public class ToolbarActionDefaulValues
    {
        public ToolbarActionDefaulValues()
        { }

        public string Text { get; set; }

        public string IconName { get; set; }
    }
}
