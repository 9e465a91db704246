/*
 * Turns a plug-in's connection notification action into the IPC notification action, copying its
 * action link, display name and default flag without changing them.
 */
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers;

internal class IConnectionNotificationActionToIPCNotificationActionMapper :
	TypeMapperBase<IConnectionNotificationAction, IPCNotificationAction>
{
	protected override IPCNotificationAction Map(IConnectionNotificationAction source, IMapper mapper)
	{
		return new IPCNotificationAction()
		{
			ActionLink = source.ActionLink,
			DisplayName = source.DisplayName,
			IsDefault = source.IsDefault,
		};
	}
}
