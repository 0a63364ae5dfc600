/*
 * A list that refuses an item it already Contains and can stamp each item's Index with its current
 * position.
 */
using System.Collections.Generic;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class IndexedList<T> : List<T> where T : IIndexed
    {
        /// <summary>
        /// This hides List&lt;T&gt;.Add rather than overriding it, so the duplicate check only runs
        /// when the call is made through an IndexedList-typed reference.
        /// </summary>
        public void Add(T pObject)
        {
            if (Contains(pObject))
            {
                return;
            }

            base.Add(pObject);
        }

        /// <summary>
        /// Indexes go stale after inserts or removals, so call this again to renumber. For example,
        /// items a, b, c get 0, 1, 2.
        /// </summary>
        public virtual void BuildIndex()
        {
            for (int i = 0; i < Count; i++)
            {
                T valeur = this[i];
                valeur.Index = i;
            }
        }
    }
}
