/*
 * Code-behind for the window that adds a field group. On load the text editor takes focus and
 * selects all of its text, so typing replaces any prefilled name.
 */
using System.Windows;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;

namespace TorroNix.FieldManagement.Views
{
    public partial class AddNewFieldGroup : ThemedWindow
    {
	    public AddNewFieldGroup()
        {
            InitializeComponent();
        }

	    private void TextEdit_Loaded(object sender, RoutedEventArgs e)
	    {
		    // Only a TextEdit sender is handled; anything else is ignored.
		    TextEdit element = sender as TextEdit;
		    if (null != element)
		    {
			    element.Focus();
			    element.SelectAll();
		    }
	    } 
    }
}
