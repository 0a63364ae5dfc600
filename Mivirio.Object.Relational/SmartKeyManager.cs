/*
 * Finds the concrete EntityData for an oid by reading the discriminator from the high bits of the
 * oid's integer value. AddOidData registers each factory by discriminator in a synchronized sorted
 * list, and the lookup fetches the key directly instead of searching.
 */
using System;
using System.Collections;
using System.Reflection;

using log4net;

using Mivirio.Object.Domain;
using Mivirio.Object.Entity;

namespace Mivirio.Object.Relational
{
	public class SmartKeyManager : IPolymorphismManager
	{
		private SortedList oidDatas = SortedList.Synchronized(new SortedList());

        protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public SmartKeyManager()
		{}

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
                oidDatas[((IOidFactory) oidData).Discriminator] = oidData;
        }

        public virtual EntityData GetActualEntityData(string oid)
        {
            return GetActualEntityData(oid, true);
        }
        public virtual EntityData GetActualEntityData(string oid, bool throwIfNotFound)
        {
            // The oid must parse as an int; the right shift drops the low
            // SmartKeyFactory.MaskLength bits, e.g. with a mask length of 4, oid 35 gives
            // discriminator 2.
            int discriminatorValue = int.Parse(oid) >> SmartKeyFactory.MaskLength;
            // The boxed int key matches only a discriminator registered under an equal key; if
            // there is no such key, the result is null.
            IOidData oidData = (IOidData)oidDatas[discriminatorValue];
            if (oidData == null)
            {
                if (throwIfNotFound)
                    throw new ArgumentException("bad oid", "oid");
                return null;
            }
            return oidData.EntityData;
        }
    }
}
