/*
 * Finds the concrete EntityData for an oid by matching a registered discriminator against the end
 * of the oid. AddOidData fills a synchronized sorted list keyed by discriminator.
 * GetActualEntityData bisects those keys and, for each key it tests, cuts from the oid a tail of
 * the same length.
 */
using System;
using System.Collections;
using System.Reflection;

using log4net;

using Mivirio.Object.Domain;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Relational
{
	public class SuffixKeyManager : IPolymorphismManager
	{
		private SortedList oidDatas = SortedList.Synchronized(new SortedList());

        protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		public SuffixKeyManager()
		{}
        /// <summary>
        /// A second registration with an equal discriminator replaces the first, and the debug log
        /// then shows an unchanged count.
        /// </summary>
        public void AddOidData(IOidData oidData)
        {
            if (log.IsDebugEnabled)
            {
                int countBefore = oidDatas.Count;
                object key = ((IOidFactory) oidData).Discriminator;
                oidDatas[key] = oidData;
                int countAfter = oidDatas.Count;
                log.Debug("AddedOidData : " + key + " cnt : " + countBefore + " -> " + countAfter);
            }
            else
                oidDatas[((IOidFactory)oidData).Discriminator] = oidData;
        }

        public virtual EntityData GetActualEntityData(string oid)
        {
            return GetActualEntityData(oid, true);
        }
        public virtual EntityData GetActualEntityData(string oid, bool throwIfNotFound)
        {
            // Null and empty oids both return null, even when throwIfNotFound is true.
            if (oid == null || oid==string.Empty)
                return null;

            int iMin = 0;
            int iMax = oidDatas.Count - 1;
            IList valueList = oidDatas.GetValueList();

            while (iMin <= iMax)
            {
                int index = (iMin + iMax) / 2;
                string key = (string) oidDatas.GetKey(index);

                // The part compared depends on each key's length, e.g. oid "123AB" against key
                // "AB" compares "AB" and matches; an oid shorter than the key is compared whole.
                string oidDisc=oid.Length<key.Length ? oid : oid.Substring(oid.Length-key.Length,key.Length);
                if (String.Compare(key,oidDisc)==0)
                    return ((IOidData) valueList[index]).EntityData;
                else if(String.Compare(key,oidDisc)>0)
                {
                    // The bounds move to index rather than past it, so these checks end the loop
                    // once the window cannot shrink.
                    if (index==iMax)
                        break;
                    iMax = index;
                }
                else
                {
                    if(index == iMin)
                    {
                        if( iMin == iMax )
                            break;
                        iMin = iMax;
                    }
                    else
                        iMin = index;
                }
            }

            // The loop ended without finding any key equal to the oid's tail of the same length.
            if (throwIfNotFound)
                throw new ArgumentException("bad key", "oid");
            return null;
        }
    }
}
