/*
 * Extension methods that give display text for credential objects. They replace the wording for
 * the built-in "Everyone" password entry with translated text and add the source name to MAD
 * entries.
 */
using MelnoTec.DMS.Connection.Types;

namespace TorroNix
{
    public static class CredExt
    {
        public static string GetName(this MelnoTec.DMS.Connection.Types.CredObject o)
        {
            // "Everyone" is matched without regard to case, and only for password-type objects;
            // any other type keeps its raw name.
            if (o.Type == CredObjectType.Password && string.Equals(o.Name, "Everyone", System.StringComparison.OrdinalIgnoreCase))
                return MelnoTec.Common.tr.@_("Any authenticated user");

            return o.Name;
        }

        public static string GetInfoName(this MelnoTec.DMS.Connection.Types.CredObject o)
        {
            // Example: a MAD object named "x" whose source is "y" shows as "x (y)"; the name part
            // still goes through GetName.
            if (o.Type == CredObjectType.MAD)
                return o.GetName() + " (" + o.SourceDisplayName + ")";

            return o.GetName();
        }

        public static string GetDescription(this MelnoTec.DMS.Connection.Types.CredObject o)
        {
            if (o.Type == CredObjectType.Password && string.Equals(o.Name, "Everyone", System.StringComparison.OrdinalIgnoreCase))
                return MelnoTec.Common.tr.@_("All users, including anonymous users");

            return o.Description;
        }
    }
}
