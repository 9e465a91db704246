// Code-behind of the tool button templates of the home view (ToolbarTemplates.xaml).
using System.Windows;

namespace TorroNix.HomeView.Views
{
    public partial class ToolbarTemplates : ResourceDictionary
    {
        public ToolbarTemplates()
        {
            InitializeComponent();
        }
    }
}
