// Code-behind of the first-start licence dialog (Startup.xaml); hands the text selection to StartupModel.
using System.Windows;
using System.Windows.Controls;
using TorroNix.Models;

namespace TorroNix.Views
{
    public partial class Startup : Window
    {
        public Startup()
        {
            InitializeComponent();
        }

        private void eula_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is StartupModel model)
                model.SelectedText = ((TextBox)sender).SelectedText;
        }
    }
}
