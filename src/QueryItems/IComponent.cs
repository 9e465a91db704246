using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.QueryItems
{
    /// <summary>
    /// This is the version number of the search expression format. It is used when a text format is
    /// given meant to be passed directly to the search engine. This format is also used within the
    /// SearchSettings.
    /// 
    /// If you add new features to the format, provide a new version number larger than the previous
    /// ones and modify the reading code accordingly. The writing code always writes the newest
    /// version so you may also have to modify this. If something can not be written as required by
    /// an older version but is required to be written as such, you have to design a proper error
    /// message.
    /// </summary>
    internal enum SearchExpressionVersion
    {
        /// <summary>
        /// The initial version of the search expression format.
        /// </summary>
        Initial = 0,

        /// <summary>
        /// This version adds datetime comparisons beyond simple dates to the format.
        /// </summary>
        WithDateTimeComparison = 1,

        /// <summary>
        /// This version adds support for infix search statements.
        /// </summary>
        WithInfixSearch = 2
    }
    /// <summary>
    /// Chooses how a query statement's value is entered and compared.
    /// </summary>
    internal enum QueryStatementQueryType
    {
        Default,
        Date,
        DateTime,
        State,
        Selection,
        YesNo
    }
}
