/*
 * Holds the properties of a PAC connection and its file. LoadPacModelItems, run by both
 * constructors and by Reload, caches the PACConnection from the connection's ContentConnection,
 * its PACFile, a FolderInfo fetched with a fixed id, and a fresh PacConfiguration. SaveChanges
 * applies the configuration, then writes FolderInfo if the file is writable. For a new file it
 * next sets an optional password, saves to FileName and removes existing connections with that
 * filename; for an existing one it raises OnStructureChanged. IOExceptions are rethrown wrapped in
 * a general Exception.
 */
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using MelnoTec.SME.GUI.Progress;
using System;
using System.Linq;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    internal class PacPropertiesObjectModel : PropertiesObjectModelBase, IFolderPropertyObjectModel
    {
        /// <summary>
        /// Filled only by LoadAdditionalData from the cached FolderInfo.
        /// </summary>
        private FolderField[] mPACFields;
        private string mFileName;
        private string mPassword;

        private bool mIsNew;
        private PACConnection mPACConn;
        private PACFile mPACFile;
        private FolderInfo mFolderInfo;
        private PacConfiguration mConfiguration;

        public PacPropertiesObjectModel(PACItem item, bool isNew = false) :
            base(item)
        {
            // Both constructors load the same cached state; only the source of the connection
            // differs.
            LoadPacModelItems(isNew);
        }

        public PacPropertiesObjectModel(SystemConnection conn, bool isNew = false) :
            base(conn.Id, conn)
        {
            LoadPacModelItems(isNew);
        }

        private void LoadPacModelItems(bool isNew)
        {
            this.mIsNew = isNew;
            // A hard cast: a ContentConnection of another type throws InvalidCastException here.
            this.mPACConn = (PACConnection)Connection.ContentConnection;
            this.mPACFile = mPACConn.PacFile;
            this.mFolderInfo = base.Connection.GetFolder("-c");
            // A new configuration on each load, so Reload discards configuration edits and
            // FolderInfo edits. FileName and Password are kept.
            this.mConfiguration = new PacConfiguration();
        }

        internal override void LoadAdditionalData()
        {
            // Relies on LoadPacModelItems having set FolderInfo first; a null FolderInfo throws
            // NullReferenceException.
            this.mPACFields = this.FolderInfo.Fields;
        }

        public override void Reload()
        {
            LoadPacModelItems(this.mIsNew);
        }

        public override void SaveChanges(IProgressParentWindow pgWin)
        {
            try
            {
                // The configuration is applied before the read-only check below.
                this.PACFile.ModifyConfiguration(Configuration);

                if (this.CanSaveChanges)
                {
                    base.Connection.ModifyFolder(FolderInfo, 0);
                }

                if (mIsNew)
                {
                    // An empty string is passed as the current password.
                    if (!string.IsNullOrEmpty(this.Password))
                    {
                        this.PACFile.ChangePassword(string.Empty, Password);
                    }

                    // Deferred query that runs only at ToArray after SaveTo. FileName must be set
                    // for a new file, because a null FileName throws when the query runs.
                    var conns = ConnectionManager.GetPACS().Where(a =>
                        this.FileName.Equals(((PACConnection)a.ContentConnection).Filename));

                    // Needs a non-null pgWin for its Progress.
                    PACFile.SaveTo(pgWin.Progress, this.FileName);

                    foreach (var conn in conns.ToArray())
                    {
                        ConnectionManager.RemoveConnection(conn);
                    }
                }
                else
                {
                    // For an existing file, the item is notified of the change instead of being
                    // saved to disk.
                    this.SystemItem.OnStructureChanged();
                }
            }
            catch (System.IO.IOException ioex)
            {
                // Only IOExceptions are wrapped, with the original kept as InnerException; other
                // exceptions pass through unchanged.
                throw new System.Exception("FCKL_DMS_PAC_ERROR_FILE".tr(),ioex);
            }
            
        }

        public override string Name
        {
            get
            {
                return Connection.Name;
            }
        }

        public override string Type
        {
            get
            {
                return "FCKL_DMS_PROPERTIES_CAPTION_PAC".tr(string.Empty);
            }
        }

        public string FileName
        {
            get
            {
                return mFileName;
            }
            set
            {
                mFileName = value;
            }
        }

        public string Password
        {
            get
            {
                return mPassword;
            }
            set
            {
                mPassword = value;
            }
        }

        /// <summary>
        /// The private setter is unused; LoadPacModelItems writes the field directly.
        /// </summary>
        public bool IsNew
        {
            get
            {
                return mIsNew;
            }
            private set
            {
                mIsNew = value;
            }
        }

        public PACConnection PACConn
        {
            get
            {
                return mPACConn;
            }
            private set
            {
                mPACConn = value;
            }
        }

        public PACFile PACFile
        {
            get
            {
                return mPACFile;
            }
            private set
            {
                mPACFile = value;
            }
        }

        public FolderInfo FolderInfo
        {
            get
            {
                return mFolderInfo;
            }
            private set
            {
                mFolderInfo = value;
            }
        }

        public FolderInfo ParentFolderInfo
        {
            get
            {
                // A PAC has no parent folder model, so this always returns null.
                return null;
            }
        }

        public PacConfiguration Configuration
        {
            get
            {
                return mConfiguration;
            }
            private set
            {
                mConfiguration = value;
            }
        }

        public string FolderName
        {
            get
            {
                return FolderInfo?.Name;
            }
            set
            {
                // Renaming through this model is not supported.
                throw new NotSupportedException();
            }
        }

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

        public bool CanSaveChanges
        {
            get
            {
                // Null PACFile gives false, as does a read-only file.
                return PACFile?.ReadOnly == false;
            }
        }

        public string FolderType
        {
            get
            {
                return ("FCKL_DMS_PROPERTIES_CAPTION_PAC".tr());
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
