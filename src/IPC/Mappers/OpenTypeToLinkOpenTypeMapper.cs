/*
 * Maps the IPC OpenType enum onto LinkOpenType through the shared enum mapper base.
 */
using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class OpenTypeToLinkOpenTypeMapper : EnumTypeMapperBase<OpenType, LinkOpenType>
    {
        public OpenTypeToLinkOpenTypeMapper() : base(true)
        {
        }
    }
}
