/*
 * Pairs a file's data info with an optional version info, both fixed when the object is built.
 */
using MelnoTec.DMS.Connection.Types;

namespace TorroNix;

internal class FileVersionData
{
    public FileVersionData(FileDataInfo fdi, VersionInfo? vi = null)
    {
        FileInfo = fdi;
        VersionInfo = vi;
    }

    public FileDataInfo FileInfo { get; }

    public VersionInfo? VersionInfo { get; }
}
