/*
 * Holds the properties of a regular folder, covering both existing folders and new ones, which
 * have no FolderInfo Id yet and are created under ParentFolderModel on save. Besides FolderInfo
 * settings it manages access rules. LoadAdditionalData, called by Reload, splits the rules into
 * the folder's own editable rules and the inherited ("formula") rules shown beside them. It also
 * sets CanChangeCredentials from the parent item's AccessRightsControl credential. The CredRules
 * setter replaces the own rules and marks them for saving. SaveChanges creates or modifies the
 * folder first and then writes the own rules, so a new folder has an Id before its rules are
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorroNix.SystemItems;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using MelnoTec.Common;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    internal class FolderPropertiesObjectModel : PropertiesObjectModelBase, IFolderPropertyObjectModel, ICredentialPropertiesObjectModel
    {
        /// <summary>
        /// Own, non-inherited rules. Null until loaded, or after a load fails, which makes
        /// CredRules null and CanChangeCredentials false.
        /// </summary>
        private List<CredRule> mCredRules;
        /// <summary>
        /// Inherited rules, shown through CredRules but never sent back to the server.
        /// </summary>
        private List<CredRule> mFormulaCredRules;
        /// <summary>
        /// Set only by the CredRules setter and cleared at the end of every SaveChanges.
        /// </summary>
        private bool mHasCredentialsToSave;
        private bool mCanChangeCredentials;
        private bool mStopInheritance;
        private bool? mHideInaccessible;

        public FolderPropertiesObjectModel(FolderItem item) :
            base(item)
        {

        }

        /// <summary>
        /// Constructor for a folder not yet created: it has no id, and credentials stay locked
        /// until LoadAdditionalData loads rules and checks the parent.
        /// </summary>
        public FolderPropertiesObjectModel(IFolderPropertyObjectModel parent, SystemConnection connection = null) :
            base(null, connection)
        {
            this.ParentFolderModel = parent;
            this.CanChangeCredentials = false;
        }

        public override void Reload()
        {
            LoadAdditionalData();
        }

        public override void SaveChanges(IProgressParentWindow pgWin)
        {
            if (this.CanSave)
            {
                if (this.IsNewFolder)
                {
                    // Creates the folder under the parent, then refetches its item and FolderInfo
                    // by the new id, so later steps, including SaveCredRules below, see the
                    // server-assigned Id. UI state is copied from the parent item onto the new
                    // one.
                    string newId = base.Connection.CreateFolder(ParentFolderModel.Id, FolderInfo);
                    SystemItem = Connection.GetItem(newId);
                    Helper.CopyUIState(Connection.GetItem(ParentFolderModel.Id), newId);
                    FolderInfo = Connection.GetFolder(newId);
                }
                else
                {
                    // Reached only for an existing folder whose FolderInfo carries a
                    // ModifyMetadata lock.
                    base.Connection.ModifyFolder(FolderInfo, 0);
                }
            }

            // Requires loaded rules, the parent's permission, and a prior assignment to CredRules.
            if (CanChangeCredentials && mHasCredentialsToSave)
            {
                // Sends only non-inherited rules that either have a blank SourceName or have no
                // Allowed and no Denied entries. For example, a rule with a SourceName and one
                // Allowed entry is left out; the same rule with empty Allowed and Denied is sent.
                base.Connection.SaveCredRules(FolderInfo.Id, CredRules.Where(a => !a.Inherited && (string.IsNullOrWhiteSpace(a.SourceName) || (!(a.Allowed?.Length > 0) && !(a.Denied?.Length > 0)))).ToArray(), this.StopInheritance, this.HideInaccessible);
            }

            // Cleared even when nothing was written, so rules that were not saved are not retried
            // on the next save.
            mHasCredentialsToSave = false;
        }

        internal override bool CanSave
        {
            get
            {
                return IsNewFolder || CanChangeFolderInfo;
            }
        }

        internal override void LoadAdditionalData()
        {
            //Credentials

            mCredRules = null;
            mFormulaCredRules = null;

            CredRule[] allCreds;

            // A new folder has no rules of its own and does not stop inheritance.
            if (this.IsNewFolder)
            {
                allCreds = new CredRule[] { };
                StopInheritance = false;
            }
            else
            {
                // The out call overwrites both locals; their starting values are never used.
                bool stopInh = this.StopInheritance;
                bool? hideInaccessible = this.HideInaccessible;
                allCreds = base.Connection.GetCredRules(Id, out stopInh, out hideInaccessible);
                StopInheritance = stopInh;
                HideInaccessible = hideInaccessible;
            }

            // A null answer leaves mCredRules null, which disables rule editing.
            if (allCreds == null) return;

            
            mCredRules = new List<CredRule>(allCreds.Where(a => !a.Inherited));

            // When inheritance is stopped, or the folder is new, the inherited set is rebuilt from
            // the parent's rules. Each Inheritable parent rule is marked Inherited on the returned
            // object and added. Without a parent id, it falls back to the Inherited rules in the
            // folder's own list, which is empty for a new folder.
            if (StopInheritance || this.IsNewFolder)
            {
                if (ParentFolderModel?.Id != null)
                {
                    allCreds = base.Connection.GetCredRules(ParentFolderModel.Id, out bool addCredRuleParent, out bool? addHideInaccessible);

                    if (allCreds == null)
                    {
                        // A failed parent lookup also disables editing by discarding the own
                        // rules.
                        mCredRules = null;
                        return;
                    }

                    this.mFormulaCredRules = new List<CredRule>();

                    foreach (var c in allCreds)
                    {
                        if (c.Inheritable)
                        {
                            c.Inherited = true;
                            this.mFormulaCredRules.Add(c);
                        }
                    }
                    
                }
                else
                {
                    mFormulaCredRules = new List<CredRule>(allCreds.Where(a => a.Inherited));
                }
            }
            else
            {
                mFormulaCredRules = new List<CredRule>(allCreds.Where(a => a.Inherited));
            }

            // Permission comes from the parent item. If the item has no parent, it is fetched by
            // ParentFolderModel.Id.
            var itm = (SystemItem?.Parent as ICredentialItem);
            if (itm == null)
            {
                if (!string.IsNullOrEmpty(ParentFolderModel?.Id))
                {
                    itm = base.Connection.GetItem(ParentFolderModel.Id) as ICredentialItem;
                }
            }
            // True only if the parent item's Credentials contains AccessRightsControl; a missing
            // item or credential list gives false.
            CanChangeCredentials = itm?.Credentials?.Contains(Credential.AccessRightsControl) == true;
        }

        public override string Name
        {
            get
            {
                return FolderInfo?.Name ?? Id;
            }
        }

        public override string Type
        {
            get
            {
                return "FCKL_DMS_PROPERTIES_CAPTION_GENERAL".tr();
            }
        }

        public override string Path
        {
            get
            {
                return FolderInfo?.Path ?? base.Path;
            }
        }

        public IFolderPropertyObjectModel ParentFolderModel
        {
            get
            {
                return this.GetValue<IFolderPropertyObjectModel>();
            }
            set
            {
                this.SetValue(value);
            }
        }

        public FolderInfo FolderInfo
        {
            get
            {
                return this.GetValue<FolderInfo>();
            }
            set
            {
                this.SetValue(value);
            }
        }

        public FolderInfo ParentFolderInfo
        {
            get
            {
                return ParentFolderModel?.FolderInfo;
            }
        }

        public bool CanChangeFolderInfo   
        {
            get
            {
                if (IsNewFolder)
                {
                    return true;
                }
                else
                {
                    // An existing folder needs a lock with the ModifyMetadata flag; a new folder
                    // is always editable.
                    return FolderInfo?.Lock != null && FolderInfo.Lock.Flags.HasFlag(FileSystemLockFlag.ModifyMetadata);
                }
            }
        }

        public bool IsNewFolder
        {
            get
            {
                // A missing FolderInfo counts as new, as does an empty Id.
                return string.IsNullOrEmpty(this.FolderInfo?.Id);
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
                if (FolderInfo != null)
                {
                    FolderInfo.Name = value;
                }
                else
                {
                    throw new InvalidOperationException();
                }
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
                return this.CanSave;
            }
        }

        public string FolderType
        {
            get
            {
                return ("FCKL_DMS_PROPERTIES_CAPTION_GENERAL".tr());
            }
        }

        public CredRule[] CredRules
        {
            get
            {
                // Own rules plus inherited rules, merged with CredRule's default equality
                // comparer. Null until rules are loaded.
                return mCredRules == null ? null : mCredRules.Union(mFormulaCredRules).ToArray();
            }
            set
            {
                // Ignored while rules are not loaded. Inherited entries are filtered out, so
                // assigning back the getter's merged array keeps only the own rules.
                if (mCredRules != null)
                {
                    mCredRules.Clear();
                    mCredRules.AddRange(value.Where(a => !a.Inherited));
                    mHasCredentialsToSave = true;
                }
            }
        }

        public bool CanChangeCredentials
        {
            get
            {
                // Both the parent permission and loaded rules are needed; the constructor for a
                // new folder sets the flag false.
                return mCanChangeCredentials && mCredRules != null;
            }
            set
            {
                mCanChangeCredentials = value;
            }
        }

        public bool StopInheritance
        {
            get
            {
                return mStopInheritance;
            }
            set
            {
                mStopInheritance = value;
            }
        }

        public bool? HideInaccessible
        {
            get
            {
                return mHideInaccessible;
            }
            set
            {
                mHideInaccessible = value;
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
