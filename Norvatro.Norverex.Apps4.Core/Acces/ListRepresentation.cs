/*
 * Linear lookups by CleNorverex. Get returns the first match or null, and ContainsValue reports
 * whether Get would find one.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class ListRepresentation : IndexedList<IRepresentation>
    {
        public bool ContainsValue(int pCle)
        {
            foreach (IRepresentation Object in this)
            {
                if (Object.CleNorverex == pCle)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With duplicate keys, the earliest-added entry wins.
        /// </summary>
        public IRepresentation Get(int pCle)
        {
            foreach (IRepresentation Object in this)
            {
                if (Object.CleNorverex == pCle)
                {
                    return Object;
                }
            }

            return null;
        }
    }
}
