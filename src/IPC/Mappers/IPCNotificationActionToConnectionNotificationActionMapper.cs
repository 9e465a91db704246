/*
 * Copies an IPC notification action field by field into the concrete ConnectionNotificationAction,
 * which the interface-typed action mapper reuses.
 */
using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class IPCNotificationActionToConnectionNotificationActionMapper : TypeMapperBase<IPCNotificationAction, ConnectionNotificationAction>
    {
        /// <summary>
        /// The link, display name and default flag are copied without any conversion.
        /// </summary>
        protected override ConnectionNotificationAction Map(IPCNotificationAction source, IMapper mapper)
            => new ConnectionNotificationAction()
            {
                ActionLink = source.ActionLink,
                DisplayName = source.DisplayName,
                IsDefault = source.IsDefault
            };
    }
}
