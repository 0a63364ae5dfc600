/*
 * Runs relational-source operations against SQL Server through SqlClient, building on
 * CommonDbRelationalSource. Command text arrives with {0}, {1} placeholders, and EscapeCommandText
 * turns them into @p1, @p2, matching the parameters the command builders create in the same order.
 * GetDataAdapter builds update, insert and delete commands bound to a caller's transaction and
 * logs each row command before it runs. The Execute overrides call the base implementation and
 * retry on SqlException number 1205 class 13. UpdateTable instead converts that error straight
 * into TransactionRetryException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Sql;
using System.Data.Common;
using System.Data.SqlClient;
using Mivirio.Relational.SqlDriver;
using Mivirio.Object.Disconnected;

using Mivirio.Expression;
using log4net;

namespace Mivirio.Relational.RelationalSource
{
	public class SqlRelationalSource : CommonDbRelationalSource
	{
        /// <summary>
        /// Milliseconds slept before each retry. With retryCountMax at 10, a command runs at most
        /// 11 times and sleeps at most 10 times, 5 seconds in total.
        /// </summary>
        const int retrySleepDelay = 500;
        int retryCountMax = 10;

        public SqlRelationalSource(string connectionString, ISqlDriver sqlDriver) : base(connectionString, sqlDriver)
        {
        }

        /// <summary>
        /// Uses a TransactSqlDriver as the SQL driver.
        /// </summary>
        public SqlRelationalSource(string connectionString) : this(connectionString, new TransactSqlDriver())
        {
        }

        protected override void EscapeCommandText(ref string commandText, IDataParameterCollection parameters)
        {
            int cnt = parameters.Count;
            string[] args = new string[cnt];
            for (int idx = 0; idx < cnt; idx++)
            {
                args[idx] = string.Concat("@p", (idx + 1));
            }
            commandText = String.Format(commandText, args);
        }

        /// <summary>
        /// Creates a new SqlConnection from the inherited connection string on every call.
        /// </summary>
        public override IDbConnection CreateNewConnection()
        {
            return new SqlConnection(connectionString);
        }

        /// <summary>
        /// The command gets a connection of its own, and OnCommandCreated receives it before it is
        /// returned.
        /// </summary>
        public override IDbCommand CreateNewCommand()
        {
            SqlCommand command = new SqlCommand();

            command.Connection = (SqlConnection)CreateNewConnection();
            OnCommandCreated(command);

            return command;
        }

        /// <summary>
        /// The command must be a SqlCommand, or the cast throws InvalidCastException.
        /// </summary>
        public override DbDataAdapter CreateDataAdapter(IDbCommand command)
        {
            SqlDataAdapter da = new SqlDataAdapter();
            da.SelectCommand = (SqlCommand)command;

            return da;
        }
        /// <summary>
        /// Matches by column name ignoring case, not by DataColumn identity; an empty key array
        /// returns false.
        /// </summary>
        private static bool IsInPrimaryKey(string columnName,DataColumn[] primaryKeys)
        {
                    foreach(DataColumn pk in primaryKeys)
                {
                        if (String.Equals(columnName,pk.ColumnName, StringComparison.InvariantCultureIgnoreCase))
                    {
                                return true;
                    }
                }
                return false;
        }


        public SqlCommand GetUpdateCommand(DataTable table, string updateCommand, ICollection dataColumns)
        {
            SqlCommand updateCmd = (SqlCommand)CreateNewCommand();

            int count = 0;

            DataColumn[] pkArray = table.PrimaryKey;

            foreach (object o in dataColumns)
            {
                DataColumn dc = (DataColumn)o;
                String columnName = dc.ColumnName;
                if (!dc.ReadOnly && String.IsNullOrEmpty(dc.Expression) && !IsInPrimaryKey(columnName,pkArray))
                {               
                    SqlParameter param1 = new SqlParameter();
                    param1.ParameterName = "@p" + (++count);
                    param1.SourceColumn = columnName;
                    param1.DbType = Type2DbType(dc.DataType);
                    updateCmd.Parameters.Add(param1);
                }
            }

            foreach (DataColumn dc in pkArray)
            {
                SqlParameter param = new SqlParameter ();
                param.ParameterName = "@p" + (++count);
                param.SourceColumn = dc.ColumnName;
                // Uses the original version, so a row whose key was edited is still matched by its
                // old key.
                param.SourceVersion = DataRowVersion.Original;
                param.DbType = Type2DbType(dc.DataType);
                updateCmd.Parameters.Add(param);
            }

            if (updateWhereAll)
            {
                foreach (object o in dataColumns)
                {
                    DataColumn dc = (DataColumn)o;

                    SqlParameter param = new SqlParameter ();
                    param.ParameterName = "@p" + (++count);
                    param.SourceColumn = dc.ColumnName;
                    param.SourceVersion = DataRowVersion.Original;
                    param.DbType = Type2DbType(dc.DataType);
                    updateCmd.Parameters.Add(param);
                }
            }

            EscapeCommandText(ref updateCommand, updateCmd.Parameters);

            updateCmd.CommandText = updateCommand;

            return updateCmd;
        }

        /// <summary>
        /// When identity is set, wraps the statement in SET IDENTITY_INSERT ON and OFF for the
        /// table, so explicit values can go into its identity column. Placeholders inside
        /// insertCommand pass through this Format untouched, because inserted arguments are not
        /// re-parsed, and EscapeCommandText resolves them later.
        /// </summary>
        public SqlCommand GetInsertCommand(DataTable table, bool identity, string insertCommand, ICollection dataColumns)
        {
            if (identity)
            {
                insertCommand = string.Format("SET IDENTITY_INSERT [{0}] ON; {1}; SET IDENTITY_INSERT [{0}] OFF",
                    table.TableName, insertCommand);
            }

            SqlCommand insertCmd = (SqlCommand)CreateNewCommand();

            int count = 0;

            // Unlike the update command, key columns are included; only read-only and expression
            // columns are skipped. Every item must be a DataColumn, or the foreach cast throws.
            foreach (DataColumn dc in dataColumns)
            {
                if (!dc.ReadOnly && String.IsNullOrEmpty(dc.Expression))
                {                
                    SqlParameter param = new SqlParameter ();
                    param.ParameterName = "@p" + (++count); 
                    param.SourceColumn = dc.ColumnName;
                    param.DbType = Type2DbType(dc.DataType);
                    insertCmd.Parameters.Add(param);
                }
            }

            EscapeCommandText(ref insertCommand, insertCmd.Parameters);

            insertCmd.CommandText = insertCommand;

            return insertCmd;
        }

        /// <summary>
        /// Binds key columns first, then every column when updateWhereAll is set, all to original
        /// row values, since a deleted row has no current version.
        /// </summary>
        public SqlCommand GetDeleteCommand(DataTable table, string deleteCommand, ICollection dataColumns)
        {
            SqlCommand deleteCmd = (SqlCommand)CreateNewCommand();

            int count = 0;

            foreach (DataColumn dc in table.PrimaryKey)
            {
                SqlParameter param = new SqlParameter ();
                param.ParameterName = "@p" + (++count); 
                param.SourceColumn = dc.ColumnName;
                param.SourceVersion = DataRowVersion.Original;
                param.DbType = Type2DbType(dc.DataType);
                deleteCmd.Parameters.Add(param);
            }

            if (updateWhereAll)
            {
                foreach (DataColumn dc in dataColumns)
                {
                    SqlParameter param = new SqlParameter ();
                    param.ParameterName = "@p" + (++count); 
                    param.SourceColumn = dc.ColumnName;
                    param.SourceVersion = DataRowVersion.Original;
                    param.DbType = Type2DbType(dc.DataType);
                    deleteCmd.Parameters.Add(param);
                }
            }

            EscapeCommandText(ref deleteCommand, deleteCmd.Parameters);

            deleteCmd.CommandText = deleteCommand;

            return deleteCmd;
        }

        /// <summary>
        /// Each builder gives its command a new connection of its own; these lines rebind the
        /// commands to the transaction's connection and transaction, so every row change runs
        /// inside it. The select command shares that connection, but no transaction is set on it.
        /// </summary>
        public override DbDataAdapter GetDataAdapter(IDbTransaction transaction, DataTable table, bool identity, 
            string selectCommand, string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns)
        {
            SqlDataAdapter da = new SqlDataAdapter (selectCommand, (SqlConnection)transaction.Connection);
            da.RowUpdating += new SqlRowUpdatingEventHandler(OnRowUpdating);

            da.UpdateCommand = GetUpdateCommand(table, updateCommand, dataColumns);
            da.UpdateCommand.Connection = (SqlConnection)transaction.Connection;
            ((IDbCommand)da.UpdateCommand).Transaction = transaction;

            da.InsertCommand = GetInsertCommand(table, identity, insertCommand, dataColumns);
            da.InsertCommand.Connection = (SqlConnection)transaction.Connection;
            ((IDbCommand)da.InsertCommand).Transaction = transaction;

            da.DeleteCommand = GetDeleteCommand(table, deleteCommand, dataColumns);
            da.DeleteCommand.Connection = (SqlConnection)transaction.Connection;
            ((IDbCommand)da.DeleteCommand).Transaction = transaction;

            return da;
        }

        /// <summary>
        /// Called by the adapter before each row command; the trace text is built only when debug
        /// logging is on.
        /// </summary>
        public void OnRowUpdating(object sender, SqlRowUpdatingEventArgs args)
        {
            if (log.IsDebugEnabled == true)
                log.Debug(Tracer.GetTrace(args.Command.CommandText, args.Command));
        }

        /// <summary>
        /// Supplies a SqlRelationSourceTrace as this source's tracer.
        /// </summary>
        protected override RelationalSourceTrace CreateTracer()
        {
            return new SqlRelationSourceTrace();
        }

        /// <summary>
        /// No local retry here: number 1205 class 13 is rethrown as a TransactionRetryException
        /// wrapping the original, which leaves any retry to the caller. Any other SqlException is
        /// rethrown with its stack intact.
        /// </summary>
        public override void UpdateTable(IDbTransaction transaction, DataTable table, bool identity, 
            string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns)
        {
            try
            {
                base.UpdateTable(transaction, table, identity, updateCommand, insertCommand, deleteCommand, dataColumns);
            }
            catch (SqlException ex)
            {
                if(log.IsDebugEnabled == true)
                    log.Debug("SqlException Number " + ex.Number + " class " + ex.Class,ex);
                if (ex.Number == 1205 && ex.Class == 13)
                    throw new TransactionRetryException(ex.Message, ex);
                throw;
            }
        }


        
        /// <summary>
        /// Retries the base call on SqlException number 1205 class 13, sleeping retrySleepDelay
        /// before each retry. The failure that follows the tenth retry throws
        /// TransactionRetryException with the command text appended. Other SqlExceptions rethrow at
        /// once, and exceptions that are not SqlException pass through uncaught.
        /// </summary>
        public override void ExecuteNonQuery(String commandText, ICollection args)
        {
            int count = 0;
            bool repeat;

            do
            {
                repeat = false;

                try
                {
                    base.ExecuteNonQuery(commandText, args);
                }
                catch (SqlException ex)
                {
                    if (log.IsDebugEnabled == true)
                        log.Debug("SqlException Number " + ex.Number + " class " + ex.Class, ex);

                    if (ex.Number == 1205 && ex.Class == 13)
                        if (count < retryCountMax)
                        {
                            count++;
                            System.Threading.Thread.Sleep(retrySleepDelay);
                            repeat = true;
                        }
                        else
                            throw new TransactionRetryException(ex.Message + "\n" + commandText, ex);
                    else
                        throw;
                }
            }
            while (repeat == true);
        }


        /// <summary>
        /// Same retry rule as the ICollection overload, for arguments given as a dictionary.
        /// </summary>
        public override void ExecuteNonQuery(String commandText, IDictionary args)
        {
            int count = 0;
            bool repeat;

            do
            {
                repeat = false;

                try
                {
                    base.ExecuteNonQuery(commandText, args);
                }
                catch (SqlException ex)
                {
                    if (log.IsDebugEnabled == true)
                        log.Debug("SqlException Number " + ex.Number + " class " + ex.Class, ex);

                    if (ex.Number == 1205 && ex.Class == 13)
                        if (count < retryCountMax)
                        {
                            count++;
                            System.Threading.Thread.Sleep(retrySleepDelay);
                            repeat = true;
                        }
                        else
                            throw new TransactionRetryException(ex.Message + "\n" + commandText, ex);
                    else
                        throw;
                }
            }
            while (repeat == true);
        }


        /// <summary>
        /// Same retry rule; it returns the reader from the successful attempt. The
        /// TransactionRetryException message carries no command text, since only a query object is
        /// given.
        /// </summary>
        public override IDataReader ExecuteReader(RelationalQuery query, ICollection args)
        {
            int count = 0;
            bool repeat;
            IDataReader result = null;

            do
            {
                repeat = false;

                try
                {
                    result = base.ExecuteReader(query, args);
                }
                catch (SqlException ex)
                {
                    if (log.IsDebugEnabled == true)
                        log.Debug("SqlException Number " + ex.Number + " class " + ex.Class, ex);

                    if (ex.Number == 1205 && ex.Class == 13)
                        if (count < retryCountMax)
                        {
                            count++;
                            System.Threading.Thread.Sleep(retrySleepDelay);
                            repeat = true;
                        }
                        else
                            throw new TransactionRetryException(ex.Message, ex);
                    else
                        throw;
                }
            }
            while (repeat == true);

            return result;
        }


        /// <summary>
        /// Same retry rule; every retry calls the base again with the same DataTable, and nothing
        /// in this method clears what a failed attempt left in dt.
        /// </summary>
        public override void ExecuteTable(DataTable dt, String commandText, ICollection args)
        {
            int count = 0;
            bool repeat;

            do
            {
                repeat = false;

                try
                {
                    base.ExecuteTable(dt, commandText, args);
                }
                catch (SqlException ex)
                {
                    if (log.IsDebugEnabled == true)
                        log.Debug("SqlException Number " + ex.Number + " class " + ex.Class, ex);

                    if (ex.Number == 1205 && ex.Class == 13)
                        if (count < retryCountMax)
                        {
                            count++;
                            System.Threading.Thread.Sleep(retrySleepDelay);
                            repeat = true;
                        }
                        else
                            throw new TransactionRetryException(ex.Message + "\n" + commandText, ex);
                    else
                        throw;
                }
            }
            while (repeat == true);

        }


        /// <summary>
        /// Same retry rule as the overload above, for arguments given as a dictionary.
        /// </summary>
        public override void ExecuteTable(DataTable dt, String commandText, IDictionary args)
        {
            int count = 0;
            bool repeat;

            do
            {
                repeat = false;

                try
                {
                    base.ExecuteTable(dt, commandText, args);
                }
                catch (SqlException ex)
                {
                    if (log.IsDebugEnabled == true)
                        log.Debug("SqlException Number " + ex.Number + " class " + ex.Class, ex);

                    if (ex.Number == 1205 && ex.Class == 13)
                        if (count < retryCountMax)
                        {
                            count++;
                            System.Threading.Thread.Sleep(retrySleepDelay);
                            repeat = true;
                        }
                        else
                            throw new TransactionRetryException(ex.Message + "\n" + commandText, ex);
                    else
                        throw;
                }
            }
            while (repeat == true);

        }

    }
}
