/*
 * Turns an array of string key/value pairs into a dictionary.
 */
using System.Collections.Generic;
using System.Linq;

using TorroNix.IPC;

using MelnoTec.Mapping.Abstractions;

namespace TorroNix.IPC.Mappers
{
    internal class KeyValueStrStrArrayToDictionaryTypeMapper : TypeMapperBase<KeyValueStrStr[], Dictionary<string, string>>
    {
        /// <summary>
        /// ToDictionary throws on a null array, a null key or two entries sharing a key.
        /// </summary>
        protected override Dictionary<string, string> Map(KeyValueStrStr[] source, IMapper mapper) => source.ToDictionary(a => a.Key, a => a.Value);
    }
}
