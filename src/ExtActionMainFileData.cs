/*
 * Main-file variant of ExtActionFileData that adds a field-name-to-value dictionary and the
 * related sub-files.
 */
using System.Collections.Generic;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    class ExtActionMainFileData : ExtActionFileData, IExtActionMainFileData
    {
        public Dictionary<string, string> FieldData { get; set; }
        public IExtActionFileData[] SubFiles { get; set; }
    }
}
