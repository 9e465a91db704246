/*
 * Maps IPC FileData to the plug-in type ExtActionFileData, copying the file name, source file and
 * source id field by field.
 */
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers;

internal class FileDataToExtActionFileDataTypeMapper : TypeMapperBase<FileData, ExtActionFileData>
{
    protected override ExtActionFileData Map(FileData source, IMapper mapper)
    {
        return new ExtActionFileData()
        {
            FileName = source.FileName,
            SourceFile = source.SourceFile,
            SourceId = source.SourceId,
        };
    }
}
