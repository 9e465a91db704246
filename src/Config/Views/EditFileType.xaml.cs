using MelnoTec.Common;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace TorroNix.Config.Views
{
    /// <summary>
    /// Interaction logic for EditFileType.xaml
    /// </summary>
    public partial class EditFileType : DevExpress.Xpf.Core.ThemedWindow
    {
        /// <summary>
        /// The <see cref="IEnumerable{T}"/> of <see cref="string"/> of file extensions that must not be reused.
        /// </summary>
        private IEnumerable<string> forbiddenExtensions;

        /// <summary>
        /// The current extension as entered.
        /// </summary>
        private string extension;

        /// <summary>
        /// Holds the <see cref="ICommand"/> for the "Confirm" button.
        /// </summary>
        private readonly DelegateCommand confirmCommand;

        public EditFileType()
        {
            // CanExecuteConfirm decides when the OK button is enabled; executing it only closes
            // the dialog with true.
            this.confirmCommand = new DelegateCommand(() => { this.DialogResult = true; }, () => this.CanExecuteConfirm());

            this.InitializeComponent();
            // The window binds to itself, so Extension and ConfirmCommand are read straight from
            // this instance.
            this.DataContext = this;
        }

        /// <summary>
        /// Gets/sets the <see cref="IEnumerable{T}"/> of <see cref="string" /> holding extensions that are not allowed to be chosen.
        /// </summary>
        public IEnumerable<string> ForbiddenExtensions
        {
            get { return this.forbiddenExtensions; }
            set { this.forbiddenExtensions = value; }
        }

        /// <summary>
        /// Gets/sets the file extension as entered.
        /// </summary>
        /// <remarks>
        /// The dot at the beginning of the file extension is totally optional, but it's a bit more neat if present.
        /// The output of the user is made by the <see cref="GetExtension()"/> function, which guarantees valid,
        /// lower-case and dot-prefixed extensions.
        /// </remarks>
        public string Extension
        {
            get { return this.extension; }
            set { this.extension = value; }
        }

        /// <summary>
        /// Gets the <see cref="DelegateCommand"/> for the "Ok" button.
        /// </summary>
        public DelegateCommand ConfirmCommand
        {
            get { return this.confirmCommand; }
        }

        /// <summary>
        /// Gets the sanitized file type extension. (dot-prefixed and lowercased)
        /// </summary>
        /// <returns>Returns the file type extension in a sanitized form for directly writing it to the user config.</returns>
        public string GetExtension()
        {
            // GetExtension() is an odd name for a function that gets user input for the field "Extension". However its name
            // should be similar to the existing "System.IO.Path.GetExtension()".

            string ext = this.Extension;
            // This throws on a null Extension, so call it only after confirm has passed, which
            // rejects null and empty input. Example: "PDF" becomes ".pdf", and ".Doc" becomes
            // ".doc".
            if (!ext.StartsWith("."))
            {
                ext = "." + ext;
            }

            return ext.ToLowerInvariant();
        }

        private bool CanExecuteConfirm()
        {
            string ext = this.Extension;
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }

            // The dot is added here the same way as in GetExtension, so the checks below test the
            // exact string that gets saved.
            if (!ext.StartsWith("."))
            {
                ext = "." + ext;
            }

            // Make sure there is no further dot in the extension ...
            if (ext.Skip(1).Any(a => a == '.'))
            {
                return false;
            }

            // ... and test if there are no other invalid chars
            if (!UtilityFunctions.ValidFileSystemName(ext))
            {
                return false;
            }

            // Check for any already existing extensions that may not be reused
            if (this.ForbiddenExtensions != null && this.ForbiddenExtensions.Any(a => a.Equals(ext, StringComparison.InvariantCultureIgnoreCase)))
            {
                return false;
            }

            return true;
        }
    }
}
