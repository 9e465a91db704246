/*
 * Adapts a SystemConnection to the plugin ICredentialProvider interface. It reads the server's
 * credentials, user and group objects and permission rules, and it saves rules back to the server.
 * GetCredentialInfos builds a cached credential list along with two tables that map each
 * Credential to its string name and back. GetCredentialRules and SetCredentialRules translate
 * between names and Credential values only through those tables, so any value missing from them is
 * dropped. A named lock taken from the connection stays held in a field until ReleaseLock.
 */
using System;
using System.Collections.Generic;
using MelnoTec.DMS.ClientPlugin.API.Credentials;
using MelnoTec.DMS.ClientPlugin.Base.Credentials;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.Config
{
    class SystemConnectionCredentialProvider : ICredentialProvider
    {
        private SystemConnection connection;
        private EntryLock lk;
        /// <summary>
        /// Null means the credential list has not been loaded yet. Once built it is reused, and
        /// nothing here resets it.
        /// </summary>
        private List<CredentialInfo> infoList;
        /// <summary>
        /// Filled together with fromNameDict in GetCredentialInfos. SortedList.Add throws if two
        /// credentials produce the same name string.
        /// </summary>
        private SortedList<Credential, string> toNameDict = new();
        private SortedList<string, Credential> fromNameDict = new();
        /// <summary>
        /// Serializes only AcquireLock and ReleaseLock; the other members do not take this monitor.
        /// </summary>
        private object monitor = new();

        internal SystemConnectionCredentialProvider(SystemConnection connection)
        {
            this.connection = connection;
        }

        public bool AcquireLock()
        {
            lock (monitor)
            {
                // A lock that is already held is reused rather than requested again. If the
                // connection is null, or it returns no lock, the result is false.
                if (lk == null)
                {
                    lk = connection?.AcquireNamedLock(nameof(CredentialProvider));
                }
                return lk != null;
            }
        }

        public void ReleaseLock()
        {
            lock (monitor)
            {
                // Releases and then disposes the lock, ignoring any exception from Dispose.
                // Clearing the field makes the next AcquireLock request a new lock, and calling
                // this with no lock held does nothing.
                lk?.Release(false);
                try
                {
                    lk?.Dispose();
                }
                catch
                {
                }
                lk = null;
            }
        }

        public IEnumerable<ICredentialInfo> GetCredentialInfos()
        {
            // Loads once: the name is info.ToString() and the display text comes from
            // Helper.TranslateCredential. This check does not take the monitor.
            if (infoList == null)
            {
                infoList = new List<CredentialInfo>();
                toNameDict.Clear();
                fromNameDict.Clear();

                var infos = connection.GetConnectionCredentials();
                if (infos != null)
                {
                    foreach (var info in infos)
                    {
                        var i = new CredentialInfo()
                        {
                            Name = info.ToString(),
                            DisplayName = Helper.TranslateCredential(info)
                        };
                        infoList.Add(i);
                        toNameDict.Add(info, i.Name);
                        fromNameDict.Add(i.Name, info);
                    }
                }
            }

            return infoList;
        }

        public IEnumerable<ICredentialObject> GetCredentialObjects()
        {
            // An iterator, so the server is queried only when enumeration starts. A null result is
            // treated as an empty sequence.
            foreach (var obj in connection.GetCredObjects(null, new CredObjectType[] { CredObjectType.User, CredObjectType.Group })
                ?? Array.Empty<CredObject>())
            {
                yield return new CredObjectWrapper(obj);
            }
        }

        public IEnumerable<ICredentialRule> GetCredentialRules()
        {
            // The name tables must be filled first, or AddCredentialsToNames would find no names
            // and every rule would come back empty.
            if (infoList == null)
                GetCredentialInfos();

            // Rules are grouped per object Id, and one CredentialRule is yielded for each object.
            var dict = Pivot(connection.GetServerRules());
            foreach (var i in dict.Values)
            {
                var rule = new CredentialRule();
                rule.Object = new CredObjectWrapper(i.Object);
                AddCredentialsToNames(i.Allowed, rule.Allowed);
                AddCredentialsToNames(i.Denied, rule.Denied);
                // Every inherited rule for the object is merged into the inherited lists, and
                // duplicate names across those rules are collapsed.
                foreach (var inherited in i.InheritedRules)
                {
                    AddCredentialsToNames(inherited.Allowed, rule.InheritedAllowed);
                    AddCredentialsToNames(inherited.Denied, rule.InheritedDenied);
                }
                yield return rule;
            }
        }

        /// <summary>
        /// Per-object collection built by Pivot: direct allowed and denied credentials are merged
        /// into sets, and inherited rules are kept whole.
        /// </summary>
        private sealed class RuleWrapper
        {
            public CredObject Object;
            public bool Inherited;
            public List<CredRule> InheritedRules = new List<CredRule>();
            public HashSet<Credential> Allowed = new HashSet<Credential>();
            public HashSet<Credential> Denied = new HashSet<Credential>();
            public HashSet<Credential> AllowedInherited = new HashSet<Credential>();
            public HashSet<Credential> DeniedInherited = new HashSet<Credential>();
        }

        private static Dictionary<string, RuleWrapper> Pivot(IEnumerable<CredRule> rules)
        {
            Dictionary<string, RuleWrapper> ret = new();
            if (rules != null)
            {
                foreach (var i in rules)
                {
                    // The first rule seen for an Id supplies the Object. Example: a direct rule on
                    // "u1" allowing A, followed by an inherited rule on "u1", gives one wrapper
                    // with Allowed {A} and one entry in InheritedRules.
                    if (!ret.TryGetValue(i.Object.Id, out var wrapper))
                    {
                        wrapper = new RuleWrapper();
                        wrapper.Object = i.Object;
                        ret.Add(i.Object.Id, wrapper);
                    }
                    // Inheritable and non-inheritable direct rules merge into the same Allowed and
                    // Denied sets.
                    if (i.Inherited)
                    {
                        wrapper.InheritedRules.Add(i);
                    }
                    else if (i.Inheritable)
                    {
                        wrapper.Allowed.UnionWith(i.Allowed);
                        wrapper.Denied.UnionWith(i.Denied);
                    }
                    else
                    {
                        wrapper.Allowed.UnionWith(i.Allowed);
                        wrapper.Denied.UnionWith(i.Denied);
                    }
                }
            }
            return ret;
        }

        private void AddCredentialsToNames(IEnumerable<Credential> creds, ICollection<string> names)
        {
            if (creds != null)
            {
                foreach (var i in creds)
                {
                    // Credentials with no known name are skipped. The Contains check keeps each
                    // name at most once in the target collection.
                    if (toNameDict.TryGetValue(i, out var name))
                    {
                        if (!names.Contains(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
        }

        private Credential[] AddNamesToCredentials(IEnumerable<string> names)
        {
            List<Credential> ret = new List<Credential>();
            if (names != null)
            {
                foreach (var i in names)
                {
                    // Names not found in fromNameDict are skipped, and repeated names produce one
                    // Credential.
                    if (fromNameDict.TryGetValue(i, out var cred))
                    {
                        if (!ret.Contains(cred))
                        {
                            ret.Add(cred);
                        }
                    }
                }
            }
            return ret.ToArray();
        }

        public string GetName()
        {
            return connection.Name;
        }

        public void SetCredentialRules(IEnumerable<ICredentialRule> rules)
        {
            // Builds one CredRule per input rule, carrying only Allowed and Denied. The inherited
            // lists on each rule are not read. A null input saves an empty array.
            List<CredRule> newRules = new List<CredRule>();
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    var r = new CredRule()
                    {
                        Object = new CredObject()
                        {
                            Id = rule.Object.Id,
                            Type = ToCredObjectType(rule.Object.Type),
                            Name = rule.Object.Name,
                            Description = rule.Object.Description,
                            Login = rule.Object.Login
                        },
                        Allowed = AddNamesToCredentials(rule.Allowed),
                        Denied = AddNamesToCredentials(rule.Denied)
                    };
                    newRules.Add(r);
                }
            }

            connection.SaveServerRules(newRules.ToArray());
        }

        /// <summary>
        /// The server's object type for a permission object type (the reverse of CredObjectWrapper.Type).
        /// </summary>
        internal static MelnoTec.DMS.Connection.Types.CredObjectType ToCredObjectType(CredentialObjectType type)
        {
            // Every other value, including Default, maps to unknown. So a server type of unknown
            // round-trips through CredObjectWrapper.Type as Default and comes back as unknown.
            switch (type)
            {
                case CredentialObjectType.User: return MelnoTec.DMS.Connection.Types.CredObjectType.User;
                case CredentialObjectType.Group: return MelnoTec.DMS.Connection.Types.CredObjectType.Group;
                case CredentialObjectType.Mode: return MelnoTec.DMS.Connection.Types.CredObjectType.Mode;
                case CredentialObjectType.Theme: return MelnoTec.DMS.Connection.Types.CredObjectType.Theme;
                default: return MelnoTec.DMS.Connection.Types.CredObjectType.unknown;
            }
        }

        public bool UseInheritance()
        {
            // Always reports false.
            return false;
        }

        /// <summary>
        /// A live view over a server CredObject: getters read straight from it, and setting Name
        /// writes through to the wrapped object.
        /// </summary>
        internal class CredObjectWrapper : CredentialObject
        {
            private CredObject co;

            public CredObjectWrapper(CredObject obj)
            {
                co = obj;
            }

            public override string Id => co.Id;
            public override CredentialObjectType Type
            {
                get
                {
                    switch (co.Type)
                    {
                        case MelnoTec.DMS.Connection.Types.CredObjectType.User: return CredentialObjectType.User;
                        case MelnoTec.DMS.Connection.Types.CredObjectType.Group: return CredentialObjectType.Group;
                        case MelnoTec.DMS.Connection.Types.CredObjectType.Mode: return CredentialObjectType.Mode;
                        case MelnoTec.DMS.Connection.Types.CredObjectType.Theme: return CredentialObjectType.Theme;
                        // Server types other than the four listed map to Default.
                        default: return CredentialObjectType.Default;
                    }
                }
            }

            public override string Name { get => co.Name; set => co.Name = value; }
            public override string DescriptionString => co.Description;
            public override string Login => co.Login;
            public override string SourceName => co.SourceName;
            public override string SourceDisplayName => co.SourceDisplayName;

            /// <summary>
            /// True only for a Group whose name equals Strings.everybody, compared
            /// case-insensitively.
            /// </summary>
            public override bool IsEverybody => co.Type == MelnoTec.DMS.Connection.Types.CredObjectType.Group
                && string.Equals(co.Name, Strings.everybody, StringComparison.OrdinalIgnoreCase);
        }
    }
}
