using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Mivirio.Relational.SqlDriver;
using log4net;
using System.Threading;

namespace Norvatro.Relational.Sql
{
    /// <summary>
    /// Microsoft Transact-SQL -Dependant behaviors specializations for CommonSqlDriver
    /// </summary>
    public class TransactSqlDriver : Mivirio.Relational.SqlDriver.TransactSqlDriver
    {
        #region Commands implementation

        /// <summary>
        /// Generates an UPDATE command compatible with a target Transact-SQL instance.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="updateWhereAll"></param>
        /// <param name="dataColumns"></param>
        /// <param name="lockMode"></param>
        public override string GetUpdateCommand(DataTable table, bool updateWhereAll, ICollection dataColumns, LockMode lockMode) 
        {
            // Returns a format string, not SQL ready to run. SET columns take {0} upward, then key
            // columns continue the count. Columns A, B with key Id give "UPDATE T SET A = {0}, B =
            // {1} WHERE Id = {2}", and values must be supplied in that order.
            StringBuilder sb = new StringBuilder("UPDATE ");
            sb.Append(table.TableName);

            // Lock modes other than these two add no table hint.
            switch (lockMode)
            {
                //This is the default, and adds nothing
                case LockMode.RecordLock :
                    break;
                //Force Transact-SQL to lock on records only, not pages or whole tables
                case LockMode.PageLock :
                    sb.Append(" WITH (ROWLOCK) ");
                    break;
            }

            sb.Append(" SET ");
            int param = 0;
            foreach(DataColumn dataCol in dataColumns) 
            {
                // Read-only, computed and primary-key columns are left out. param counts only the
                // columns kept, so the placeholders stay contiguous.
                if(!dataCol.ReadOnly && String.IsNullOrEmpty(dataCol.Expression ) && !IsInPrimaryKey(dataCol, table)) 
                {
                    if(param > 0)
                        sb.Append(", ");
                    sb.Append(dataCol.ColumnName);
                    // Doubled braces emit literal braces, leaving "{0}", "{1}" and so on for a
                    // later String.Format.
                    sb.AppendFormat(" = {{{0}}}", param);
                    param++;
                }
            }

            if (table.Columns.Contains("ModifiePar"))
            {
                // The user name is written as a literal, not a placeholder. Doubling single quotes
                // keeps it a single T-SQL string.
                sb.AppendFormat(", ModifiePar='{0}', ModifieLe=GETDATE() ", Thread.CurrentPrincipal.Identity.Name.Trim().Replace("'","''"));
            }

            // first stays false until the first key is written; every later key is prefixed with
            // AND.
            bool first = false;
            sb.Append(" WHERE ");
            foreach(DataColumn pk in table.PrimaryKey) 
            {
                if(first)
                    sb.Append(" AND ");
                first = true;
                sb.Append(pk.ColumnName);
                sb.AppendFormat(" = {{{0}}}", param);
                param ++;
            }

            return sb.ToString();
        }


        /// <summary>
        /// Builds an INSERT command compatible with a target Transact-SQL instance.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="dataColumns"></param>
        /// <param name="lockMode"></param>
        public override string GetInsertCommand(DataTable table, ICollection dataColumns, LockMode lockMode) 
        {
            StringBuilder sb = new StringBuilder("INSERT INTO ");
            sb.Append(table.TableName);

            switch (lockMode)
            {
                //This is the default, and adds nothing
                case LockMode.RecordLock:
                    break;
                //Force Transact-SQL to lock on records only, not pages or whole tables
                case LockMode.PageLock:
                    sb.Append(" WITH (ROWLOCK) ");
                    break;
            }

            sb.Append(" (");
            int param = 0;
            foreach(DataColumn dataCol in dataColumns) 
            {
                if(!dataCol.ReadOnly && String.IsNullOrEmpty(dataCol.Expression)) 
                {
                    if(param != 0)
                        sb.Append(", ");
                    sb.Append(dataCol.ColumnName);
                    param ++;
                }
            }

            // Audit values come from the current principal and GETDATE(), not from placeholders.
            // They are therefore appended after the counted columns and take no {n}.
            bool audit = table.Columns.Contains("CreePar");
            if (audit)
            {
                sb.Append(", CreePar, CreeLe");
            }

            bool modifAudit = table.Columns.Contains("ModifiePar");
            if (modifAudit)
            {
                sb.Append(", ModifiePar, ModifieLe");
            }
            sb.Append(") ");

            sb.Append(" VALUES (");
            // One placeholder per counted column, {0} to {param-1}. With A, B and CreePar this
            // gives "INSERT INTO T (A, B, CreePar, CreeLe) VALUES ({0}, {1}, 'user', GETDATE())".
            for (int i=0;i < param;i++) 
            {
                if(i != 0)
                    sb.Append(", ");
                sb.Append("{" + i + "}");
            }

            if (audit)
            {
                sb.AppendFormat(", '{0}', GETDATE() ", Thread.CurrentPrincipal.Identity.Name.Replace("'", "''"));
            }

            // On insert, both audit pairs receive the same user and time.
            if (modifAudit)
            {
                sb.AppendFormat(", '{0}', GETDATE() ", Thread.CurrentPrincipal.Identity.Name.Replace("'", "''"));
            }
            sb.Append(")");

            return sb.ToString();
        }

        /// <summary>
        /// Builds a DELETE command compatible with a target Transact-SQL instance.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="updateWhereAll"></param>
        /// <param name="dataColumns"></param>
        /// <param name="lockMode"></param>
        public override string GetDeleteCommand(DataTable table, bool updateWhereAll, ICollection dataColumns, LockMode lockMode) 
        {
            StringBuilder sb = new StringBuilder("DELETE FROM ");
            sb.Append(table.TableName);

            switch (lockMode)
            {
                //This is the default, and adds nothing
                case LockMode.RecordLock:
                    break;
                //Force Transact-SQL to lock on records only, not pages or whole tables
                case LockMode.PageLock:
                    sb.Append(" WITH (ROWLOCK) ");
                    break;
            }

            // Only primary-key columns form the WHERE clause, numbered from {0} in
            // table.PrimaryKey order.
            sb.Append(" WHERE ");
            int param = 0;
            foreach(DataColumn pk in table.PrimaryKey) 
            {
                if(param != 0)
                    sb.Append(" AND ");
                sb.Append(pk.ColumnName);
                sb.Append(" = {" + param + "}");
                param ++;
            }
            return sb.ToString();
        }
        #endregion
    }
}
