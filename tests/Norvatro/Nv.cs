using System;
using System.Security.Principal;
using System.Threading;
using Backend.Tests.Apps4;
using Norvatro;
using NvEntites;
using Norvatro.Relational;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Ce que les tests de Norvatro partagent : la connexion ODBC du mappeur, le domaine NvMapping.xml et l'utilisateur.
    /// </summary>
    internal static class Nv
    {
        /// <summary>
        /// Appends ODBC options to the shared test connection string. WebStorageTests compares
        /// session values against this exact string.
        /// </summary>
        public static readonly string ConnectionString = Donnees.ConnectionString + "Option=2;InitStmt=SET sql_mode='MSSQL';";

        public static NamedConnection Connexion()
        {
            return new NamedConnection(ConnectionString, "Nv", typeof(global::Norvatro.Relational.Odbc.OdbcDataSourceBuilder));
        }

        /// <summary>
        /// Norvatro initialisé comme le ferait un service : stockage par processus, domaine des tests, contexte racine neuf.
        /// </summary>
        public static void Initialiser(string pUtilisateur = "nv-testeur")
        {
            // The principal is set before Initialize. The audit stamps record its name, and the
            // tests expect "nv-testeur" in CreePar and ModifiePar.
            Thread.CurrentPrincipal = new global::Norvatro.Security.Principal.Principal(new GenericIdentity(pUtilisateur));
            // Clears any storage left by an earlier test, such as the web storages in
            // WebStorageTests, so Initialize with false starts from nothing.
            ObjectContext.ContextStorage = null;
            ObjectContext.Initialize(Connexion(), false);
            ObjectDomain.AddObjectDomain(typeof(NvClient).Assembly, "NvMapping.xml");
            // The root context is reset only after the domain is added, so the new root knows
            // NvClient.
            ObjectContext.ResetRootContext();
        }

        public static NvClient Client(string pNom, string pVille)
        {
            NvClient client = (NvClient)ObjectContext.Current.LocalStorage.Create(typeof(NvClient));
            client.Nom = pNom;
            client.Ville = pVille;
            return client;
        }

        public static void Vider()
        {
            // Only NvClient rows are removed. Tests that write NvNumero rows delete them
            // themselves.
            Donnees.Scalar("DELETE FROM NvClient");
        }
    }
}
