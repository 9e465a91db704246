/*
 * Gives a column's sort direction, with None as a third choice beside ascending and descending.
 */
using MelnoTec.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;

namespace MelnoTec.DMS
{
    public enum ColumnSortOrder
    {
        Ascending,
        Descending,
        None
    }
}
