/*
 * Settable data holder for IExtActionFileData: a source id, a source file and a file name.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    class ExtActionFileData : IExtActionFileData

    {
        public string SourceId { get; set; }
        public string SourceFile { get; set; }
        public string FileName { get; set; }
    }
}
