/*
 * Holds the observable list of items shown beneath one parent item, together with a random GUID
 * id, a reference counter and a record of item types. The counter is a plain property that this
 * class never changes on its own. AddType keeps the type list free of duplicates, and HasTypes
 * checks whether every given type was added.
 */
using MelnoTec.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorroNix.SystemItems
{
    /// <summary>
    /// Holds an ObservableCollection of BaseItems for viewing purpose
    /// plus some information
    /// </summary>
    class CacheItems
    {
        private int m_refCnt = 0;
        public int RefCnt { get => m_refCnt; set => m_refCnt = value; }

        private readonly ObservableCollection<BaseItem>     m_items = new ObservableCollection<BaseItem>();
        private readonly BaseItem                           m_parent;
		public string id = Guid.NewGuid().ToString();

        public ObservableCollection<BaseItem> Items => m_items;
        public BaseItem Parent => m_parent;

		private List<Type> m_types = new List<Type>();
		public IEnumerable<Type> Types => m_types;

		public void AddType(Type type) 
		{
			if (m_types.Contains(type))
			{ 
				return;
			}
			m_types.Add(type);
		}

		public bool HasType(Type type) => m_types.Contains(type);

		/// <summary>
		/// An empty array yields true, since no type is missing.
		/// </summary>
		public bool HasTypes(Type[] types)
		{
			foreach (var type in types)
			{
				if (!m_types.Contains(type))
					return false;
			}
			return true;
		}

		public CacheItems(BaseItem parent)
        {
            m_parent = parent;
        }
    }
}
