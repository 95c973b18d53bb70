/*
 * Keyed snapshot of entities that is either unset (null dictionary) or filled wholesale by Save;
 * Flush drops it again and IsValid reports which state it is in.
 */
using System.Collections.Generic;

namespace ExchangeProbe.Entities
{
    public sealed class EntityCache<TKey, T> where T : CachedEntity<TKey>
    {
        private Dictionary<TKey, T>       m_Cache;

        public EntityCache()
        {
        }

        /// <summary>
        /// The indexer and Load need a prior Save; reading a key that is not present throws
        /// KeyNotFoundException.
        /// </summary>
        public T this[TKey primaryKey]
        {
            get { return m_Cache[primaryKey]; }
            internal set { m_Cache[primaryKey] = value; }
        }

        public bool IsValid
        {
            get { return (m_Cache != null); }
        }

        public void Flush()
        {
            m_Cache = null;
        }

        public void Save(IList<T> list)
        {
            // Save replaces rather than merges; if two entities share a key, the later one in the
            // list wins.
            m_Cache = new Dictionary<TKey, T>();

            foreach(T   entity in list)
            {
                m_Cache[entity.PrimaryKey] = entity;
            }
        }

        public List<T> Load()
        {
            // Returns a new list, so callers can change it without touching the cache; the order
            // is the dictionary's, not necessarily the saved list's.
            List<T>           list = new List<T>();

            foreach(T   entity in m_Cache.Values)
            {
                list.Add(entity);
            }

            return list;
        }

    }
}
