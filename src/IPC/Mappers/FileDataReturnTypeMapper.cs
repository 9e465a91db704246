/*
 * Maps a plug-in file-action result to the IPC FileDataReturn, copying only its file link and
 * source id; the mapper argument is not used.
 */
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers;

internal class FileDataReturnTypeMapper : TypeMapperBase<IExtActionFileDataReturn, FileDataReturn>
{
    protected override FileDataReturn Map(IExtActionFileDataReturn source, IMapper mapper)
    {
        return new FileDataReturn
        {
            FileLink = source.FileLink,
            SourceId = source.SourceId,
        };
    }
}
