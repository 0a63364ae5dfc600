/*
 * Manager for POCKETPC control points. The row given to the constructor is not kept, and
 * ProcessNewEntries only calls the base implementation.
 */
using System.Data;
using System.Data.SqlClient;

namespace Norvatro.Acces.Managers
{
    public class PocketPCManager : PointControleManagerBase
    {
        private PocketPCManager() { }

        public PocketPCManager(System.Data.DataRowView drv)
        {
        }

        public override void ProcessNewEntries()
        {
            base.ProcessNewEntries();
        }
    }
}
