using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Mivirio.Data;
using Norvatro.Norverex.Apps4.Core.Common;

namespace Norvatro.Norverex.DataProvider
{
    /// <summary>
    /// Accès à la base des billets (schéma Norverex.sql) pour les actions des platines et la maintenance.
    /// </summary>
    public class NorverexDataProvider
    {
        private readonly IDataSource _DataSource;

        public NorverexDataProvider(IDataSource pDataSource)
        {
            _DataSource = pDataSource;
        }

        #region Requêtes

        public DateTime GetServerDate()
        {
            // The date comes from the database server, the same clock that CURRENT_TIMESTAMP uses
            // in the queries.
            return Convert.ToDateTime(ExecuteScalar("SELECT CURRENT_TIMESTAMP"));
        }

        /// <summary>
        /// Clé du point de contrôle de la platine d'adresse pIp, -1 si elle est inconnue.
        /// </summary>
        public int GetClePointControl(string pIp, string pId)
        {
            object cle = ExecuteScalar("SELECT ClePointControl FROM PointControle WHERE AdresseIp = ?", pIp);
            // ExecuteScalar gives null when no point has this address, hence -1.
            return cle == null ? -1 : Convert.ToInt32(cle);
        }

        /// <summary>
        /// Représentations ouvertes au point de contrôle : non terminées, celle demandée (pCleNorverex) ou celles du jour.
        /// </summary>
        public List<string> GetListeSeanceOids(int pClePointControl, int pCleNorverex, bool pBilletDuJour, bool pRepresentationDuJour)
        {
            string sql = "SELECT r.CleNorverex FROM Representation r"
                + " JOIN PointControleManifestation pm ON pm.IdManifestation = r.IdManifestation"
                + " WHERE pm.ClePointControl = ? AND r.Fin >= CURRENT_TIMESTAMP";
            // pCleNorverex is an int, so concatenating it yields only digits. 0 means no
            // particular representation.
            if (pCleNorverex != 0)
            {
                sql += " AND r.CleNorverex = " + pCleNorverex;
            }
            // Either flag keeps only representations starting today by the server's date.
            if (pBilletDuJour || pRepresentationDuJour)
            {
                sql += " AND CAST(r.Debut AS DATE) = CURRENT_DATE";
            }
            return Fill(sql + " ORDER BY r.CleNorverex", pClePointControl).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0])).ToList();
        }

        /// <summary>
        /// Couples (représentation, caisse) des billets vendus hors ligne pour les représentations listées.
        /// </summary>
        public DataTable GetIdRepIdCaisse(string pSeanceOids)
        {
            // InList throws FormatException on a non-numeric or empty entry before any query runs.
            return Fill("SELECT DISTINCT CleNorverex, IdCaisse FROM Billet WHERE IsOffLine = 1 AND CleNorverex IN (" + InList(pSeanceOids) + ")");
        }

        /// <summary>
        /// Une ligne par représentation ouverte au point de contrôle et par tarif.
        /// </summary>
        public DataTable GetSeances(int pClePointControl)
        {
            return Fill("SELECT r.CleNorverex, r.LibelleSeance, r.Debut, r.Fin, t.LibelleCourt, r.NbreAccesPossibles FROM Representation r"
                + " JOIN PointControleManifestation pm ON pm.IdManifestation = r.IdManifestation"
                + " JOIN Tarif t ON t.CleNorverex = r.CleNorverex"
                + " WHERE pm.ClePointControl = ? AND r.Fin >= CURRENT_TIMESTAMP ORDER BY r.CleNorverex, t.LibelleCourt", pClePointControl);
        }

        /// <summary>
        /// Billets des représentations listées modifiés dans [pMinDate, pMaxDate[ (IsNew = 1 pour ceux créés dans la période),
        /// puis historique des accès enregistrés dans [pLowLimit, pMaxDate[ (IsNew = 0), l'agent étant le point de contrôle de l'accès.
        /// </summary>
        public DataTable GetBillets(int pClePointControl, DateTime pMinDate, DateTime pMaxDate, bool pBilletDuJour, bool pRepresentationDuJour, int pCleNorverex, string pSeanceOids, DateTime pLowLimit)
        {
            string colonnes = "b.CodeBarre, b.IsOffLine, b.CleNorverex, t.LibelleCourt, b.Nom AS nom, b.Prenom AS prenom, b.Placement AS placement,"
                + " b.Telephone, b.Duplicata AS duplicata, b.Annule AS suppression, r.NbreAccesPossibles,"
                + " r.NbreAccesPossibles - (SELECT COUNT(*) FROM Acces c WHERE c.CodeBarre = b.CodeBarre AND c.Annule = 0) AS NbCompostageRestant,";
            string jointures = " JOIN Tarif t ON t.IdTarif = b.IdTarif JOIN Representation r ON r.CleNorverex = b.CleNorverex";
            string oids = InList(pSeanceOids);
            // The ? markers are positional, so the arguments must stay in this order. The first
            // branch takes pMinDate for IsNew, the point for compostagelocal, then the date range.
            // The second takes the point, pLowLimit and pMaxDate. Both branches share colonnes so
            // UNION ALL lines up. In the second branch the point's Libelle fills Agent and IsNew
            // is 0.
            return Fill("SELECT " + colonnes + " b.Agent, b.CreeLe >= ? AS IsNew,"
                + " EXISTS (SELECT 1 FROM Acces c WHERE c.CodeBarre = b.CodeBarre AND c.Annule = 0) AS compostage,"
                + " EXISTS (SELECT 1 FROM Acces c WHERE c.CodeBarre = b.CodeBarre AND c.Annule = 0 AND c.ClePointControl = ?) AS compostagelocal,"
                + " b.ModifieLe FROM Billet b" + jointures
                + " WHERE b.CleNorverex IN (" + oids + ") AND b.ModifieLe >= ? AND b.ModifieLe < ?"
                + " UNION ALL SELECT " + colonnes + " p.Libelle, 0, a.Annule = 0, a.ClePointControl = ?, a.ModifieLe FROM Acces a"
                + " JOIN PointControle p ON p.ClePointControl = a.ClePointControl JOIN Billet b ON b.CodeBarre = a.CodeBarre" + jointures
                + " WHERE b.CleNorverex IN (" + oids + ") AND a.ModifieLe >= ? AND a.ModifieLe < ?",
                pMinDate, pClePointControl, pMinDate, pMaxDate, pClePointControl, pLowLimit, pMaxDate);
        }

        /// <summary>
        /// Manifestations visibles au point de contrôle : [0] IdManifestation, [1] Libelle.
        /// </summary>
        public DataTable GetListeManifestations(int pClePointControl)
        {
            return Fill("SELECT m.IdManifestation, m.Libelle FROM Manifestation m"
                + " JOIN PointControleManifestation pm ON pm.IdManifestation = m.IdManifestation"
                + " WHERE pm.ClePointControl = ? ORDER BY m.Libelle", pClePointControl);
        }

        /// <summary>
        /// Représentations d'une manifestation visible au point de contrôle : [0] CleNorverex, [1] LibelleSeance.
        /// </summary>
        public DataTable GetListeRepresentations(int pClePointControl, string pOidManifestation)
        {
            return Fill("SELECT r.CleNorverex, r.LibelleSeance FROM Representation r"
                + " JOIN PointControleManifestation pm ON pm.IdManifestation = r.IdManifestation"
                + " WHERE pm.ClePointControl = ? AND r.IdManifestation = ? ORDER BY r.Debut", pClePointControl, pOidManifestation);
        }

        /// <summary>
        /// Contrôle en ligne d'un billet à une date : une ligne (MessageRetour) si le billet existe, aucune sinon.
        /// </summary>
        public DataTable GetControleOnline(int pClePointControl, string pCodeBarre, DateTime pDate)
        {
            // CASE branches are tested in order, so a cancelled ticket reports BILLET ANNULE even
            // if it is expired or at the wrong door. Arguments: pDate, the point, the barcode.
            return Fill("SELECT CASE WHEN b.Annule = 1 THEN 'BILLET ANNULE'"
                + " WHEN ? > r.Fin THEN 'BILLET PERIME'"
                + " WHEN NOT EXISTS (SELECT 1 FROM PointControleManifestation pm WHERE pm.ClePointControl = ? AND pm.IdManifestation = r.IdManifestation) THEN 'MAUVAISE PORTE'"
                + " WHEN (SELECT COUNT(*) FROM Acces a WHERE a.CodeBarre = b.CodeBarre AND a.Annule = 0) >= r.NbreAccesPossibles THEN 'DEJA COMPOSTE'"
                + " ELSE 'BILLET VALIDE' END AS MessageRetour, b.Nom, b.Prenom, t.LibelleCourt FROM Billet b"
                + " JOIN Representation r ON r.CleNorverex = b.CleNorverex JOIN Tarif t ON t.IdTarif = b.IdTarif"
                + " WHERE b.CodeBarre = ?", pDate, pClePointControl, pCodeBarre);
        }

        #endregion

        #region Mises à jour

        /// <summary>
        /// Enregistre un accès ; un accès déjà reçu (même point, billet et date) n'est pas repris.
        /// </summary>
        public void CreateAcces(int pClePointControl, DateTime pDate, string pCodeBarre, string pCleNorverex)
        {
            // The NOT EXISTS guard makes resending the same access harmless. pCleNorverex must be
            // an integer string, or Convert throws before anything is written.
            ExecuteNonQuery("INSERT INTO Acces (ClePointControl, CodeBarre, CleNorverex, DateAcces, Annule, ModifieLe)"
                + " SELECT ?, ?, ?, ?, 0, CURRENT_TIMESTAMP FROM DUAL"
                + " WHERE NOT EXISTS (SELECT 1 FROM Acces WHERE ClePointControl = ? AND CodeBarre = ? AND DateAcces = ?)",
                pClePointControl, pCodeBarre, Convert.ToInt32(pCleNorverex), pDate, pClePointControl, pCodeBarre, pDate);
        }

        /// <summary>
        /// pValues : date14, code barre, clé Norverex, répétés.
        /// </summary>
        public void CreateMultipleAcces(int pClePointControl, string[] pValues)
        {
            // Stops before an incomplete trailing group; 7 values give two accesses and ignore the
            // last one.
            for (int i = 0; i + 2 < pValues.Length; i += 3)
            {
                CreateAcces(pClePointControl, DumpHelper.GetDateTimeFromDate14(pValues[i]), pValues[i + 1], pValues[i + 2]);
            }
        }

        /// <summary>
        /// Annule les accès du billet au point de contrôle antérieurs à la date donnée (même format que CreateMultipleAcces).
        /// </summary>
        public void DeleteMultipleAcces(int pClePointControl, string[] pValues)
        {
            for (int i = 0; i + 2 < pValues.Length; i += 3)
            {
                // Only the date and barcode of each triple are used. Accesses are cancelled rather
                // than deleted, and ModifieLe is set so the cancellation falls inside the next
                // GetBillets window.
                ExecuteNonQuery("UPDATE Acces SET Annule = 1, ModifieLe = CURRENT_TIMESTAMP WHERE ClePointControl = ? AND CodeBarre = ? AND DateAcces <= ? AND Annule = 0",
                    pClePointControl, pValues[i + 1], DumpHelper.GetDateTimeFromDate14(pValues[i]));
            }
        }

        /// <summary>
        /// Dernier contact d'une platine avec son point de contrôle.
        /// </summary>
        public void UpdatePing(int pClePointControl, string pId)
        {
            ExecuteNonQuery("UPDATE PointControle SET IdPlatine = ?, DernierContact = CURRENT_TIMESTAMP WHERE ClePointControl = ?", pId, pClePointControl);
        }

        /// <summary>
        /// pTruncate : vide les accès enregistrés ; pReprise : les renvoie aux platines au prochain delta ;
        /// pPurge : supprime ceux des représentations terminées.
        /// </summary>
        public void MaintenanceTable(bool pTruncate, bool pReprise, bool pPurge)
        {
            // Truncating first leaves reprise and purge with nothing to act on when flags are
            // combined.
            if (pTruncate)
            {
                ExecuteNonQuery("DELETE FROM Acces");
            }
            if (pReprise)
            {
                // Moving ModifieLe to now puts every access inside the next GetBillets date range.
                ExecuteNonQuery("UPDATE Acces SET ModifieLe = CURRENT_TIMESTAMP");
            }
            if (pPurge)
            {
                ExecuteNonQuery("DELETE FROM Acces WHERE CleNorverex IN (SELECT CleNorverex FROM Representation WHERE Fin < CURRENT_TIMESTAMP)");
            }
        }

        public void ReconstruireIndexes()
        {
            ExecuteNonQuery("OPTIMIZE TABLE Acces, Billet");
        }

        #endregion

        #region Commandes

        /// <summary>
        /// Every call opens its own connection, and the callers' using blocks dispose it. No
        /// transaction spans calls, so each MaintenanceTable step commits on its own.
        /// </summary>
        private IDbConnection CreateConnection()
        {
            IDbConnection connection = _DataSource.CreateConnection();
            connection.Open();
            return connection;
        }

        private IDbCommand CreateCommand(IDbConnection pConnection, string pSql, object[] pParameters)
        {
            IDbCommand command = _DataSource.CreateCommand(pSql, pConnection);
            foreach (object value in pParameters)
            {
                IDbDataParameter parameter = command.CreateParameter();
                // null becomes DBNull.Value. Parameters are unnamed, so their order must match the
                // ? markers.
                parameter.Value = value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        private DataTable Fill(string pSql, params object[] pParameters)
        {
            using (IDbConnection connection = CreateConnection())
            using (IDbCommand command = CreateCommand(connection, pSql, pParameters))
            using (IDataReader reader = command.ExecuteReader())
            {
                DataTable table = new DataTable();
                // Load reads the whole result while the reader and connection are still open.
                table.Load(reader);
                return table;
            }
        }

        private object ExecuteScalar(string pSql, params object[] pParameters)
        {
            using (IDbConnection connection = CreateConnection())
            using (IDbCommand command = CreateCommand(connection, pSql, pParameters))
            {
                return command.ExecuteScalar();
            }
        }

        private void ExecuteNonQuery(string pSql, params object[] pParameters)
        {
            using (IDbConnection connection = CreateConnection())
            using (IDbCommand command = CreateCommand(connection, pSql, pParameters))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Liste d'identifiants séparés par des virgules, vérifiés numériques.
        /// </summary>
        private static string InList(string pOids)
        {
            // For example, "12, 34" gives "12,34", because Convert.ToInt32 accepts surrounding
            // spaces. The result holds only digits and commas, so it can be concatenated into SQL.
            return string.Join(",", pOids.Split(',').Select(oid => Convert.ToInt32(oid)));
        }

        #endregion
    }
}
