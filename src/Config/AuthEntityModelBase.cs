using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection.Types;

using TorroNix.Config.Views;

using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.Config
{
    /// <summary>
    /// Base class of all authentication entities which is responsible for checking
    /// the data for validity of the entity and managing the parent/child hierarchy
    /// </summary>
    internal abstract class AuthEntityModelBase : DevExpress.Mvvm.ViewModelBase
    {
        protected AuthEntityModelBase(UserManagementModel parent)
        {
            // Parent must be set first, because most properties here read through it (Connection,
            // IsReadOnly, IsExternAuth, the sibling list).
            Parent = parent;
            CustomIds = new ObservableCollection<CustomIdWrapper>();
            ParentGroups = new ObservableCollection<AuthEntityModelBase>();
        }

        /// <summary>
        /// The entity argument is not stored here; each subclass keeps its own entity and exposes
        /// it through Entity.
        /// </summary>
        protected AuthEntityModelBase(UserManagementModel parent, UserManagementEntity entity)
            : this(parent)
        {
        }

        internal abstract UserManagementEntity Entity { get; }

        /// <summary>
        /// Creates a new authentication entity hosting the given plugin base entity.
        /// </summary>
        public static AuthEntityModelBase Create(UserManagementModel parent, UserManagementEntity entity, IEnumerable<string> passwordPolicies = null)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent));
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // Stays null for an entity type that is neither user nor group, so the method returns
            // null rather than throwing.
            AuthEntityModelBase result = null;

            if (entity is UserManagementUser user)
            {
                result = new UserAuthEntityModel(parent, user, passwordPolicies);
            }
            else if (entity is UserManagementGroup group)
            {
                result = new GroupAuthEntityModel(parent, group);
            }

            // Only plain data is loaded here; parent groups need every sibling model to exist and
            // are resolved later through LoadDependencies.
            result?.LoadData();

            return result;
        }

        /// <summary>
        /// Creates a token for a new entity of the given type.
        /// </summary>
        public static AuthEntityModelBase CreateNew(UserManagementModel parent, CredentialObjectType credType, IEnumerable<string> passwordPolicies = null)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent));

            if (credType == CredentialObjectType.User)
            {
                return new UserAuthEntityModel(parent, passwordPolicies);
            }
            else if (credType == CredentialObjectType.Group)
            {
                return new GroupAuthEntityModel(parent);
            }
            
            // Any type other than User or Group ends up here.
            throw new ArgumentException("Unknown authdb object");
        }

        #region Properties

        public SystemConnection Connection => Parent.Connection;

        /// <summary>
        /// Returns whether the server is authenticating its users by an external system
        /// </summary>
        public bool IsExternAuth => Parent.IsExternAuth;

        public bool IsServerConnection => Parent.IsServerConnection;

        public bool IsCloudConnection => Parent.IsCloudConnection;

        /// <summary>
        /// Returns the type of the authentication entity.
        /// </summary>
        public abstract CredentialObjectType CredObjectType { get; }

        /// <summary>
        /// Returns the internal id of the authentication entity which stays constant over its lifetime
        /// </summary>
        public string Id => this.Entity?.Id;

        /// <summary>
        /// Returns the user management that created this auth entity
        /// </summary>
        public UserManagementModel Parent { get;  }

        /// <summary>
        /// Returns a list of parent authentication entities that may be referenced by this entity as parent.
        /// </summary>
        protected IEnumerable<AuthEntityModelBase> Siblings => Parent.AuthEntityList.Where(ae=>ae != this);

        /// <summary>
        /// Resolved from the view's services on each access, so it is only usable once a view has
        /// been attached.
        /// </summary>
        protected IGridExtensionService GridExtensionService => GetService<IGridExtensionService>();

        /// <summary>
        /// Returns or sets the name of the authentication entity
        /// </summary>
        public string Name
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        /// <summary>
        /// Returns or sets a description of the authentication entity.
        /// </summary>
        public string Description
        {
            get => GetValue<string>();
            set => SetValue(value);
        }

        public ObservableCollection<CustomIdWrapper> CustomIds
        {
            get => GetValue<ObservableCollection<CustomIdWrapper>>();
            set => SetValue(value);
        }

        public CustomIdWrapper SelectedCustomId
        {
            get => GetValue<CustomIdWrapper>();
            set => SetValue(value);
        }

        /// <summary>
        /// Returns a copy of the current parent list
        /// </summary>
        public ObservableCollection<AuthEntityModelBase> ParentGroups
        {
            get => GetValue<ObservableCollection<AuthEntityModelBase>>();
            set => SetValue(value);
        }

        public AuthEntityModelBase SelectedParent
        {
            get => GetValue<AuthEntityModelBase>();
            set => SetValue(value);
        }

        public virtual bool IsReadOnly => Parent.IsReadOnly;

        /// <summary>
        /// Returns whether the authentication entity is new, meaning that it has not been
        /// uploaded to the database yet.
        /// </summary>
        public bool IsNewEntity => this.Entity == null;

        /// <summary>
        /// A name made of whitespace only counts as missing and blocks saving.
        /// </summary>
        protected virtual bool HasValidName => !string.IsNullOrWhiteSpace(Name);

        /// <summary>
        /// Returns whether this user credentials need the two-factor-authentication
        /// </summary>
        public bool SecondFactorAuthEnabled
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Checks the data in the authentication entity for correctness and returns
        /// a list of errors if there are any.
        /// </summary>
        internal abstract bool CheckData(out IEnumerable<string> error);

        public bool HasChanges()
        {
            return HasChangesInt();
        }

        /// <summary>
        /// Deletes the authentication entity at next updater run.
        /// </summary>
        internal abstract void PropagateDeletion();

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Checks whether the authentication entity has changes that need to be commited
        /// to the server database.
        /// </summary>
        protected virtual bool HasChangesInt()
        {
            // A new entity always counts as changed, so it can be saved as soon as its name is
            // valid.
            if (IsNewEntity) return true;

            // Names and descriptions are compared ignoring case, so a change in case alone is not
            // treated as a change.
            if (!string.Equals(Name, Entity?.Name, StringComparison.OrdinalIgnoreCase)) return true;

            if (!string.Equals(Description, Entity?.Description, StringComparison.OrdinalIgnoreCase)) return true;

            // Only ids without a SourceName are compared, matching the filter used in LoadData.
            // Ids that do have a source never appear in CustomIds.
            var assignedIds = Entity?.CustomIds?
                            .Where(a => string.IsNullOrEmpty(a.SourceName))
                            .Select(a => a.Id) ?? Enumerable.Empty<string>();

            // test whether ids have changed, count
            if (CustomIds.Count != assignedIds.Count())
                return true;

            // test whether all ids are still in the group, no new ones needed
            if ((CustomIds.Count > 0))
            {
                // With equal counts, every current id must appear among the stored ones.
                // Duplicates shrink the intersection, so two copies of one id give a count of 1
                // against 2 and report a change.
                if (CustomIds.Select(a => a.Id).Intersect(assignedIds).Count() != CustomIds.Count)
                {
                    return true;
                }
            }

            // test whether parent amount has changed from 0
            if ((ParentGroups?.Any() ?? false) ^ (this.Entity?.ParentGroups?.Any() ?? false))
                return true;

            // test whether parents have changed
            if (ParentGroups?.Any(pg => (pg != null) && !Entity.ParentGroups.Contains(pg.Id)) ?? false)
                return true;

            // test whether parents are still in the list
            if (Entity?.ParentGroups?.Any(id => !ParentGroups.Any(pg => (pg != null) && string.Equals(pg.Id, id))) ?? false)
                return true;

            // A missing attribute reads as an empty string, so the stored flag counts as off
            // unless the attribute is present.
            if (SecondFactorAuthEnabled != GetAttribute(UserManagementEntity.TwoFactorAuth).ToBool())
                return true;

            return false;
        }

        #endregion Protected Methods

        [Command]
        public void AddParent()
        {
            AuthEntityPickerWindow pickerWindow = new();

            // The picker offers only groups that are neither this entity nor already a parent. The
            // null title is replaced by the DialogTitle set in the initializer.
            AuthEntityPickerModel pickerContext =
                    new(Siblings.Where(a => a.CredObjectType == CredentialObjectType.Group).Except(ParentGroups ?? []), null)
                    {
                        DialogTitle = tr._("Select Parent Group")
                    };

            pickerWindow.DataContext = pickerContext;

            if (Parent.ParentWindow.HostDialog(pickerWindow) == true)
            {
                var selected = pickerContext.GetSelectedEntities();
                foreach (var p in selected)
                {
                    ParentGroups.Add(p);
                }
                // If nothing was picked, the current selection is kept.
                SelectedParent = selected.FirstOrDefault() ?? SelectedParent;
            }
        }

        public bool CanAddParent()
        {
            return !IsReadOnly && !IsExternAuth;
        }

        [Command]
        public void RemoveParent()
        {
            AuthEntityModelBase parent = SelectedParent;
            // The selection is cleared before the item is removed, so bindings never hold an item
            // that is gone. The first remaining parent, or null, is then selected.
            SelectedParent = null;
            ParentGroups.Remove(parent);
            SelectedParent = ParentGroups.FirstOrDefault();
        }

        public bool CanRemoveParent()
        {
            return (!IsReadOnly && !IsExternAuth && (SelectedParent != null));
        }

        [Command]
        public void AddCustomId()
        {
            CustomIdWrapper customId = new(tr._("New CustomId"));

            CustomIds.Add(customId);
            SelectedCustomId = customId;

            // Opens the new row for editing straight away, so the placeholder name can be
            // replaced.
            GridExtensionService.EditSelectedRow();
        }

        public bool CanAddCustomId()
        {
            return !IsReadOnly;
        }

        [Command]
        public void RemoveCustomId()
        {
            CustomIdWrapper customId = SelectedCustomId;
            SelectedCustomId = null;
            CustomIds.Remove(customId);
            SelectedCustomId = CustomIds.FirstOrDefault();
        }

        public bool CanRemoveCustomId()
        {
            return !IsReadOnly && (SelectedCustomId != null);
        }

        /// <summary>
        /// Save the changes to the authentication entity and persist them to the server database.
        /// </summary>
        public void SaveChanges()
        {
            SaveChangesInt();
            // Raises change notifications for every property, so bindings pick up whatever
            // SaveChangesInt has changed.
            RaisePropertiesChanged();
        }

        public bool CanSaveChanges()
        {
            return CanSaveChangesInt();
        }

        protected abstract void SaveChangesInt();

        protected virtual bool CanSaveChangesInt()
        {
            // Saving needs a connection, a non-blank name and a real difference from the stored
            // entity.
            return (Connection != null) && HasValidName && HasChangesInt();
        }

        public bool CanDelete()
        {
            return CanDeleteInt();
        }

        protected virtual bool CanDeleteInt()
        {
            return true;
        }

        /// <summary>
        /// Reload the current server values to data
        /// </summary>
        public void Reload()
        {
            LoadData();
            // Order matters: plain values first, then parent links, which need the siblings to be
            // resolved.
            LoadDependencies();
        }

        internal void RefreshValues()
        {
            RaisePropertiesChanged();
        }

        internal virtual void LoadData()
        {
            // A new entity has nothing stored to load, so its edited values are left untouched.
            if (IsNewEntity) return;

            Name = Entity.Name;
            Description = Entity.Description;
            SecondFactorAuthEnabled = GetAttribute(UserManagementEntity.TwoFactorAuth).ToBool();

            // Rebuilt from scratch, so the ids the user edited are thrown away and replaced by the
            // stored ones.
            CustomIds.Clear();
            foreach (UserManagementCustomId cid in Entity.CustomIds?
                                                        .Where(ui => string.IsNullOrEmpty(ui.SourceName)) ?? [])
            {
                CustomIds.Add(new CustomIdWrapper(cid));
            }
        }

        /// <summary>
        /// Loads the parents of this auth entity from the server. (Or refreshes them)
        /// This needs to be performed after all entity models have been created
        /// and the cross-references between the entities have been resolved.
        /// </summary>
        internal virtual void LoadDependencies()
        {
            // The collection is reused when present, so bindings to it stay attached.
            if (ParentGroups == null)
            {
                ParentGroups = new ObservableCollection<AuthEntityModelBase>();
            }
            else
            {
                ParentGroups.Clear();
            }

            if (Entity?.ParentGroups?.Any() ?? false)
            {
                foreach (var pid in Entity.ParentGroups)
                {
                    // GetSibling returns null for an id with no matching sibling, so the list can
                    // hold null entries. HasChangesInt skips nulls.
                    ParentGroups.Add(GetSibling(pid));
                }
            }
        }

        /// <summary>
        /// Returns the value of the given attribute or an empty string if it does not exist.
        /// </summary>
        protected string GetAttribute(string name)
        {
            if (Entity == null) return string.Empty;

            return GetAttribute(Entity, name);
        }

        /// <summary>
        /// Returns the value of the given attribute or an empty string if it does not exist.
        /// </summary>
        protected static string GetAttribute(UserManagementEntity entity, string name)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            // This is always true after the check above it.
            if (!string.IsNullOrEmpty(name))
            {
                if ((entity?.EntityAttributes != null) && entity.EntityAttributes.TryGetValue(name, out string result))
                {
                    return result;
                }
            }

            return string.Empty;
        }

        protected void SetAttribute(string name, string value)
        {
            SetAttribute(Entity, name, value);
        }

        /// <summary>
        /// Sets the value of the given attribute name. If the given value
        /// is null or empty the attribute will be deleted if it exists.
        /// </summary>
        protected static void SetAttribute(UserManagementEntity entity, string name, string value)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException(nameof(name));

            if (string.IsNullOrEmpty(value))
            {
                // An empty value deletes the attribute instead of storing an empty string.
                entity.EntityAttributes?.Remove(name);
                return;
            }

            if (entity.EntityAttributes == null) entity.EntityAttributes = new Dictionary<string, string>();
            entity.EntityAttributes[name] = value;
        }

        /// <summary>
        /// Returns an authentication entity identified by id among the current siblings
        /// for parent group assignment.
        /// </summary>
        protected AuthEntityModelBase GetSibling(string id)
        {
            // Ids are compared ordinally and case-sensitively, and the search never returns this
            // entity itself.
            return Siblings?.FirstOrDefault(ae => string.Equals(ae.Id, id));
        }

        /// <summary>
        /// Keeps the child lists of parent groups in step with newEntity's parent list, by adding
        /// to newly gained parents and removing from dropped ones. GetSibling must find every id,
        /// because a null result is dereferenced.
        /// </summary>
        protected virtual void PropagateChanges(UserManagementEntity newEntity)
        {
            // note: deleted parent groups will be removed by the other entity on its updater run.
            foreach (var newParentSiblingId in newEntity.ParentGroups.Except(Entity?.ParentGroups ?? []))
            {
                // update our new parent by adding this entity to the child lists
                if ((GetSibling(newParentSiblingId).Entity is UserManagementGroup parentGroup))
                {
                    if (newEntity is UserManagementUser)
                    {
                        List<string> childs = (parentGroup.ChildUsers ?? []).ToList();
                        childs.Add(newEntity.Id);
                        parentGroup.ChildUsers = childs.ToArray();
                    }
                    else if (newEntity is UserManagementGroup)
                    {
                        List<string> childs = (parentGroup.ChildGroups ?? []).ToList();
                        childs.Add(newEntity.Id);
                        parentGroup.ChildGroups = childs.ToArray();
                    }
                    else
                    {
                        Logging.WriteError("Unknown parent entity found: '{0}'", newEntity.Id);
                    }
                }
            }

            // process parent groups that are no longer in our ParentGroups list
            if (!IsNewEntity)
            {
                // Only a stored entity can have former parents. The ids removed are Entity.Id, and
                // the child kind is checked on the old Entity.
                foreach (var oldParentSiblingId in Entity.ParentGroups.Except(newEntity.ParentGroups ?? []))
                {
                    // update our formerly parent by removing this entity from the child lists
                    if ((GetSibling(oldParentSiblingId).Entity is UserManagementGroup parentGroup))
                    {
                        if ((Entity is UserManagementUser) && (parentGroup.ChildUsers?.Contains(Entity.Id) ?? false))
                        {
                            List<string> childs = parentGroup.ChildUsers.ToList();
                            childs.Remove(Entity.Id);
                            parentGroup.ChildUsers = childs.ToArray();
                        }
                        else if ((Entity is UserManagementGroup) && (parentGroup.ChildGroups?.Contains(Entity.Id) ?? false))
                        {
                            List<string> childs = parentGroup.ChildGroups.ToList();
                            childs.Remove(Entity.Id);
                            parentGroup.ChildGroups = childs.ToArray();
                        }
                        else
                        {
                            // Also reached when this entity is not listed as a child of its former
                            // parent; nothing is changed in that case.
                            Logging.WriteError("Old parent entity unknown or child not found: '{0}'", Entity.Id);
                        }
                    }
                }
            }
        }
    }
}
