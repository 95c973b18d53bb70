/*
 * Base for entities identified by a key, which is checked for null once at construction and then
 * exposed read-only for caching.
 */
namespace ExchangeProbe.Entities
{
    public abstract class CachedEntity<TKey> : Entity
    {
        private TKey            m_PrimaryKey;

        public CachedEntity(TKey primaryKey)
        {
            CheckReferences(primaryKey);

            m_PrimaryKey = primaryKey;
        }

        public TKey PrimaryKey
        {
            get { return m_PrimaryKey; }
        }
    }
}
