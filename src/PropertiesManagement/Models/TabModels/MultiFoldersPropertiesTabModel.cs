/*
 * Shows the shared properties of one or more folder objects from a folder group as a single
 * editable tab. The constructor takes the group's folders once and calls ReloadData. ReloadData
 * runs UpdateData, which fills the bound properties with values common to all folders or a
 * placeholder, and records the starting values in the m_init fields. Each editable setter raises
 * HasChanges, which compares current values with those records. CommitData writes the edits back
 * to the folder objects only where a multi-edit switch or a single selection allows it, sets the
 * group's push-to-children flags, and then calls the base commit.
 */
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Linq;
using System.Windows;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    internal class MultiFoldersPropertiesTabModel : MultiPropertiesTabModel
    {
        /// <summary>
        /// Array built once in the constructor; UpdateData, HasChanges and CommitData read only
        /// this array, not the group's collection.
        /// </summary>
        private IFolderPropertyObjectModel[] m_Folders;
        private FolderGroupPropertiesObjectModel m_folderGroup;
        /// <summary>
        /// Name as set by the last UpdateData; HasChanges compares FolderName against it.
        /// </summary>
        private string m_InitialFolderName;
        /// <summary>
        /// Cleared by SelectNameOnLoad, so FocusFolderName and CanSelectNameOnLoad turn false after
        /// the name text has been selected once.
        /// </summary>
        private bool m_firstLoad = true;
        /// <summary>
        /// The m_init fields hold the values found by the last UpdateData; HasChanges compares
        /// against them, and the multi-edit setters restore them when a switch is turned off.
        /// </summary>
        private bool m_initCreateVersionCreate;
        private bool m_initCreateVersionCheckin;
        private bool m_initAutomaticOCR;
        private bool m_initMultiEditVersion;
        private bool m_initMultiEditOCR;

        internal MultiFoldersPropertiesTabModel(IParentWindow parentWindow, FolderGroupPropertiesObjectModel folderGroup) : base(parentWindow)
        {
            this.m_folderGroup = folderGroup;
            // A group whose Size is 0 gives an empty array instead of enumerating Folders.
            this.m_Folders = folderGroup?.Size > 0 ? folderGroup.Folders.ToArray() : Array.Empty<IFolderPropertyObjectModel>();
            this.ShowTransferToChilds = m_folderGroup.HasChildFolder;
            // Must run after m_Folders is set, because UpdateData reads it.
            this.ReloadData();
        }

        #region Public Properties
        /// <summary>
        /// Editable only for a single folder; with several folders it holds a generated summary and
        /// IsNameReadOnly is true.
        /// </summary>
        public string FolderName
        {
            get => this.GetValue<string>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges));
                }
            }
        }

        public string FolderContent
        {
            get => this.GetValue<string>();
            set => this.SetValue(value);
        }

        public bool CreateVersionCreate
        {
            get => this.GetValue<bool>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges));
                }
            }
        }

        public bool CreateVersionCheckin
        {
            get => this.GetValue<bool>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges));
                }
            }
        }

        /// <summary>
        /// When this switch is on, CommitData writes both version settings to every folder. Turning
        /// it off puts CreateVersionCheckin and CreateVersionCreate back to their recorded values,
        /// so discarded edits no longer count in HasChanges.
        /// </summary>
        public bool MultiEditVersion
        {
            get => this.GetValue<bool>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges), nameof(this.TransferToChildsEnabled));
                    if (!value)
                    {
                        this.CreateVersionCheckin = m_initCreateVersionCheckin;
                        this.CreateVersionCreate = m_initCreateVersionCreate;
                    }
                }
            }
        }

        public bool MultiEditVersionEnabled
        {
            get => this.GetValue<bool>();
            set => this.SetValue(value);
        }

        /// <summary>
        /// Same pattern as MultiEditVersion for AutomaticOCR: turning it off restores the recorded
        /// AutomaticOCR value.
        /// </summary>
        public bool MultiEditOCR
        {
            get => this.GetValue<bool>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges), nameof(this.TransferToChildsEnabled));
                    if (!value)
                    {
                        this.AutomaticOCR = m_initAutomaticOCR;
                    }
                }
            }
        }

        public bool MultiEditOCREnabled
        {
            get => this.GetValue<bool>();
            set => this.SetValue(value);
        }

        public bool TransferToChilds
        {
            get => this.GetValue<bool>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges));
                }
            }
        }

        /// <summary>
        /// Returns false whenever the tab is read-only, whatever value is stored; the constructor
        /// stores the group's HasChildFolder.
        /// </summary>
        public bool ShowTransferToChilds
        {
            get => !this.IsReadOnly && this.GetValue<bool>();
            set => this.SetValue(value);
        }

        public bool TransferToChildsEnabled
        {
            get
            {
                // Example: two folders with the OCR switch on, a writable tab and a group with
                // child folders give true; the same folders with both switches off give false.
                return (this.MultiEditVersion || this.MultiEditOCR || this.HasOneElement) && !this.IsReadOnly && (m_folderGroup?.HasChildFolder ?? false);
            }
        }

        public bool AutomaticOCR
        {
            get => this.GetValue<bool>();
            set
            {
                if (this.SetValue(value))
                {
                    this.RaisePropertiesChanged(nameof(this.HasChanges));
                }
            }
        }

        public bool IsNameReadOnly
        {
            get => this.GetValue<bool>();
            set => this.SetValue(value);
        }

        public bool FocusFolderName
        {
            // True only before the first name selection, for a single writable folder.
            get => this.m_firstLoad && this.HasOneElement && !this.IsReadOnly;
        }
        #endregion Public Properties

        #region Commands

        /// <summary>
        /// Acts only when the event source is a DevExpress TextEdit. It clears m_firstLoad before
        /// selecting, so CanSelectNameOnLoad returns false afterwards and the select-all happens
        /// once.
        /// </summary>
        [Command]
        public void SelectNameOnLoad(RoutedEventArgs args)
        {
            if (args.Source is DevExpress.Xpf.Editors.TextEdit textEdit)
            {
                this.m_firstLoad = false;
                textEdit.SelectAll();
            }
        }

        public bool CanSelectNameOnLoad(RoutedEventArgs args)
        {
            return this.FocusFolderName;
        }
        #endregion

        #region Überschriebene Methoden der Basisklasse
        internal override bool HasChanges
        {
            get
            {
                // A multi-edit switch counts as a change only when it was off at load and is now
                // on. Any set TransferToChilds counts. A single new folder always counts, so it
                // gets committed even if nothing was edited.
                return this.m_InitialFolderName != this.FolderName
                    || (!this.m_initMultiEditVersion && this.MultiEditVersion)
                    || (!this.m_initMultiEditOCR && this.MultiEditOCR)
                    || this.m_initAutomaticOCR != this.AutomaticOCR
                    || this.m_initCreateVersionCreate != this.CreateVersionCreate
                    || this.m_initCreateVersionCheckin != this.CreateVersionCheckin
                    || this.TransferToChilds
                    || (this.HasOneElement && this.m_Folders.First() is FolderPropertiesObjectModel a && a.IsNewFolder);
            }
        }

        internal override bool CheckData()
        {
            // With several folders the name is a read-only summary that CommitData never writes,
            // so only a single folder's name is validated.
            bool valid = !this.HasOneElement || MelnoTec.Common.UtilityFunctions.ValidFileSystemName(this.FolderName);
            return valid;
        }

        public bool ShowExtendedConfig
        {
            get
            {
                // A null group, connection or configuration anywhere along the chain gives false.
                return (this.m_folderGroup?.Connection?.Configuration?.HasPermission(MelnoTec.DMS.Connection.DMSConnection.EXTENDED_FOLDER_CONFIG)) ?? false;
            }
        }

        internal override bool CommitData()
        {
            // A read-only tab writes nothing and reports success without calling the base commit.
            if (this.IsReadOnly)
            {
                return true;
            }

            if (this.HasOneElement)
            {
                this.m_Folders[0].FolderName = this.FolderName;
            }
            // Example: three folders with differing version settings and the switch left off are
            // not touched here.
            if (this.MultiEditVersion || this.HasOneElement)
            {
                foreach (var folder in this.m_Folders)
                {
                    folder.CreateVersionCheckin = this.CreateVersionCheckin;
                    folder.CreateVersionCreate = this.CreateVersionCreate;
                }
            }
            if (this.MultiEditOCR || this.HasOneElement)
            {
                foreach (var folder in this.m_Folders)
                {
                    folder.AutomaticOCR = this.AutomaticOCR;
                }
            }

            // TransferToChilds alone pushes nothing; the matching multi-edit switch must also be
            // on.
            this.m_folderGroup.PushVersionConfigToChilds = this.TransferToChilds && this.MultiEditVersion;
            this.m_folderGroup.PushOCRConfigToChilds = this.TransferToChilds && this.MultiEditOCR;

            return base.CommitData();
        }

        internal override void ReloadData()
        {
            this.UpdateData();
            // HasChanges is computed, so the view is told to re-read it after UpdateData resets
            // the values and records.
            this.RaisePropertiesChanged(nameof(this.HasChanges));
        }
        #endregion Überschriebene Methoden der Basisklasse

        /// <summary>
        /// Set the values of the view to a value that all elements have in common or a default. 
        /// </summary>
        private void UpdateData()
        {
            this.Name = this.CreateTabName();
            // if only one element is selected, show the actual name and image
            this.HasOneElement = this.m_Folders.Count() == 1;
            // Each reload starts with no push to child folders.
            this.TransferToChilds = false;
            if (this.HasOneElement)
            {
                var folder = this.m_Folders.First();
                this.ImageName = "AppIcons/Menu/folder_item.svg";
                this.FolderName = folder.FolderName;
                this.GUID = folder.Id;
                // For one folder, both name editing and the tab's read-only state follow
                // CanSaveChanges.
                this.IsNameReadOnly = this.IsReadOnly = !folder.CanSaveChanges;
            }
            else
            {
                // The summary name is taken into m_InitialFolderName below, so it never counts as
                // a change.
                this.FolderName = string.Format("{0} Ordner {1}", this.m_Folders.Length, this.CreateTabName());
                this.IsNameReadOnly = true;
                this.IsReadOnly = TorroNix.Helper.AllOrDefault(this.m_Folders, false, a => !a.CanSaveChanges);
            }
            this.m_InitialFolderName = this.FolderName;
            this.ItemType = TorroNix.Helper.AllOrDefault(this.m_Folders, MelnoTec.Common.tr._("gemischt"), (a) => a.FolderType);
            // A new single folder takes its path from the model. The FolderInfo-based content,
            // date and user fields are filled only in the else branch.
            if (this.HasOneElement
                && this.m_Folders.First() is FolderPropertiesObjectModel a2
                && a2.IsNewFolder)
            {
                this.Path = a2.Path;
            }
            else
            {
                this.Path = TorroNix.Helper.AllOrDefault(this.m_Folders, MelnoTec.Common.tr._("gemischt"), (a) => a.FolderInfo.Path);
                string numFolders = string.Empty, numFiles = string.Empty;
                // Counts are summed over all folders. A total of zero uses its own text; otherwise
                // a singular or plural form is chosen by the count.
                var foldercount = this.m_Folders.Sum(a => a.FolderInfo.NumFolders);
                var filecount = this.m_Folders.Sum(a => a.FolderInfo.NumFiles);
                if (foldercount == 0)
                {
                    numFolders = MelnoTec.Common.tr._("kein Ordner");
                }
                else
                {
                    numFolders = MelnoTec.Common.tr.P_("{0} Ordner", "{0} Ordner", foldercount, foldercount);
                }
                if (filecount == 0)
                {
                    numFiles = MelnoTec.Common.tr._("keine Datei");
                }
                else
                {
                    numFiles = MelnoTec.Common.tr.P_("{0} Datei", "{0} Dateien", filecount, filecount);
                }
                this.FolderContent = string.Format("{0}, {1}", numFolders, numFiles);
                this.Created = PropertiesTabModelBase.CommonDate(this.m_Folders, a => a.FolderInfo.Created);
                this.CreatedOnBehalfOf = string.Empty;
                // The creator is shown only when all folders agree. An on-behalf-of text is added
                // only if at least one folder has one.
                if (TorroNix.Helper.AllEqual(this.m_Folders, a => a.FolderInfo.CreatedBy))
                {
                    this.CreatedBy = this.m_Folders.First().FolderInfo.CreatedBy;
                    if (this.m_Folders.Any(a => !string.IsNullOrWhiteSpace(a.FolderInfo.CreatedOnBehalfOf)))
                    {
                        this.CreatedOnBehalfOf = MelnoTec.Common.tr._("im Auftrag von {0}", TorroNix.Helper.AllOrDefault(this.m_Folders, MelnoTec.Common.tr._("mehrere Benutzer"), a => a.FolderInfo.CreatedOnBehalfOf ?? string.Empty));
                    }
                }
                else
                {
                    this.CreatedBy = MelnoTec.Common.tr._("mehrere Benutzer");
                }
                // A folder with no Modified value is compared by its Created date and CreatedBy,
                // so a folder never modified still takes part in the comparison.
                if (this.m_Folders.Any(a => a.FolderInfo.Modified.HasValue))
                {
                    this.HasModificationDate = true;
                    this.Modified = PropertiesTabModelBase.CommonDate(this.m_Folders, a => a.FolderInfo.Modified ?? a.FolderInfo.Created);
                    this.ModifiedOnBehalfOf = string.Empty;
                    if (TorroNix.Helper.AllEqual(this.m_Folders, a => a.FolderInfo.Modified.HasValue ? a.FolderInfo.ModifiedBy : a.FolderInfo.CreatedBy))
                    {
                        // At least one folder has Modified here because of the Any check above, so
                        // First finds a match.
                        this.ModifiedBy = this.m_Folders.First(a => a.FolderInfo.Modified.HasValue).FolderInfo.ModifiedBy;
                        if (this.m_Folders.Any(a => !string.IsNullOrWhiteSpace(a.FolderInfo.Modified.HasValue ? a.FolderInfo.ModifiedOnBehalfOf : a.FolderInfo.CreatedOnBehalfOf)))
                        {
                            this.ModifiedOnBehalfOf = MelnoTec.Common.tr._("im Auftrag von {0}", TorroNix.Helper.AllOrDefault(this.m_Folders, MelnoTec.Common.tr._("mehrere Benutzer"), a => (a.FolderInfo.Modified.HasValue ? a.FolderInfo.ModifiedOnBehalfOf : a.FolderInfo.CreatedOnBehalfOf) ?? string.Empty));
                        }
                    }
                    else 
                    {
                        this.ModifiedBy = MelnoTec.Common.tr._("mehrere Benutzer");
                    }
                }
                else
                {
                    this.HasModificationDate = false;
                }
            }

            // These flags turn false when folders disagree. The value property is then left
            // unchanged and its multi-edit switch starts off, so a commit does not overwrite the
            // differing values.
            bool hasautomaticOCR = true, allcreateVersion = true;
            if (TorroNix.Helper.AllEqual(this.m_Folders, a => a.FolderInfo?.AutomaticOCR))
            {
                this.AutomaticOCR = TorroNix.Helper.AllOrDefault(this.m_Folders, false, a => a.AutomaticOCR);
            }
            else
            {
                hasautomaticOCR = false;
            }
            if (TorroNix.Helper.AllEqual(this.m_Folders, a => a.FolderInfo?.CreateVersionCreate))
            {
                this.CreateVersionCreate = TorroNix.Helper.AllOrDefault(this.m_Folders, false, a => a.CreateVersionCreate);
            }
            else
            {
                allcreateVersion = false;
            }
            if (TorroNix.Helper.AllEqual(this.m_Folders, a => a.FolderInfo?.CreateVersionCheckin))
            {
                this.CreateVersionCheckin = TorroNix.Helper.AllOrDefault(this.m_Folders, false, a => a.CreateVersionCheckin);
            }
            else
            {
                allcreateVersion = false;
            }
            // The switch, its Enabled property and its record all get the same value. The version
            // switch is on only when both version settings agree.
            this.MultiEditVersionEnabled = this.MultiEditVersion = this.m_initMultiEditVersion = allcreateVersion;
            this.MultiEditOCREnabled = this.MultiEditOCR = this.m_initMultiEditOCR = hasautomaticOCR;

            // The records are taken only after the switches are set, because a setter that
            // switches a flag off restores the value fields from the previous records.
            this.m_initAutomaticOCR = this.AutomaticOCR;
            this.m_initCreateVersionCreate = this.CreateVersionCreate;
            this.m_initCreateVersionCheckin = this.CreateVersionCheckin;

            // A null or empty path is replaced with a fixed fallback.
            if (string.IsNullOrEmpty(this.Path))
            {
                this.Path = "tab1";
            }
        }

        /// <summary>
        /// All plain folders give the folder noun, all links give the link noun, and anything mixed
        /// gives the generic noun. The count picks the singular or plural form. An empty array
        /// satisfies the first All and gives the folder noun.
        /// </summary>
        private string CreateTabName()
        {
            if (this.m_Folders.All(a => a is FolderPropertiesObjectModel))
            {
                return MelnoTec.Common.tr.P_("Ordner (EW)", "Ordner (MW)", this.m_Folders.Length);
            }
            else if (this.m_Folders.All(a => a is FolderLinkPropertiesObjectModel))
            {
                return MelnoTec.Common.tr.P_("Verknüpfung (EW)", "Verknüpfungen (MW)", this.m_Folders.Length);
            }
            else
            {
                return MelnoTec.Common.tr.P_("Element (EW)", "Elemente (MW)", this.m_Folders.Length);
            }
        }
    }
}
