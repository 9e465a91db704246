/*
 * When the category combo box gets a new value, focus is sent to the first focusable element
 * within the combo box's visual parent. Queuing the move on the dispatcher at Normal priority lets
 * the value change complete before focus shifts.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API.Config;
using MelnoTec.DMS.ClientPlugin.API.Config.OfficeActions;
using DevExpress.Xpf.Editors;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for EditOutlookAction.xaml
    /// </summary>
    public partial class EditOutlookAction : UserControl
    {
        public EditOutlookAction()
        {
            InitializeComponent();
        }

        private void cmbCategory_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            var component = sender as FrameworkElement;
            var paren = VisualTreeHelper.GetParent(component) as FrameworkElement;
            // A parent that is not a FrameworkElement cannot move focus, so the step is skipped.
            if (paren != null)
                Dispatcher.InvokeAsync(() =>
                {
                    var tr = new TraversalRequest(FocusNavigationDirection.First);
                    paren.MoveFocus(tr);
                }, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
