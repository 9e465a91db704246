/*
 * Routes grid server-mode requests for keys, row count, unique values, group children and top
 * group info to one extended service query. CreateDataSourceWrapper builds
 * ODataInstantFeedbackSource lists. Their GetSource event attaches five extender handlers, and
 * their DismissSource event detaches them. Each handler packs its event arguments into an
 * ExtendedDataParametersContainer. PerformExtendedQuery serializes that container into the query
 * string of a request on the service base URI, runs it through the context's Execute method and
 * deserializes the first string returned. When the result is null, the handler leaves the event
 * with Handled unset.
 */
using DevExpress.Data;
using DevExpress.Xpf.Core.ServerMode;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.Reflection;
using DevExpress.Data.Filtering;
using DevExpress.Data.ODataLinq;
using DevExpress.Xpf.Core.ServerMode.Native;


namespace MelnoTec.DMS
{
    internal class ODataInstantFeedbackDataSourceEx : ODataInstantFeedbackDataSource
    {
        public ODataInstantFeedbackDataSourceEx()
        {
        }

        /// <summary>
        /// Each delegate passed to the wrapper casts its IListSource straight to
        /// ODataInstantFeedbackSource, so the wrapper must only hand them lists made by createList.
        /// The ten arguments are positional and must stay in the constructor's order.
        /// </summary>
        protected override WcfInstantFeedbackDataSourceWrapper CreateDataSourceWrapper()
        {
            Func<IListSource> createList = () => { return new ODataInstantFeedbackSource(); };
            Action<IListSource> onRefresh = (l) => { ((ODataInstantFeedbackSource)l).Refresh(); };
            Action<IListSource, bool> setAreSourceRowsThreadSafe = (l, a) => { ((ODataInstantFeedbackSource)l).AreSourceRowsThreadSafe = a; };
            Action<IListSource, string> setDefaultSorting = (l, a) => { ((ODataInstantFeedbackSource)l).DefaultSorting = a; };
            // The key list comes from this source's KeyExpression, split by
            // CreateKeyExpressionArray, so "Id;Rev" becomes the two keys Id and Rev.
            Action<IListSource, string> setKeyExpressions = (l, e) =>
            {
                ((ODataInstantFeedbackSource)l).KeyExpressions = CreateKeyExpressionArray(this.KeyExpression);
            };
            // The remove delegates name the same method groups as the add delegates, which lets -=
            // detach exactly the handlers that += attached.
            Action<IListSource> addGetSource = (l) => { ((ODataInstantFeedbackSource)l).GetSource += Data_GetSourceEx; };
            Action<IListSource> addDismissSource = (l) => { ((ODataInstantFeedbackSource)l).DismissSource += Data_DismissSourceEx; };
            Action<IListSource> removeGetSource = (l) => { ((ODataInstantFeedbackSource)l).GetSource -= Data_GetSourceEx; };
            Action<IListSource> removeDismissSource = (l) => { ((ODataInstantFeedbackSource)l).DismissSource -= Data_DismissSourceEx; };
            Action<IListSource, string> setFilter = (l, filter) =>
            {
                ((ODataInstantFeedbackSource)l).FixedFilterString = filter;
            };
            return new WcfInstantFeedbackDataSourceWrapper(createList, onRefresh, setAreSourceRowsThreadSafe, setDefaultSorting, setKeyExpressions, addGetSource, addDismissSource, removeGetSource, removeDismissSource, setFilter);
        }

        /// <summary>
        /// Each call adds one more subscription per event on e.Extender, so every GetSource must be
        /// matched by a DismissSource on the same extender, or the handlers run once per extra
        /// attach. The inherited Data_GetSource runs only after the hooks are in place.
        /// </summary>
        protected void Data_GetSourceEx(object sender, GetSourceEventArgs e)
        {
            e.Extender.CustomFetchKeys += this.Data_CustomFetchKeys;
            e.Extender.CustomGetCount += this.Data_CustomGetCount;
            e.Extender.CustomGetUniqueValues += this.Data_CustomGetUniqueValues;
            e.Extender.CustomPrepareChildren += this.Data_CustomPrepareChildren;
            e.Extender.CustomPrepareTopGroupInfo += this.Data_CustomPrepareTopGroupInfo;

            this.Data_GetSource(sender, e);
        }

        /// <summary>
        /// Detaches the same five handlers from the same extender before the inherited
        /// Data_DismissSource runs.
        /// </summary>
        protected void Data_DismissSourceEx(object sender, GetSourceEventArgs e)
        {
            e.Extender.CustomFetchKeys -= this.Data_CustomFetchKeys;
            e.Extender.CustomGetCount -= this.Data_CustomGetCount;
            e.Extender.CustomGetUniqueValues -= this.Data_CustomGetUniqueValues;
            e.Extender.CustomPrepareChildren -= this.Data_CustomPrepareChildren;
            e.Extender.CustomPrepareTopGroupInfo -= this.Data_CustomPrepareTopGroupInfo;

            this.Data_DismissSource(sender, e);
        }

        // Internal functions.
        private ODataInstantFeedbackSource GetSource(IListSource s)
        {
            // This is a direct cast, so a list of any other type throws InvalidCastException.
            return (ODataInstantFeedbackSource)s;
        }

        internal static string[] CreateKeyExpressionArray(string keyExpressions)
        {
            // Null stays null. Otherwise every ';' splits, so "" gives one empty key, and
            // "Id;;Rev" gives three entries with an empty one in the middle.
            if (keyExpressions == null)
                return null;
            return keyExpressions.Split(';');
        }

        private void Data_CustomFetchKeys(object sender, DevExpress.Data.Helpers.CustomFetchKeysEventArgs e)
        {
            // The key columns come from KeyExpressionField, parsed as a criteria list, and are
            // combined with the grid's current filter, sort order and skip/take window.
            ExtendedDataParametersContainer container = new ExtendedDataParametersContainer(CriteriaOperator.ParseList(this.KeyExpressionField), e.Where, e.Order, e.Skip, e.Take);
            ExtendedDataResultContainer result = this.PerformExtendedQuery(container);
            // All five handlers follow this pattern: only a non-null result sets e.Result and
            // Handled, so a failed query leaves the request untouched.
            if (result != null)
            {
                e.Result = result.GetKeys();
                e.Handled = true;
            }
        }
        private void Data_CustomGetCount(object sender, DevExpress.Data.Helpers.CustomGetCountEventArgs e)
        {
            ExtendedDataParametersContainer container = new ExtendedDataParametersContainer(e.Where);
            ExtendedDataResultContainer result = this.PerformExtendedQuery(container);
            if (result != null)
            {
                e.Result = result.GetCount();
                e.Handled = true;
            }
        }
        private void Data_CustomGetUniqueValues(object sender, DevExpress.Data.Helpers.CustomGetUniqueValuesEventArgs e)
        {
            ExtendedDataParametersContainer container = new ExtendedDataParametersContainer(e.Expression, e.MaxCount, e.Where);
            ExtendedDataResultContainer result = this.PerformExtendedQuery(container);
            if (result != null)
            {
                e.Result = result.GetUniqueValues();
                e.Handled = true;
            }
        }
        private void Data_CustomPrepareChildren(object sender, DevExpress.Data.Helpers.CustomPrepareChildrenEventArgs e)
        {
            ExtendedDataParametersContainer container = new ExtendedDataParametersContainer(e.GroupWhere, e.GroupByDescriptor, e.Summaries);

            ExtendedDataResultContainer result = this.PerformExtendedQuery(container);
            if (result != null)
            {
                e.Result = result.GetChildren();
                e.Handled = true;
            }
        }
        private void Data_CustomPrepareTopGroupInfo(object sender, DevExpress.Data.Helpers.CustomPrepareTopGroupInfoEventArgs e)
        {
            ExtendedDataParametersContainer container = new ExtendedDataParametersContainer(e.Where, e.Summaries);
            ExtendedDataResultContainer result = this.PerformExtendedQuery(container);
            if (result != null)
            {
                e.Result = result.GetTopGroupInfo();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any exception, including a missing context or query, is logged and turned into null.
        /// Callers therefore see the same null as for a context without a usable BaseUri.
        /// </summary>
        private ExtendedDataResultContainer PerformExtendedQuery(ExtendedDataParametersContainer parameters)
        {
            try
            {
                if (this.ContextField == null || this.QueryField == null)
                    throw new InvalidOperationException("Invalid source");

                string serviceUri = GetServiceUri(this.ContextField);
                if (serviceUri == null) return null;
                // The query name is appended directly after the base URI, so the base must end
                // with a slash.
                if (!serviceUri.EndsWith("/")) serviceUri = serviceUri + "/";

                string parametersString = ExtendedDataHelper.Serialize<ExtendedDataParametersContainer>(parameters);
                Uri requestUri = new Uri(string.Format("{0}{1}{2}{3}?extendedParameters={4}", serviceUri, GetQueryName(GetRequestUri(this.QueryField)), "(", ")", parametersString));
                // Only the first string from the reply is deserialized; an empty reply passes null
                // to Deserialize.
                return ExtendedDataHelper.Deserialize<ExtendedDataResultContainer>(this.GetValues(this.ContextField, requestUri).FirstOrDefault());
            }
            catch (Exception ex)
            {
                Common.Logging.WriteException(ex);
                return null;
            } 
        }
        /// <summary>
        /// Reads a public BaseUri property by reflection, so any context type exposing one works. A
        /// missing property, or a value that is not a Uri, gives null.
        /// </summary>
        private string GetServiceUri(object context)
        {
            var uriPropertyInfo = context.GetType().GetProperty("BaseUri");
            if (uriPropertyInfo == (PropertyInfo)null)
                return null;
            Uri uri = uriPropertyInfo.GetValue(context, null) as Uri;
            if (uri != null)
                return uri.AbsoluteUri;
            else
                return null;
        }
        /// <summary>
        /// Uses the same reflection lookup for a RequestUri property on the query object. A null
        /// result here makes GetQueryName throw, and PerformExtendedQuery logs that exception.
        /// </summary>
        private Uri GetRequestUri(object query)
        {
            var uriPropertyInfo = query.GetType().GetProperty("RequestUri");
            if (uriPropertyInfo == (PropertyInfo)null)
                return null;
            Uri uri = uriPropertyInfo.GetValue(query, null) as Uri;
            if (uri != null)
                return uri;
            else
                return null;
        }
        /// <summary>
        /// Picks the first public instance method named Execute whose parameters are all Uri and
        /// closes it over string. It then compiles a lambda equal to (object a, Uri uri) =&gt;
        /// ((ContextType)a).Execute&lt;string&gt;(uri), rebuilding it on every call.
        /// </summary>
        private IEnumerable<string> GetValues(object context, Uri uri)
        {
            Type contextType = context.GetType();

            var srcParam = Expression.Parameter(typeof(object), "a");
            var convExpr = Expression.Convert(srcParam, contextType);

            var uriParam = Expression.Parameter(typeof(Uri), "uri");

            var methodInfo = contextType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name == "Execute")
                .Where(m => m.GetParameters().All(p => p.ParameterType == typeof(Uri)))
                .FirstOrDefault();
            // MakeGenericMethod throws unless the chosen Execute is a generic method definition
            // with one type parameter; PerformExtendedQuery catches that exception.
            methodInfo = methodInfo.MakeGenericMethod(new Type[] { typeof(string) });

            var methodCallExpr = Expression.Call(convExpr, methodInfo, new[] { uriParam });

            Func<object, Uri, IEnumerable<string>> func =
                Expression.Lambda<Func<object, Uri, IEnumerable<string>>>(methodCallExpr, srcParam, uriParam).Compile();

            return func(context, uri);
        }

        /// <summary>
        /// Returns the last segment of the URI path: /svc/Orders gives Orders, while /svc/Orders/
        /// gives an empty name because Split leaves an empty final element.
        /// </summary>
        internal static string GetQueryName(Uri requestUri)
        {
            string name = requestUri.AbsolutePath.Split('/').Last();
            if (name.EndsWith("/"))
            {
                name = name.Substring(0, name.Length - "/".Length);
            }
            return name;
        }
    }
}
