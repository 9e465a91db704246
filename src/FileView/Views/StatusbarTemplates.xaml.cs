// Code-behind of the file view's status bar templates (StatusbarTemplates.xaml) and their data object.
using System.Collections.Generic;
using System.Dynamic;
using System.Windows;

namespace TorroNix.FileView.Views
{
    public partial class StatusbarTemplates : ResourceDictionary
    {
        public StatusbarTemplates()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The bindable data object of the status bar, with the keys the templates show.
        /// </summary>
        public static ExpandoObject GetStatusbarDataObject()
        {
            var obj = new ExpandoObject();
            var dict = (IDictionary<string, object>)obj;
            dict["ProgressVisibility"] = false;
            dict["TotalElementsDisplay"] = string.Empty;
            dict["SelectedElementsDisplay"] = string.Empty;
            return obj;
        }
    }
}
