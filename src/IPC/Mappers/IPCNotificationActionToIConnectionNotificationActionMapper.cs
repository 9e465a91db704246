/*
 * Maps an IPC action to the action interface by forwarding to the mapping for the concrete
 * ConnectionNotificationAction, so both targets share one conversion.
 */
using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class IPCNotificationActionToIConnectionNotificationActionMapper : TypeMapperBase<IPCNotificationAction, IConnectionNotificationAction>
    {
        protected override IConnectionNotificationAction Map(IPCNotificationAction source, IMapper mapper) => mapper.Map<IPCNotificationAction, ConnectionNotificationAction>(source);
    }
}
