/*
 * Converts a plugin's main-file action result into the serializable MainFileDataReturn, mapping
 * each sub-file result through the IMapper.
 */
using System.Linq;

using TorroNix.IPC;

using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class MainFileDataReturnTypeMapper : TypeMapperBase<IExtActionMainFileDataReturn, MainFileDataReturn>
    {
        /// <summary>
        /// A null SubFiles stays null rather than becoming an empty array, and source id and file
        /// link are copied unchanged.
        /// </summary>
        protected override MainFileDataReturn Map(IExtActionMainFileDataReturn source, IMapper mapper)
            => new MainFileDataReturn()
            {
                SourceId = source.SourceId,
                FileLink = source.FileLink,
                SubFiles = source.SubFiles?.Select(a => mapper.Map<IExtActionFileDataReturn, FileDataReturn>(a)).ToArray(),
            };
    }
}
