// Sort order of the file list: fixed item levels (folders before files) first, then the chosen column value, then the name.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;
using SortOrder = System.Windows.Forms.SortOrder;

namespace TorroNix.FileView
{
    internal static class FileViewComparer
    {
        /// <summary>
        /// Value maps each member to the data compared. Name, like any member without its own case,
        /// falls to the default and compares the item name, and Field needs the MetaField passed to
        /// Compare.
        /// </summary>
        internal enum SortBy
        {
            Name,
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
            Expires,
            PdfAttachment,
            Field
        }

        /// <summary>
        /// Values compare ascending. The item levels (AlwaysTop/AlwaysBottom, folders before files)
        /// follow <paramref name="order"/>: Descending keeps them as they are, Ascending reverses
        /// them, because the callers pass the opposite of the grid's direction and negate a
        /// descending result, so folders stay on top in both directions.
        /// </summary>
        public static int Compare(BaseItem a, BaseItem b, SortBy sortBy, SortOrder order, MetaField field)
        {
            if (ReferenceEquals(a, b))
                return 0;
            // The level is checked before any column, so no column value can move a file above a
            // folder.
            int level = CompareLevel(a, b);
            if (level != 0)
                return order == SortOrder.Ascending ? -level : level;
            int res = CompareValues(Value(a, sortBy, field), Value(b, sortBy, field));
            // Equal column values fall back to the name, so two files of the same size sort by
            // name; for Name itself this step would repeat the same comparison, so it is skipped.
            return res != 0 || sortBy == SortBy.Name ? res : NaturalCompare(a.Name, b.Name);
        }

        static int CompareLevel(BaseItem a, BaseItem b)
        {
            // The flags are read only when they differ. AlwaysTop on a or AlwaysBottom on b is
            // tested first and wins, and items whose flags are equal compare by SortValue.
            if (a.SortFlags != b.SortFlags)
            {
                if (a.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysTop) || b.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysBottom))
                    return -1;
                if (a.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysBottom) || b.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysTop))
                    return 1;
            }
            return a.SortValue.CompareTo(b.SortValue);
        }

        static object Value(BaseItem i, SortBy sortBy, MetaField field)
        {
            // Each cast gives null for other item kinds, so a column such as Archived yields null
            // for folders and versions, and those sort as empty.
            var f = i as FileItem;
            var l = i as FileLinkItem;
            var v = i as VersionItem;
            switch (sortBy)
            {
                case SortBy.State: return i.StateString;
                case SortBy.Version: return i.VersionString;
                case SortBy.Size: return (i as IActionItem)?.Size;
                // The extension keeps its dot, so "a.txt" gives ".txt", and a name without one
                // gives an empty string.
                case SortBy.Type: return Path.GetExtension(i.Name ?? string.Empty);
                case SortBy.Modified: return i.Date;
                case SortBy.ModifiedBy: return i.UserString;
                case SortBy.Created: return f?.Created ?? l?.Created ?? v?.Created;
                case SortBy.CreatedBy: return f?.CreatedBy ?? l?.CreatedBy ?? v?.CreatedBy;
                case SortBy.Imported: return f?.Imported ?? l?.Imported ?? v?.Imported;
                case SortBy.ImportedBy: return f?.ImportedBy ?? l?.ImportedBy ?? v?.ImportedBy;
                case SortBy.Archived: return f?.Archived ?? l?.Archived;
                case SortBy.ArchivedBy: return f?.ArchivedBy ?? l?.ArchivedBy;
                case SortBy.ArchiveSpan: return f?.ArchiveSpan ?? l?.ArchiveSpan;
                case SortBy.ArchiveRemaining: return f?.RemainingArchiveSpan ?? l?.RemainingArchiveSpan;
                case SortBy.Expires: return f?.ExpirationDate ?? l?.ExpirationDate;
                // Items without a PDF attachment (0) come before those with one (1).
                case SortBy.PdfAttachment: return i.PdfAttachment != null ? 1 : 0;
                case SortBy.Field:
                    if (field == null)
                        return null;
                    // Links are resolved to their file; a file whose info is not loaded gives null
                    // here rather than loading it.
                    FileItem fi = FileLinkItem.AsFileItem(i);
                    if (fi != null)
                        return fi.HasInfo ? fi.GetFieldValue(field.Id) : null;
                    return v?.DataInfo?.FieldData?.FirstOrDefault(a => a.FieldId == field.Id)?.Data;
                default: return i.Name;
            }
        }

        /// <summary>
        /// Empty values sort first; numbers compare by value, text naturally ("Doc2" before "Doc10").
        /// </summary>
        static int CompareValues(object x, object y)
        {
            // Null and empty strings count as empty; two empties are equal, and an empty one sorts
            // before any value.
            bool ex = x == null || (x is string sx && sx.Length == 0);
            bool ey = y == null || (y is string sy && sy.Length == 0);
            if (ex || ey)
                return ex == ey ? 0 : (ex ? -1 : 1);
            if (x is string s1 && y is string s2)
            {
                // Both strings must parse as invariant numbers to compare by value, so "9.5" sorts
                // before "10" and "1,000" is read as 1000; if only one parses, both compare as
                // text.
                if (decimal.TryParse(s1, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d1)
                    && decimal.TryParse(s2, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d2))
                    return d1.CompareTo(d2);
                return NaturalCompare(s1, s2);
            }
            // Values of the same comparable type, such as two dates, compare directly; mixed types
            // fall back to their ToString text.
            return x is IComparable c && x.GetType() == y.GetType() ? c.CompareTo(y) : NaturalCompare(x.ToString(), y.ToString());
        }

        static int NaturalCompare(string x, string y)
        {
            x = x ?? string.Empty;
            y = y ?? string.Empty;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // A digit run is compared whole: leading zeros are dropped, the longer number is
                // larger, and runs of equal length compare digit by digit, so "Doc2" sorts before
                // "Doc10" because "2" is shorter than "10".
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string nx = x.Substring(si, i - si).TrimStart('0'), ny = y.Substring(sj, j - sj).TrimStart('0');
                    int c = nx.Length != ny.Length ? nx.Length.CompareTo(ny.Length) : string.CompareOrdinal(nx, ny);
                    if (c != 0)
                        return c;
                }
                else
                {
                    // Other characters are compared one at a time in the current culture, ignoring
                    // case.
                    int c = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (c != 0)
                        return c;
                    i++;
                    j++;
                }
            }
            // When one string runs out first, the one with fewer characters left comes first, so
            // "Doc" sorts before "Doc1"; because leading zeros are dropped, "a01" and "a1" end
            // equal.
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
