/*
 * Text box for renaming files: on gaining keyboard focus it selects the name before the last dot,
 * leaving the extension unselected, or selects all text when there is no dot.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace TorroNix.FileView.Views
{
    public class FilenameEditTextBox : TextBox
    {
        public FilenameEditTextBox() : base()
        {
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            // For "a.b.txt" ext is 3, so "a.b" is selected with the caret before the last dot;
            // ".txt" gives 0 and an empty selection.
            int ext = this.Text.LastIndexOf('.');
            if(ext >= 0)
            {
                this.CaretIndex = ext;
                this.SelectionStart = 0;
                this.SelectionLength = ext;
            }
            else
            {
                this.CaretIndex = this.Text.Length;
                this.SelectAll();
            }
        }
    }
}
