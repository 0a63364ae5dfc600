namespace Norvatro.Norverex.DataProvider
{
    /// <summary>
    /// Type de base de données servie par le fournisseur de données (clé DataBaseType du Web.config).
    /// </summary>
    public enum DataBaseType
    {
        /// <summary>
        /// MySQL ou MariaDB, par un pilote ODBC
        /// </summary>
        MySql
    }
}
