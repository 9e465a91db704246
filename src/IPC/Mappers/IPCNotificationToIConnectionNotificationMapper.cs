/*
 * Produces the notification interface from an IPC notification by delegating to the mapping into
 * the concrete ConnectionNotification, reusing that conversion.
 */
using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class IPCNotificationToIConnectionNotificationMapper : TypeMapperBase<IPCNotification, IConnectionNotification>
    {
        protected override IConnectionNotification Map(IPCNotification source, IMapper mapper) => mapper.Map<IPCNotification, ConnectionNotification>(source);
    }
}
