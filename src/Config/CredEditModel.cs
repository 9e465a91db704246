/*
 * Backs an editor in which credential entries from one or more providers are allowed, denied or
 * handed down per user or group object. Each provider passed to Add contributes three things: its
 * credential infos become the checkbox rows in RuleLines, its objects become candidates for the
 * entity picker, and its rules are merged per object into containers in m_allEntities.
 * LoadEntities publishes the containers that carry rules into Entities and records a state
 * snapshot that HasChanges compares against. Edits change the sets of the selected container
 * through the rows. GetCredentials then turns the containers back into one rule set per provider,
 * plus deletion markers for entities that were removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using TorroNix.PropertiesManagement.Views;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.Base.Credentials;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Models;
using MelnoTec.SME.GUI.Views;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Bars;

namespace TorroNix.Config
{
    /// <summary>
    /// View model holding the entity list, the selected entity and the rule rows. Containers
    /// created by Add stay hidden until LoadEntities runs, so a load is Clear, then Add for each
    /// provider, then LoadEntities.
    /// </summary>
    class CredEditModel : ViewModelBase
    {
        /// <summary>
        /// allowCustom decides whether the add menu also offers a custom entity besides picking an
        /// existing one. With it, two bar items exist and ShowAddEntityDropDown becomes true. Both
        /// add entries share CanPerformAddEntity, so both follow IsEditable.
        /// </summary>
        public CredEditModel(bool allowCustom)
        {
            m_credObjects = new List<ICredentialObject>();
            m_allEntities = new List<CredentialRuleContainer>();

            Entities = new ObservableCollection<CredentialRuleContainer>();
            RuleLines = new ObservableCollection<CredentialRuleLine>();
            Title = string.Empty;

            AddEntityCommand = new DelegateCommand(PerformAddExistingEntity, CanPerformAddEntity);
            RemoveEntityCommand = new DelegateCommand(PerformRemoveEntity, CanPerformRemoveEntity);

            var collectionOptions = new List<BarItem>();
            collectionOptions.Add(new BarButtonItem { Content = tr._("Add Existing Entity"), Command = AddEntityCommand });
            if (allowCustom)
            {
                collectionOptions.Add(new BarButtonItem { Content = tr._("Add Custom Entity"), Command = new DelegateCommand(PerformAddNewCustomEntity, CanPerformAddEntity) });
            }
            AddBarItems = collectionOptions;
        }

        /// <summary>
        /// Raised by PerformAddNewCustomEntity with the freshly added container, after that
        /// container is already in Entities.
        /// </summary>
        internal event EventHandler<EventArgs<CredentialRuleContainer>> StartEdit;

        /// <summary>
        /// Resets the model for a new load by dropping provider registrations, picker objects, all
        /// containers and all rows. The empty state is then saved, so HasChanges reads false.
        /// </summary>
        internal void Clear()
        {
            m_Providers.Clear();
            m_credObjects.Clear();
            m_allEntities.Clear();
            RuleLines.Clear();
            Entities.Clear();
            // LoadEntities selects the first entity again, which binds the new rule lines to it.
            SelectedEntity = null;
            SaveState();
        }

        /// <summary>
        /// Registers one provider. Only a provider that returns at least one info is put into
        /// m_Providers, and adding the same such provider twice throws from Dictionary.Add. Its
        /// rules are merged even when it has no infos, but ReloadRules and GetRule look only at
        /// registered providers, so those rules are lost on reload and never written back.
        /// </summary>
        internal void Add(ICredentialProvider iCredentialProvider)
        {
            IEnumerable<ICredentialInfo> infos = iCredentialProvider.GetCredentialInfos();
            if (infos != null && infos.Any())
            {
                List<ICredentialInfo> data = new List<ICredentialInfo>(infos);
                m_Providers.Add(iCredentialProvider, data);
                foreach (var info in data)
                {
                    // One row per info, in provider order. Rows from several providers sit side by
                    // side and are all bound to the same selected container.
                    RuleLines.Add(new CredentialRuleLine { Info = info });
                }
            }

            var objs = iCredentialProvider.GetCredentialObjects();
            if (objs != null && objs.Any())
            {
                foreach (var obj in objs)
                {
                    // Objects are deduplicated with Equals, so the picker lists each object once
                    // even when several providers report it.
                    if (!m_credObjects.Contains(obj))
                    {
                        m_credObjects.Add(obj);
                    }
                }
            }
            // Entities is not touched here; LoadEntities has to run afterwards to show the merged
            // containers.
            ReloadProvider(iCredentialProvider);
        }

        /// <summary>
        /// Merges a provider's rules into containers. A writable rule joins an existing writable
        /// container with the same object (CompareTo equal to zero) and the same SourceName. A
        /// read-only rule always gets a container of its own, which container.Add then marks
        /// read-only.
        /// </summary>
        private void ReloadProvider(ICredentialProvider iCredentialProvider)
        {
            var rules = iCredentialProvider.GetCredentialRules();
            if (rules != null)
            {
                foreach (var cci in rules)
                {
                    // Example: providers P1 and P2 both report writable rules for object U with
                    // SourceName S. The first creates the container, and the second finds it and
                    // adds its entries to the same sets.
                    var cred = cci.IsReadOnly ? null : m_allEntities.FirstOrDefault(a => a.Object.CompareTo(cci.Object) == 0 && !a.IsReadOnly && a.SourceName == cci.SourceName);
                    if (cred == null)
                    {
                        cred = new CredentialRuleContainer(cci.Object, m_Providers) { SourceName = cci.SourceName, SourceDisplayName = cci.SourceDisplayName };
                        m_allEntities.Add(cred);
                    }
                    cred.Add(cci);
                }
            }
        }

        /// <summary>
        /// Rebuilds every container from the registered providers, which drops all unsaved edits
        /// held in the old containers. LoadEntities then republishes the containers and saves the
        /// new baseline.
        /// </summary>
        private void ReloadRules()
        {
            m_allEntities.Clear();
            Entities.Clear();
            foreach (var p in m_Providers.Keys)
            {
                ReloadProvider(p);
            }
            LoadEntities();
        }

        /// <summary>
        /// Lazily yields the rules to store for one provider. Each visible container yields a rule
        /// restricted to that provider's infos, or nothing when none of its entries apply.
        /// Containers that have a SourceName but are no longer in Entities (after
        /// PerformRemoveEntity, RemoveUnknownUsers or inheritance migration) yield a
        /// DeletedCredentialRule. These markers are not filtered by provider, so every call yields
        /// them.
        /// </summary>
        internal IEnumerable<ICredentialRule> GetCredentials(ICredentialProvider credentialProvider)
        {
            foreach (CredentialRuleContainer e in Entities)
            {
                ICredentialRule c = e.GetRule(credentialProvider);
                if (c != null)
                {
                    yield return c;
                }
            }
            // Containers without a SourceName have nothing stored to delete, so dropping them from
            // Entities is enough.
            foreach (CredentialRuleContainer e in (from r in m_allEntities where !string.IsNullOrEmpty(r.SourceName) && !Entities.Contains(r) select r))
            {
                ICredentialRule c = e.GetDeletedRule();
                if (c != null)
                {
                    yield return c;
                }
            }
        }

        /// <summary>
        /// Publishes containers to Entities and stores the baseline for HasChanges. Containers with
        /// direct allowed or denied entries are always shown. Containers with only inherited
        /// entries are shown by AddEntities, and only while InheritRules stays true.
        /// </summary>
        internal void LoadEntities()
        {
            bool hasInheritance = false;
            foreach (var p in m_Providers.Keys)
            {
                // Inheritance is available when any registered provider uses it.
                hasInheritance |= p.UseInheritance();
            }
            // InheritRules is only ever turned off here, never on. The assignment runs the
            // property setter, so when the value flips to false while WithInheritance is set, that
            // setter's migration prompt appears.
            InheritRules = hasInheritance && InheritRules;

            // Runs before the direct-rule pass, so inherited names are already stripped from the
            // direct sets when that pass checks Allowed and Denied.
            AddEntities();

            // With no containers at all, both the selection and the list are emptied.
            if (m_allEntities.Count() == 0)
            {
                SelectedEntity = null;
                Entities.Clear();
            }
            else
            {
                foreach (var entity in m_allEntities)
                {
                    if (entity.Allowed.Any() || entity.Denied.Any())
                    {
                        if (!Entities.Contains(entity))
                        {
                            Entities.Add(entity);
                        }
                    }
                }
                // An existing selection is kept. Only an empty selection picks the first visible
                // entity, which also binds the rule rows.
                if (SelectedEntity == null)
                {
                    SelectedEntity = Entities.FirstOrDefault();
                }
            }
            SaveState();
        }

        /// <summary>
        /// Menu entries for adding entities, built in the constructor.
        /// </summary>
        public IEnumerable<BarItem> AddBarItems { get { return GetProperty(() => AddBarItems); } set { SetProperty(() => AddBarItems, value); } }

        public DelegateCommand AddEntityCommand { get; private set; }
        public DelegateCommand RemoveEntityCommand { get; private set; }

        /// <summary>
        /// Resolved from the DevExpress service container on every access, so it is null when no
        /// such service is registered; PerformAddExistingEntity and RemoveUnknownUsers check for
        /// that.
        /// </summary>
        private ISMEHelperService HelperService
        {
            get { return this.GetService<ISMEHelperService>(); }
        }

        /// <summary>
        /// Computed on each read. It is true when the entity snapshot string differs from the saved
        /// one, or when HideInaccessible differs from the value given to InitExtendedOptions. Only
        /// EditExtended raises a change for it, so bindings otherwise see new values only when they
        /// read it again.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return m_initialState != GetState() || m_InitialHideInaccessible != HideInaccessible;
            }
        }

        /// <summary>
        /// Takes the current snapshot as the unchanged baseline; called after loading and after
        /// clearing.
        /// </summary>
        internal void SaveState()
        {
            m_initialState = GetState();
        }

        /// <summary>
        /// True only when the constructor added the custom-entity item next to the existing-entity
        /// item.
        /// </summary>
        public bool ShowAddEntityDropDown
        {
            get
            {
                return AddBarItems.Count() > 1;
            }
        }

        /// <summary>
        /// Lets the user pick objects from m_credObjects and makes each picked object visible. A
        /// picked object reuses its visible container if there is one. Otherwise it reuses a hidden
        /// container from m_allEntities, with its loaded rules and SourceName, or else gets a new
        /// empty container. Re-adding a removed entity therefore restores its rules and ends its
        /// deletion marker in GetCredentials. The first picked object becomes the selection.
        /// </summary>
        private void PerformAddExistingEntity()
        {
            EntityPickerWindow dialog = new EntityPickerWindow();
            EntityPickerModel epm = new EntityPickerModel
            {
                CredObjects = m_credObjects,
                ShowSource = ShowSourceColumn,
                MultiSelection = AllowMultiSelection
            };
            dialog.DataContext = epm;
            dialog.Owner = HelperService?.CurrentWindow;
            bool? result;
            // Hosted through the helper service when it exists, otherwise shown as an ordinary
            // modal window. Only an explicit true result continues.
            if (HelperService != null)
            {
                result = HelperService.HostDialog(dialog);
            }
            else
            {
                result = dialog.ShowDialog();
            }
            
            if (result == true)
            {
                List<ICredentialObject> selectedObjects = epm.SelectedObjects;
                // With single selection the picker may fill only SelectedObject, so that object is
                // moved into the list.
                if (selectedObjects?.Count == 0 && epm.SelectedObject != null)
                {
                    selectedObjects.Add(epm.SelectedObject);
                }

                if (selectedObjects?.Count == 0)
                {
                    return;
                }

                CredentialRuleContainer selectedEntity = null;
                foreach (var selectedObject in selectedObjects)
                {
                    // The first match wins. When several hidden containers exist for one object,
                    // as read-only rules produce, the earliest one in m_allEntities is reused.
                    CredentialRuleContainer value = Entities.FirstOrDefault((CredentialRuleContainer a) => a.Object.Equals(selectedObject));
                    if (value == null)
                    {
                        value = m_allEntities.FirstOrDefault((CredentialRuleContainer a) => a.Object.Equals(selectedObject));
                        if (value == null)
                        {
                            value = new CredentialRuleContainer(selectedObject, m_Providers);
                            m_allEntities.Add(value);
                        }
                        Entities.Add(value);
                    }

                    if (selectedEntity == null)
                    {
                        selectedEntity = value;
                    }
                }
                SelectedEntity = selectedEntity;
            }
        }

        /// <summary>
        /// Creates a placeholder entity of unknown type with an empty id and a translated default
        /// name, and wraps it as a credential object. The entity is made visible without being
        /// selected, and StartEdit subscribers are notified. It has no SourceName, which CanSave
        /// uses to treat it as a custom entity.
        /// </summary>
        private void PerformAddNewCustomEntity()
        {
            CredentialRuleContainer info = new CredentialRuleContainer(new SystemConnectionCredentialProvider.CredObjectWrapper(
                new CredObject
                {
                    Type = CredObjectType.unknown,
                    Id = string.Empty,
                    Name = tr._("New Custom Entity"),
                    Description = string.Empty,
                    Login = string.Empty,
                    ReadOnly = true
                }), m_Providers);
            m_allEntities.Add(info);
            Entities.Add(info);
            StartEdit?.Invoke(this, new EventArgs<CredentialRuleContainer>(info));
        }

        /// <summary>
        /// Both add actions follow IsEditable.
        /// </summary>
        private bool CanPerformAddEntity()
        {
            return IsEditable;
        }

        /// <summary>
        /// Removes the selection from Entities only. The container stays in m_allEntities, so a
        /// container with a SourceName is reported as deleted by GetCredentials and comes back if
        /// the object is picked again. Removing such a stored entity needs confirmation first.
        /// </summary>
        private void PerformRemoveEntity()
        {
            if (!string.IsNullOrEmpty(SelectedEntity.SourceName))
            {
                if (HelperService.ShowMessage(tr._("This entity has custom credentials, do you want to remove it?"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // Example: with three entities and the last one (index 2) removed, Count becomes 2,
            // the index drops to 1 and the new last entry is selected. Removing index 0 of three
            // keeps index 0, which selects the former second entry. When the list becomes empty
            // the index is -1 and the selection is not reassigned.
            var index = Entities.IndexOf(SelectedEntity);
            Entities.Remove(SelectedEntity);

            // restore selection to one of the lower entries
            if (index >= Entities.Count)
            {
                --index;
            }

            if (index >= 0)
            {
                SelectedEntity = Entities[index];
            }
        }

        /// <summary>
        /// Removal needs a selection and edit rights. While inheritance is shown, an entity
        /// carrying any inherited entry cannot be removed.
        /// </summary>
        private bool CanPerformRemoveEntity()
        {
            return SelectedEntity != null && IsEditable && (!InheritRules || ((!SelectedEntity.InheritedAllowed.Any() && !SelectedEntity.InheritedDenied.Any())));
        }

        /// <summary>
        /// Setting it rebinds every rule row to the new container and pushes the current IsEditable
        /// and InheritRules into each row, so the rows show the new entity's sets. Setting null
        /// unbinds the rows, and all row getters then return false.
        /// </summary>
        public CredentialRuleContainer SelectedEntity
        {
            get
            {
                return GetProperty(() => SelectedEntity);
            }

            set
            {
                SetProperty(() => SelectedEntity, value);
                if (RuleLines != null)
                {
                    foreach (var rl in RuleLines)
                    {
                        rl.IsEditable = IsEditable;
                        rl.WithInheritance = InheritRules;
                        rl.Rule = value;
                    }
                }
            }
        }

        /// <summary>
        /// In this code it is used only to disable the hide-inaccessible checkbox in EditExtended.
        /// </summary>
        public bool IsReadOnly
        {
            get { return GetValue<bool>(nameof(IsReadOnly)); }
            set { SetValue(value, nameof(IsReadOnly)); }
        }

        /// <summary>
        /// Propagated to every row; a row still stays read-only while its container is read-only.
        /// </summary>
        public bool IsEditable
        {
            get
            {
                return GetProperty(() => IsEditable);
            }

            set
            { 
                SetProperty(() => IsEditable, value);
                if (RuleLines != null)
                {
                    foreach (var rl in RuleLines)
                    {
                        rl.IsEditable = value;
                    }
                }
            }
        }
        
        /// <summary>
        /// Saving needs every visible entity to have a non-empty object name. Custom entities (no
        /// SourceName, type transient or unknown) must also have distinct names. Example: two
        /// custom entities both left at the default name give Distinct().Count() of 1 against
        /// Count() of 2, so the result is false.
        /// </summary>
        public bool CanSave
        {
            get
            {
                IEnumerable<CredentialRuleContainer> customEntities = Entities?.Where((CredentialRuleContainer a) => string.IsNullOrWhiteSpace(a.SourceName) && (a.Object?.Type == CredentialObjectType.transient || a.Object?.Type == CredentialObjectType.unknown));
                if (Entities.All((CredentialRuleContainer a) => !string.IsNullOrEmpty(a.Object?.Name)))
                {
                    return customEntities == null || !customEntities.Any() || customEntities.Select((CredentialRuleContainer a) => a.Object.Name).Distinct().Count() == customEntities.Count();
                }
                return false;
            }
        }

        /// <summary>
        /// Gate for the InheritRules setter. Without it, changing InheritRules only stores the
        /// value, with no entity updates or prompts.
        /// </summary>
        public bool WithInheritance
        {
            get
            {
                return GetProperty(() => WithInheritance);
            }
            set
            {
                SetProperty(() => WithInheritance, value);
            }
        }

        public bool CanHandDown
        {
            get { return GetValue<bool>(nameof(CanHandDown)); }
            set { SetValue(value, nameof(CanHandDown)); }
        }

        /// <summary>
        /// Forwarded to the entity picker to show its source column.
        /// </summary>
        public bool ShowSourceColumn
        {
            get { return GetValue<bool>(nameof(ShowSourceColumn)); }
            set { SetValue(value, nameof(ShowSourceColumn)); }
        }

        /// <summary>
        /// A real change reloads all rules from the providers and discards unsaved edits; setting
        /// the same value does nothing.
        /// </summary>
        public bool ShowDifferentMultiValues
        {
            get { return GetValue<bool>(nameof(ShowDifferentMultiValues)); }
            set
            {
                if (SetValue(value, nameof(ShowDifferentMultiValues)))
                {
                    ReloadRules();
                }
            }
        }

        /// <summary>
        /// Caption of the message boxes this model shows.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Forwarded to the entity picker as MultiSelection.
        /// </summary>
        public bool AllowMultiSelection
        {
            get { return GetValue<bool>(nameof(AllowMultiSelection)); }
            set { SetValue(value, nameof(AllowMultiSelection)); }
        }

        /// <summary>
        /// Toggles whether inherited entries are shown and locked in the rows. The effects run only
        /// when the value really changes and WithInheritance is set.
        /// </summary>
        public bool InheritRules
        {
            get
            {
                return GetProperty(() => InheritRules);
            }

            set
            {
                if (SetProperty(() => InheritRules, value) && WithInheritance)
                {
                    if (value)
                    {
                        // Turning inheritance on strips inherited names from the direct sets and
                        // shows entities that have only inherited entries.
                        AddEntities();
                    }
                    else
                    {
                        // Turning inheritance off asks what happens to inherited entries. Cancel
                        // restores true, Yes copies them into direct entries, and No drops them
                        // from view.
                        var result = HelperService.ShowMessage(tr._("Should the inherited rules be migrated to direct assigned rules?"), tr._("Inheritance"), MessageButton.YesNoCancel, MessageIcon.Question);
                        if (result == MessageResult.Cancel)
                        {
                            // Writing back through SetProperty raises the change again, so a bound
                            // checkbox returns to checked; the rest of the setter is skipped.
                            SetProperty(() => InheritRules, true);
                            return;
                        }

                        if (result == MessageResult.Yes)
                        {
                            // Takes the writable or inherited-only entities and groups them by
                            // object id. Each group's receiving container is its first
                            // non-inherited member, else its first member. An inherited-only
                            // receiver loses its source, so it becomes a new directly assigned
                            // rule.
                            foreach (var ruleGroup in Entities.Where((CredentialRuleContainer a) => !a.IsReadOnly || a.IsInherited).GroupBy((CredentialRuleContainer a) => a.Object.Id))
                            {
                                var constainer = ruleGroup.FirstOrDefault(a => a.IsInherited == false) ?? ruleGroup.First();

                                if (constainer.IsInherited)
                                {
                                    constainer.SourceName = string.Empty;
                                    constainer.SourceDisplayName = string.Empty;
                                }

                                foreach (var rule in ruleGroup)
                                {
                                    foreach (var s in rule.InheritedAllowed)
                                    {
                                        constainer.Allowed.Add(s);
                                        if (!constainer.HandDownAllowed.Contains(s))
                                        {
                                            constainer.HandDownAllowed.Add(s);
                                        }
                                    }

                                    foreach (var s in rule.InheritedDenied)
                                    {
                                        constainer.Denied.Add(s);
                                        if (!constainer.HandDownDenied.Contains(s))
                                        {
                                            constainer.HandDownDenied.Add(s);
                                        }
                                    }
                                }
                                // A null name stands for all properties, so every binding of the
                                // container refreshes.
                                constainer.RaisePropertyChanged(null);
                            }
                        }
                        // Runs for Yes and No alike. Containers left without direct entries
                        // disappear from Entities but stay in m_allEntities, so those with a
                        // SourceName are reported as deleted by GetCredentials.
                        foreach (var entity in m_allEntities)
                        {
                            if (!entity.Allowed.Any() && !entity.Denied.Any() && Entities.Contains(entity))
                            {
                                Entities.Remove(entity);
                            }
                        }
                    }

                    // Rows re-evaluate their checked and enabled states for the new mode.
                    foreach (var x in RuleLines)
                    {
                        x.WithInheritance = InheritRules;
                    }

                    if (SelectedEntity == null)
                    {
                        SelectedEntity = Entities.FirstOrDefault();
                    }
                }
            }
        }

        /// <summary>
        /// Applies inheritance to every container while InheritRules is true. An inherited name is
        /// removed from the direct set of the same kind and marked as handed down, and containers
        /// with any inherited entry are shown. An inherited allowed name is not handed down when
        /// the container denies it directly. Example: Allowed {A, B} with InheritedAllowed {A}
        /// leaves Allowed {B}, and HandDownAllowed gains A.
        /// </summary>
        private void AddEntities()
        {
            if (!InheritRules)
            {
                return;
            }

            foreach (var entity in m_allEntities)
            {
                foreach (var s in entity.InheritedAllowed)
                {
                    if (entity.Allowed.Contains(s))
                    {
                        entity.Allowed.Remove(s);
                    }
                    if (!entity.HandDownAllowed.Contains(s) && !entity.Denied.Contains(s))
                    {
                        entity.HandDownAllowed.Add(s);
                    }
                }

                foreach (var s in entity.InheritedDenied)
                {
                    if (entity.Denied.Contains(s))
                    {
                        entity.Denied.Remove(s);
                    }
                    if (!entity.HandDownDenied.Contains(s))
                    {
                        entity.HandDownDenied.Add(s);
                    }
                }

                if (InheritRules)
                {
                    if (entity.InheritedAllowed.Any() || entity.InheritedDenied.Any())
                    {
                        if (!Entities.Contains(entity))
                        {
                            Entities.Add(entity);
                        }
                    }
                }
                entity.RaisePropertyChanged(null);
            }
        }

        /// <summary>
        /// The visible entities, which GetState, GetCredentials, CanSave and the commands read.
        /// Containers can leave this list without leaving m_allEntities.
        /// </summary>
        public ObservableCollection<CredentialRuleContainer> Entities
        {
            get
            {
                return GetProperty(() => Entities);
            }

            private set
            {
                SetProperty(() => Entities, value);
            }
        }

        /// <summary>
        /// Rows, one per provider info, filled by Add and emptied by Clear.
        /// </summary>
        public ObservableCollection<CredentialRuleLine> RuleLines { get; private set; }

        /// <summary>
        /// Informs the user about visible entities that have no direct or hand-down entries, and,
        /// while inheriting, no inherited entries either. A single such entity gets a message only
        /// when it is a local group or a user. Several are listed by display name, ordered by name.
        /// </summary>
        public void WarnIfUnusedCredObject()
        {
            var entities = Entities.Where((CredentialRuleContainer e) =>
              {
                  bool emptyDirectRules = e.Allowed.Count == 0 && e.Denied.Count == 0 && e.HandDownAllowed.Count == 0 && e.HandDownDenied.Count == 0;
                  if (InheritRules)
                  {
                      emptyDirectRules &= e.InheritedAllowed.Count == 0 && e.InheritedDenied.Count == 0;
                  }

                  return emptyDirectRules;
              }).ToArray();

            if (entities.Length == 1)
            {
                var e = entities.First();
                if (e.Object.Type == CredentialObjectType.localGroup)
                {
                    HelperService.Show(tr._("To grant user group {0} permission to access DMS, you can use the Group Editor to assign DMS credentials to this user group.", e.Object.DisplayName), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else if (e.Object.Type == CredentialObjectType.user)
                {
                    HelperService.Show(tr._("To grant user {0} permission to access DMS, you can use the Group Editor to assign DMS credentials to this user group.", e.Object.DisplayName), Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else if (entities.Length > 1)
            {
                var sb = new StringBuilder();
                sb.AppendLine(tr._("The following users are not explicitely allowed to use DMS:"));
                foreach (var e in entities.OrderBy(a => a.Object.Name))
                {
                    sb.AppendLine("  - " + e.Object.DisplayName + "\n");
                }
                sb.AppendLine(tr._("You can use the Group Editor to assign credentials to individual users or their domain groups."));
                HelperService.Show(sb.ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Asks whether visible, non-inherited entities of unknown object type should be removed.
        /// It returns false only when the user declines. It returns true when there are none or
        /// when they were removed from Entities, which makes the stored ones deleted in
        /// GetCredentials.
        /// </summary>
        internal bool RemoveUnknownUsers()
        {
            // When called off the UI thread, the check runs again on that thread through the
            // helper service and its result is returned.
            if (HelperService?.InvokeRequired == true)
            {
                return HelperService.Invoke(() => RemoveUnknownUsers());
            }

            CredentialRuleContainer[] unknowns = Entities.Where(a => a.Object.Type == CredentialObjectType.unknown && !a.IsInherited).ToArray();
            if (unknowns.Length > 0)
            {
                if (HelperService.Show(tr._("Some credentials used unknown users, do you want to remove them?"), tr._("Unknown Users"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return false;
                }

                foreach (CredentialRuleContainer u in unknowns)
                {
                    Entities.Remove(u);
                }
            }
            return true;
        }

        /// <summary>
        /// Serialises the visible entities, sorted by object name, into one string with one segment
        /// per entity. Each segment holds the type number, the name, the direct and hand-down sets
        /// joined by ';', and InheritRules. Example: type 2, name U, Allowed {A, B} and nothing
        /// else, while inheriting, gives "2-U+A;B-+-&gt;True". Inherited sets are not part of the
        /// string.
        /// </summary>
        private string GetState()
        {
            var sb = new StringBuilder();
            foreach (var e in Entities.OrderBy(a => a.Object.Name))
            {
                sb.AppendFormat("{0}-{1}+{2}-{3}+{4}-{5}>{6}", (int)e.Object.Type, e.Object.Name, string.Join(";", e.Allowed), string.Join(";", e.Denied), string.Join(";", e.HandDownAllowed), string.Join(";", e.HandDownDenied), InheritRules);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Set by InitExtendedOptions; together with IsEditable it enables EditExtended.
        /// </summary>
        public bool HasExtendedAction
        {
            get { return GetValue<bool>(nameof(HasExtendedAction)); }
            private set { SetValue(value, nameof(HasExtendedAction)); }
        }

        /// <summary>
        /// Starts from the value given to InitExtendedOptions, which HasChanges compares it with;
        /// EditExtended can replace it.
        /// </summary>
        public bool? HideInaccessible { get; private set; }

        /// <summary>
        /// Collects all rule data for one credential object as sets of info names: direct allowed
        /// and denied entries, inherited entries and handed-down entries. Rules from several
        /// providers for the object merge into it, and GetRule splits it per provider again.
        /// </summary>
        internal class CredentialRuleContainer : INotifyPropertyChanged
        {
            /// <summary>
            /// The same dictionary instance as the model's m_Providers, so providers registered
            /// later are visible here too.
            /// </summary>
            private Dictionary<ICredentialProvider, List<ICredentialInfo>> m_Lookup;

            internal CredentialRuleContainer(ICredentialObject iCredentialObject, Dictionary<ICredentialProvider, List<ICredentialInfo>> providerLookup)
            {
                m_Lookup = providerLookup;
                Object = iCredentialObject;
                Allowed = new HashSet<string>();
                Denied = new HashSet<string>();
                InheritedAllowed = new HashSet<string>();
                InheritedDenied = new HashSet<string>();
                HandDownAllowed = new HashSet<string>();
                HandDownDenied = new HashSet<string>();
            }

            /// <summary>
            /// Once any merged rule is read-only the container stays read-only, and rows then
            /// refuse edits.
            /// </summary>
            public bool IsReadOnly { get; private set; }

            /// <summary>
            /// True when there are no direct entries but at least one inherited one. For example,
            /// empty Allowed and Denied with InheritedDenied {X} counts as inherited, and any
            /// direct entry turns it false.
            /// </summary>
            public bool IsInherited
            {
                get
                {
                    return Allowed.Count == 0 && Denied.Count == 0 && (InheritedAllowed.Count + InheritedDenied.Count) > 0;
                }
            }

            public string SourceName { get; set; }

            public string SourceDisplayName { get; set; }

            public ICollection<string> Allowed { get; private set; }

            public ICollection<string> Denied { get; private set; }

            public ICollection<string> InheritedAllowed { get; private set; }

            public ICollection<string> InheritedDenied { get; private set; }

            public ICollection<string> HandDownAllowed { get; private set; }

            public ICollection<string> HandDownDenied { get; private set; }

            public ICredentialObject Object { get; }

            /// <summary>
            /// Unions the rule's six sets into the container's. The HashSets drop duplicates when
            /// several providers report the same name.
            /// </summary>
            internal void Add(ICredentialRule rule)
            {
                IsReadOnly |= rule.IsReadOnly;
                foreach (string allowed in rule.Allowed)
                {
                    Allowed.Add(allowed);
                }
                foreach (string denied in rule.Denied)
                {
                    Denied.Add(denied);
                }
                foreach (string a in rule.InheritedAllowed)
                {
                    InheritedAllowed.Add(a);
                }
                foreach (string d in rule.InheritedDenied)
                {
                    InheritedDenied.Add(d);
                }
                foreach (string a in rule.HandDownAllowed)
                {
                    HandDownAllowed.Add(a);
                }
                foreach (string d in rule.HandDownDenied)
                {
                    HandDownDenied.Add(d);
                }
            }

            /// <summary>
            /// Builds the rule for one provider by keeping only names that provider declared as
            /// infos. Example: infos A and B with Allowed {A, C} give a rule with Allowed {A}. It
            /// returns null for an unregistered provider, or when no allowed, denied or inherited
            /// entry is left. Hand-down entries alone do not produce a rule.
            /// </summary>
            internal ICredentialRule GetRule(ICredentialProvider credentialProvider)
            {
                if (m_Lookup.TryGetValue(credentialProvider, out List<ICredentialInfo> allowedEntries))
                {
                    var rule = new CredentialRule();
                    rule.Object = Object;
                    rule.SourceName = this.SourceName;
                    rule.SourceDisplayName = this.SourceDisplayName;
                    CopyCollection(rule.Allowed, allowedEntries, Allowed);
                    CopyCollection(rule.Denied, allowedEntries, Denied);
                    CopyCollection(rule.InheritedAllowed, allowedEntries, InheritedAllowed);
                    CopyCollection(rule.InheritedDenied, allowedEntries, InheritedDenied);
                    CopyCollection(rule.HandDownAllowed, allowedEntries, HandDownAllowed);
                    CopyCollection(rule.HandDownDenied, allowedEntries, HandDownDenied);
                    if (rule.Allowed.Any() || rule.Denied.Any() || rule.InheritedAllowed.Any() || rule.InheritedDenied.Any())
                    {
                        return rule;
                    }
                }
                return null;
            }

            /// <summary>
            /// Carries only the object and its source, marking the container as removed.
            /// </summary>
            internal ICredentialRule GetDeletedRule()
            {
                return new DeletedCredentialRule() { Object = this.Object, SourceName = this.SourceName, SourceDisplayName = this.SourceDisplayName };
            }

            /// <summary>
            /// The output follows the provider's info order, not the order of the current set.
            /// </summary>
            private static void CopyCollection(ICollection<string> result, ICollection<ICredentialInfo> allowedEntries, ICollection<string> currentEntries)
            {
                foreach (var entry in allowedEntries)
                {
                    if (currentEntries.Contains(entry.Name))
                    {
                        result.Add(entry.Name);
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            internal void RaisePropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// One checkbox row for one credential info, bound to the selected container. Allowed,
        /// Denied and HandDown read and write that container's sets under the name of Info. The
        /// Enabled properties decide which boxes can be toggled.
        /// </summary>
        internal class CredentialRuleLine : INotifyPropertyChanged
        {
            private bool m_IsEditable;
            private bool m_withInheritance;

            private CredentialRuleContainer m_rule;

            public CredentialRuleLine()
            {
            }

            public ICredentialInfo Info
            {
                get; set;
            }

            /// <summary>
            /// Every derived property depends on this flag, so all of them are announced.
            /// </summary>
            public bool WithInheritance
            {
                get { return m_withInheritance; }
                set
                {
                    m_withInheritance = value;
                    OnPropertyChanged("DenyEnabled");
                    OnPropertyChanged("AllowEnabled");
                    OnPropertyChanged("Denied");
                    OnPropertyChanged("Allowed");
                    OnPropertyChanged("IsEditable");
                    OnPropertyChanged("HandDownEnabled");
                }
            }

            /// <summary>
            /// Editable only when the model allows editing and the bound container is not
            /// read-only.
            /// </summary>
            public bool IsEditable
            {
                get { return m_IsEditable && !Rule.IsReadOnly; }
                set
                {
                    m_IsEditable = value;
                    OnPropertyChanged("DenyEnabled");
                    OnPropertyChanged("AllowEnabled");
                    OnPropertyChanged("Denied");
                    OnPropertyChanged("Allowed");
                    OnPropertyChanged("IsEditable");
                    OnPropertyChanged("HandDownEnabled");
                }
            }

            /// <summary>
            /// A null name in the notification refreshes all bindings of the row.
            /// </summary>
            public CredentialRuleContainer Rule
            {
                get
                {
                    return m_rule;
                }
                set
                {
                    m_rule = value;
                    OnPropertyChanged(null);
                }
            }

            /// <summary>
            /// Checked for a direct allowed entry, or for an inherited one while inheritance is
            /// shown.
            /// </summary>
            public bool Allowed
            {
                get
                {
                    if (m_rule == null)
                    {
                        return false;
                    }
                    return m_rule.Allowed.Contains(Info.Name) || (WithInheritance && m_rule.InheritedAllowed.Contains(Info.Name));
                }
                // Writes only when AllowEnabled. Checking adds the name to Allowed, removes it
                // from Denied and hands it down. Unchecking removes it and keeps hand-down only
                // when the name is also inherited; HandDown then files the name by the current
                // Denied and Allowed values.
                set
                {
                    if (m_rule != null && AllowEnabled)
                    {
                        var name = Info.Name;
                        if (value)
                        {
                            m_rule.Allowed.Add(name);
                            m_rule.Denied.Remove(name);
                            HandDown = true;
                        }
                        else
                        {
                            m_rule.Allowed.Remove(name);
                            HandDown = m_rule.InheritedAllowed.Contains(name) || m_rule.InheritedDenied.Contains(name);
                        }
                    }
                    OnPropertyChanged("DenyEnabled");
                    OnPropertyChanged("AllowEnabled");
                    // After each change, listeners of the container are notified under the name
                    // MultipleRules.
                    Rule?.RaisePropertyChanged("MultipleRules");
                }
            }

            /// <summary>
            /// Works like Allowed, but for the denied sets.
            /// </summary>
            public bool Denied
            {
                get
                {
                    if (m_rule == null)
                    {
                        return false;
                    }
                    return m_rule.Denied.Contains(Info.Name) || (WithInheritance && m_rule.InheritedDenied.Contains(Info.Name));
                }
                set
                {
                    if (m_rule != null && DenyEnabled)
                    {
                        var name = Info.Name;
                        if (value)
                        {
                            // Denying clears the direct allow, so this row never leaves a name in
                            // both direct sets.
                            m_rule.Denied.Add(name);
                            m_rule.Allowed.Remove(name);
                            HandDown = true;
                        }
                        else
                        {
                            m_rule.Denied.Remove(name);
                            HandDown = m_rule.InheritedDenied.Contains(name) || m_rule.InheritedAllowed.Contains(name);
                        }
                    }
                    OnPropertyChanged("DenyEnabled");
                    OnPropertyChanged("AllowEnabled");
                    Rule?.RaisePropertyChanged("MultipleRules");
                }
            }

            /// <summary>
            /// Checked when the name is handed down as either allowed or denied.
            /// </summary>
            public bool HandDown
            {
                get
                {
                    if (m_rule == null) { return false; }
                    return m_rule.HandDownAllowed.Contains(Info.Name) || m_rule.HandDownDenied.Contains(Info.Name);
                }
                // Setting true puts the name in the one hand-down set matching its current state,
                // checking Denied first, and clears it from the other set. A name that is neither
                // allowed nor denied is removed from both. Setting false removes it from both.
                set
                {
                    if (m_rule != null)
                    {
                        var name = Info.Name;
                        if (value)
                        {
                            if (Denied)
                            {
                                if (!m_rule.HandDownDenied.Contains(name))
                                {
                                    m_rule.HandDownDenied.Add(name);
                                }
                                if (m_rule.HandDownAllowed.Contains(name))
                                {
                                    m_rule.HandDownAllowed.Remove(name);
                                }
                            }
                            else if (Allowed)
                            {
                                if (!m_rule.HandDownAllowed.Contains(name))
                                {
                                    m_rule.HandDownAllowed.Add(name);
                                }
                                if (m_rule.HandDownDenied.Contains(name))
                                {
                                    m_rule.HandDownDenied.Remove(name);
                                }
                            }
                            else
                            {
                                if (m_rule.HandDownAllowed.Contains(name))
                                {
                                    m_rule.HandDownAllowed.Remove(name);
                                }
                                if (m_rule.HandDownDenied.Contains(name))
                                {
                                    m_rule.HandDownDenied.Remove(name);
                                }
                            }
                        }
                        else
                        {
                            if (m_rule.HandDownAllowed.Contains(name))
                            {
                                m_rule.HandDownAllowed.Remove(name);
                            }
                            if (m_rule.HandDownDenied.Contains(name))
                            {
                                m_rule.HandDownDenied.Remove(name);
                            }
                        }
                    }
                    OnPropertyChanged("HandDown");
                    OnPropertyChanged("HandDownEnabled");
                }

            }

            /// <summary>
            /// While inheritance is shown, an inherited deny locks the deny box; AllowEnabled does
            /// the same for an inherited allow.
            /// </summary>
            public bool DenyEnabled
            {
                get
                {
                    return m_rule != null && IsEditable && (!WithInheritance || !m_rule.InheritedDenied.Contains(Info.Name));
                }
            }

            public bool AllowEnabled
            {
                get
                {
                    return m_rule != null && IsEditable && (!WithInheritance || !m_rule.InheritedAllowed.Contains(Info.Name));
                }
            }

            /// <summary>
            /// Hand-down can be toggled only for a name with a direct allowed or denied entry, and,
            /// while inheritance is shown, only if that name is not also inherited.
            /// </summary>
            public bool HandDownEnabled
            {
                get
                {
                    return m_rule != null && IsEditable && (!WithInheritance || (!m_rule.InheritedDenied.Contains(Info.Name) && !m_rule.InheritedAllowed.Contains(Info.Name)))
                        && (m_rule.Allowed.Contains(Info.Name) || m_rule.Denied.Contains(Info.Name));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public void OnPropertyChanged(string prop)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
            }
        }

        /// <summary>
        /// Adds no members. GetDeletedRule creates it for entities dropped from Entities, and its
        /// type sets it apart from a normal CredentialRule.
        /// </summary>
        internal class DeletedCredentialRule : CredentialRule
        {
        }

        /// <summary>
        /// Candidates offered in the entity picker, deduplicated across providers.
        /// </summary>
        private List<ICredentialObject> m_credObjects;
        /// <summary>
        /// Every container built from provider rules or added by the user, whether visible or not.
        /// GetCredentials uses the difference from Entities to emit deletions.
        /// </summary>
        private List<CredentialRuleContainer> m_allEntities;
        /// <summary>
        /// Registered providers with their infos; only providers with at least one info appear
        /// here.
        /// </summary>
        private Dictionary<ICredentialProvider, List<ICredentialInfo>> m_Providers = new Dictionary<ICredentialProvider, List<ICredentialInfo>>();
        /// <summary>
        /// Baseline snapshot from GetState, used by HasChanges.
        /// </summary>
        private string m_initialState = string.Empty;
        private bool? m_InitialHideInaccessible;

        /// <summary>
        /// Sets the starting hide-inaccessible value as both the baseline and the current value, so
        /// HasChanges stays false until EditExtended changes it.
        /// </summary>
        internal void InitExtendedOptions(bool hasExtendedAction, bool? initialHideInaccessible = null)
        {
            this.m_InitialHideInaccessible = initialHideInaccessible;
            HideInaccessible = initialHideInaccessible;
            HasExtendedAction = hasExtendedAction;
        }

        /// <summary>
        /// DevExpress creates a command for this method and pairs it with CanEditExtended by name.
        /// The dialog's checkbox is two-state, starts from HideInaccessible and is disabled when
        /// IsReadOnly. Only an OK result stores the choice and announces HasChanges.
        /// </summary>
        [Command]
        public void EditExtended()
        {
            ExtendedCredOptions extendedOptions = new ExtendedCredOptions();
            extendedOptions.CheckHideInaccessible.IsThreeState = false;
            extendedOptions.CheckHideInaccessible.IsChecked = HideInaccessible;
            extendedOptions.CheckHideInaccessible.IsEnabled = !IsReadOnly;

            if (HelperService.HostDialog(extendedOptions) == true)
            {
                HideInaccessible = extendedOptions.CheckHideInaccessible.IsChecked;
                RaisePropertiesChanged("HasChanges");
            }
        }

        public bool CanEditExtended()
        {
            return HasExtendedAction && IsEditable;
        }
    }
}
