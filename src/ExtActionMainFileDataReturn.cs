/*
 * Return counterpart of the main-file data that adds the return entries for the sub-files.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    class ExtActionMainFileDataReturn : ExtActionFileDataReturn, IExtActionMainFileDataReturn
    {
        public IExtActionFileDataReturn[] SubFiles { get; set; }
    }
}
