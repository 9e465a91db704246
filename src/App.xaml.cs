/*
 * Loads the XAML-declared components and publishes the assembly version, as major.minor.build,
 * under the VersionString resource key.
 */
using System.Windows;

namespace TorroNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            Resources["VersionString"] = typeof(App).Assembly.GetName().Version.ToString(3);
        }
    }
}
