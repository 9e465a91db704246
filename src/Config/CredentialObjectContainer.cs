// Constants of the permission objects: display name of the "everybody" group, listed first.
using MelnoTec.DMS.ClientPlugin.Base.Credentials;

namespace TorroNix.Config
{
    internal static class CredentialObjectContainer
    {
        public const string FLAG_EVERYBODY_DN = Strings.everybody;
    }
}
