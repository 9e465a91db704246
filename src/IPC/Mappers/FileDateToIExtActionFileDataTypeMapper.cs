/*
 * Maps FileData to the IExtActionFileData interface by passing it on to the mapper's
 * FileData-to-ExtActionFileData mapping.
 */
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers;

internal class FileDateToIExtActionFileDataTypeMapper : TypeMapperBase<FileData, IExtActionFileData>
{
    protected override IExtActionFileData Map(FileData source, IMapper mapper)
    {
	    return mapper.Map<FileData, ExtActionFileData>(source);
    }
}
