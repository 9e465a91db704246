// Stand-in for DevExpress.Data (+ .Filtering, .Helpers, .ODataLinq, .TreeList, .Extensions), DevExpress.XtraGrid and DevExpress.Utils: small working parts, no WPF types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace DevExpress.Data
{
	public enum ColumnSortOrder { None, Ascending, Descending }
	public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }

	public interface IDataControllerVisualClient
	{
		void UpdateLayout();
	}

	public class CurrencyDataController
	{
		public static bool DisableThreadingProblemsDetection { get; set; }
	}

	// Debounces actions per key object: a new call for the same key replaces the pending one.
	public static class DelayedExecutionExtension
	{
		const int DefaultDelay = 250;
		static readonly Dictionary<object, Timer> s_pending = new Dictionary<object, Timer>();

		public static void DelayedExecute(this object key, Action action) => DelayedExecute(key, DefaultDelay, action);
		public static void DelayedExecute(this object key, int delay, Action action)
		{
			var context = SynchronizationContext.Current;
			Timer timer = null;
			timer = new Timer(_ =>
			{
				lock (s_pending)
				{
					if (!s_pending.TryGetValue(key, out var t) || t != timer) return;
					s_pending.Remove(key);
				}
				timer.Dispose();
				if (context != null) context.Post(a => action(), null); else action();
			});
			lock (s_pending)
			{
				if (s_pending.TryGetValue(key, out var old)) old.Dispose();
				s_pending[key] = timer;
			}
			timer.Change(delay, Timeout.Infinite);
		}
		public static void RemoveDelayedExecute(this object key)
		{
			lock (s_pending)
				if (s_pending.TryGetValue(key, out var old)) { old.Dispose(); s_pending.Remove(key); }
		}
	}
}

namespace DevExpress.Data.Extensions
{
	internal static class NamespaceMarker { }
}

namespace DevExpress.Data.TreeList
{
	public interface ITreeListNodeCollection : IEnumerable
	{
		int Count { get; }
	}
}

namespace DevExpress.Data.Filtering
{
	// Holds the criteria text; parameters are put in for '?' placeholders. Equal when the texts are equal.
	public class CriteriaOperator
	{
		readonly string m_text;
		protected CriteriaOperator(string text) { m_text = text; }

		static string Literal(object v) => v switch
		{
			null => "null",
			string s => "'" + s.Replace("'", "''") + "'",
			DateTime d => "#" + d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + "#",
			bool b => b ? "True" : "False",
			Enum e => "'" + e + "'",
			IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
			_ => "'" + v + "'",
		};

		/// <summary>
		/// This stub only substitutes the '?' placeholders into the text and never checks the
		/// syntax. DevExpress's Parse, by contrast, builds an operator tree and throws on malformed
		/// criteria.
		/// </summary>
		public static CriteriaOperator Parse(string criteria, params object[] parameters)
		{
			if (string.IsNullOrWhiteSpace(criteria)) return null;
			var sb = new System.Text.StringBuilder();
			int p = 0; bool inString = false;
			foreach (var c in criteria)
			{
				if (c == '\'') inString = !inString;
				if (c == '?' && !inString && parameters != null && p < parameters.Length) sb.Append(Literal(parameters[p++]));
				else sb.Append(c);
			}
			return new CriteriaOperator(sb.ToString().Trim());
		}

		public static CriteriaOperator[] ParseList(string criteriaList, params object[] parameters)
		{
			if (string.IsNullOrWhiteSpace(criteriaList)) return new CriteriaOperator[0];
			return criteriaList.Split(';').Select(s => Parse(s, parameters)).Where(c => !ReferenceEquals(c, null)).ToArray();
		}

		public override string ToString() => m_text;
		public override bool Equals(object obj) => obj is CriteriaOperator c && c.m_text == m_text;
		public override int GetHashCode() => m_text.GetHashCode();
	}

	public class BinaryOperator : CriteriaOperator
	{
		public BinaryOperator(string propertyName, object value) : base("[" + propertyName + "] = " + Parse("?", value)) { }
	}
}

namespace DevExpress.Data.Helpers
{
	using DevExpress.Data.Filtering;

	public class ServerModeOrderDescriptor
	{
		public ServerModeOrderDescriptor(CriteriaOperator sortExpression, bool isDesc) { SortExpression = sortExpression; IsDesc = isDesc; }
		public CriteriaOperator SortExpression { get; }
		public bool IsDesc { get; }
	}

	public class ServerModeSummaryDescriptor
	{
		public ServerModeSummaryDescriptor(CriteriaOperator summaryExpression, string summaryType) { SummaryExpression = summaryExpression; SummaryType = summaryType; }
		public CriteriaOperator SummaryExpression { get; }
		public string SummaryType { get; }
	}

	public class ServerModeGroupInfoData
	{
		public ServerModeGroupInfoData(object groupValue, int dataRowCount, object[] summary) { GroupValue = groupValue; DataRowCount = dataRowCount; Summary = summary; }
		public object GroupValue { get; }
		public int DataRowCount { get; }
		public object[] Summary { get; }
	}

	public class CustomFetchKeysEventArgs : EventArgs
	{
		public CriteriaOperator Where { get; set; }
		public ServerModeOrderDescriptor[] Order { get; set; }
		public int Skip { get; set; }
		public int Take { get; set; }
		public object[] Result { get; set; }
		public bool Handled { get; set; }
	}

	public class CustomGetCountEventArgs : EventArgs
	{
		public CriteriaOperator Where { get; set; }
		public int Result { get; set; }
		public bool Handled { get; set; }
	}

	public class CustomGetUniqueValuesEventArgs : EventArgs
	{
		public CriteriaOperator Expression { get; set; }
		public int MaxCount { get; set; }
		public CriteriaOperator Where { get; set; }
		public object[] Result { get; set; }
		public bool Handled { get; set; }
	}

	public class CustomPrepareChildrenEventArgs : EventArgs
	{
		public CriteriaOperator GroupWhere { get; set; }
		public ServerModeOrderDescriptor[] GroupByDescriptor { get; set; }
		public ServerModeSummaryDescriptor[] Summaries { get; set; }
		public ServerModeGroupInfoData[] Result { get; set; }
		public bool Handled { get; set; }
	}

	public class CustomPrepareTopGroupInfoEventArgs : EventArgs
	{
		public CriteriaOperator Where { get; set; }
		public ServerModeSummaryDescriptor[] Summaries { get; set; }
		public ServerModeGroupInfoData Result { get; set; }
		public bool Handled { get; set; }
	}

	// Lets handlers answer the server-mode queries of an instant-feedback source.
	public class ServerModeQueryExtender
	{
		public event EventHandler<CustomFetchKeysEventArgs> CustomFetchKeys;
		public event EventHandler<CustomGetCountEventArgs> CustomGetCount;
		public event EventHandler<CustomGetUniqueValuesEventArgs> CustomGetUniqueValues;
		public event EventHandler<CustomPrepareChildrenEventArgs> CustomPrepareChildren;
		public event EventHandler<CustomPrepareTopGroupInfoEventArgs> CustomPrepareTopGroupInfo;
	}

	// The list a grid reads from an asynchronous source; valid once its source has been fetched.
	public class AsyncListWrapper : IList
	{
		readonly IList m_list;
		public AsyncListWrapper(IList list) { m_list = list ?? new ArrayList(); }
		public bool IsValidState => true;
		public object this[int index] { get => m_list[index]; set => m_list[index] = value; }
		public bool IsReadOnly => true;
		public bool IsFixedSize => m_list.IsFixedSize;
		public int Count => m_list.Count;
		public object SyncRoot => m_list.SyncRoot;
		public bool IsSynchronized => m_list.IsSynchronized;
		public int Add(object value) => throw new NotSupportedException();
		public void Clear() => throw new NotSupportedException();
		public bool Contains(object value) => m_list.Contains(value);
		public void CopyTo(Array array, int index) => m_list.CopyTo(array, index);
		public IEnumerator GetEnumerator() => m_list.GetEnumerator();
		public int IndexOf(object value) => m_list.IndexOf(value);
		public void Insert(int index, object value) => throw new NotSupportedException();
		public void Remove(object value) => throw new NotSupportedException();
		public void RemoveAt(int index) => throw new NotSupportedException();
	}
}

namespace DevExpress.Data.ODataLinq
{
	using DevExpress.Data.Filtering;
	using DevExpress.Data.Helpers;

	public class GetSourceEventArgs : EventArgs
	{
		public ServerModeQueryExtender Extender { get; } = new ServerModeQueryExtender();
		public object Query { get; set; }
		public string KeyExpression { get; set; }
		public bool AreSourceRowsThreadSafe { get; set; }
		public object Tag { get; set; }
		public bool Handled { get; set; }
	}

	public class ExtendedDataParametersContainer
	{
		public ExtendedDataParametersContainer() { }
		public ExtendedDataParametersContainer(CriteriaOperator where) { Where = where; }
		public ExtendedDataParametersContainer(CriteriaOperator where, ServerModeSummaryDescriptor[] summaries) { Where = where; Summaries = summaries; }
		public ExtendedDataParametersContainer(CriteriaOperator expression, int maxCount, CriteriaOperator where) { Expression = expression; MaxCount = maxCount; Where = where; }
		public ExtendedDataParametersContainer(CriteriaOperator groupWhere, ServerModeOrderDescriptor[] groupBy, ServerModeSummaryDescriptor[] summaries) { Where = groupWhere; Order = groupBy; Summaries = summaries; }
		public ExtendedDataParametersContainer(CriteriaOperator[] keys, CriteriaOperator where, ServerModeOrderDescriptor[] order, int skip, int take) { Keys = keys; Where = where; Order = order; Skip = skip; Take = take; }
		public CriteriaOperator[] Keys { get; set; }
		public CriteriaOperator Where { get; set; }
		public CriteriaOperator Expression { get; set; }
		public ServerModeOrderDescriptor[] Order { get; set; }
		public ServerModeSummaryDescriptor[] Summaries { get; set; }
		public int MaxCount { get; set; }
		public int Skip { get; set; }
		public int Take { get; set; }
	}

	public class ExtendedDataResultContainer
	{
		public object[] Keys { get; set; }
		public int Count { get; set; }
		public object[] UniqueValues { get; set; }
		public ServerModeGroupInfoData[] Children { get; set; }
		public ServerModeGroupInfoData TopGroupInfo { get; set; }
		public object[] GetKeys() => Keys;
		public int GetCount() => Count;
		public object[] GetUniqueValues() => UniqueValues;
		public ServerModeGroupInfoData[] GetChildren() => Children;
		public ServerModeGroupInfoData GetTopGroupInfo() => TopGroupInfo;
	}

	// No OData server here: the list holds the rows of the query GetSource hands over (no server-mode queries); GetSource is raised once until DismissSource.
	public class ODataInstantFeedbackSource : IListSource, IDisposable
	{
		GetSourceEventArgs m_current;
		public event EventHandler<GetSourceEventArgs> GetSource;
		public event EventHandler<GetSourceEventArgs> DismissSource;
		public bool AreSourceRowsThreadSafe { get; set; }
		public string DefaultSorting { get; set; }
		public string FixedFilterString { get; set; }
		public string[] KeyExpressions { get; set; }
		public bool ContainsListCollection => false;

		/// <summary>
		/// In this stub, GetList enumerates the whole query at once on the calling thread.
		/// DevExpress's instant-feedback source instead loads rows in the background.
		/// </summary>
		public IList GetList()
		{
			if (m_current == null)
			{
				m_current = new GetSourceEventArgs { AreSourceRowsThreadSafe = AreSourceRowsThreadSafe, KeyExpression = KeyExpressions == null ? null : string.Join(";", KeyExpressions) };
				GetSource?.Invoke(this, m_current);
			}
			return new AsyncListWrapper(new ArrayList((m_current.Query as IEnumerable)?.Cast<object>().ToArray() ?? new object[0]));
		}
		public void Refresh() => Dismiss();
		public void Dispose() => Dismiss();
		void Dismiss()
		{
			if (m_current == null) return;
			DismissSource?.Invoke(this, m_current);
			m_current = null;
		}
	}
}

namespace DevExpress.XtraGrid
{
	public enum ColumnSortMode { Default, Value, DisplayText, Custom }
}

namespace DevExpress.Utils
{
	public enum DefaultBoolean { True, False, Default }
}
