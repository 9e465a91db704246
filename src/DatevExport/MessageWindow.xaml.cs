using DevExpress.Xpf.Core;

namespace TorroNix.DatevExport
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : ThemedWindow
    {
        /// <summary>
        /// Layout and bindings come from the XAML; the view model is supplied as DataContext.
        /// </summary>
        public MessageWindow()
        {
            InitializeComponent();
        }
    }
}
