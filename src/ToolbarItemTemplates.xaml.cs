// Code-behind of the glyph template of the icon bar items (ToolbarItemTemplates.xaml).
using System.Windows;

namespace TorroNix
{
    public partial class ToolbarItemTemplates : ResourceDictionary
    {
        public ToolbarItemTemplates()
        {
            InitializeComponent();
        }
    }
}
