/*
 * Abstract root of all entities, with an internal constructor so only this assembly can derive
 * from it, and a shared null-argument guard.
 */
using System;

namespace ExchangeProbe.Entities
{
	public abstract class Entity
	{
		internal Entity()
        {
        }

        /// <summary>
        /// Throws InvalidOperationException at the first null argument; the remaining arguments are
        /// not checked.
        /// </summary>
        protected void CheckReferences(params object[] references)
        {
            foreach (object obj in references)
            {
                if (obj == null)
                {
                    throw new InvalidOperationException("Referenced object can't be null");
                }
            }
        }
	}
}
