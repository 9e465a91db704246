/*
 * Builds a concrete ConnectionNotification from an IPC notification. It copies the scalar fields
 * directly and converts each action through the IMapper's action mapping.
 */
using System.Linq;

using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class IPCNotificationToConnectionNotificationMapper : TypeMapperBase<IPCNotification, ConnectionNotification>
    {
        /// <summary>
        /// Unlike the opposite direction, a null Actions array stays null here instead of becoming
        /// empty.
        /// </summary>
        protected override ConnectionNotification Map(IPCNotification source, IMapper mapper) => new ConnectionNotification()
        {
            Id = source.Id,
            DueDate = source.DueDate,
            Title = source.Title,
            Description = source.Description,
            Actions = source.Actions?.Select(a => mapper.Map<IPCNotificationAction, ConnectionNotificationAction>(a)).ToArray()
        };
    }
}
