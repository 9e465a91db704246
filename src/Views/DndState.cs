/*
 * Packs drag-and-drop state into one flag word: action bits in the low byte, item type bits in the
 * second byte, and sub-action bits in the third.
 */
using System;

namespace TorroNix.Views
{
    [Flags]
    public enum DndState
    {
        None = 0x00,

        Copy = 0x01,

        Move = 0x02,

        Add = 0x04,

        Update = 0x08,

        Link = 0x10,

        ActionMask = 0xFF,

        Folder = 0x100,

        File = 0x200,

        Files = 0x400,

        Folders = 0x800,

        /// <summary>
        /// TypeMask extracts the type bits. For example, Copy|File is 0x201, and 0x201 &amp; 0xFF00
        /// gives 0x200, which is File.
        /// </summary>
        TypeMask = 0xFF00,

        CreateVersion = 0x10000,

        CreateArchive = 0x20000,

        SubActionMask = 0xFF0000
    }
}
