// Constants of the user management: name of the entity for the local administrators (their well-known SID), listed first.
namespace TorroNix.Config
{
    internal static class UserMgmtCtrl
    {
        public const string WmiAdminSidKey = "S-1-5-32-544";
    }
}
