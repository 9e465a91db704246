/*
 * Application window for the file view, created through its base window with the file-view window
 * ID and built from its markup by InitializeComponent.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.FileView.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MelnoTec.SME.GUI.Views.AppWindow, MelnoTec.DMS.ClientPlugin.API.IFavoriteAppWindow, INotifyPropertyChanged
    {
        public MainWindow() : base(TorroNix.Resources.WindowID.FileView)
        {
            InitializeComponent();
        }

        /// <summary>
        /// AddonId and RestoreId both return the same window ID used by the constructor, and
        /// RestoreParameters returns null, supplying no restore parameters.
        /// </summary>
        public string AddonId { get { return TorroNix.Resources.WindowID.FileView; } }
        public string RestoreId { get { return TorroNix.Resources.WindowID.FileView; } }
        public string RestoreParameters { get { return null; } }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
