/*
 * Window for a file dialog whose content comes from a FileDialogModel. Show binds the model and
 * restores the dialog size, then saves the size and UI state after closing; on load, the model is
 * asked to go to its path.
 */
using TorroNix.Models;
using DevExpress.Xpf.Core;
using System.Windows;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaktionslogik für FileDialog.xaml
    /// </summary>
    public partial class FileDialog : ThemedWindow
    {
        private readonly WpfParentWindowEx _window;

        public FileDialog()
        {
            this.InitializeComponent();
        }

        public FileDialog(string type)
            : this()
        {
            _window = new WpfParentWindowEx(this, type);
        }

        internal WpfParentWindowEx Window { get { return _window; } }

        /// <summary>
        /// The dialog is hosted by the parent window when one is given and otherwise shown modally;
        /// size and state are saved after closing, whatever the result.
        /// </summary>
        internal static bool? Show(MelnoTec.DMS.ClientPlugin.API.IParentWindow pwin, FileDialog dialog, FileDialogModel model)
        {
            dialog.DataContext = model;
            dialog.SetSize(model.DialogSize);

            bool? ok = (pwin != null) ? pwin.HostDialog(dialog) : dialog.ShowDialog();

            model.DialogSize = dialog.GetSize();
            model.SaveUIState();

            return ok;
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            FileDialogModel model = DataContext as FileDialogModel;
            if (model != null)
            {
                model.GotoPath();
            }
        }

    }
}
