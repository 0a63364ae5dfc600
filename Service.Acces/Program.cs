using System;
using System.Data;
using System.Security.Principal;
using System.Threading;
using Norvatro;
using Norvatro.Acces.Managers;
using Norvatro.Acces.Managers.Configuration;
using Norvatro.Acces.Objets;

/// <summary>
/// Le service Acces : contexte Norvatro sur la base des billets, points de contrôle relevés toutes les
/// AccesIntervalTimer ms, liaison AX500 (serveur GCM, ou AGC.dll) ; s'arrête à la fin de son entrée standard.
/// </summary>
public static class Program
{
    public static void Main()
    {
        // Set first, so everything reading Thread.CurrentPrincipal on this thread sees the
        // identity "Acces".
        Thread.CurrentPrincipal = new Norvatro.Security.Principal.Principal(new GenericIdentity("Acces"));
        ObjectContext.Initialize(new Norvatro.Relational.NamedConnection(AccesConfigurationManager.ConnectionString, "Acces",
            typeof(Norvatro.Relational.Odbc.OdbcDataSourceBuilder)), false);
        // The domain must be registered before the finder is installed and before the first query
        // through the context.
        ObjectDomain.AddObjectDomain(typeof(PointControleInfos).Assembly, "Norvatro.Acces.Objets.xml");
        PointControleManagerFactory.PointControleInfosFinder = new PointControleInfosFinder();

        DataTable points = new DataTable();
        // The point list is read once at startup. Points added later are not polled until the
        // service restarts.
        ObjectContext.Current.Fill(points, "select p.Type, p.AdresseIp from PointControle p");
        // Initialised only when the GCM server is not used, but disposed unconditionally at
        // shutdown.
        if (!AccesConfigurationManager.UseGCM)
            AGCWrapper.Initialize();
        AX500Manager.Initialize();

        // A due time of 0 starts the first reading immediately, then one every IntervalTimer ms on
        // a thread-pool thread.
        Timer releve = new Timer(delegate
        {
            // un relevé à la fois : celui qui dure plus que l'intervalle ne croise pas le suivant sur les mêmes compteurs
            lock (points)
            {
                foreach (DataRowView point in points.DefaultView)
                {
                    PointControleManagerBase manager = PointControleManagerFactory.GetManager(point);
                    if (manager != null)
                        manager.ProcessNewEntries();
                }
            }
        }, null, 0, AccesConfigurationManager.IntervalTimer);
        Console.WriteLine("Service Acces démarré : " + points.Rows.Count + " points de contrôle.");

        // Blocks until standard input is closed, when ReadLine returns null. Lines read are
        // ignored.
        while (Console.In.ReadLine() != null)
        {
        }
        // Disposed first so no new reading starts while the managers are torn down. A callback
        // already running may still be in progress.
        releve.Dispose();
        AX500Manager.DisposeManager();
        AGCWrapper.DisposeWrapper();
        Console.WriteLine("Service Acces arrêté.");
    }
}
