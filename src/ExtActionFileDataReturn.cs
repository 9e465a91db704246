/*
 * Settable data holder for IExtActionFileDataReturn: a source id, a file link and a file id.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    class ExtActionFileDataReturn : IExtActionFileDataReturn

    {
        public string SourceId { get; set; }
        public string FileLink { get; set; }
        public string FileId { get; set; }
    }
}
