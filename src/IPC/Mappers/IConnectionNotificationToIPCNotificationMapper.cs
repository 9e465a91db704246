/*
 * Converts a plugin connection notification into the serializable IPC notification. Each action is
 * converted through the IMapper's action mapping, and Description is turned into a string.
 */
using System.Linq;

using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class IConnectionNotificationToIPCNotificationMapper : TypeMapperBase<IConnectionNotification, IPCNotification>
    {
        /// <summary>
        /// A null Actions list becomes an empty array, so the IPC side never receives null actions.
        /// </summary>
        protected override IPCNotification Map(IConnectionNotification source, IMapper mapper)
            => new IPCNotification()
            {
                Actions = source.Actions?.Select(a => mapper.Map<IConnectionNotificationAction, IPCNotificationAction>(a)).ToArray() ?? [],
                Description = source.Description?.ToString(),
                DueDate = source.DueDate,
                Id = source.Id,
                Title = source.Title
            };
    }
}
