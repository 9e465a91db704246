// Code-behind of the templates of the program's own SimpleTaskDialog entries (SimpleTaskDialogTemplates.xaml).
using System.Windows;

namespace TorroNix.Views
{
    public partial class SimpleTaskDialogTemplates : ResourceDictionary
    {
        public SimpleTaskDialogTemplates()
        {
            InitializeComponent();
        }
    }
}
