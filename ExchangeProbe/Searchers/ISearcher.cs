/*
 * Common contract for searchers that run one query and return every match as a list.
 */
using System.Collections.Generic;

namespace ExchangeProbe.Searchers
{
    internal interface ISearcher<T>
    {
        List<T> Search();
    }
}
