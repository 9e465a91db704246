/*
 * Wraps one GroupData entry of a FileGroupList and resolves the file it refers to. The constructor
 * looks up the FileItem through the parent's connection only for entries that are neither deleted
 * nor new virtual ones; otherwise FileItem stays null. FileName then picks a display name: the
 * subfile id for new virtual entries, otherwise the live file name or the recorded last name, and
 * which of these two wins depends on whether the parent version is zero.
 */
using System;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using TorroNix.Models;
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    internal class FileGroupItem
    {
        public FileGroupItem(FileGroupList parent, GroupData data)
        {
            Parent = parent;
            Data = data;
            if ((!Data.Deleted.HasValue) && (!Data.Flags.HasFlag(SubfileFlags.NewVirtual)))
            {
                // The result is cast with as, so a lookup that yields something other than a
                // FileItem also leaves FileItem null.
                this.FileItem = Parent.Connection.GetItem(data.SubfileId) as FileItem;
            }
            else
            {
                this.FileItem = null;
            }
        }

        // Eigenschaften

        public FileGroupList Parent { get; private set; }

        public GroupData Data { get; }

        public FileItem FileItem { get; }

        public string FileName
        {
            get
            {
                // New virtual entries were never looked up, so their subfile id is returned as the
                // name.
                if (this.Data.Flags.HasFlag(SubfileFlags.NewVirtual))
                {
                    return Data.SubfileId;
                }

                // At a zero parent version the live file name wins and a deleted entry falls back
                // to its last name. At any other version a non-empty LastName wins over the live
                // name when both exist.
                if (Parent.ParentVersion.IsZero)
                {
                    if (FileItem != null)
                        return FileItem.Name;

                    if (this.Data.Deleted != null) return this.Data.LastName;
                }
                else
                {
                    if (!string.IsNullOrEmpty(this.Data.LastName)) return this.Data.LastName;
                    if (FileItem != null) return FileItem.Name;
                }

                // Reached, for example, at a zero version with no FileItem and no deletion mark,
                // or at a non-zero version with an empty LastName and no FileItem.
                return null;
            }
        }
    }
}
