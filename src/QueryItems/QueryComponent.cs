/*
 * Anything that can produce a search expression implements this single method.
 */
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.QueryItems
{
    internal interface QueryComponent
    {
        MelnoTec.DMS.SearchExpression GetSearchExpression();
    }
}
