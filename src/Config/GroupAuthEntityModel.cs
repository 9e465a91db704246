/*
 * Edits one user-management group: its name, description, custom IDs, second-factor flag and list
 * of member users and groups. LoadDependencies rebuilds Children from the server-side group, and
 * the Add/Remove commands edit that list locally. HasChangesInt compares the list against the
 * server state by Id. SaveChangesInt builds a fresh group from the model, creates or modifies it
 * on the connection, and then calls PropagateChanges while GroupEntity still holds the old state,
 * so it can fix the back-references on the members. PropagateDeletion removes this group's Id from
 * its parents' child lists and from its children's parent lists.
 */
using DevExpress.Mvvm.DataAnnotations;
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;

namespace TorroNix.Config
{
    internal class GroupAuthEntityModel : AuthEntityModelBase
    {
        private static class Constants
        {
            /// <summary>
            /// Names that CheckData rejects as group names, either the localized name or the older
            /// literal, compared case-insensitively. The key is the entity attribute that stores
            /// the second-factor setting.
            /// </summary>
            public const string IncludeAllName = MelnoTec.DMS.ClientPlugin.Base.Credentials.Strings.everybody, IncludeAllNameOld = "everyone", DMSAuthEntityModelKey = UserManagementEntity.TwoFactorAuth;
        }
        /// <summary>
        /// Model for a group not yet on the server, so the member list starts empty here.
        /// </summary>
        internal GroupAuthEntityModel(UserManagementModel parent) : base(parent)
        {
            Children = new();
        }
        /// <summary>
        /// Wraps an existing server group; Children stays unset until LoadDependencies fills it.
        /// </summary>
        internal GroupAuthEntityModel(UserManagementModel parent, UserManagementGroup group) : base(parent, group)
        {
            GroupEntity = group;
        }

        public override CredentialObjectType CredObjectType => CredentialObjectType.Group;
        /// <summary>
        /// Server-side group as last loaded or saved; SaveChangesInt replaces it after a save.
        /// </summary>
        UserManagementGroup GroupEntity { get; set; }

        internal override UserManagementEntity Entity => GroupEntity;
        public ObservableCollection<AuthEntityModelBase> Children { get => GetValue<ObservableCollection<AuthEntityModelBase>>(); set => SetValue(value); }
        public AuthEntityModelBase SelectedChild { get => GetValue<AuthEntityModelBase>(); set => SetValue(value); }

        [Command]
        public void AddChild()
        {
            AuthEntityPickerWindow wnd = new();
            // Offers only siblings that are not already members, so one entity cannot be added
            // twice through the picker.
            AuthEntityPickerModel model = new AuthEntityPickerModel(Siblings.Except(Children), null);
            wnd.DataContext = model;
            if (Parent.ParentWindow.HostDialog(wnd) == true)
            {
                var added = model.GetSelectedEntities();
                foreach (var item in added)
                {
                    Children.Add(item);
                }
                // Selects the first newly added entity, or keeps the previous selection when
                // nothing was picked.
                SelectedChild = added.FirstOrDefault() ?? SelectedChild;
            }
        }

        public bool CanAddChild()
        {
            // Membership cannot be edited for read-only or externally authenticated groups.
            return !this.IsReadOnly && !this.IsExternAuth;
        }

        [Command]
        public void RemoveChild()
        {
            var selChild = this.SelectedChild;
            // Clears the selection before removing so the selection never points at an item that
            // is no longer in the list; afterwards the first remaining member is selected, or null
            // when the list is empty.
            this.SelectedChild = null;
            this.Children.Remove(selChild);
            this.SelectedChild = this.Children.FirstOrDefault();
        }

        public bool CanRemoveChild()
        {
            return !this.IsReadOnly && !this.IsExternAuth && this.SelectedChild != null;
        }

        /// <summary>
        /// Member Ids as stored on the server, users first and then groups; empty for a new group
        /// or when neither list has entries.
        /// </summary>
        private IEnumerable<string> ChildrenOnServer
        {
            get
            {
                if (this.HasChildUsersOnServer && this.HasChildGroupsOnServer)
                {
                    return this.GroupEntity.ChildUsers.Concat(this.GroupEntity.ChildGroups);
                }
                else if (this.HasChildUsersOnServer)
                {
                    return this.GroupEntity.ChildUsers;
                }
                else if (this.HasChildGroupsOnServer)
                {
                    return this.GroupEntity.ChildGroups;
                }
                return Enumerable.Empty<string>();
            }
        }
        private bool HasChildUsersOnServer => !IsNewEntity && GroupEntity.ChildUsers?.Any() == true;
        private bool HasChildGroupsOnServer => !IsNewEntity && GroupEntity.ChildGroups?.Any() == true;
        private bool HasChildrenOnServer => this.HasChildUsersOnServer || this.HasChildGroupsOnServer;

        protected override bool HasChangesInt()
        {
            // Both sides are tested as booleans (== binds tighter than ^), so this reports a
            // change when exactly one side has members, e.g. two on the server and none locally.
            if (this.HasChildrenOnServer ^ this.Children?.Any() == true)
            {
                return true;
            }

            if (this.Children?.Any() == true)
            {
                // Set comparison by Id in both directions; order is ignored, so server {a,b}
                // against local {b,a} finds no change here and falls through to the base checks.
                foreach (var item in this.Children)
                {
                    if (!this.ChildrenOnServer.Contains(item.Id))
                    {
                        return true;
                    }
                }

                foreach (var item in this.ChildrenOnServer)
                {
                    if (!this.Children.Any(a => string.Equals(a.Id, item)))
                    {
                        return true;
                    }
                }
            }

            return base.HasChangesInt();
        }

        internal override bool CheckData(out IEnumerable<string> errors)
        {
            var valid = true;
            var tempErrors = new List<string>();
            // A name must not begin with "xml" in any case, and must either start with a letter
            // followed by word characters, dots or dashes, or start with an underscore and end
            // with a letter or digit; "_a" passes, "_" and "xmlGroup" fail.
            var NameIdPattern = @"^(?![xmXM][mMlL][lL])([a-zA-Z][\w_.-]*|_[\w_.-]*[a-zA-Z0-9])$";

            if (!(Regex.IsMatch(this.Name, @"" + NameIdPattern, RegexOptions.IgnoreCase)))
            {
                valid = false;
                tempErrors.Add(tr._("Invalid name"));
            }

            // The duplicate check covers only group siblings and compares names exactly, case
            // included.
            if (this.Siblings?.OfType<GroupAuthEntityModel>().Any(s => string.Equals(this.Name, s.Name)) == true)
            {
                valid = false;
                tempErrors.Add(tr._("Auth entity with name {0} already present!", this.Name));
            }

            if (string.Equals(this.Name, Constants.IncludeAllName, StringComparison.OrdinalIgnoreCase) || string.Equals(this.Name, Constants.IncludeAllNameOld, StringComparison.OrdinalIgnoreCase))
            {
                valid = false;
                tempErrors.Add(tr._("Auth entity with name {0} not possible, as it is reserved for internal use!", this.Name));
            }

            // Every failed rule adds its own message, so a caller can show all the problems at
            // once.
            errors = tempErrors;
            return valid;
        }

        internal override void LoadDependencies()
        {
            // The selection is reset before the list is cleared so it is never left pointing at a
            // removed entry.
            SelectedChild = null;
            if (Children == null)
            {
                Children = new ObservableCollection<AuthEntityModelBase>();
            }
            else
            {
                Children.Clear();
            }
            if (!IsNewEntity)
            {
                
                // Members are resolved to sibling models by Id, users first and then groups; a
                // null server list counts as empty.
                foreach (var userId in GroupEntity.ChildUsers ?? Array.Empty<string>())
                {
                    Children.Add(GetSibling(userId));
                    
                }
                foreach (var groupId in GroupEntity.ChildGroups ?? Array.Empty<string>())
                {
                    Children.Add(GetSibling(groupId));
                    
                }
                SelectedChild = Children.FirstOrDefault();
            }

            // The base implementation runs after the member list is rebuilt.
            base.LoadDependencies();
        }
        internal override void PropagateDeletion()
        {
            // A group that was never saved has no server references to clean up.
            if(IsNewEntity) { return; }
            // delete child reference in parent groups
            foreach (var parId in this.Entity.ParentGroups ?? Array.Empty<string>())
            {
                // Removes this group's Id from each parent's ChildGroups by writing a new array,
                // not by editing the old one in place.
                if (GetSibling(parId).Entity is UserManagementGroup parGroup)
                {
                    if (parGroup.ChildGroups?.Contains(this.Entity.Id) == true)
                    {
                        var children = parGroup.ChildGroups.ToList();
                        children.Remove(this.Entity.Id);
                        parGroup.ChildGroups = children.ToArray();
                    }
                }
            }

            // Each member, user or group, loses this group from its ParentGroups; a member without
            // that back-reference is only logged as a warning.
            foreach (var childId in (this.GroupEntity.ChildUsers ?? Array.Empty<string>()).Concat(this.GroupEntity.ChildGroups ?? Array.Empty<string>()))
            {
                var child = GetSibling(childId);
                if (child.Entity.ParentGroups?.Contains(this.GroupEntity.Id) == true)
                {
                    var parents = child.Entity.ParentGroups.ToList();
                    parents.Remove(this.GroupEntity.Id);
                    child.Entity.ParentGroups = parents.ToArray();
                }
                else
                {
                    Logging.WriteWarn($"Inconsistent parent-child relation certificate of '{this.GroupEntity.Id}' and child element '{childId}'");
                }
            }
        }
        protected override void PropagateChanges(UserManagementEntity newEntity)
        {
            // update parent references in new children
            var newGroup = newEntity as UserManagementGroup;
            // Added members are those in the new group that the current GroupEntity lacks.
            // Example: old users {u1,u2}, new users {u2,u3} gives u3 as added, and u1 as removed
            // further down.
            IEnumerable<string> addedChildren = (newGroup.ChildUsers?.Any() == true ? newGroup.ChildUsers.Except(this.GroupEntity?.ChildUsers ?? Array.Empty<string>()) : Enumerable.Empty<string>())
                .Concat(newGroup.ChildGroups?.Any() == true ? newGroup.ChildGroups.Except(this.GroupEntity?.ChildGroups ?? Array.Empty<string>()) : Enumerable.Empty<string>());
            foreach (var childLm in addedChildren)
            {
                // An Id that resolves to no sibling aborts the propagation with an exception.
                var child = GetSibling(childLm) ?? throw new Exception("Member '"+ childLm + "' of group not found");
                var actualparentgroups = (child.Entity?.ParentGroups ?? Enumerable.Empty<string>()).ToList();
                // The new entity's Id is used because, for a new group, only the object returned
                // from CreateGroup carries the server-assigned Id.
                actualparentgroups.Add(newEntity.Id);
                child.Entity.ParentGroups = actualparentgroups.ToArray();
            }

            // delete references to removed certificates in former children
            if (!IsNewEntity)
            {
                IEnumerable<string> removedChildren = (this.GroupEntity.ChildUsers?.Any() == true ? this.GroupEntity.ChildUsers.Except(newGroup?.ChildUsers ?? Array.Empty<string>()) : Enumerable.Empty<string>())
                    .Concat(this.GroupEntity.ChildGroups?.Any() == true ? this.GroupEntity.ChildGroups.Except(newGroup?.ChildGroups ?? Array.Empty<string>()) : Enumerable.Empty<string>());
                foreach (var childLm in removedChildren)
                {
                    var child = GetSibling(childLm) ?? throw new Exception("Member '" + childLm + "' of group not found");
                    if (child.Entity?.ParentGroups?.Contains(this.GroupEntity.Id) == true)
                    {
                        var actualparentgroups = child.Entity.ParentGroups.ToList();
                        actualparentgroups.Remove(this.GroupEntity.Id);
                        child.Entity.ParentGroups = actualparentgroups.ToArray();
                    }
                    else
                    {
                        Logging.WriteWarn($"Inconsistent parent-child relation certificate of '{this.GroupEntity.Id}' and child element '{childLm}'");
                    }
                }
            }

            base.PropagateChanges(newEntity);
        }

        protected override void SaveChangesInt()
        {
            // Builds a complete replacement object instead of editing GroupEntity, which must keep
            // the old state until PropagateChanges has compared against it.
            UserManagementGroup newEntity = new UserManagementGroup();
            if (this.Entity != null)
            {
                newEntity.Id = this.Entity.Id;
            }

            // Trailing whitespace is dropped from the stored name.
            newEntity.Name = this.Name.TrimEnd();
            newEntity.Description = this.Description;
            // Custom IDs with a non-empty SourceName are kept from the server entity, and the IDs
            // edited in this model are appended after them.
            newEntity.CustomIds = this.Entity?.CustomIds?.Any() == true
                ? this.Entity.CustomIds.Where(a => !string.IsNullOrEmpty(a.SourceName)).Concat(this.CustomIds.Select(a => a.ToServerType())).ToArray()
                : this.CustomIds.Select(a => a.ToServerType()).ToArray();
            newEntity.ParentGroups = this.ParentGroups?.Select(a => a.Id).ToArray() ?? Array.Empty<string>();
            if (newEntity.EntityAttributes == null)
            {
                newEntity.EntityAttributes = new();
            }
            // Attributes already on the server entity are copied so that attributes not edited
            // here survive the save.
            if (this.Entity?.EntityAttributes?.Any() == true)
            {
                foreach (var attr in this.Entity.EntityAttributes)
                {
                    newEntity.EntityAttributes.Add(attr.Key, attr.Value);
                }
            }
            string val = null;
            if (this.SecondFactorAuthEnabled)
            {
                val = bool.TrueString;
            }
            // The attribute holds "True" when second-factor authentication is enabled and null
            // otherwise.
            newEntity.EntityAttributes[Constants.DMSAuthEntityModelKey] = val;

            // Members are split into user and group lists by their credential object type.
            newEntity.ChildUsers = this.Children.Where(a => a.CredObjectType == CredentialObjectType.User).Select(a => a.Id).ToArray();
            newEntity.ChildGroups = this.Children.Where(a => a.CredObjectType == CredentialObjectType.Group).Select(a => a.Id).ToArray();

            if (IsNewEntity)
            {
                // For a new group the Id comes back from the server and is stored on the new
                // entity.
                newEntity.Id = Connection.CreateGroup(newEntity);
            }
            else
            {
                Connection.ModifyGroup(newEntity);
            }

            // This must run before GroupEntity is replaced, because PropagateChanges works out the
            // added and removed members as the difference against it.
            PropagateChanges(newEntity);
            this.GroupEntity = newEntity;
        }
    }
}
