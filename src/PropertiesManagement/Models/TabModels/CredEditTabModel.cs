/*
 * Holds the model behind a tab for editing access rules on one or more selected items at once. The
 * constructor stores the selection and calls ReloadData, which compares the items' rules, builds a
 * CredEditModel and registers this object as its credential provider. The editor then reads rights
 * through GetCredentialInfos and existing rules through GetCredentialRules. CommitData turns the
 * edited rules back into CredRule arrays and writes the same array to every selected item that may
 * change credentials. Both TranslateCollection overloads depend on the lookups that
 * GetCredentialInfos fills; any name or credential not found there is silently dropped.
 */
namespace TorroNix.PropertiesManagement.Models.TabModels
{
    #region Usings

    using TorroNix.Config;

    using MelnoTec.Common;
    using MelnoTec.DMS.ClientPlugin.API.Credentials;
    using MelnoTec.DMS.ClientPlugin.Base.Credentials;
    using MelnoTec.DMS.Connection;
    using MelnoTec.DMS.Connection.Types;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    #endregion

    [SuppressMessage("warning",
                     "CA1812:AvoidUninstantiatedInternalClasses",
                     Justification = "The class is instantiated inside the plugin xaml.")]
    internal class CredEditTabModel : PropertiesTabModelBase, ICredentialProvider
    {
        #region Fields

        /// <summary>
        /// The selected items; the first one supplies the connection and the reference rules that
        /// the others are compared against.
        /// </summary>
        private readonly ICredentialPropertiesObjectModel[] m_infos;

        /// <summary>
        /// Maps each credential to the name given to it in GetCredentialInfos; cleared and refilled
        /// on each call there.
        /// </summary>
        private readonly SortedList<Credential, string> m_NameLookUp = new ();

        /// <summary>
        /// Reverse of m_NameLookUp, turning editor names back into credentials when saving.
        /// </summary>
        private readonly SortedList<string, Credential> m_CredentialLookup = new ();

        private readonly RightsToShow m_RightsToShow;

        private List<CredentialInfo> m_CredentialInfos;
        private readonly MelnoTec.DMS.ClientPlugin.API.IParentWindow m_ParentWindow;

        /// <summary>
        /// Taken from the first selected item in ReloadData, so it is null when the selection is
        /// empty.
        /// </summary>
        private SystemConnection m_Connection;
        private readonly bool m_CanhandDown;
        private readonly bool m_WithInheritance;

        #endregion

        #region Constructors

        /// <summary>
        /// ReloadData runs here, so CredEditModel and the multi-value flags are set as soon as the
        /// object exists.
        /// </summary>
        internal CredEditTabModel(MelnoTec.DMS.ClientPlugin.API.IParentWindow parentWindow, ICredentialPropertiesObjectModel[] credObjs, RightsToShow rightsToShow, bool withInheritance, bool canHandDown)
        {
            // A null selection is treated as empty.
            m_infos = credObjs ?? Array.Empty<ICredentialPropertiesObjectModel>();
            m_ParentWindow = parentWindow;
            m_RightsToShow = rightsToShow;
            m_WithInheritance = withInheritance;
            m_CanhandDown = canHandDown;
            this.Name = tr._("Rights");
            ReloadData();
        }

        #endregion

        public bool MultiValues
        {
            get => GetValue<bool>();
            // Acts only when the value really changes and an editor exists. With true the editor
            // is locked and shows the differing-values hint unless the items are equal; with false
            // it becomes editable and the hint is hidden.
            set { if (SetValue(value) && CredEditModel != null) { CredEditModel.ShowDifferentMultiValues = value ? !EqualMultiValues : false; CredEditModel.IsEditable = !value; } }
        }



        public bool HasMultiValues
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool EqualMultiValues
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public bool IsEnabled
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }


        #region Public Members and Constructors

        public enum RightsToShow
        {
            Folder,
            File
        }

        #endregion

        #region Properties

        public CredEditModel CredEditModel
        {
            get => GetValue<CredEditModel>();
            set => SetValue(value);
        }

        /// <summary>
        /// Read-only state is passed on to the editor as well, so it cannot be edited while the tab
        /// is read-only.
        /// </summary>
        public override bool IsReadOnly
        {
            get => base.IsReadOnly;
            set { if (CredEditModel != null) { CredEditModel.IsReadOnly = value; } base.IsReadOnly = value; }
        }

        public override bool NeedsLock => false;

        #endregion

        #region Methods

        internal override void ReloadData()
        {
            m_Connection = m_infos.FirstOrDefault()?.Connection;
            // Each item after the first is compared with the first; a single item gives false
            // because Skip(1) leaves nothing to compare.
            bool multiValues = m_infos.Skip(1).Any(info => !EqualRules(m_infos[0].CredRules, info.CredRules));
            // Editing is enabled only when every item allows credential changes; an empty
            // selection counts as enabled, since All is true on an empty sequence.
            IsEnabled = m_infos.All(a => a.CanChangeCredentials);
            HasMultiValues = m_infos.Count() > 1;
            EqualMultiValues = !multiValues;
            // Set after EqualMultiValues because the MultiValues setter reads it when updating the
            // editor.
            MultiValues = multiValues;

            // User and group entries are offered only when there is a connection and its
            // configuration lacks the NO_CUSTOM_CREDENTIAL_TYPE permission.
            bool showUsersAndGroups = m_Connection is { } && !Helper.HasPermission(m_Connection.Configuration, DMSConnection.NO_CUSTOM_CREDENTIAL_TYPE);
            // For differing selections InheritRules starts false; otherwise it is true unless the
            // first item stops inheritance.
            CredEditModel = new CredEditModel(showUsersAndGroups) { WithInheritance = m_WithInheritance, CanHandDown = m_CanhandDown, ShowDifferentMultiValues = multiValues, IsEditable = !multiValues, InheritRules = multiValues ? false : m_infos.FirstOrDefault()?.StopInheritance != true, ShowSourceColumn = true, AllowMultiSelection = true };
            // Registers this object as the editor's provider, so the editor's calls come back to
            // the methods below.
            CredEditModel.Add(this);
            CredEditModel.LoadEntities();

            // The extended option is enabled only when every item has a HideInaccessible value;
            // otherwise it is disabled with no value.
            if (m_infos.All(a => a.HideInaccessible.HasValue))
            {
                CredEditModel.InitExtendedOptions(true, m_infos.AllOrDefault(default(bool?), a => a.HideInaccessible));
            }
            else
            {
                CredEditModel.InitExtendedOptions(false, default(bool?));
            }
        }

        internal override bool CommitData()
        {
            // A read-only tab counts as saved without touching the items.
            if (IsReadOnly)
            {
                return true;
            }

            // Saving is cancelled when the editor reports that unknown users could not be removed.
            if (!CredEditModel.RemoveUnknownUsers())
            {
                return false;
            }

            CredEditModel.WarnIfUnusedCredObject();

            // HasChanges is false while the items differ, so a mixed selection is never
            // overwritten.
            if (HasChanges)
            {
                var credRules = new List<CredRule>();

                foreach (var rule in this.CredEditModel.GetCredentials(this))
                {
                    var allowed = TranslateCollection(rule.Allowed);
                    var denied = TranslateCollection(rule.Denied);
                    var handedDownAllowed = TranslateCollection(rule.HandDownAllowed);
                    var handedDownDenied = TranslateCollection(rule.HandDownDenied);

                    // Each edited rule is split in two. With allowed {Read, Write} and hand-down
                    // allowed {Read}, the non-inheritable rule gets {Write} and the inheritable
                    // rule gets {Read}; denied rights are split the same way.
                    AddRule(credRules, rule, false, allowed.Where(a => !handedDownAllowed.Contains(a)).ToArray(), denied.Where(a => !handedDownDenied.Contains(a)).ToArray());
                    AddRule(credRules, rule, true, allowed.Where(a => handedDownAllowed.Contains(a)).ToArray(), denied.Where(a => handedDownDenied.Contains(a)).ToArray());
                }

                // Items that cannot change credentials are skipped without notice; all others
                // receive the same rule array.
                foreach (ICredentialPropertiesObjectModel a in this.m_infos)
                {
                    if (a.CanChangeCredentials)
                    {
                        a.CredRules = credRules.ToArray();
                        a.StopInheritance = !CredEditModel.InheritRules;
                        if (CredEditModel.HasExtendedAction)
                        {
                            a.HideInaccessible = CredEditModel.HideInaccessible;
                        }
                    }
                }
            }

            return base.CommitData();
        }

        private void AddRule(List<CredRule> toSave, ICredentialRule rule, bool inheritable, Credential[] allowed, Credential[] denied)
        {
            // A part with no rights is dropped. The exception is a deleted rule, which is still
            // saved once as an empty non-inheritable entry.
            if (allowed.Any() || denied.Any() || (!inheritable && rule is CredEditModel.DeletedCredentialRule))
            {
                var credRule = new CredRule { Object = new CredObject() { Id = rule.Object.Id, Type = SystemConnectionCredentialProvider.ToCredObjectType(rule.Object.Type), Name = rule.Object.Name, Description = rule.Object.Description, Login = rule.Object.Login, SourceDisplayName = rule.Object.SourceDisplayName, SourceName = rule.Object.SourceName }, Allowed = allowed, Denied = denied, Inheritable = inheritable, SourceName = rule.SourceName, SourceDisplayName = rule.SourceDisplayName };
                toSave.Add(credRule);
            }
        }

        internal override bool CheckData()
        {
            return CredEditModel.CanSave;
        }

        /// <summary>
        /// The users and groups of the items' connection that rules can be given to.
        /// </summary>
        public IEnumerable<ICredentialObject> GetCredentialObjects() => m_Connection == null
            ? Enumerable.Empty<ICredentialObject>() : new SystemConnectionCredentialProvider(m_Connection).GetCredentialObjects();

        /// <summary>
        /// Differing selections never report changes, whatever the editor holds.
        /// </summary>
        internal override bool HasChanges => !MultiValues && CredEditModel.HasChanges;

        /// <summary>
        /// Feeds the editor its starting rules. Equal items give all rules of the first item, and
        /// an empty selection gives none. The middle branch gives only the first item's inherited
        /// rules, and a differing selection gives no rules.
        /// </summary>
        public IEnumerable<ICredentialRule> GetCredentialRules()
        {
            CredRule[] rules;
            if (EqualMultiValues)
            {
                rules = m_infos.FirstOrDefault()?.CredRules.ToArray() ?? Array.Empty<CredRule>();
            }
            else if (!MultiValues)
            {
                rules = m_infos.First().CredRules.Where(a => a.Inherited).ToArray();
            }
            else
            {
                rules = Array.Empty<CredRule>();
            }

            // Rules are merged per object and source by ConvertRules before they are handed to the
            // editor.
            foreach (var item in ConvertRules(rules).Values)
            {
                var rule = new CredentialRule();
                rule.SourceName = item.SourceName;

                // Entries with a source name are shown read-only with their source; the rest get
                // an empty source display name.
                if (item.IsReadOnly)
                {
                    rule.SourceDisplayName = item.SourceDisplayName;
                    rule.Object = new SystemConnectionCredentialProvider.CredObjectWrapper(item.CredObject);
                }
                else
                {
                    rule.SourceDisplayName = string.Empty;
                    rule.Object = new AdditionalCredObjectWrapper(item.CredObject);
                }

                rule.IsReadOnly = item.IsReadOnly;

                // Any read-only entry turns the source column on; the or-assignment never turns it
                // off again.
                this.CredEditModel.ShowSourceColumn |= item.IsReadOnly;

                // The editor's Allowed set gets both the non-inheritable and inheritable rights,
                // while HandDownAllowed gets only the inheritable ones. This is the inverse of the
                // split in CommitData, so {Write} and {Read} come back as allowed {Read, Write}
                // with hand-down {Read}.
                TranslateCollection(item.HandedDownAllowed, rule.Allowed);
                TranslateCollection(item.HandedDownDenied, rule.Denied);
                TranslateCollection(item.Allowed, rule.Allowed);
                TranslateCollection(item.Denied, rule.Denied);
                TranslateCollection(item.Allowed, rule.HandDownAllowed);
                TranslateCollection(item.Denied, rule.HandDownDenied);

                // Rules inherited from elsewhere fill only the inherited columns.
                foreach (var creds in item.Inherited)
                {
                    TranslateCollection(creds.Allowed, rule.InheritedAllowed);
                    TranslateCollection(creds.Denied, rule.InheritedDenied);
                }

                yield return rule;
            }
        }

        public void SetCredentialRules(IEnumerable<ICredentialRule> rules)
        {
        }

        public bool UseInheritance()
        {
            return true;
        }

        public string GetName()
        {
            return tr._("");
        }

        public bool AcquireLock()
        {
            return true;
        }

        public void ReleaseLock()
        {
        }

        public IEnumerable<ICredentialInfo> GetCredentialInfos()
        {
            CredEditAction[] actions;
            // The rights come from the folder or file list according to the mode chosen at
            // construction.
            if (m_RightsToShow == RightsToShow.Folder)
            {
                actions = Helper.FolderCredentials(m_Connection);
            }
            else if (m_RightsToShow == RightsToShow.File)
            {
                actions = Helper.FileCredentials;
            }
            else
            {
                actions = Array.Empty<CredEditAction>();
            }

            // The lookups are rebuilt on every call, so names from an earlier call no longer
            // translate.
            m_CredentialInfos = new List<CredentialInfo>();
            m_NameLookUp.Clear();
            m_CredentialLookup.Clear();

            foreach (var action in actions)
            {
                // The credential's ToString text is the name the editor uses, and it is the key in
                // both lookups.
                var info = new CredentialInfo { Name = action.Credential.ToString(),
                                                DisplayName = action.ShortDescription,
                                                ToolTip = action.LongDescription };

                // SortedList.Add throws on a duplicate key, so two actions with the same
                // credential would make this call fail.
                m_NameLookUp.Add(action.Credential, info.Name);
                m_CredentialLookup.Add(info.Name, action.Credential);
                m_CredentialInfos.Add(info);
            }

            return m_CredentialInfos;
        }

        /// <summary>
        /// Two rule sets are equal when they have the same keys and, for each key, the same four
        /// right sets. Inherited rules are not compared.
        /// </summary>
        private static bool EqualRules(IEnumerable<CredRule> a, IEnumerable<CredRule> b)
        {
            var dictA = ConvertRules(a);
            var dictB = ConvertRules(b);

            if (dictA.Count != dictB.Count)
            {
                return false;
            }

            if (!new HashSet<string>(dictA.Keys).SetEquals(dictB.Keys))
            {
                return false;
            }

            foreach (var pair in dictA)
            {
                if (!pair.Value.Allowed.SetEquals(dictB[pair.Key].Allowed) || !pair.Value.Denied.SetEquals(dictB[pair.Key].Denied) || !pair.Value.HandedDownAllowed.SetEquals(dictB[pair.Key].HandedDownAllowed) || !pair.Value.HandedDownDenied.SetEquals(dictB[pair.Key].HandedDownDenied))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Groups rules under the object id joined with the source name; for a sourced rule "_True"
        /// or "_False" is added for its Inherited flag. With id "42", source "P" and inherited, the
        /// key is "42P_True". Rules without any rights are dropped. Rules sharing a key are merged,
        /// and object and source are taken from the first one.
        /// </summary>
        private static Dictionary<string, CredRuleExt> ConvertRules(IEnumerable<CredRule> rules)
        {
            var dict = new Dictionary<string, CredRuleExt>();
            foreach (var pair in rules)
            {
                var key = pair.Object.Id + pair.SourceName;
                if (!string.IsNullOrEmpty(pair.SourceName))
                {
                    key += "_" + pair.Inherited.ToString();
                }

                if (pair.Allowed.Any() || pair.Denied.Any())
                {
                    if (!dict.ContainsKey(key))
                    {
                        dict[key] = new CredRuleExt();
                        dict[key].CredObject = pair.Object;
                        dict[key].SourceName = pair.SourceName;
                        dict[key].SourceDisplayName = pair.SourceDisplayName;
                    }

                    if (pair.Inherited)
                    {
                        // Inherited rules are kept whole; inheritable rights go to Allowed and
                        // Denied, and non-inheritable ones go to the HandedDown sets.
                        dict[key].Inherited.Add(pair);
                    }
                    else if (pair.Inheritable)
                    {
                        dict[key].Allowed.UnionWith(pair.Allowed);
                        dict[key].Denied.UnionWith(pair.Denied);
                    }
                    else
                    {
                        dict[key].HandedDownAllowed.UnionWith(pair.Allowed);
                        dict[key].HandedDownDenied.UnionWith(pair.Denied);
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Collects the merged rights of one object and source; a non-empty source name marks the
        /// entry as read-only.
        /// </summary>
        private sealed class CredRuleExt
        {
            public CredObject CredObject;
            public string SourceName;
            public string SourceDisplayName;
            public bool IsReadOnly => !string.IsNullOrEmpty(this.SourceName);
            public List<CredRule> Inherited = new();
            public HashSet<Credential> HandedDownAllowed = new();
            public HashSet<Credential> HandedDownDenied = new();
            public HashSet<Credential> Allowed = new();
            public HashSet<Credential> Denied = new();
        }

        /// <summary>
        /// Turns editor names into credentials and keeps the first occurrence of each; unknown
        /// names are skipped, and a null source gives an empty array.
        /// </summary>
        private Credential[] TranslateCollection(IEnumerable<string> source)
        {
            var credentials = new List<Credential>();
            if (source is { })
            {
                Credential credential;

                foreach (string a in source)
                {
                    if (m_CredentialLookup.TryGetValue(a, out credential))
                    {
                        if (!credentials.Contains(credential))
                        {
                            credentials.Add(credential);
                        }
                    }
                }
            }

            return credentials.ToArray();
        }

        /// <summary>
        /// Appends the names of known credentials to target and skips names it already holds, so
        /// repeated calls build a union.
        /// </summary>
        private void TranslateCollection(IEnumerable<Credential> source, ICollection<string> target)
        {
            if (source is { })
            {
                string s;

                foreach (Credential a in source)
                {
                    if (m_NameLookUp.TryGetValue(a, out s))
                    {
                        if (!target.Contains(s))
                        {
                            target.Add(s);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps objects for editable entries so they report an empty source name.
        /// </summary>
        internal class AdditionalCredObjectWrapper : SystemConnectionCredentialProvider.CredObjectWrapper
        {
            public AdditionalCredObjectWrapper(CredObject obj) : base(obj)
            {
            }

            public override string SourceName => string.Empty;
        }

        #endregion
    }
}
