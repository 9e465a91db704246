/*
 * Converts IPC main-file data into the plugin's ExtActionMainFileData. It copies identifiers and
 * the source file, rebuilds field data as a dictionary and maps each sub-file through the IMapper.
 */
using System.Linq;

using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class MainFileDataToExtActionMainFileDataTypeMapper : TypeMapperBase<MainFileData, ExtActionMainFileData>
    {
        protected override ExtActionMainFileData Map(MainFileData source, IMapper mapper)
            => new ExtActionMainFileData()
            {
                SourceId = source.SourceId,
                FileName = source.FileName,
                FieldData = source.FieldData?.ToDictionary(a => a.Key, a => a.Value),

                SourceFile = source.SourceFile,
                SubFiles = source.SubFiles?.Select(a => mapper.Map<FileData, ExtActionFileData>(a)).ToArray()
            };
    }
}
