using System;
using Mivirio.Data.Odbc;

namespace Norvatro.Norverex.DataProvider
{
    /// <summary>
    /// Fournit le fournisseur de données de la base des billets, initialisé au démarrage de l'application.
    /// </summary>
    public static class DataProviderFactory
    {
        /// <summary>
        /// Stays null until Initialise runs; until then every GetDataProvider call throws
        /// InvalidOperationException.
        /// </summary>
        private static NorverexDataProvider _Provider;

        public static bool IsInitialise
        {
            get { return _Provider != null; }
        }

        /// <summary>
        /// Les connexions viennent de la source de données Mivirio du type de base : ODBC pour MySql.
        /// </summary>
        public static void Initialise(string pConnectionString, DataBaseType pDataBaseType)
        {
            // Calling Initialise again replaces the provider for all later callers.
            _Provider = new NorverexDataProvider(new OdbcDataSource(pConnectionString));
        }

        public static NorverexDataProvider GetDataProvider()
        {
            if (_Provider == null)
            {
                throw new InvalidOperationException("DataProviderFactory n'est pas initialisé.");
            }
            return _Provider;
        }

        /// <summary>
        /// Fournisseur pour une platine (se) : toutes partagent le même.
        /// </summary>
        public static NorverexDataProvider GetDataProvider(string pId)
        {
            // pId is not used, so every platine gets the same provider.
            return GetDataProvider();
        }
    }
}
