/*
 * Groups several selected folder models so the dialog can reload and save them as one unit. The
 * constructor wraps the passed array in a read-only list and takes its connection from the first
 * folder. SaveChanges first saves each folder that can save or can change credentials. Then, if
 * the push flags are set, it hands that same filtered set of FolderInfo objects to BgJobs:
 * version/OCR configuration first, then metadata. A background job that returns false surfaces as
 * OperationCanceledException, but the per-folder saves before it have already run.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    internal class FolderGroupPropertiesObjectModel : PropertiesObjectModelBase
    {
        /// <summary>
        /// Fixed at construction; calling the constructor with no arguments gives an empty array,
        /// so Size is 0 and Reload and SaveChanges do nothing.
        /// </summary>
        private readonly ReadOnlyCollection<IFolderPropertyObjectModel> mFolders;

        /// <summary>
        /// The three push flags start false and are read only by SaveChanges, so nothing is
        /// propagated to child folders unless the caller sets them.
        /// </summary>
        private bool mPushMetadataToChilds;
        private bool mPushVersionConfigToChilds;
        private bool mPushOCRConfigToChilds;

        public FolderGroupPropertiesObjectModel(params IFolderPropertyObjectModel[] folders) : 
            base(string.Empty, null)
        {
            mFolders = new ReadOnlyCollection<IFolderPropertyObjectModel>(folders);
            // The BgJobs calls in SaveChanges use the first folder's connection; with no folders
            // it stays null.
            this.Connection = Folders?.FirstOrDefault()?.Connection;
        }

        public override string Name
        {
            get
            {
                return "FCKL_DMS_PROPERTIES_MULTI_SELECTION".tr();
            }
        }

        public override string Type
        {
            get
            {
                return "FCKL_DMS_PROPERTIES_MULTI_SELECTION".tr();
            }
        }

        public ReadOnlyCollection<IFolderPropertyObjectModel> Folders
        {
            get
            {
                return mFolders;
            }
        }

        public int Size
        {
            get
            {
                return Folders?.Count ?? 0;
            }
        }

        public bool PushMetadataToChilds
        {
            get
            {
                return mPushMetadataToChilds;
            }
            set
            {
                mPushMetadataToChilds = value;
            }
        }

        public bool PushVersionConfigToChilds
        {
            get
            {
                return mPushVersionConfigToChilds;
            }
            set
            {
                mPushVersionConfigToChilds = value;
            }
        }

        public bool PushOCRConfigToChilds
        {
            get
            {
                return mPushOCRConfigToChilds;
            }
            set
            {
                mPushOCRConfigToChilds = value;
            }
        }

        public bool HasChildFolder
        {
            get
            {
                // A folder counts only if its FolderInfo reports at least one subfolder; a null
                // FolderInfo gives null > 0, which is false.
                return Folders?.Any(a => a.FolderInfo?.NumFolders > 0) == true;
            }
        }

        public override void Reload()
        {
            if (Folders?.Any() == true)
            {
                foreach (var itm in Folders)
                {
                    itm.Reload();
                }
            }
        }

        public override void SaveChanges(IProgressParentWindow pgWin)
        {
            if (Folders== null || !Folders.Any())
            {
                return;
            }

            // This is a deferred LINQ query, so it is re-evaluated each time it is used: once by
            // the foreach and again by each Select below. It includes folders whose only editable
            // part is their credentials.
            var procFolders = Folders.Where(a => a.CanSaveChanges || (a is ICredentialPropertiesObjectModel && ((ICredentialPropertiesObjectModel)a).CanChangeCredentials));
            foreach (var itm in procFolders)
            {
                itm.SaveChanges(pgWin);
            }

            // The flags are combined so a single call covers both settings; for example, both push
            // options set gives Version | OCR.
            BgJobs.ChangeFolderConfigFlag cFlg = BgJobs.ChangeFolderConfigFlag.None;
            if (this.PushVersionConfigToChilds != false)
            {
                cFlg |= BgJobs.ChangeFolderConfigFlag.Version;
            }
            if (this.PushOCRConfigToChilds != false)
            {
                cFlg |= BgJobs.ChangeFolderConfigFlag.OCR;
            }
            if(cFlg != BgJobs.ChangeFolderConfigFlag.None)
            {
                // A false result is treated as cancellation, which also skips the metadata push
                // below.
                if (!BgJobs.ChangeFolderConfig(pgWin, procFolders.Select(a => a.FolderInfo).ToArray(), cFlg, this.Connection))
                {
                    throw new System.OperationCanceledException();
                }
            }

            // The metadata push runs only after any configuration push has succeeded.
            if (PushMetadataToChilds)
            {
                if (!BgJobs.ChangeFolderMetadata(pgWin, procFolders.Select(a => a.FolderInfo).ToArray(), this.Connection))
                {
                    throw new System.OperationCanceledException();
                }
            }
        }
    }
}
