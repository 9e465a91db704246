/*
 * Edits the general properties of a PAC archive: project name, file name and, for a new archive, a
 * password entered twice. For a new archive ReloadData proposes an unused NewPacN.pac file in the
 * personal folder. For an existing archive it shows read-only details: path, id, entry counts and
 * creation and modification info. The setters for ProjectName, FileName and both passwords call
 * CheckData, so ErrorText follows every edit. Renaming the project also renames the file while the
 * file still carries the old project name. CommitData copies the values to m_pac and asks before a
 * new archive overwrites an existing file.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.PAC;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    internal class PacPropertiesTabModel : PropertiesTabModelBase
    {
        private IParentWindow m_ParentWindow;
        private ObjectModels.PacPropertiesObjectModel m_pac;

        /// <summary>
        /// Both stay null for a new archive; HasChanges is true for a new archive in any case.
        /// </summary>
        private string m_InitialProjectName;
        private string m_InitialFileName;

        public PacPropertiesTabModel(IParentWindow parentWindow, ObjectModels.PacPropertiesObjectModel pacPOM)
        {
            m_ParentWindow = parentWindow;
            m_pac = pacPOM;
            Name = tr._("Properties");
            ImageName = "Images/pac.png";
            // Both passwords start equal, so PasswordsDiffer is false before anything is typed.
            Password1 = Password2 = string.Empty;

            ReloadData();
        }

        internal override bool HasChanges
        {
            get
            {
                // A new archive always counts as changed, so it is committed even if no field was
                // edited.
                return m_InitialFileName != this.FileName || m_InitialProjectName != this.ProjectName || m_pac.IsNew;
            }
        }

        internal override bool CheckData()
        {
            if (string.IsNullOrEmpty(ProjectName))
            {
                ErrorText = tr._("Project can't be empty");
                return false;
            }
            // The two passwords only have to match when the archive is created.
            if (m_pac.IsNew && PasswordsDiffer)
            {
                ErrorText = tr._("Passwords are not identical");
                return false;
            }

            // The path functions can throw on malformed names, and any exception is reported as an
            // invalid file name. A valid name needs an existing parent folder, must not be an
            // existing folder, and must pass ValidFileSystemName.
            try
            {
                if (string.IsNullOrEmpty(FileName)
                    || !Directory.Exists(System.IO.Path.GetDirectoryName(FileName))
                    || Directory.Exists(FileName)
                    || !UtilityFunctions.ValidFileSystemName(System.IO.Path.GetFileName(FileName)))
                {
                    ErrorText = tr._("Filename is not valid");
                    return false;
                }
            }
            catch
            {
                ErrorText = tr._("Filename is not valid");
                return false;
            }

            ErrorText = string.Empty;
            return true;
        }

        internal override bool CommitData()
        {
            if (IsReadOnly)
                return true;

            if (m_pac.CanSave)
            {
                m_pac.Password = this.Password1;
                m_pac.Configuration.Project = this.ProjectName;
                m_pac.FileName = this.FileName;
                // Only a new archive asks before replacing an existing file. Answering No returns
                // false before the base CommitData, but the values assigned above remain on m_pac.
                if (File.Exists(this.FileName) && m_pac.IsNew)
                {
                    if (m_ParentWindow.ShowMessage(tr._("File {0} already exists!\nOverwrite existing files and all content with a new PAC archive?", this.FileName), string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) != MessageBoxResult.Yes)
                        return false;
                }
            }
            return base.CommitData();
        }

        internal override void ReloadData()
        {
            HasModificationDate = false;
            // Create new PAC
            if (m_pac.IsNew)
            {
                // Uses the personal (documents) folder, or the temp folder when that path is
                // empty.
                var currentDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(currentDir))
                    currentDir = System.IO.Path.GetTempPath();
                // Example: with NewPac1.pac and NewPac2.pac present, n stops at 3, giving
                // NewPac3.pac and project NewPac3.
                int n = 1;
                while (File.Exists(Helper.PathFileCombine(currentDir, tr._("NewPac{0}.pac", n))))
                    n++;
                // FileName is set before ProjectName. At that point m_oldProjectName does not
                // match the file name, so the ProjectName setter leaves the proposed file
                // unchanged.
                this.FileName = Helper.PathFileCombine(currentDir, tr._("NewPac{0}.pac", n));
                this.ProjectName = tr._("NewPac{0}", n);

                m_InitialFileName = null;
                m_InitialProjectName = null;
            }
            else
            {
                this.IsReadOnly = m_pac.PACFile.ReadOnly;
                this.ProjectName = m_pac.PACFile.Project;
                m_InitialProjectName = ProjectName;
                this.FileName = m_pac.PACFile.Filename;
                m_InitialFileName = FileName;
                // An archive without a file name shows a placeholder path rather than an empty
                // one.
                this.Path = string.IsNullOrEmpty(m_pac.PACFile.Filename) ? tr._("No file on disk") : m_pac.PACFile.Filename;
                this.GUID = m_pac.PACFile.Id;

                // The (string) cast selects the string overload of NumEntries for the null
                // argument.
                UInt32 numDirs = m_pac.PACFile.NumEntries((string)null, PacFSEntryType.Directory);
                UInt32 numFiles = m_pac.PACFile.NumEntries((string)null, PacFSEntryType.File);
                if (numFiles == 0 && numDirs == 0)
                {
                    Content = tr._("Empty archive");
                }
                else
                {
                    Content = tr._("{0} folders, {1} files", numDirs, numFiles);
                }

                // Date and time are joined with " - "; the modification fields are filled only
                // when a modified date exists, and HasModificationDate was reset to false at the
                // start.
                this.Created = m_pac.FolderInfo.Created.ToLongDateString() + " - " + m_pac.FolderInfo.Created.ToLongTimeString();
                this.CreatedBy = m_pac.FolderInfo.CreatedBy;
                if (m_pac.FolderInfo.Modified.HasValue)
                {
                    HasModificationDate = true;
                    this.Modified = m_pac.FolderInfo.Modified.Value.ToLongDateString() + " - " + m_pac.FolderInfo.Modified.Value.ToLongTimeString();
                    this.ModifiedBy = m_pac.FolderInfo.ModifiedBy;
                }
            }
            CheckData();
        }

        public string ErrorText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// The project name from before the latest set; the setter uses it to detect whether the
        /// file name still follows the project.
        /// </summary>
        private string m_oldProjectName;

        public string ProjectName
        {
            get { return GetValue<string>(); }
            set
            {
                // Always runs the sync and CheckData, even when the value is unchanged. Example:
                // old "NewPac3" with file "C:\Docs\NewPac3.pac" and new name "A:B" gives
                // "C:\Docs\A_B.pac". Exceptions are swallowed so the setter always completes.
                SetValue(value);
                try
                {
                    if (saveFileName(m_oldProjectName) == System.IO.Path.GetFileNameWithoutExtension(this.FileName) && System.IO.Path.GetExtension(this.FileName).Equals(".pac", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var filename = Helper.PathFileCombine(System.IO.Path.GetDirectoryName(FileName), saveFileName(value) + System.IO.Path.GetExtension(this.FileName));
                        this.FileName = filename;
                    }
                }
                catch
                {
                }
                m_oldProjectName = value;
                CheckData();
            }
        }

        public string FileName
        {
            get { return GetValue<string>(); }
            set
            {
                SetValue(value);
                CheckData();
            }
        }

        public string Password1
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    CheckData();
                    // PasswordsDiffer is computed, so the view is notified of it explicitly.
                    RaisePropertiesChanged(new string[] { nameof(PasswordsDiffer) });
                }
            }
        }

        public string Password2
        {
            get { return GetValue<string>(); }
            set
            {
                if (SetValue(value))
                {
                    CheckData();
                    RaisePropertiesChanged(new string[] { nameof(PasswordsDiffer) });
                }
            }
        }

        public bool ShowPassword1
        {
            // True only for a new archive whose password is masked.
            get { return IsNew & !PasswordShowPlain; }
        }

        public bool PasswordsDiffer
        {
            // While the password is shown in plain text the confirmation is not compared, so
            // CheckData accepts a new archive whatever Password2 holds.
            get { return !PasswordShowPlain && Password1 != Password2; }
        }

        public bool PasswordShowPlain
        {
            get { return GetValue<bool>(); }
            set
            {
                if (SetValue(value))
                {
                    // Notifies the computed properties that depend on the plain-text flag.
                    RaisePropertiesChanged(new string[] { "PasswordConfirmVisibility", nameof(PasswordsDiffer), nameof(PasswordChar) });
                }
            }
        }

        public char PasswordChar
        {
            // '\0' when shown in plain text, '*' when masked.
            get { return PasswordShowPlain ? '\0' : '*'; }
        }

        public string GUID
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Content
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Created
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string CreatedBy
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool HasModificationDate
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public string Modified
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ModifiedBy
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool IsNew
        {
            get { return m_pac.IsNew; }
        }

        [DevExpress.Mvvm.DataAnnotations.Command]
        public void SelectRepository()
        {
            // OverwritePrompt is off; for a new archive, CommitData asks instead before an
            // existing file is replaced.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = tr._("PAC-Archiv|*.pac|All files|*.*"),
                ValidateNames = true,
                CheckFileExists = false,
                CheckPathExists = true,
                AddExtension = true,
                DefaultExt = tr._(".pac"),
                OverwritePrompt = false
            };
            try
            {
                // A valid current file name is preset in full. Otherwise only the name part is
                // preset, or else the sanitized project name plus ".pac". Example:
                // "C:\Missing\a.pac" with no such folder presets "a.pac".
                if (string.IsNullOrEmpty(FileName)
                        || !Directory.Exists(System.IO.Path.GetDirectoryName(FileName))
                        || Directory.Exists(FileName)
                        || !UtilityFunctions.ValidFileSystemName(System.IO.Path.GetFileName(FileName)))
                {
                    if (UtilityFunctions.ValidFileSystemName(System.IO.Path.GetFileName(FileName)))
                    {
                        saveFileDialog.FileName = System.IO.Path.GetFileName(FileName);
                    }
                    else
                    {
                        if (Directory.Exists(FileName))
                            saveFileDialog.InitialDirectory = (FileName);
                        if (!string.IsNullOrEmpty(ProjectName))
                        {
                            saveFileDialog.FileName = saveFileName(ProjectName) + tr._(".pac");
                        }
                    }
                }
                else
                    saveFileDialog.FileName = FileName;
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }

            // A cancelled dialog leaves FileName unchanged.
            if (!(saveFileDialog.ShowDialog() ?? false))
                return;

            FileName = saveFileDialog.FileName;
        }

        public bool CanSelectRepository()
        {
            return !IsReadOnly;
        }


        /// <summary>
        /// Static and built lazily by the first saveFileName call, then shared by all instances.
        /// </summary>
        private static char[] m_invalidFileSystemChars;

        /// <summary>
        /// Replace any non valid filesystem chars with '_'
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string saveFileName(string text)
        {
            // A null, empty or whitespace-only text yields an empty string.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0)
                return string.Empty;

            if (m_invalidFileSystemChars == null)
            {
                // Dictionary keys merge the invalid file-name and path characters without
                // duplicates.
                var map = new Dictionary<char, object>();
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    map[c] = null;
                }
                foreach (char c in System.IO.Path.GetInvalidPathChars())
                {
                    map[c] = null;
                }
                m_invalidFileSystemChars = new char[map.Keys.Count];
                map.Keys.CopyTo(m_invalidFileSystemChars, 0);
            }

            string res = string.Empty;
            // Each character is checked on its own. Example: "A:B" becomes "A_B", and the length
            // never changes.
            for (int n = 0; n < text.Length; n++)
            {
                if (m_invalidFileSystemChars.Contains(text[n]))
                    res += '_';
                else
                    res += text[n].ToString();
            }
            return res;
        }

    }
}
