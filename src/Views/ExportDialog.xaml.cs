/*
 * Dialog window that exports a DMS folder, either into a file-system directory or as a repository
 * export, and also acts as the progress receiver for that export. The user picks a target
 * directory and a mode. The Start command builds a DirectoryExport or RepositoryExport and runs it
 * on a thread-pool thread through DoExport. Progress, messages and errors come back through the
 * IProgressReceiver members, which move onto the UI thread via CheckDispatcher. The flags
 * m_running and m_cancel are shared by the UI and the worker: while an export runs, Cancel only
 * sets m_cancel and closing is refused, and ExportFinished resets both flags on the UI thread.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Xpf.Core;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaktionslogik für ExportDialog.xaml
    /// </summary>
    public partial class ExportDialog : ThemedWindow, IProgressReceiver, IExportHandler, INotifyPropertyChanged
    {
        /// <summary>Id of the root folder and the separator of DMS folder paths.</summary>
        private static class Constants
        {
            public const string RootFolder = FolderInfo.RootFolderId, DIRECTORY_SEPARATOR = DMSConnection.MAX_STRING_SEPERATOR;
        }

        /// <summary>
        /// True from the moment an export is queued until ExportFinished runs on the UI thread; it
        /// blocks Start and window closing, and makes the Cancel button request a stop instead of
        /// closing.
        /// </summary>
        private bool m_running;
        /// <summary>
        /// Set by the Stop button, exposed through the Cancel property and reset in ExportFinished.
        /// </summary>
        private bool m_cancel;
        /// <summary>
        /// When true, InitControls locks the dialog to the directory export.
        /// </summary>
        private bool m_directoryOnly;
        private DMSConnection m_connection;
        /// <summary>
        /// Folder id of the export source; RootFolder stands for the whole repository, as
        /// GetFullDirectoryName shows.
        /// </summary>
        private string m_root;
        private string m_TargetDirectory;

        private string m_CancelCaption = string.Empty;

        /// <summary>
        /// Runs once before the first dialog is created: an empty ExportPath setting is filled with
        /// the user's Documents folder, so the target box starts with a usable path.
        /// </summary>
        static ExportDialog()
        {
            // Exportpfad nur einmal setzen, wenn noch keien Wert vorhanden ist
            if (string.IsNullOrEmpty(Properties.Settings.Default.ExportPath))
            {
                Properties.Settings.Default.ExportPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            }
        }

        public ExportDialog(DMSConnection connection, string root, bool directoryOnly)
        {

            m_connection = connection;
            m_root = root;
            m_directoryOnly = directoryOnly;
            this.InitializeComponent();
            // Binds the XAML to this window's own properties and commands.
            this.DataContext = this;
            this.CancelCaption = tr._("Cancel");
            // Assigns the field directly rather than through the setter, because the setter would
            // call RaiseCanExecuteChanged on a StartCommand that is still null at this point.
            m_TargetDirectory = Properties.Settings.Default.ExportPath;
            StartCommand = new DelegateCommand(this.buttonOk_Click, CanStart);
            CancelCommand = new DelegateCommand(this.buttonCancel_Click, CanCancel);
            SelectTargetDirectoryCommand = new DelegateCommand(SelectTargetFolder, CanSelectTargetFolder);
            // Must run after InitializeComponent, since it touches the radio buttons and labels.
            InitControls();
        }

        /// <summary>
        /// Fixed height of 25 for the dialog's buttons, exposed for binding.
        /// </summary>
        public int ButtonHeight
        {
            get { return 25; }
        }

        public string SourceDirectory { get; set; }

        /// <summary>
        /// Only a different value (case-sensitive comparison) notifies bindings, lets Start
        /// re-check CanStart and stores the path in the ExportPath setting; assigning an equal
        /// value does nothing.
        /// </summary>
        public string TargetDirectory
        {
            get
            {
                return m_TargetDirectory;
            }
            set
            {
                if (string.Compare(m_TargetDirectory, value) != 0)
                {
                    m_TargetDirectory = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("TargetDirectory"));
                    }
                    StartCommand.RaiseCanExecuteChanged();
                    Properties.Settings.Default.ExportPath = value;
                }
            }
        }

        public DelegateCommand StartCommand { get; private set; }

        public DelegateCommand CancelCommand { get; private set; }

        public DelegateCommand SelectTargetDirectoryCommand { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Text of the cancel button: "Cancel" while idle and "Stop" while an export runs; only
        /// this class can change it.
        /// </summary>
        public string CancelCaption
        {
            get
            {
                return m_CancelCaption;
            }
            private set
            {
                if (string.Compare(m_CancelCaption, value) != 0)
                {
                    m_CancelCaption = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("CancelCaption"));
                    }
                }
            }
        }

        /// <summary>
        /// Opens the Windows Forms folder browser at the current target; only an OK result replaces
        /// TargetDirectory, which also stores it in the settings through the setter.
        /// </summary>
        private void SelectTargetFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // Ordner anlegen erlauben
                dialog.ShowNewFolderButton = true;

                // Beschreibung
                dialog.Description = tr._("Select target directory");

                // Startordner setzen
                dialog.SelectedPath = TargetDirectory;

                // Wenn kein OK, dann Abbruch
                if (dialog.ShowDialog(this.GetParentWindow()) != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // Neuer Zielodner
                TargetDirectory = dialog.SelectedPath;
            }
        }

        private bool CanSelectTargetFolder()
        {
            return true;
        }

        /// <summary>
        /// Start is possible only with a non-empty target, no running export and an enabled input
        /// grid; whoever changes one of these must call StartCommand.RaiseCanExecuteChanged.
        /// </summary>
        private bool CanStart()
        {
            return !string.IsNullOrEmpty(TargetDirectory) && !m_running && inputGrid.IsEnabled;
        }

        /// <summary>
        /// Stays disabled after one stop request until ExportFinished clears m_cancel.
        /// </summary>
        private bool CanCancel()
        {
            return !m_cancel;
        }

        /// <summary>
        /// Runs on the UI thread. It creates a missing target, builds the exporter from the radio
        /// buttons, locks the input and queues DoExport. Any exception, for example when the
        /// directory cannot be created, shows an error box and leaves the dialog idle, because
        /// m_running is set only after the exporter has been built.
        /// </summary>
        private void buttonOk_Click()
        {
            try
            {
                // A missing target directory is created first; the export then starts.
                if (!Directory.Exists(TargetDirectory))
                {
                    Directory.CreateDirectory(TargetDirectory);
                }
                ExportBase exporter = null;

                if (radioButtonDirectoryExport.IsChecked.GetValueOrDefault())
                {
                    // Verzeichnistexport
                    DirectoryExportMode mode = DirectoryExportMode.ExportAll;

                    // With "latest" selected, the metadata box chooses ExportLatestWithMetaData or
                    // ExportLatest; otherwise mode stays ExportAll and the box is ignored.
                    if (radioButtonDirExportLatest.IsChecked.GetValueOrDefault())
                    {
                        if (checkBoxMetaData.IsChecked.GetValueOrDefault())
                        {
                            mode = DirectoryExportMode.ExportLatestWithMetaData;
                        }
                        else
                        {
                            mode = DirectoryExportMode.ExportLatest;
                        }
                    }

                    exporter = new DirectoryExport(this, this.m_connection, this.m_root, this.TargetDirectory, mode, false);
                }
                else
                {
                    // DMSX-Export
                    exporter = new RepositoryExport(this, this.m_connection, this.m_root, this.TargetDirectory, string.Empty, radioButtonDMSXExportLatest.IsChecked.GetValueOrDefault(false));
                }

                if (exporter != null)
                {
                    // Export mit Hintergrundthread starten...
                    inputGrid.IsEnabled = false;
                    // The input is locked and the button switched to Stop before the worker is
                    // queued, so the UI is locked before any progress arrives.
                    this.CancelCaption = tr._("Stop");
                    buttonCancel.Focus();

                    // m_running is set on the UI thread, and Start is re-queried right after so it
                    // greys out.
                    m_running = true;
                    StartCommand.RaiseCanExecuteChanged();

                    AddMessage(tr._("Starting ..."));

                    // DoExport runs on a thread-pool thread, so the dialog stays responsive and
                    // receives progress through its IProgressReceiver members.
                    System.Threading.ThreadPool.QueueUserWorkItem(o => this.DoExport(exporter));
                }
            }
            catch (Exception ex)
            {
                Message.ErrorBox(this.GetParentWindow(), ex.Unwrap().Message);
            }
        }

        /// <summary>
        /// While an export runs, the button only requests a stop: m_cancel is set and the command
        /// disables itself until ExportFinished. When idle, it closes the window.
        /// </summary>
        private void buttonCancel_Click()
        {
            if (m_running)
            {
                m_cancel = true;
                CancelCommand.RaiseCanExecuteChanged();
                AddMessage(tr._("Cancelling ..."));
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Refuses to close while an export runs, so the window stays open while the worker still
        /// reports into it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (m_running)
            {
                e.Cancel = true;
            }
        }

        #region IProgressReceiver
        /// <summary>
        /// Reports m_cancel, which the Stop button sets, through IProgressReceiver.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return m_cancel;
            }
        }

        /// <summary>
        /// Native handle of this window; it is IntPtr.Zero if the window has not been created yet.
        /// </summary>
        public IntPtr WindowHandle
        {
            get
            {
                return new System.Windows.Interop.WindowInteropHelper(this).Handle;
            }
        }

        /// <summary>
        /// A value of 0 or more makes the bar determinate with value progress × 10, truncated:
        /// 12.57 gives 125. A negative value switches the bar to indeterminate. The update is
        /// queued asynchronously on the UI thread.
        /// </summary>
        public void SetProgress(double progress)
        {
            Action action = delegate ()
            {
                if (progress >= 0)
                {
                    this.progressBar1.IsIndeterminate = false;
                    this.progressBar1.Value = (int)(progress * 10);
                }
                else
                {
                    this.progressBar1.IsIndeterminate = true;
                }
            };
            CheckDispatcher(progressBar1, action, true);
        }

        /// <summary>
        /// Null and empty lines both clear their label; both labels are updated in one UI-thread
        /// action.
        /// </summary>
        public void SetMessage(string line1, string line2)
        {
            Action action = delegate ()
            {
                if (!string.IsNullOrEmpty(line1))
                {
                    this.labelLine1.Content = line1;
                }
                else
                {
                    this.labelLine1.Content = string.Empty;
                }

                if (!string.IsNullOrEmpty(line2))
                {
                    this.labelLine2.Content = line2;
                }
                else
                {
                    this.labelLine2.Content = string.Empty;
                }
            };

            CheckDispatcher(labelLine1, action, true);
        }

        public void ShowProgress()
        {
            Action action = delegate ()
            {
                this.progressBar1.IsIndeterminate = true;
                this.progressBar1.Value = 0;
            };

            CheckDispatcher(progressBar1, action, true);
        }

        public void HideProgress()
        {
            Action action = delegate ()
            {
                this.progressBar1.IsIndeterminate = true;
                this.progressBar1.Value = 0;
            };

            CheckDispatcher(progressBar1, action, true);
        }

        public void SetJobRunning(bool running)
        {
        }

        /// <summary>
        /// Appends one line to the output box and scrolls to it; calls from the worker are queued
        /// asynchronously instead of waiting.
        /// </summary>
        public void AddMessage(string message)
        {
            string lm = message;
            Action action = delegate ()
            {
                textBoxOutput.AppendText(lm + Environment.NewLine);
                textBoxOutput.ScrollToEnd();
            };
            CheckDispatcher(textBoxOutput, action, true);
        }

        /// <summary>
        /// Runs synchronously on the UI thread, so a worker that calls it waits until the line is
        /// logged and the error box has returned.
        /// </summary>
        public void ShowError(string message)
        {
            string lm = message;

            Action action = delegate ()
            {
                this.AddMessage(lm);
                Message.ErrorBox(this.GetParentWindow(), lm);
            };
            CheckDispatcher(this, action, false);
        }

        #endregion

        /// <summary>
        /// Clears the status labels and fills the source name. In directory-only mode the directory
        /// export is preselected and the repository export option is disabled.
        /// </summary>
        void InitControls()
        {
            // Message zurück setzen...
            SetMessage(string.Empty, string.Empty);

            SourceDirectory = GetFullDirectoryName();

            if (m_directoryOnly)
            {
                radioButtonDirectoryExport.IsChecked = true;
                radioButtonDMSXExport.IsEnabled = false;
                radioButtonDMSXExportAll.Focus();
            }
            else
            {
                radioButtonDMSXExport.Focus();
            }
        }

        private ParentWindow GetParentWindow()
        {
            return Helper.GetParentWindow(this);
        }

        /// <summary>
        /// Führt die Aktion im Thread des Dispatchers aus.
        /// </summary>
        /// <param name="dispatcherObject"></param>
        /// <param name="action"></param>
        /// <param name="async"></param>
        private void CheckDispatcher(DispatcherObject dispatcherObject, Action action, bool async)
        {

            // Kein Objekt - Beenden
            if (dispatcherObject == null)
            {
                // Without an object or a dispatcher the action is dropped silently.
                return;
            }

            // Dispatcher des Objekts holen...
            Dispatcher dispatcher = dispatcherObject.Dispatcher;

            // Kein Dispatcher - beenden
            if (dispatcher == null)
            {
                return;
            }

            // Aufruf aus einem anderen Thread
            if (!dispatcher.CheckAccess())
            {
                // From another thread, async queues the action and returns at once; otherwise
                // Invoke blocks until the UI thread has run it.
                if (async)
                {
                    dispatcher.BeginInvoke(action);
                }
                else
                {
                    dispatcher.Invoke(action);
                }
            }
            else
            {
                // Bereits im richtigen Thread
                action();
            }
        }

        /// <summary>
        /// Worker-thread body: runs the export with a progress wrapper around the parent window and
        /// this dialog, then hands the result to ExportFinished on the UI thread. A failing export
        /// is reported through Message.Error and also ends in ExportFinished with false, so the
        /// dialog is unlocked in both cases.
        /// </summary>
        private void DoExport(ExportBase export)
        {
            bool success = false;

            try
            {
                if (export != null)
                {
                    ProgressParentWindow w = new ProgressParentWindow(
                        new MelnoTec.SME.GUI.Progress.ProgressWrapper.ReceiverWrapper(this.GetParentWindow(), this), this.GetParentWindow());

                    // Exportieren...
                    success = export.Export(w.Progress);

                    Action action = delegate ()
                    {
                        this.ExportFinished(success, export);
                    };
                    // Fenstersachen im GUI-Thread machen
                    CheckDispatcher(this, action, false);
                }
            }
            catch (Exception ex)
            {
                Action action = delegate ()
                {
                    Message.Error(this.GetParentWindow(), 98, ex, null, tr._("Error exporting records: {0}", ex.Unwrap().Message));
                    this.ExportFinished(false, export);
                };
                // Fenstersachen im GUI-Thread machen
                CheckDispatcher(this, action, false);
            }
        }

        private void ExportFinished(bool success, ExportBase export)
        {
            // Resets both flags and the input grid before the commands re-query, so Start and
            // Stop/Cancel are enabled again.
            m_running = false;
            m_cancel = false;
            inputGrid.IsEnabled = true;

            CancelCommand.RaiseCanExecuteChanged();
            StartCommand.RaiseCanExecuteChanged();

            this.CancelCaption = tr._("Cancel");
            buttonCancel.Focus();

            // The success message appears only when Export returned true; any other outcome just
            // unlocks the dialog.
            if (success && export != null)
            {
                Message.Info(this.GetParentWindow(), export.GetSuccessMessage());
            }
        }

        /// <summary>
        /// Builds the display name of the source. For a connection named "Main" and the root folder
        /// it gives "DMS repository Main"; for any other folder, the folder's Path, the separator
        /// and its Name are appended directly after that text.
        /// </summary>
        private string GetFullDirectoryName()
        {
            string fullname = "DMS repository" + " " + m_connection.Name;

            if (string.Compare(m_root, Constants.RootFolder) != 0)
            {
                FolderInfo folderInfo = m_connection.GetFolder(m_root);
                fullname += folderInfo.Path + Constants.DIRECTORY_SEPARATOR + folderInfo.Name;
            }

            return fullname;
        }
    }
}
