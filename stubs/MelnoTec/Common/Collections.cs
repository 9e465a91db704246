// Stand-in for MelnoTec.Common EventArgs<T>, SerializableDictionary<K,V>, ObservableDictionary<K,V> (maker's general collection helpers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MelnoTec.Common
{
	/// <summary>
	/// FindIndex returns the position of the first match, or -1 if there is none.
	/// SerializableDictionary writes each pair as item, key and value elements through its own
	/// XmlSerializer per type, and ReadXml reads that layout back through the indexer, so a
	/// repeated key keeps its last value. ObservableDictionary wraps a private Dictionary and,
	/// after each change, raises CollectionChanged and then PropertyChanged for Count, Item[], Keys
	/// and Values. Overwriting an existing key reports Replace, while Remove and Clear report
	/// Reset.
	/// </summary>
	public static class CollectionExtensions
	{
		public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> match)
		{
			int i = 0;
			foreach (var item in source) { if (match(item)) return i; i++; }
			return -1;
		}
	}

	public class EventArgs<T> : EventArgs
	{
		public EventArgs(T data) { Data = data; }
		public T Data { get; }
	}

	/// <summary>Dictionary that XmlSerializer can write and read (item/key/value elements).</summary>
	[Serializable]
	[XmlRoot("dictionary")]
	public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
	{
		public SerializableDictionary() { }
		protected SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public XmlSchema GetSchema() => null;

		public void ReadXml(XmlReader reader)
		{
			var ks = new XmlSerializer(typeof(TKey));
			var vs = new XmlSerializer(typeof(TValue));
			bool empty = reader.IsEmptyElement;
			reader.Read();
			if (empty) return;
			while (reader.NodeType != XmlNodeType.EndElement && !reader.EOF)
			{
				if (reader.NodeType != XmlNodeType.Element) { reader.Read(); continue; }
				reader.ReadStartElement("item");
				reader.ReadStartElement("key");
				var key = (TKey)ks.Deserialize(reader);
				reader.ReadEndElement();
				reader.ReadStartElement("value");
				var value = (TValue)vs.Deserialize(reader);
				reader.ReadEndElement();
				this[key] = value;
				reader.ReadEndElement();
				reader.MoveToContent();
			}
			reader.ReadEndElement();
		}

		public void WriteXml(XmlWriter writer)
		{
			var ks = new XmlSerializer(typeof(TKey));
			var vs = new XmlSerializer(typeof(TValue));
			foreach (var kv in this)
			{
				writer.WriteStartElement("item");
				writer.WriteStartElement("key");
				ks.Serialize(writer, kv.Key);
				writer.WriteEndElement();
				writer.WriteStartElement("value");
				vs.Serialize(writer, kv.Value);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}
	}

	/// <summary>Dictionary that reports its changes (for bindings).</summary>
	public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
	{
		private readonly Dictionary<TKey, TValue> m_dict = new Dictionary<TKey, TValue>();

		public event NotifyCollectionChangedEventHandler CollectionChanged;
		public event PropertyChangedEventHandler PropertyChanged;

		private void Changed(NotifyCollectionChangedEventArgs e)
		{
			CollectionChanged?.Invoke(this, e);
			foreach (var p in new[] { "Count", "Item[]", "Keys", "Values" })
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
		}

		public TValue this[TKey key]
		{
			get => m_dict[key];
			set
			{
				bool had = m_dict.TryGetValue(key, out TValue old);
				m_dict[key] = value;
				var item = new KeyValuePair<TKey, TValue>(key, value);
				Changed(had ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, new KeyValuePair<TKey, TValue>(key, old))
					: new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
			}
		}

		public ICollection<TKey> Keys => m_dict.Keys;
		public ICollection<TValue> Values => m_dict.Values;
		public int Count => m_dict.Count;
		public bool IsReadOnly => false;

		public void Add(TKey key, TValue value)
		{
			m_dict.Add(key, value);
			Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
		}

		public bool Remove(TKey key)
		{
			if (!m_dict.Remove(key)) return false;
			Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
			return true;
		}

		public void Clear()
		{
			m_dict.Clear();
			Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public bool ContainsKey(TKey key) => m_dict.ContainsKey(key);
		public bool TryGetValue(TKey key, out TValue value) => m_dict.TryGetValue(key, out value);
		public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
		public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).Contains(item);
		public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => ((ICollection<KeyValuePair<TKey, TValue>>)m_dict).CopyTo(array, index);
		public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => m_dict.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => m_dict.GetEnumerator();
	}
}
