/*
 * Code-behind for the window that adds a new field; when its text editor loads, keyboard focus
 * moves to it.
 */
using System.Windows;
using DevExpress.Xpf.Core;

namespace TorroNix.FieldManagement.Views
{
    public partial class AddNewField : ThemedWindow
    {
	    
	    public AddNewField()
        {
            InitializeComponent();
        }

	    private void TextEdit_Loaded(object sender, RoutedEventArgs e)
	    {
		    // Senders that are not UI elements are ignored.
		    UIElement element = sender as UIElement;
		    if (null != element)
		    {
			    element.Focus();
		    }
	    } 
    }
}
