/*
 * Models the properties of a server's root folder for a properties view. LoadAdditionalData, which
 * Reload also runs, reads the user's permissions, the server information, the folder record and
 * the credential rules. SaveChanges writes back only what the cached permission flags allow.
 * Permission results live in boolean fields, so the Can* properties reflect the last load.
 * Credential rules are kept as two lists: own rules, which callers may replace, and inherited
 * rules, which stay fixed. A dirty flag decides whether the rules are sent on save.
 */
using TorroNix.SystemItems;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    class ServerPropertiesObjectModel : PropertiesObjectModelBase, ICredentialPropertiesObjectModel, IFolderPropertyObjectModel
    {
        /// <summary>
        /// Own (non-inherited) rules, the only ones editable or saved. Null means rules were not
        /// loaded, which also makes CredRules null and CanChangeCredentials false.
        /// </summary>
        List<CredRule> rulesHi;
        /// <summary>
        /// Inherited rules, kept only so CredRules can return them next to rulesHi.
        /// </summary>
        List<CredRule> rulesLo;
        bool changedCredRules;
        FolderField[] metadata;
        /// <summary>
        /// Gates whether LoadCredRules fetches credential rules at all, and is part of
        /// CanChangeCredentials.
        /// </summary>
        bool hasPermAccessServerInfo;
        bool hasPermAccessRules;
        bool hasPermChangeMetadata;
        ServerInformationValue[] serverInformation;
        bool stopInheritance = false;
        bool? hideInaccessible = null;
        FolderInfo folderInfo;

        public ServerPropertiesObjectModel(ServerItem item) : base(item) { }

        public override void Reload()
        {
            this.LoadAdditionalData();
        }

        public override void SaveChanges(MelnoTec.SME.GUI.Progress.IProgressParentWindow pgWin)
        {
            // Metadata is written only when read-folder permission has loaded FolderInfo and the
            // user may also change the schema.
            if (CanSaveChanges && CanChangeMetadata)
            {
                Connection.ModifyFolder(FolderInfo, FileSystemEditOptions.None);
            }

            if (CanChangeCredentials && changedCredRules)
            {
                // Only own rules are sent, together with the inheritance flags read at load or set
                // since then.
                Connection.SaveCredRules("", CredRules.Where(c => !c.Inherited).ToArray(), StopInheritance, HideInaccessible);
            }

            // The dirty flag is cleared even when the rules were not saved because editing was not
            // permitted.
            changedCredRules = false;
        }

        internal override void LoadAdditionalData()
        {
            if (PermissionExists("MdiPermExecGetServerInformations"))
            {
                var info = SystemItem.Connection.GetServerInformations();
                this.ServerInformation = info.InformationValues;
            }
            else
            {
                this.ServerInformation = null;
            }

            this.hasPermAccessRules = PermissionExists("MdiPermReadFolder");
            this.hasPermChangeMetadata = PermissionExists("MdiPermChangeMetadataSchema") && PermissionExists("MdiPermReadFile");
            // With read-folder permission, a user who also holds the schema-change permission
            // needs ServerRootCredentialsView as well. For example, read-folder plus schema-change
            // without view leaves the flag false, so no rules load. Without read-folder permission
            // the flag is true and FolderInfo is not fetched.
            if (this.hasPermAccessRules)
            {
                this.hasPermAccessServerInfo = true;
                if (this.hasPermAccessServerInfo && PermissionExists("MdiPermChangeMetadataSchema"))
                {
                    this.hasPermAccessServerInfo = this.PermissionExists("ServerRootCredentialsView");
                }

                this.FolderInfo = Connection.GetFolder("");
                this.metadata = this.FolderInfo.Fields;
            }
            else
            {
                this.hasPermAccessServerInfo = true;
            }
            this.LoadCredRules();
        }

        bool PermissionExists(string rightKey)
        {
            return Helper.HasPermission(this.SystemItem.Connection.Configuration, rightKey);
        }

        void LoadCredRules()
        {
            this.rulesHi = null;
            this.rulesLo = null;
            // Both lists are reset first, so a denied or null fetch leaves CredRules null rather
            // than stale.
            if (!hasPermAccessServerInfo)
            {
                return;
            }

            var rules = Connection.GetCredRules("", out var stopInheritanceTemp, out var hideInaccessibleTemp);
            // The inheritance flags are taken even when the returned rule array is null.
            this.StopInheritance = stopInheritanceTemp;
            this.HideInaccessible = hideInaccessibleTemp;

            if (rules == null)
            {
                return;
            }
            this.rulesHi = new List<CredRule>(rules.Where(a => !a.Inherited));
            this.rulesLo = new List<CredRule>(rules.Where(a => a.Inherited));
        }

        public override string Name
        {
            get { return Connection?.Name; }
        }

        public override string Type
        {
            get
            {
                return MelnoTec.Common.tr._("Wurzelordner");
            }
        }

        public ServerInformationValue[] ServerInformation { get { return this.serverInformation; } set { this.serverInformation = value; } }

        public CredRule[] CredRules
        {
            get
            {
                if (this.rulesHi == null)
                {
                    return null;
                }

                // Own rules come first, and Union drops duplicates according to the rules'
                // equality.
                return this.rulesHi.Union(this.rulesLo).ToArray();
            }
            set
            {
                if (this.rulesHi == null)
                {
                    return;
                }
                this.rulesHi.Clear();
                // Incoming inherited rules are ignored and rulesLo stays as loaded. A null value
                // makes Where throw ArgumentNullException.
                this.rulesHi.AddRange(value.Where(a => !a.Inherited));
                this.changedCredRules = true;
            }
        }

        public bool CanChangeCredentials
        {
            get
            {
                // Requires rules to have been loaded, in addition to the view and edit
                // permissions.
                return this.hasPermAccessServerInfo && PermissionExists("ServerRootCredentialsEdit") && this.rulesHi != null;
            }
        }

        public bool CanChangeMetadata { get { return this.hasPermChangeMetadata; } }

        public bool StopInheritance { get => stopInheritance; set => stopInheritance = value; }
        public bool? HideInaccessible { get => hideInaccessible; set => hideInaccessible = value; }

        #region IFolderPropertyObjectModel

        public string FolderName
        {
            // Dereferences FolderInfo directly, so it depends on the folder having been loaded.
            // Assigned values are discarded.
            get { return FolderInfo.Name; }
            set { }
        }

        /// <summary>
        /// The version and OCR getters report false when no folder was loaded, while their setters
        /// throw InvalidOperationException in that case.
        /// </summary>
        public bool CreateVersionCreate
        {
            get { return FolderInfo?.CreateVersionCreate ?? false; }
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
            get { return FolderInfo?.CreateVersionCheckin ?? false; }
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
            get { return FolderInfo?.AutomaticOCR ?? false; }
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

        /// <summary>
        /// Tied to read-folder permission, the same condition under which FolderInfo is fetched.
        /// </summary>
        public bool CanSaveChanges
        {
            get { return this.hasPermAccessRules; }
        }

        public FolderInfo FolderInfo
        {
            get => folderInfo;
            private set => folderInfo = value;
        }

        public FolderInfo ParentFolderInfo => null;

        public string FolderType
        {
            get
            {
                return MelnoTec.Common.tr._("Wurzelordner");
            }
        }

        #endregion IFolderPropertyObjectModel

        /// <summary>
        /// Exposes this model through its base type to callers that hold it by interface.
        /// </summary>
        public PropertiesObjectModelBase PropertiesObjectModel => this;
    }
}
