/*
 * Contract for a credentials properties model: its connection, editable credential rules, a
 * change-permission flag and an inheritance switch.
 */
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.PropertiesManagement.Models
{
    internal interface ICredentialPropertiesObjectModel
    {
        SystemConnection Connection { get; }

        CredRule[] CredRules { get; set; }
        bool CanChangeCredentials { get; }

        bool StopInheritance { get; set; }

        /// <summary>
        /// Nullable, so HideInaccessible can also hold no value besides true and false.
        /// </summary>
        bool? HideInaccessible { get; set; }
    }
}
