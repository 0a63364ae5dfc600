/*
 * Supplies an ODBC-backed relational source. It creates ODBC connections and commands, and builds
 * data adapters whose update, insert and delete commands use positional "?" parameters.
 * GetDataAdapter calls the three Get*Command builders. Each builder adds parameters in the order
 * their placeholders appear in the supplied SQL text, then rewrites that text through
 * EscapeCommandText. The adapter then rebinds every command to the transaction's connection and
 * transaction, and logs each row update at debug level.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;

using Mivirio.Expression;
using Mivirio.Relational.SqlDriver;
using log4net;

namespace Mivirio.Relational.RelationalSource
{
	public class OdbcRelationalSource : CommonDbRelationalSource
	{
		public OdbcRelationalSource(string connectionString, ISqlDriver sqlDriver) : base(connectionString, sqlDriver)
		{
		}

		/// <summary>
		/// ODBC binds parameters by position, so each indexed placeholder is formatted to "?" and
		/// any ":?" is first collapsed to "?". For example, "UPDATE t SET a={0} WHERE id={1}" with
		/// two parameters becomes "UPDATE t SET a=? WHERE id=?". An index at or above the parameter
		/// count makes String.Format throw a FormatException.
		/// </summary>
		protected override void EscapeCommandText(ref string commandText, IDataParameterCollection parameters)
		{
			commandText = commandText.Replace(":?", "?");
			string[] escParams = new string[parameters.Count];
			for (int i=0; i<parameters.Count; i++)
			{
				escParams[i] = "?";
			}
			commandText = String.Format(commandText, escParams);
		}

		public override IDbConnection CreateNewConnection()
		{
			return new OdbcConnection(connectionString);
		}

		public override IDbCommand CreateNewCommand()
		{
			OdbcCommand command = new OdbcCommand();
			// Every command starts with its own new, unopened connection; GetDataAdapter later
			// replaces it with the transaction's connection.
			command.Connection = ((OdbcConnection) CreateNewConnection());

			OnCommandCreated(command);

			return command;
		}

		#region GetDataAdapter
		public override DbDataAdapter CreateDataAdapter(IDbCommand command)
		{
			OdbcDataAdapter da = new OdbcDataAdapter();
			da.SelectCommand = (OdbcCommand) command;
			return da;
		}

		/// <summary>
		/// Names are compared case-insensitively; a table with no primary key always yields false.
		/// </summary>
		private static bool IsInPrimaryKey(DataColumn dc, DataTable table)
		{
			foreach (DataColumn dc2 in table.PrimaryKey)
			{
				if (String.Compare(dc2.ColumnName, dc.ColumnName, true) == 0)
					return true;
			}

			return false;
		}

		public OdbcCommand GetUpdateCommand(DataTable table, string updateCommand, ICollection dataColumns)
		{
			OdbcCommand command = (OdbcCommand) CreateNewCommand();
			foreach (DataColumn dc in dataColumns)
			{
				// The SET values exclude read-only columns, computed columns (non-empty
				// Expression) and key columns.
				if (dc.ReadOnly || dc.Expression != "" || IsInPrimaryKey(dc, table))
				{
					continue;
				}
				
				OdbcParameter p = new OdbcParameter();

				p.SourceColumn = dc.ColumnName;
				p.DbType = Type2DbType(dc.DataType);
				command.Parameters.Add(p);
			}

			foreach (DataColumn dc in table.PrimaryKey)
			{
				OdbcParameter p = new OdbcParameter();
				p.SourceColumn = dc.ColumnName;
				// Key values use the Original row version, so a row whose key was edited in memory
				// is still matched by its stored key.
				p.SourceVersion = DataRowVersion.Original;
				p.DbType = Type2DbType(dc.DataType);
				command.Parameters.Add(p);
			}

			// With updateWhereAll, the original value of every listed column is appended after the
			// keys. This includes read-only and key columns, so the SQL text needs one placeholder
			// for each, in this order.
			if (updateWhereAll)
			{
				foreach (DataColumn dc in dataColumns)
				{
					OdbcParameter p = new OdbcParameter();
					p.SourceColumn = dc.ColumnName;
					p.SourceVersion = DataRowVersion.Original;
					p.DbType = Type2DbType(dc.DataType);
					command.Parameters.Add(p);
				}
			}
			
			EscapeCommandText(ref updateCommand, command.Parameters);
			command.CommandText = updateCommand;
			return command;
		}

		public OdbcCommand GetInsertCommand(DataTable table, string insertCommand, ICollection dataColumns)
		{
			OdbcCommand command = (OdbcCommand) CreateNewCommand();

			foreach (DataColumn dc in dataColumns)
			{
				// Unlike the update command, key columns are kept here, so inserts supply key
				// values.
				if (dc.ReadOnly || dc.Expression != "")
				{
					continue;
				}

				OdbcParameter p = new OdbcParameter();
				p.SourceColumn = dc.ColumnName;
				p.DbType = Type2DbType(dc.DataType);
				command.Parameters.Add(p);
			}
			
			EscapeCommandText(ref insertCommand, command.Parameters);
			command.CommandText = insertCommand;
			return command;
		}

		public OdbcCommand GetDeleteCommand(DataTable table, string deleteCommand, ICollection dataColumns)
		{
			OdbcCommand command = (OdbcCommand) CreateNewCommand();

			// A delete only matches on original values: the keys, then every column when
			// updateWhereAll is set.
			foreach (DataColumn dc in table.PrimaryKey)
			{
				OdbcParameter p = new OdbcParameter();
				p.SourceColumn = dc.ColumnName;
				p.SourceVersion = DataRowVersion.Original;
				p.DbType = Type2DbType(dc.DataType);
				command.Parameters.Add(p);
			}

			if (updateWhereAll)
			{
				foreach (DataColumn dc in dataColumns)
				{
					OdbcParameter p = new OdbcParameter();
					p.SourceColumn = dc.ColumnName;
					p.SourceVersion = DataRowVersion.Original;
					p.DbType = Type2DbType(dc.DataType);
					command.Parameters.Add(p);
				}
			}

			EscapeCommandText(ref deleteCommand, command.Parameters);
			command.CommandText = deleteCommand;
			return command;
		}

		public override DbDataAdapter GetDataAdapter(IDbTransaction transaction, DataTable table, bool identity, 
			string selectCommand, string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns)
		{
			// The select command runs on the transaction's connection rather than on a newly
			// created one.
			OdbcDataAdapter da = new OdbcDataAdapter(selectCommand, (OdbcConnection) transaction.Connection);
			da.RowUpdating += new OdbcRowUpdatingEventHandler(OnRowUpdating);

			da.UpdateCommand = GetUpdateCommand(table, updateCommand, dataColumns);
			da.UpdateCommand.Connection = (OdbcConnection) transaction.Connection;
			((IDbCommand) da.UpdateCommand).Transaction = transaction;
			da.InsertCommand = GetInsertCommand(table, insertCommand, dataColumns);
			da.InsertCommand.Connection = (OdbcConnection) transaction.Connection;
			((IDbCommand) da.InsertCommand).Transaction = transaction;

			da.DeleteCommand = GetDeleteCommand(table, deleteCommand, dataColumns);
			da.DeleteCommand.Connection = (OdbcConnection) transaction.Connection;
			((IDbCommand) da.DeleteCommand).Transaction = transaction;
			return da;
		}
		#endregion

		public void OnRowUpdating(object sender, OdbcRowUpdatingEventArgs args)
		{
			// Logs the command text and parameters just before each row is sent to the database.
			if (log.IsDebugEnabled)
				log.Debug(Tracer.GetTrace(args.Command.CommandText, args.Command));
		}
	}
}
