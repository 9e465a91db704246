/*
 * Defines the built-in columns of the file view: a static dictionary holds one column per
 * ColumnType, each with a default width, a display position and, for Name only, an initial
 * ascending sort. The constructor turns the column type into a comparer sort key, which SortBy
 * exposes, while SortMetaField is always null for these columns. Clone builds a per-view copy
 * through the virtual CloneCore, so that subclasses return their own type, and then attaches the
 * owning FileViewModel as Parent. The dictionary entries are created without a Parent.
 */
using MelnoTec.Common;
using MelnoTec.Common.GUI.ViewModelCommon;
using MelnoTec.DMS;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.Generic;
using Column = MelnoTec.Common.GUI.ViewModelCommon.Column;


namespace TorroNix.FileView.Models
{
    public class FileViewSystemColumn : FileViewColumnBase
    {
        public enum ColumnType
        {
            Tree,
            Name,
            Pdf,
            State,
            Version,
            Size,
            Type,
            Modified,
            ModifiedBy,
            Created,
            CreatedBy,
            Imported,
            ImportedBy,
            Archived,
            ArchivedBy,
            ArchiveSpan,
            ArchiveRemaining,
            Expires
        };

        /// <summary>
        /// Static and shared by every view; Index runs 0 to 17 in enum order. Name is the only
        /// entry with SortOrder and SortIndex 0, which makes it the initial sort. Created through
        /// Expires pass a group text as the third argument, and the others leave Group null. Tree
        /// and Pdf use subclasses so that CloneCore keeps their extra members.
        /// </summary>
        public static readonly Dictionary<ColumnType, FileViewSystemColumn> SystemColumns = new Dictionary<ColumnType, FileViewSystemColumn>()
        {
            { ColumnType.Tree, new FileViewSystemTreeColumn() { Index = 0 } },
            { ColumnType.Name, new FileViewSystemColumn(ColumnType.Name, "COL.NAME") {Width = 200, Index = 1, SortOrder = ColumnSortOrder.Ascending, SortIndex = 0 } },
            { ColumnType.Pdf, new FileViewSystemPdfColumn() {Width = 35, MinWidth = 35, Index = 2 } },
            { ColumnType.State, new FileViewSystemColumn(ColumnType.State, "COL.STATE") {Width = 95, Index = 3 } },
            { ColumnType.Version, new FileViewSystemColumn(ColumnType.Version, "COL.VERSION") {Width = 50, Index = 4 } },
            { ColumnType.Size, new FileViewSystemColumn(ColumnType.Size, "COL.SIZE") {Width = 55, Index = 5 } },
            { ColumnType.Type, new FileViewSystemColumn(ColumnType.Type, "COL.TYPE") {Width = 200, Index = 6 } },
            { ColumnType.Modified, new FileViewSystemColumn(ColumnType.Modified, "COL.MODIFIED") {Width = 100, Index = 7 } },
            { ColumnType.ModifiedBy, new FileViewSystemColumn(ColumnType.ModifiedBy, "COL.MODIFIED_BY") {Width = 150, Index = 8 } },
            { ColumnType.Created, new FileViewSystemColumn(ColumnType.Created, "COL.CREATED", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 100, Index = 9 } },
            { ColumnType.CreatedBy, new FileViewSystemColumn(ColumnType.CreatedBy, "COL.CREATED_BY", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 150, Index = 10 } },
            { ColumnType.Imported, new FileViewSystemColumn(ColumnType.Imported, "COL.IMPORTED", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 100, Index = 11 } },
            { ColumnType.ImportedBy, new FileViewSystemColumn(ColumnType.ImportedBy, "COL.IMPORTED_BY", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 150, Index = 12 } },
            { ColumnType.Archived, new FileViewSystemColumn(ColumnType.Archived, "COL.ARCHIVED", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 100, Index = 13 } },
            { ColumnType.ArchivedBy, new FileViewSystemColumn(ColumnType.ArchivedBy, "COL.ARCHIVED_BY", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 150, Index = 14 } },
            { ColumnType.ArchiveSpan, new FileViewSystemColumn(ColumnType.ArchiveSpan, "COL.ARCHIVE_SPAN", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 100, Index = 15 } },
            { ColumnType.ArchiveRemaining, new FileViewSystemColumn(ColumnType.ArchiveRemaining, "COL.ARCHIVE_REMAINING", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 100, Index = 16 } },
            { ColumnType.Expires, new FileViewSystemColumn(ColumnType.Expires, "COL.EXPIRES", tr._("COL.TOOLTIP_GROUP_SYSTEM")) {Width = 100, Index = 17 } },
        };

        /// <summary>
        /// When group is omitted, Group stays null. The id goes to the base class, and the type
        /// alone picks the sort key.
        /// </summary>
        public FileViewSystemColumn(ColumnType type, string id, string group = null) : base(id)
        {
            Type = type;

            // Tree has no case here, so a Tree column keeps m_sortBy null and reports no sort key.
            switch (type)
            {
                case ColumnType.Name:
                    m_sortBy = FileViewComparer.SortBy.Name;
                    break;
                case ColumnType.State:
                    m_sortBy = FileViewComparer.SortBy.State;
                    break;
                case ColumnType.Version:
                    m_sortBy = FileViewComparer.SortBy.Version;
                    break;
                case ColumnType.Size:
                    m_sortBy = FileViewComparer.SortBy.Size;
                    break;
                case ColumnType.Type:
                    m_sortBy = FileViewComparer.SortBy.Type;
                    break;
                case ColumnType.Modified:
                    m_sortBy = FileViewComparer.SortBy.Modified;
                    break;
                case ColumnType.ModifiedBy:
                    m_sortBy = FileViewComparer.SortBy.ModifiedBy;
                    break;
                case ColumnType.Created:
                    m_sortBy = FileViewComparer.SortBy.Created;
                    break;
                case ColumnType.CreatedBy:
                    m_sortBy = FileViewComparer.SortBy.CreatedBy;
                    break;
                case ColumnType.Imported:
                    m_sortBy = FileViewComparer.SortBy.Imported;
                    break;
                case ColumnType.ImportedBy:
                    m_sortBy = FileViewComparer.SortBy.ImportedBy;
                    break;
                case ColumnType.Archived:
                    m_sortBy = FileViewComparer.SortBy.Archived;
                    break;
                case ColumnType.ArchivedBy:
                    m_sortBy = FileViewComparer.SortBy.ArchivedBy;
                    break;
                case ColumnType.ArchiveSpan:
                    m_sortBy = FileViewComparer.SortBy.ArchiveSpan;
                    break;
                case ColumnType.ArchiveRemaining:
                    m_sortBy = FileViewComparer.SortBy.ArchiveRemaining;
                    break;
                case ColumnType.Expires:
                    m_sortBy = FileViewComparer.SortBy.Expires;
                    break;
                // Pdf maps to PdfAttachment and not to a key with a matching name. Sorting on this
                // column therefore orders by attachment.
                case ColumnType.Pdf:
                    m_sortBy = FileViewComparer.SortBy.PdfAttachment;
                    break;
            }

            Group = group;
        }

        public ColumnType Type { get; }
        public string Group { get; }

        /// <summary>
        /// Stored through GetValue and SetValue under its property name rather than in a field. It
        /// is set by Clone and read by subclasses such as the Pdf column.
        /// </summary>
        internal FileViewModel Parent
        {
            get { return GetValue<FileViewModel>(nameof(Parent)); }
            set { SetValue(value, nameof(Parent)); }
        }

        /// <summary>
        /// Parent is copied as well, so a plain copy stays tied to its source's view until Clone
        /// overwrites it.
        /// </summary>
        public FileViewSystemColumn(FileViewSystemColumn src) : base(src)
        {
            Type = src.Type;
            Parent = src.Parent;
            m_sortBy = src.m_sortBy;
            Group = src.Group;
        }
        /// <summary>
        /// Virtual so that each subclass returns a copy of its own type. Clone depends on this to
        /// keep, for example, the Pdf column's command.
        /// </summary>
        public virtual FileViewSystemColumn CloneCore()
        {
            return new FileViewSystemColumn(this);
        }

        /// <summary>
        /// Example: SystemColumns[ColumnType.Pdf].Clone(vm) runs the Pdf override of CloneCore and
        /// yields a FileViewSystemPdfColumn with Parent = vm, while the shared dictionary entry
        /// keeps no Parent.
        /// </summary>
        internal FileViewSystemColumn Clone(FileViewModel parent)
        {
            var col = CloneCore();

            col.Parent = parent;

            return col;
        }

        /// <summary>
        /// Returns the key chosen in the constructor, which is null for Tree.
        /// </summary>
        internal override FileViewComparer.SortBy? SortBy
        {
            get { return m_sortBy; }
        }
        /// <summary>
        /// System columns sort by built-in keys, never by a metadata field.
        /// </summary>
        internal override MetaField SortMetaField
        {
            get { return null; }
        }

        /// <summary>
        /// Assigned only in the constructors and never changed afterwards.
        /// </summary>
        private FileViewComparer.SortBy? m_sortBy = null;


        public const int TreeColumnWidth = 25;



    }
}
