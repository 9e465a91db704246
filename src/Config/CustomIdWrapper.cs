/*
 * Wraps a custom id as a bindable string so the view can edit it, and converts it back to the
 * server type.
 */
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;

namespace TorroNix.Config
{
    internal class CustomIdWrapper : BindableBase
    {
        public CustomIdWrapper(string id)
        {
            Id = id;
        }

        public CustomIdWrapper(UserManagementCustomId item)
        {
            Id = item.Id;
        }

        public string Id
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Only the id is kept; source name and display name go out as empty strings.
        /// </summary>
        public UserManagementCustomId ToServerType()
        {
            return new UserManagementCustomId()
            {
                Id = Id,
                SourceName = string.Empty,
                SourceDisplayName = string.Empty,
            };
        }
    }
}
