/*
 * Caches item collections by id in two tiers. Retain stores a strong reference plus a weak one,
 * and Release drops only the strong one. Get reads the weak tier alone, so a released entry stays
 * reachable until the garbage collector reclaims it.
 */
using System;
using System.Collections.Generic;

namespace TorroNix.SystemItems
{
    internal class ItemCache
    {
        private Dictionary<string, CacheItems> m_retainCache = new Dictionary<string, CacheItems>();
		private Dictionary<string, WeakReference<CacheItems>> m_weakCache = new Dictionary<string, WeakReference<CacheItems>>();
        public CacheItems Get(string id)
        {
            if (!m_weakCache.ContainsKey(id))
            {
                return null;
            }
            CacheItems c;
            // A collected target is pruned here, so dead entries are removed lazily on lookup.
            if (!m_weakCache[id].TryGetTarget(out c))
            {
                m_weakCache.Remove(id);
                return null;
            }
            return c;
        }
        public void Retain(string id, CacheItems items)
        {
            m_retainCache[id] = items;
            m_weakCache[id] = new WeakReference<CacheItems>(items);
        }
        public void Release(string id)
        {
            if (m_retainCache.ContainsKey(id))
            {
                m_retainCache.Remove(id);
            }
        }
        /// <summary>
        /// Unlike Release, this also drops the weak entry, so Get returns null at once.
        /// </summary>
        public void Remove(string id)
        {
            if (m_retainCache.ContainsKey(id))
            {
                m_retainCache.Remove(id);
            }
            if (m_weakCache.ContainsKey(id))
            {
                m_weakCache.Remove(id);
            }
        }
        public void Clear()
        {
            m_retainCache.Clear();
            m_weakCache.Clear();
        }
    }
}
