/*
 * Factory base that gives subclasses one static EntityCache per closed generic type, so every
 * factory for the same key and entity type shares a single cache.
 */
namespace ExchangeProbe.Entities.Factories
{
    public abstract class CachedEntityFactory<TKey, T> : EntityFactory<T> where T : CachedEntity<TKey>
    {
        private static EntityCache<TKey, T>  m_Cache = new EntityCache<TKey, T>();

        protected EntityCache<TKey, T> Cache
        {
            get { return m_Cache; }
        }

        protected void AddInstanceToCache(T entity)
        {
            Cache[entity.PrimaryKey] = entity;
        }
    }
}
