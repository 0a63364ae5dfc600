/*
 * Chooses the manager for a control point row from its Type column. IR and POCKETPC rows get a new
 * manager per call, DILAX rows replace the static Dilax instance, and AX500 and PMR rows share
 * AX500Manager.Manager. Any other type returns null.
 */
using System;

namespace Norvatro.Acces.Managers
{
    public static class PointControleManagerFactory
    {
        /// <summary>
        /// The IR and DILAX managers call Find on this without a null check, so it must be assigned
        /// before they process entries.
        /// </summary>
        public static IPointControleInfosFinder PointControleInfosFinder;

        public static PointControleManagerBase GetManager(System.Data.DataRowView datas)
        {
            PointControleManagerBase p = null;

            // The column value is unboxed directly to the enum, so it must be a boxed int or the
            // enum itself. Another boxed numeric type throws InvalidCastException.
            TypesPointControle type = (TypesPointControle)(datas["Type"]);

            switch (type)
            {
                case TypesPointControle.IR:
                    p = new QuantaflowIRManager(datas);
                    break;
                case TypesPointControle.AX500:
                case TypesPointControle.PMR:
                    p = AX500Manager.Manager;
                    break;
                case TypesPointControle.POCKETPC:
                    p = new PocketPCManager(datas);
                    break;
                case TypesPointControle.DILAX:
                    p = Norvatro.Acces.Managers.Managers.DilaxManager.InstanceManager(datas);
                    break;
            }
            return p;
        }
    }
}
