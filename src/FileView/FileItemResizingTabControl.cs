// Tab control whose tab headers show the file item's icon; IconTemplate is the icon template (resource key "IconTemplate").
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView
{
    internal class FileItemResizingTabControl : TabControl
    {
        public DataTemplate IconTemplate { get; set; }
    }
}
