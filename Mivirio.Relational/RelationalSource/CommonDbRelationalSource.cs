/*
 * Runs relational queries through an ADO.NET provider that a subclass supplies. Calls that take a
 * query or operator first let OnQuery subscribers replace it, and then have the SQL driver turn it
 * into command text. A command is built whose {n} markers, or named @args when the arguments are a
 * dictionary, become positional parameters, and the subclass escapes the text. The private execute
 * helpers trace the command and open its connection, with retries decided by DbRelationSourceRetry
 * subscribers. They close the connection when done, except for readers, which close it themselves
 * when they are closed.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

using Mivirio.Data;
using Mivirio.Relational.SqlDriver;
using log4net;

namespace Mivirio.Relational.RelationalSource
{
	/// <summary>
	/// Base des sources relationnelles ADO.NET (SqlClient, ODBC, OLE DB) : le driver SQL traduit les requêtes,
	/// les arguments deviennent des paramètres de commande, et les événements de IDbRelationalSource sont levés.
	/// </summary>
	public abstract class CommonDbRelationalSource : IDbRelationalSource
	{
		/// <summary>
		/// One logger is shared by every subclass, and its debug level switches on command tracing.
		/// </summary>
		protected static readonly ILog log = LogManager.GetLogger(typeof(CommonDbRelationalSource));

		protected string connectionString;
		/// <summary>
		/// This flag is passed to the driver when it generates update and delete commands; it stays
		/// false unless a subclass sets it.
		/// </summary>
		protected bool updateWhereAll;
		private ISqlDriver sqlDriver;
		private RelationalSourceTrace tracer;

		protected CommonDbRelationalSource(string connectionString, ISqlDriver sqlDriver)
		{
			this.connectionString = connectionString;
			this.sqlDriver = sqlDriver;
		}

		public ISqlDriver SqlDriver
		{
			get { return sqlDriver; }
		}

		protected RelationalSourceTrace Tracer
		{
			get
			{
				// The tracer is created on first use through the overridable factory, so a
				// subclass can supply a different tracer.
				if (tracer == null)
					tracer = CreateTracer();
				return tracer;
			}
		}

		protected virtual RelationalSourceTrace CreateTracer()
		{
			return new RelationalSourceTrace();
		}

		#region Events

		public event QueryEventHandler OnQuery;

		public event DbRelationSourceRetryEventHandler DbRelationSourceRetry;

		public event CommandEventHandler CommandCreated;

		public event QueryTraceEventHandler QueryTrace;

		protected void OnCommandCreated(IDbCommand command)
		{
			if (CommandCreated != null)
				CommandCreated(this, new CommandEventArgs(command));
		}

		/// <summary>
		/// Les abonnés à OnQuery peuvent remplacer la requête avant sa traduction.
		/// </summary>
		private RelationalQuery RaiseOnQuery(RelationalQuery query, ExpressionKind kind)
		{
			if (OnQuery == null)
				return query;
			QueryEventArgs e = new QueryEventArgs(query, kind);
			OnQuery(this, e);
			// Subscribers may assign e.Query; whatever it holds after the handlers run is what
			// gets translated.
			return e.Query;
		}

		#endregion

		#region Provider

		/// <summary>
		/// Receives the command text, still holding its {n} markers, together with the parameters
		/// built for them, before the text is assigned to the command.
		/// </summary>
		protected abstract void EscapeCommandText(ref string commandText, IDataParameterCollection parameters);

		public abstract IDbConnection CreateNewConnection();

		public abstract IDbCommand CreateNewCommand();

		public abstract DbDataAdapter CreateDataAdapter(IDbCommand command);

		public abstract DbDataAdapter GetDataAdapter(IDbTransaction transaction, DataTable table, bool identity,
			string selectCommand, string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns);

		protected static DbType Type2DbType(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.String: return DbType.String;
				case TypeCode.Int32: return DbType.Int32;
				case TypeCode.Int64: return DbType.Int64;
				case TypeCode.Int16: return DbType.Int16;
				case TypeCode.Byte: return DbType.Byte;
				case TypeCode.Boolean: return DbType.Boolean;
				case TypeCode.Decimal: return DbType.Decimal;
				case TypeCode.Double: return DbType.Double;
				case TypeCode.Single: return DbType.Single;
				case TypeCode.DateTime: return DbType.DateTime;
			}
			// Guid and byte[] have no TypeCode of their own, so they are checked after the switch;
			// DbType.Object tells AddParameter to leave the type to the provider.
			if (type == typeof(Guid))
				return DbType.Guid;
			if (type == typeof(byte[]))
				return DbType.Binary;
			return DbType.Object;
		}

		#endregion

		#region IRelationalSource

		public void ExecuteDelete(RelationalOperator op, ICollection args)
		{
			// AsQuery turns the operator into a query so that OnQuery subscribers see it with the
			// Delete kind.
			ExecuteNonQuery(sqlDriver.DeleteCommand(RaiseOnQuery(op.AsQuery(), ExpressionKind.Delete)), args);
		}

		public void ExecuteDelete(RelationalOperator op, IDictionary args)
		{
			ExecuteNonQuery(sqlDriver.DeleteCommand(RaiseOnQuery(op.AsQuery(), ExpressionKind.Delete)), args);
		}

		public void ExecuteNonQuery(RelationalQuery query, ICollection args)
		{
			// The driver may produce several statements; each runs in turn with the same
			// arguments, on a connection that is opened and closed for that statement.
			foreach (string commandText in sqlDriver.NonQueryCommand(RaiseOnQuery(query, ExpressionKind.Aggregate)))
				ExecuteNonQuery(commandText, args);
		}

		public void ExecuteNonQuery(RelationalQuery query, IDictionary args)
		{
			foreach (string commandText in sqlDriver.NonQueryCommand(RaiseOnQuery(query, ExpressionKind.Aggregate)))
				ExecuteNonQuery(commandText, args);
		}

		public long ExecuteCount(RelationalQuery query, ICollection args)
		{
			// The count command runs as a scalar and its result is converted to long.
			return Convert.ToInt64(Execute(CreateCommand(sqlDriver.CountCommand(RaiseOnQuery(query, ExpressionKind.Count)), args), true));
		}

		public long ExecuteCount(RelationalQuery query, IDictionary args)
		{
			return Convert.ToInt64(Execute(CreateCommand(sqlDriver.CountCommand(RaiseOnQuery(query, ExpressionKind.Count)), args), true));
		}

		public virtual IDataReader ExecuteReader(RelationalQuery query, ICollection args)
		{
			// Only the first of the driver's select commands is used.
			return ExecuteReader(CreateCommand(sqlDriver.SelectCommand(RaiseOnQuery(query, ExpressionKind.Select))[0], args));
		}

		public IDataReader ExecuteReader(RelationalQuery query, IDictionary args)
		{
			return ExecuteReader(CreateCommand(sqlDriver.SelectCommand(RaiseOnQuery(query, ExpressionKind.Select))[0], args));
		}

		public void Fill(RelationalQuery query, ICollection args, DataSet dataset)
		{
			DataTable datatable = DataUtils.CreateCaseInsesitiveDataTable();
			// The new case-insensitive table is added to the DataSet before the fill, so it stays
			// there even if the fill fails.
			dataset.Tables.Add(datatable);
			Fill(query, args, datatable);
		}

		public void Fill(RelationalQuery query, ICollection args, DataSet dataset, string tablename)
		{
			DataTable datatable = dataset.Tables[tablename];
			// An existing table of that name is reused; otherwise a new one is added.
			if (datatable == null)
				datatable = dataset.Tables.Add(tablename);
			Fill(query, args, datatable);
		}

		public void Fill(RelationalQuery query, ICollection args, DataTable datatable)
		{
			ExecuteTable(datatable, sqlDriver.SelectCommand(RaiseOnQuery(query, ExpressionKind.Select))[0], args);
		}

		public void Fill(RelationalQuery query, IDictionary args, DataTable datatable)
		{
			ExecuteTable(datatable, sqlDriver.SelectCommand(RaiseOnQuery(query, ExpressionKind.Select))[0], args);
		}

		public void Fill(RelationalQuery query, object args, DataTable datatable)
		{
			// IDictionary is tested first because a dictionary is also an ICollection; null or any
			// other argument throws NotSupportedException.
			if (args is IDictionary)
				Fill(query, (IDictionary) args, datatable);
			else if (args is ICollection)
				Fill(query, (ICollection) args, datatable);
			else
				throw new NotSupportedException();
		}

		public object GetScalar(RelationalQuery query, ICollection args)
		{
			return Execute(CreateCommand(sqlDriver.SelectCommand(RaiseOnQuery(query, ExpressionKind.Select))[0], args), true);
		}

		public object GetScalar(RelationalQuery query, IDictionary args)
		{
			return Execute(CreateCommand(sqlDriver.SelectCommand(RaiseOnQuery(query, ExpressionKind.Select))[0], args), true);
		}

		#endregion

		#region IDbRelationalSource

		/// <summary>
		/// Enregistre les modifications de la table dans la transaction de l'appelant ; une commande non fournie
		/// est générée par le driver SQL.
		/// </summary>
		public virtual void UpdateTable(IDbTransaction transaction, DataTable table, bool identity,
			string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns)
		{
			// Each empty command is generated by the driver, while the select command passed to
			// the adapter is always generated.
			if (string.IsNullOrEmpty(updateCommand))
				updateCommand = sqlDriver.GetUpdateCommand(table, updateWhereAll, dataColumns, LockMode.Default);
			if (string.IsNullOrEmpty(insertCommand))
				insertCommand = sqlDriver.GetInsertCommand(table, dataColumns, LockMode.Default);
			if (string.IsNullOrEmpty(deleteCommand))
				deleteCommand = sqlDriver.GetDeleteCommand(table, updateWhereAll, dataColumns, LockMode.Default);

			DbDataAdapter da = GetDataAdapter(transaction, table, identity, sqlDriver.GetSelectCommand(table, dataColumns),
				updateCommand, insertCommand, deleteCommand, dataColumns);
			// The adapter applies the table's pending added, modified and deleted rows using the
			// commands above.
			da.Update(table);
		}

		#endregion

		#region Commands

		public virtual void ExecuteNonQuery(string commandText, ICollection args)
		{
			Execute(CreateCommand(commandText, args), false);
		}

		public virtual void ExecuteNonQuery(string commandText, IDictionary args)
		{
			Execute(CreateCommand(commandText, args), false);
		}

		public virtual void ExecuteTable(DataTable dt, string commandText, ICollection args)
		{
			ExecuteTable(dt, CreateCommand(commandText, args));
		}

		public virtual void ExecuteTable(DataTable dt, string commandText, IDictionary args)
		{
			ExecuteTable(dt, CreateCommand(commandText, args));
		}

		/// <summary>
		/// Un paramètre par marqueur {n} du driver, dans l'ordre du texte (ODBC et OLE DB lient les ? par position),
		/// de valeur l'argument n ; un argument tableau (liste IN, clé composée), hors byte[], prend un marqueur par valeur.
		/// </summary>
		private IDbCommand CreateCommand(string commandText, ICollection args)
		{
			IDbCommand command = CreateNewCommand();
			// With no arguments the text is not rewritten, so any {n} markers reach
			// EscapeCommandText unchanged and with no parameters.
			if (args != null && args.Count > 0)
			{
				object[] values = new object[args.Count];
				args.CopyTo(values, 0);
				// {{ and }} are returned as they are, and each {n} must have an n below the
				// argument count.
				commandText = Regex.Replace(commandText, @"\{\{|\}\}|\{(\d+)\}", m =>
				{
					if (!m.Groups[1].Success)
						return m.Value;
					object arg = values[int.Parse(m.Groups[1].Value)];
					// Example: args [5, new int[] {1, 2}] with text "a = {0} and b in ({1})" give
					// "a = {0} and b in ({1}, {2})" and parameters @p1 = 5, @p2 = 1, @p3 = 2.
					// Markers are renumbered in text order, so a {0} that appears twice yields two
					// parameters.
					object[] items = arg is Array && !(arg is byte[]) ? new ArrayList((Array) arg).ToArray() : new object[] { arg };
					string[] markers = new string[items.Length];
					for (int j = 0; j < items.Length; j++)
					{
						// The marker uses the zero-based parameter index while the name is
						// one-based, so marker {k} always belongs to @p(k+1).
						markers[j] = "{" + command.Parameters.Count + "}";
						AddParameter(command, "@p" + (command.Parameters.Count + 1), items[j]);
					}
					return string.Join(", ", markers);
				});
			}
			EscapeCommandText(ref commandText, command.Parameters);
			command.CommandText = commandText;
			return command;
		}

		/// <summary>
		/// Arguments nommés : chaque @nom du texte (?nom pour MySQL) devient un marqueur de l'argument de clé @nom.
		/// </summary>
		private IDbCommand CreateCommand(string commandText, IDictionary args)
		{
			ArrayList values = new ArrayList();
			if (args != null)
			{
				commandText = Regex.Replace(commandText, @"[@?](\w+)", m =>
				{
					// Names with no matching @name key in the dictionary stay in the text
					// untouched.
					if (!args.Contains("@" + m.Groups[1].Value))
						return m.Value;
					// Example: "a = @x or b = @x" with @x = 3 gives "a = {0} or b = {1}" and
					// values [3, 3]; a repeated name adds its value once per occurrence.
					values.Add(args["@" + m.Groups[1].Value]);
					return "{" + (values.Count - 1) + "}";
				});
			}
			return CreateCommand(commandText, values);
		}

		private static void AddParameter(IDbCommand command, string name, object value)
		{
			IDbDataParameter parameter = command.CreateParameter();
			parameter.ParameterName = name;
			// A null value gets no DbType and is sent as DBNull; types that map to DbType.Object
			// keep the provider's default type.
			if (value != null && Type2DbType(value.GetType()) != DbType.Object)
				parameter.DbType = Type2DbType(value.GetType());
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		/// <summary>
		/// Ouvre la connexion ; sur un échec, les abonnés à DbRelationSourceRetry décident d'un nouvel essai.
		/// </summary>
		private void Open(IDbConnection connection)
		{
			bool retry = false;
			while (true)
			{
				try
				{
					connection.Open();
					return;
				}
				catch (Exception ex)
				{
					// Retry is false for the first failure and true after at least one retry, so
					// handlers can tell a repeated failure from the first one.
					DbRelationSourceRetryEventArgs e = new DbRelationSourceRetryEventArgs(retry, ex);
					if (DbRelationSourceRetry != null)
						DbRelationSourceRetry(this, e);
					// With no subscriber, or none setting Retry, the original exception is
					// rethrown with its stack; the loop continues as long as handlers keep asking
					// to retry.
					if (!e.Retry)
						throw;
					retry = true;
				}
			}
		}

		private void Trace(IDbCommand command)
		{
			// The trace text is built only when debug logging is on or someone listens, and the
			// same text goes to both.
			if (log.IsDebugEnabled || QueryTrace != null)
			{
				string trace = Tracer.GetTrace(command.CommandText, command);
				log.Debug(trace);
				if (QueryTrace != null)
					QueryTrace(this, new QueryTraceEventArgs(trace));
			}
		}

		private object Execute(IDbCommand command, bool scalar)
		{
			Trace(command);
			// The command must already carry its connection; it is opened here and closed in
			// finally whatever the outcome.
			Open(command.Connection);
			try
			{
				return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
			}
			finally
			{
				command.Connection.Close();
			}
		}

		private IDataReader ExecuteReader(IDbCommand command)
		{
			Trace(command);
			Open(command.Connection);
			try
			{
				// CloseConnection hands the open connection to the reader, which closes it when
				// the reader is closed; it is closed here only if execution fails.
				return command.ExecuteReader(CommandBehavior.CloseConnection);
			}
			catch
			{
				command.Connection.Close();
				throw;
			}
		}

		private void ExecuteTable(DataTable dt, IDbCommand command)
		{
			Trace(command);
			Open(command.Connection);
			try
			{
				// The adapter receives a connection that is already open and leaves it open, so
				// the finally block closes it.
				CreateDataAdapter(command).Fill(dt);
			}
			finally
			{
				command.Connection.Close();
			}
		}

		#endregion
	}
}
