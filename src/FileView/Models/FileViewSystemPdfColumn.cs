/*
 * Adds to the Pdf system column a command that opens a PDF attachment item in the owning view's
 * window. Both constructors build a new command because a delegate copied from the source would
 * stay bound to the source's OpenPdf and its Parent.
 */
using MelnoTec.Common.GUI.ViewModelCommon;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Connection;
using DevExpress.Mvvm;

namespace TorroNix.FileView.Models
{
    /// <summary>
    /// Columns for the files view
    /// </summary>
    public class FileViewSystemPdfColumn : FileViewSystemColumn
    {
        public FileViewSystemPdfColumn() : base(ColumnType.Pdf, "COL.PDF")
        {
            OpenPdfCommand = new DelegateCommand<object>(OpenPdf);
        }
        public FileViewSystemPdfColumn(FileViewSystemPdfColumn src) : base(src)
        {
            OpenPdfCommand = new DelegateCommand<object>(OpenPdf);
        }
        public ICommand<object> OpenPdfCommand { get; set; } 
        /// <summary>
        /// Ignores items that are not FileAttachmentItemBase. It does nothing when Parent is null,
        /// as on the shared dictionary entry. The open action takes a list, so the single
        /// attachment is wrapped in one.
        /// </summary>
        private void OpenPdf(object item)
        {
            if (item is SystemItems.FileAttachmentItemBase att)
            {
                if (Parent != null)
                {
                    var items = new System.Collections.Generic.List<SystemItems.BaseItem>();
                    items.Add(att);

                    FileSystemActions.ActionOpenFiles(Parent.Window, items);
                }
            }
        }
        /// <summary>
        /// Returns its own type so that Clone yields a column whose command uses the new Parent.
        /// </summary>
        public override FileViewSystemColumn CloneCore()
        {
            return new FileViewSystemPdfColumn(this);
        }
    }
}
