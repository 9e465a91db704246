using System;
using System.IO;
using DevExpress.Mvvm;

namespace TorroNix.Models
{
    /// <summary>
    ///     Item to display log-files included in selection
    /// </summary>
    public class LogFileSelectionItem : BindableBase
    {
        /// <summary>
        ///     Ctor
        /// </summary>
        public LogFileSelectionItem()
        {
        }

        /// <summary>
        ///     Filename of logfile
        /// </summary>
        public string FileName
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Directory of Logfile
        /// </summary>
        public string Directory
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary> Date the file was last modified </summary>
        public DateTime LastWriteTime
        {
            get => GetValue<DateTime>();
            set => SetValue(value);
        }

        /// <summary>
        ///     Should this item be used for the export
        /// </summary>
        public bool MarkedForExport
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        ///     FullName of logfile
        /// </summary>
        public string FullPath => Path.Combine(Directory, FileName);
    }
}
