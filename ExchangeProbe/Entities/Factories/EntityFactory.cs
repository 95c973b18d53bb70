/*
 * Common base for factories, each returning every matching entity from a parameterless Search.
 */
using System.Collections.Generic;

namespace ExchangeProbe.Entities.Factories
{
    public abstract class EntityFactory<T> where T : Entity
    {
        public abstract List<T> Search();
    }
}
