// Search capabilities of a connection: the query format version it understands and whether it matches terms inside words.
using MelnoTec.DMS.Connection;

namespace TorroNix.QueryItems
{
    internal static class Extenstions
    {
        /// <summary>
        /// Only a server with the full-text engine (a server connection that can sort its search
        /// results) finds terms inside words; other connections match word beginnings.
        /// </summary>
        public static bool SupportsInfixSearch(this SystemConnection connection)
        {
            return connection?.ContentConnection is ServerConnection
                && !Helper.HasPermission(connection.Configuration, DMSConnection.NO_ELASTICSEARCH_SORTING);
        }

        public static SearchExpressionVersion GetSearchExpressionVersion(this SystemConnection connection)
        {
            if (connection == null || Helper.HasPermission(connection.Configuration, DMSConnection.NO_META_DATA_TYPE_DATETIME))
                return SearchExpressionVersion.Initial;
            return connection.SupportsInfixSearch() ? SearchExpressionVersion.WithInfixSearch : SearchExpressionVersion.WithDateTimeComparison;
        }
    }
}
