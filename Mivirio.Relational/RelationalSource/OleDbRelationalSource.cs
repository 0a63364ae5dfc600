/*
 * Supplies OleDb connections, commands and data adapters to the shared relational source. SQL text
 * uses {0}, {1}, ... for parameters. EscapeCommandText wraps the text in a declare/begin/end block
 * that copies each positional "?" into a variable @a1, @a2, ... and puts those names in place of
 * the placeholders. The update, insert and delete builders add parameters in a fixed order, and
 * the placeholders in the given SQL must follow that order.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using Mivirio.Relational;
using Mivirio.Relational.SqlDriver;

namespace Mivirio.Relational.RelationalSource
{
	[CLSCompliant(false)]
	public class OleDbRelationalSource : CommonDbRelationalSource
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="OleDbRelationalSource"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="sqlDriver">The SQL driver.</param>
		public OleDbRelationalSource (string connectionString, ISqlDriver sqlDriver) : base (connectionString, sqlDriver)
		{
		}

        /// <summary>
        /// Escapes the command text.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <param name="parameters">The parameters.</param>
		protected override void EscapeCommandText(ref string commandText, IDataParameterCollection parameters)
		{
			// Even with no parameters, String.Format still processes braces: "{{" becomes "{", and
			// a lone brace throws FormatException.
			if (parameters.Count == 0)
				commandText = String.Format(commandText);
			else
			{
				// Example with a String parameter and an Int32 parameter: the result is "declare
				// @a1 varchar(8000), @a2 numeric(38,10) begin set @a1 = ?; set @a2 = ?; <text>;
				// end", and {0} and {1} become @a1 and @a2.
				string paramList = "";
				string paramInit = "";
				string[] paramHolders = new string[parameters.Count];
				int numParams = 0;
				foreach(IDataParameter curParam in parameters)
				{
					// numParams is incremented after the test, so the first parameter gets no
					// comma and is numbered 1.
					if (numParams++ != 0)
						paramList += ", ";
					paramHolders[numParams - 1] = "@a" + numParams;
					paramList += "@a" + numParams;
					switch(curParam.DbType)
					{
						case DbType.AnsiString:
						case DbType.String:
						case DbType.AnsiStringFixedLength:
						case DbType.StringFixedLength:
							paramList += " varchar(8000)";
							break;
						case DbType.Boolean:
						case DbType.Decimal:
						case DbType.Int16:
						case DbType.Int32:
						case DbType.Int64:
						case DbType.UInt16:
						case DbType.UInt32:
						case DbType.UInt64:
							paramList += " numeric(38,10)";
							break;
						case DbType.Double:
						case DbType.Single:
							paramList += " float";
							break;
						case DbType.Date:
						case DbType.DateTime:
						case DbType.Time:
							paramList += " datetime";
							break;
						default:
							// Types not listed here, such as Guid or Binary, throw before
							// commandText is changed.
							throw new NotSupportedException("type " + curParam.DbType + " not supported");
					}
					paramInit += "set @a" + numParams + " = ?; ";
				}
                commandText = "declare " + paramList + " begin " + paramInit + commandText + "; end";
				// A placeholder numbered at or above the parameter count makes String.Format throw
				// FormatException.
				commandText = String.Format(commandText, paramHolders);
			}
		}
		
        public override System.Data.IDbConnection CreateNewConnection()
		{
            return new OleDbConnection(connectionString);
		}

        public override System.Data.IDbCommand CreateNewCommand()
		{
            OleDbCommand command = new OleDbCommand();
            // Every command gets its own new connection. OnCommandCreated is raised after the
            // connection is set, so handlers can see it.
            command.Connection = (OleDbConnection)CreateNewConnection();
            OnCommandCreated(command);
			return command;
		}

        public override System.Data.Common.DbDataAdapter CreateDataAdapter(IDbCommand command)
		{
			OleDbDataAdapter da = new OleDbDataAdapter();
			da.SelectCommand = (OleDbCommand)command;
			return da;
		}

		private static bool IsInPrimaryKey(DataColumn dc, DataTable table)
		{

			foreach (DataColumn key in table.PrimaryKey)
			{
				// Key columns are matched by name, ignoring case.
				if (String.Compare(key.ColumnName, dc.ColumnName, true) == 0) return true;
			}
			return false;
		}

		/// <summary>
		/// Parameter order is: the non-key, non-computed columns with their current values, then
		/// the key columns with their original values, then, when updateWhereAll is set, every
		/// column in dataColumns with its original value.
		/// </summary>
		public OleDbCommand GetUpdateCommand(DataTable table, string updateCommand, ICollection dataColumns)
		{
			OleDbCommand result = (OleDbCommand)CreateNewCommand();
			foreach(DataColumn dc in dataColumns)
				{
					// Columns with an Expression are computed by the DataTable, so they get no
					// parameter for the new value.
					if (dc.Expression != "" || IsInPrimaryKey(dc, table)) 
						{
						continue;
						}
					OleDbParameter param = result.Parameters.Add(new OleDbParameter());
					param.SourceColumn = dc.ColumnName;
					param.DbType = Type2DbType(dc.DataType);
				}
				foreach (DataColumn dc in table.PrimaryKey)
				{
					OleDbParameter param = new OleDbParameter();
					param.SourceColumn = dc.ColumnName;
					param.SourceVersion = DataRowVersion.Original;
					param.DbType = Type2DbType(dc.DataType);
					result.Parameters.Add(param);
				}
				if (updateWhereAll)
				{
					foreach (DataColumn dc in dataColumns)
					{
						OleDbParameter param = new OleDbParameter();
						param.SourceColumn = dc.ColumnName;
						param.SourceVersion = DataRowVersion.Original;
						param.DbType = Type2DbType(dc.DataType);
						result.Parameters.Add(param);
					}
				}
			EscapeCommandText(ref updateCommand, result.Parameters);
			result.CommandText = updateCommand;
			return result;
		}

		/// <summary>
		/// Every non-computed column, keys included, gets a parameter with its current value, in
		/// the order of dataColumns.
		/// </summary>
		public OleDbCommand GetInsertCommand(DataTable table, string insertCommand, ICollection dataColumns)
		{
			OleDbCommand result = (OleDbCommand)CreateNewCommand();
			foreach(DataColumn dc in dataColumns)
			{
				if (dc.Expression != "") 
				{
					continue;
				}
				OleDbParameter param = new OleDbParameter();
				param.SourceColumn = dc.ColumnName;
				param.DbType = Type2DbType(dc.DataType);
				result.Parameters.Add(param);
			}
			EscapeCommandText(ref insertCommand, result.Parameters);
			result.CommandText = insertCommand;
			return result;
		}

		public OleDbCommand GetDeleteCommand(DataTable table, string deleteCommand, ICollection dataColumns)
		{
			// The key columns come first with their original values. When updateWhereAll is set,
			// every data column follows with its original value.
			OleDbCommand result = (OleDbCommand)CreateNewCommand();
			foreach(DataColumn dc in table.PrimaryKey)
			{
				OleDbParameter param = new OleDbParameter();
				param.SourceColumn = dc.ColumnName;
				param.SourceVersion = DataRowVersion.Original;
				param.DbType = Type2DbType(dc.DataType);
				result.Parameters.Add(param);
			}
			if (updateWhereAll)
			{
				foreach (DataColumn dc in dataColumns)
				{
					OleDbParameter param = new OleDbParameter();
					param.SourceColumn = dc.ColumnName;
					param.SourceVersion = DataRowVersion.Original;
					param.DbType = Type2DbType(dc.DataType);
					result.Parameters.Add(param);
				}
			}
			EscapeCommandText(ref deleteCommand, result.Parameters);
			result.CommandText = deleteCommand;
			return result;
		}

		public override System.Data.Common.DbDataAdapter GetDataAdapter(IDbTransaction transaction, DataTable table, bool identity, string selectCommand, string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns)
		{
			OleDbDataAdapter result;
			// Each command built below first gets its own connection from CreateNewCommand. That
			// connection is then replaced by the transaction's connection, so all three commands
			// run inside the transaction.
			result = new OleDbDataAdapter(selectCommand, (OleDbConnection)transaction.Connection);
			result.RowUpdating+=new OleDbRowUpdatingEventHandler(OnRowUpdating);
			result.UpdateCommand = GetUpdateCommand(table, updateCommand, dataColumns);
			result.UpdateCommand.Connection = (OleDbConnection)transaction.Connection;
			((IDbCommand)result.UpdateCommand).Transaction = transaction;
			result.InsertCommand = GetInsertCommand(table, insertCommand, dataColumns);
			result.InsertCommand.Connection = (OleDbConnection)transaction.Connection;
			((IDbCommand)result.InsertCommand).Transaction = transaction;
			result.DeleteCommand = GetDeleteCommand(table, deleteCommand, dataColumns);
			result.DeleteCommand.Connection = (OleDbConnection)transaction.Connection;
			((IDbCommand)result.DeleteCommand).Transaction = transaction;
			return result;
		}


        /// <summary>
        /// Called when when Update is called on a <see cref="OleDbDataAdapter"/> in order to execute an UPDATE
        /// statement for the specified DataRow.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.Data.OleDb.OleDbRowUpdatingEventArgs"/> instance containing the event data.</param>
		public void OnRowUpdating(object sender, OleDbRowUpdatingEventArgs args)
		{
			// The trace is built only when debug logging is on, so the string work is skipped
			// otherwise.
			if (log.IsDebugEnabled)
				log.Debug(Tracer.GetTrace(args.Command.CommandText, args.Command));
		}
	}

}
