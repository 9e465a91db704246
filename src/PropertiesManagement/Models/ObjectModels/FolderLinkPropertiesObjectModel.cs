/*
 * Holds the properties of a folder link entry. The link's own name comes from a FileSystemEntry
 * (FSInfo), while folder settings such as versioning, OCR, FolderInfo and path are read through
 * the linked FolderPropertiesObjectModel. A rename is staged in mFolderName and applied only in
 * SaveChanges. SaveChanges needs a ModifyMetadata lock on the link entry; it renames through the
 * connection and then writes the referenced folder's FolderInfo back. Reload discards any staged
 * name by resetting it to the entry's current name.
 */
using TorroNix.SystemItems;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using MelnoTec.SME.GUI.Progress;
using MelnoTec.Common;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    internal class FolderLinkPropertiesObjectModel : PropertiesObjectModelBase, IFolderPropertyObjectModel
    {
        /// <summary>
        /// Staged link name. Null or equal to FSInfo.Name means no rename is pending.
        /// </summary>
        private string mFolderName;

        public FolderLinkPropertiesObjectModel(FolderLinkItem item) :
            base(item)
        {
            
        }

        public FolderLinkPropertiesObjectModel(string id, SystemConnection connection = null) : 
            base(id, connection)
        {

        }

        public override void Reload()
        {
            mFolderName = FSInfo?.Name;
        }

        public override void SaveChanges(IProgressParentWindow pgWin)
        {
            if (this.CanSave)
            {
                // A rename happens only when the staged name differs. For example, FSInfo.Name "A"
                // with a staged "B" calls RenameEntry(Id, "B"). The local Name is then updated, so
                // a second save does not rename again.
                if(mFolderName != null && FSInfo != null && mFolderName != FSInfo.Name)
                {
                    base.Connection.RenameEntry(FSInfo.Id, mFolderName);
                    FSInfo.Name = mFolderName;
                }

                if (FolderInfo != null)
                {
                    // Writes the referenced folder's settings back, even if none changed. The
                    // permission is checked on the link's lock, not on the target folder's lock.
                    base.Connection.ModifyFolder(FolderInfo, 0);
                }
            }
        }

        internal override bool CanSave
        {
            get
            {
                // Both a lock object and its ModifyMetadata flag are required; a missing FSInfo or
                // lock gives false.
                return this.FSInfo?.Lock != null && this.FSInfo.Lock.Flags.HasFlag(FileSystemLockFlag.ModifyMetadata);
            }
        }

        public override string Name
        {
            get
            {
                return FSInfo?.Name ?? Id;
            }
        }

        public override string Type
        {
            get
            {
                return "FCKL_DMS_PROPERTIES_CAPTION_LINK".tr();
            }
        }

        public override string Path
        {
            get
            {
                // Prefers the target folder's path and falls back to the base path when no target
                // is loaded.
                return ReferencedFolderModel?.Path ?? base.Path;
            }
        }

        public FolderPropertiesObjectModel ReferencedFolderModel
        {
            get
            {
                // Read and written through the base GetValue/SetValue pair, keyed by the requested
                // type.
                return this.GetValue<FolderPropertiesObjectModel>();
            }
            set
            {
                this.SetValue(value);
            }
        }

        public FileSystemEntry FSInfo
        {
            get
            {
                return this.GetValue<FileSystemEntry>();
            }
            set
            {
                this.SetValue(value);
            }
        }

        public string FolderName
        {
            get
            {
                // With nothing staged, the entry's current name is shown.
                return mFolderName ?? FSInfo?.Name; 
            }
            set
            {
                mFolderName = value;
            }
        }

        /// <summary>
        /// These setters change the referenced folder's FolderInfo object directly. The change is
        /// written by ModifyFolder during this model's SaveChanges, and the setters throw when no
        /// target is loaded.
        /// </summary>
        public bool CreateVersionCreate
        {
            get
            {
                return FolderInfo?.CreateVersionCreate ?? false;
            }
            set
            {
                if (FolderInfo != null)
                {
                    FolderInfo.CreateVersionCreate = value;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        public bool CreateVersionCheckin
        {
            get
            {
                return FolderInfo?.CreateVersionCheckin ?? false;
            }
            set
            {
                if (FolderInfo != null)
                {
                    FolderInfo.CreateVersionCheckin = value;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        public bool AutomaticOCR
        {
            get
            {
                return FolderInfo?.AutomaticOCR ?? false;
            }
            set
            {
                if (FolderInfo != null)
                {
                    FolderInfo.AutomaticOCR = value;
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        public FolderInfo FolderInfo
        {
            get
            {
                // Null whenever ReferencedFolderModel is unset, which makes the version and OCR
                // getters return false.
                return ReferencedFolderModel?.FolderInfo;
            }
        }

        public FolderInfo ParentFolderInfo
        {
            get
            {
                return ReferencedFolderModel?.ParentFolderModel?.FolderInfo;
            }
        }

        public string FolderType
        {
            get
            {
                // Joins the link caption and the general caption with CRLF, so they show on two
                // lines.
                return ("FCKL_DMS_PROPERTIES_CAPTION_LINK".tr() + "\r\n" + "FCKL_DMS_PROPERTIES_CAPTION_GENERAL".tr());
            }
        }

        /// <summary>
        /// Exposes CanSave through the folder interface; the group model uses it to pick which
        /// folders to save.
        /// </summary>
        public bool CanSaveChanges
        {
            get
            {
                return this.CanSave;
            }
        }

        public PropertiesObjectModelBase PropertiesObjectModel
        {
            get
            {
                return this;
            }
        }
    }
}
