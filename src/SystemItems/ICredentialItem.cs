using MelnoTec.DMS.Connection.Types;
using System.Collections.Generic;

namespace TorroNix.SystemItems
{
    /// <summary>
    /// Exposes an item's own credentials, its parent's credentials and its parent ids as hash sets,
    /// so duplicates collapse. SetCredentials takes any sequence of credentials, and
    /// UpdateCredentials takes no input.
    /// </summary>
    internal interface ICredentialItem
    {
        HashSet<Credential> Credentials { get; }

        HashSet<Credential> ParentCredentials { get; }

        HashSet<string> ParentItemIds { get; }

        void SetCredentials(IEnumerable<Credential> creds);

        void UpdateCredentials();
    }
}
