/*
 * Adapts object-level queries, paths and entity deletes to a relational back end. Each public call
 * resolves strings or types against a lazily loaded root domain, converts the query and arguments
 * with RelationalQueryGenerator using the Remote2 mapping strategy, and hands the result to the
 * IDbRelationalSource, logging start, end and elapsed time at debug level. RootDomain and
 * RelationalSource must both be set before use, since neither is checked for null here. Per-Guid
 * transactions carry a nesting count: the first BeginUpdate opens one connection and transaction,
 * and they finish when matching Commit or Rollback calls bring the count back to zero. Connection
 * failures and retries raised by the relational source both go through the ObjectSourceRetry
 * event.
 */
namespace Mivirio.Object.Relational
{
	using System;
	using System.Collections;
	using System.Data;
	using System.ComponentModel;
	using System.Xml.Schema;
	using Mivirio;
	using Mivirio.Expression;
	using Mivirio.Data;
	using Mivirio.Object.Domain;
	using Mivirio.Object.Entity;
	using Mivirio.Object.Disconnected;
	using Mivirio.Object.Query;

	using Mivirio.Relational;
	using Mivirio.Relational.RelationalSource;

	public class RelationalObjectSource
		: Component, ITransactional, IObjectSource, IRelationalObjectSource
	{
		private string rootDomainName = "";
		private ObjectDomain _rootDomain = null;
		/// <summary>
		/// Resolves the domain named by RootDomain on first use and caches it. A null or empty name
		/// yields null, and a lookup that returns null is tried again on the next access. Once a
		/// domain is cached, later changes to RootDomain do not replace it.
		/// </summary>
		protected ObjectDomain rootDomain
		{
			get
			{
				if(_rootDomain == null && rootDomainName != null && rootDomainName != "")
				{
					_rootDomain = ObjectDomain.Get(rootDomainName);
				}
				return _rootDomain;
			}
		}

		private ChildDomainCollection childDomains = new ChildDomainCollection();

		private IDbRelationalSource relationalSource = null;
		/// <summary>
		/// Hidden from the designer and its serialization, so it is assigned in code, as
		/// SqlObjectSource does from its connection string.
		/// </summary>
		[
			Browsable(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
		]
		public IDbRelationalSource RelationalSource {
			get { return relationalSource; }
			// The retry handler is detached from the old source before the swap and attached to
			// the new one, so only the current source forwards its retries; assigning null just
			// detaches.
			set
			{
				if(RelationalSource != null)
				{
					RelationalSource.DbRelationSourceRetry -= new DbRelationSourceRetryEventHandler(RelationalSource_DbRelationSourceRetry);
				}
				relationalSource = value;
				if(RelationalSource != null)
				{
					RelationalSource.DbRelationSourceRetry += new DbRelationSourceRetryEventHandler(RelationalSource_DbRelationSourceRetry);
				}
			}
		}
	
		[
			DefaultValue("")
		]
		public string RootDomain
		{
			get
			{
				return rootDomainName;
			}
			set
			{
				rootDomainName = value;
			}
		}

		/// <summary>
		/// The designer serializes the collection's items; with no setter, the same instance lasts
		/// for the object's lifetime.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ChildDomainCollection ChildDomains
		{
			get { return childDomains; }
		}

		public Type GetType(object entity)
		{
			return rootDomain.GetType(entity);
		}

		/// <summary>
		/// Deletes one entity by building a path on its entity type name, compared with itself,
		/// with the entity as the single parameter; for a type named Order the query is "[Order]
		/// where [Order] = ?". The entity must implement IEntity or the cast throws.
		/// </summary>
		public void Delete(object entity)
		{
			if(entity == null)
				throw new ArgumentNullException("entity");
			IEntityState entityState = ((IEntity) entity).State;
			string tableName = "[" + entityState.EntityFactory.EntityData.EntityType.Name + "]";
			string deleteQuery = tableName + " where " + tableName + " = ?";
			this.DeleteAll(deleteQuery, new object[]{entity});
		}

		public void DeleteAll(Type type)
		{
			// A bare type path has no parameters, so null is passed as the arguments.
			DeleteAll(rootDomain.GetPath(type), null);
		}

		/// <summary>
		/// Logger named "Timing." plus this class's full name; GetCurrentMethod runs in the static
		/// initializer, so subclasses share the same logger name.
		/// </summary>
		protected static log4net.ILog logTiming = log4net.LogManager.GetLogger("Timing." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName);

		/// <summary>
		/// Pattern shared by the timed methods below: the start time is taken before the work, and
		/// the end line is written in finally so it appears even when the call throws. Both lines
		/// are written only when debug logging is enabled for the timing logger.
		/// </summary>
		public void DeleteAll(ObjectPath path, params object[] args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				ICollection args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalOperator rop = RelationalQueryGenerator.GenerateOperator(MappingStrategyEnum.Remote2, path);
				// RelationalSource must be non-null here, or this call throws
				// NullReferenceException.
				RelationalSource.ExecuteDelete(rop, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public void DeleteAll(string query, params object[] args)
		{
			DeleteAll(rootDomain.ParsePath(query), args);
		}

		#region fill DataSet
		/// <summary>
		/// Overloads without a table name always add a new case-insensitive table to the dataset,
		/// so two calls give two tables.
		/// </summary>
		public void Fill(DataSet dataset, Type type)
		{
			DataTable table = DataUtils.CreateCaseInsesitiveDataTable();
			dataset.Tables.Add(table);
			Fill(table, type);
		}
		public void Fill(DataSet dataset, string query, params object[] args)
		{
			DataTable table = DataUtils.CreateCaseInsesitiveDataTable();
			dataset.Tables.Add(table);
			Fill(table, query, args);
		}
		public void Fill(DataSet dataset, string query, IDictionary args)
		{
			DataTable table = DataUtils.CreateCaseInsesitiveDataTable();
			dataset.Tables.Add(table);
			Fill(table, query, args);
		}
		public void Fill(DataSet dataset, ObjectQuery query, params object[] args)
		{
			DataTable table = DataUtils.CreateCaseInsesitiveDataTable();
			dataset.Tables.Add(table);
			Fill(table, query, args);
		}
		/// <summary>
		/// Named overloads reuse an existing table of that name. Only when none exists do they
		/// create one, and it is a plain DataTable rather than the case-insensitive kind.
		/// </summary>
		public void Fill(DataSet dataset, string tableName, Type type)
		{
			DataTable table = dataset.Tables[tableName];
			if(table == null)
			{
				table = new DataTable(tableName);
				dataset.Tables.Add(table);
			}
			Fill(table, type);

		}
		public void Fill(DataSet dataset, string tableName, string query, params object[] args)
		{
			DataTable table = dataset.Tables[tableName];
			if(table == null)
			{
				table = new DataTable(tableName);
				dataset.Tables.Add(table);
			}
			Fill(table, query, args);
		}
		public void Fill(DataSet dataset, string tableName, ObjectQuery query, params object[] args)
		{
			DataTable table = dataset.Tables[tableName];
			if(table == null)
			{
				table = new DataTable(tableName);
				dataset.Tables.Add(table);
			}
			Fill(table, query, args);
		}

		#endregion

		#region FILL
		public void Fill(DataTable table, Type type)
		{
			Fill(table, new ObjectQuery(rootDomain.GetPath(type)));
		}
		public void Fill(DataTable table, string query, params object[] args)
		{
			this.Fill(table, rootDomain.ParseQuery(query), args);
		}
		public void Fill(DataTable table, string query, IDictionary args)
		{
			this.Fill(table, rootDomain.ParseQuery(query), args);
		}

		/// <summary>
		/// Positional arguments become an ICollection, while the IDictionary overload below keeps
		/// named arguments as a dictionary; both use the Remote2 strategy.
		/// </summary>
		public void Fill(DataTable table, ObjectQuery query, params object[] args)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				ICollection _args = RelationalQueryGenerator.GenerateArgs(args);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				RelationalSource.Fill(rq, _args, table);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public void UpdateWhere(string query, IDictionary args)
		{
			UpdateWhere(rootDomain.ParseQuery(query), args);
		}
		public void UpdateWhere(ObjectQuery query, IDictionary args)
		{
			//pre process query
			IDictionary _args = RelationalQueryGenerator.GenerateArgs(args);
			RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
		}

		public void Fill(DataTable table, ObjectQuery query, IDictionary args)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				IDictionary _args = RelationalQueryGenerator.GenerateArgs(args);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				RelationalSource.Fill(rq, _args, table);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}
		/// <summary>
		/// Returns the relational source's scalar result directly; the finally block still logs
		/// after the return value has been computed.
		/// </summary>
		public object GetScalar(ObjectQuery query, params object[] args)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				ICollection _args = RelationalQueryGenerator.GenerateArgs(args);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				return RelationalSource.GetScalar(rq, _args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}
		public object GetScalar(ObjectQuery query, IDictionary args)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				IDictionary _args = RelationalQueryGenerator.GenerateArgs(args);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				return RelationalSource.GetScalar(rq, _args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}
		public object GetScalar(string query, params object[] args)
		{
			return GetScalar(rootDomain.ParseQuery(query), args);
		}
		public object GetScalar(string query, IDictionary args)
		{
			return GetScalar(rootDomain.ParseQuery(query), args);
		}

		public long GetCount(Type type)
		{
			// The cast to object[] picks the positional overload; a bare null would be ambiguous
			// between the object[] and IDictionary overloads.
			return GetCount(new ObjectQuery(rootDomain.GetPath(type)), (object[]) null);
		}

		public long GetCount(ObjectQuery query, params object[] args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				ICollection args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				return RelationalSource.ExecuteCount(rq, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public long GetCount(ObjectQuery query, IDictionary args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				IDictionary args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				return RelationalSource.ExecuteCount(rq, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public long GetCount(string query, params object[] args)
		{
			return GetCount(rootDomain.ParseQuery(query), args);
		}

		public long GetCount(string query, IDictionary args)
		{
			return GetCount(rootDomain.ParseQuery(query), args);
		}
		#endregion

		#region GetDataReader
		public IDataReader GetDataReader(Type type)
		{
			// Uses the same cast as GetCount(Type) to pick the positional overload.
			return GetDataReader(new ObjectQuery(rootDomain.GetPath(type)), (object[]) null);
		}
		/// <summary>
		/// The elapsed time covers only executing the query and obtaining the reader, not reading
		/// its rows.
		/// </summary>
		public IDataReader GetDataReader(ObjectQuery query, IDictionary args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				IDictionary args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				return RelationalSource.ExecuteReader(rq, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public IDataReader GetDataReader(ObjectQuery query, params object[] args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				ICollection args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				return RelationalSource.ExecuteReader(rq, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public IDataReader GetDataReader(string query, params object[] args)
		{
			return GetDataReader(rootDomain.ParseQuery(query), args);
		}

		public IDataReader GetDataReader(string query, IDictionary args)
		{
			return GetDataReader(rootDomain.ParseQuery(query), args);
		}
		#endregion

		#region Update Table

		/// <summary>
		/// Writes table changes inside the transaction that BeginUpdate opened for idTransaction.
		/// If none is open, GetTransaction yields null and that null is passed on.
		/// </summary>
		public void UpdateTable(Guid idTransaction, DataTable table, bool identity, string updateCommand, string insertCommand, string deleteCommand, ICollection dataColumns)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start updating table '{1}' @ '{0:s}'", start, table.TableName);
			}
			try
			{
				IDbTransaction trans = GetTransaction(idTransaction);
				RelationalSource.UpdateTable(trans, table, identity, updateCommand, insertCommand, deleteCommand, dataColumns);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End updating table '{2}' @ '{0:s}' delta '{1}'", end, delta, table.TableName);
				}
			}
		}
		#endregion

		#region transactions
		/// <summary>
		/// All three tables are keyed by the same transaction Guid. They hold the open transaction,
		/// its connection, and how many BeginUpdate calls are still unmatched.
		/// </summary>
		private System.Collections.Hashtable htTransactions = new Hashtable();
		private System.Collections.Hashtable htConnections = new System.Collections.Hashtable();
		private System.Collections.Hashtable htCounts = new System.Collections.Hashtable();
		/// <summary>
		/// On the first call for an id, records a count of zero, opens a fresh connection and
		/// starts a ReadCommitted transaction on it; later calls only add one to the count.
		/// Example: calling BeginUpdate twice gives a count of 2 with a single connection.
		/// </summary>
		private void incrUpdate(Guid idTransaction)
		{
			object count = htCounts[idTransaction];
			int icount = 0;
			if(count == null)
			{
				// The zero entry is placed before opening and removed again if opening fails for
				// good, so a later BeginUpdate for the same id starts over.
				htCounts[idTransaction] = icount;
				IDbTransaction trans;
				IDbConnection conn = RelationalSource.CreateNewConnection();
				bool retry = false;
				do 
				{
					try 
					{
						conn.Open();
					} 
					catch(Exception ex)
					{
						bool handled;
						// Each failure goes to OnObjectSourceRetry along with the previous retry
						// flag. When it answers false, the id is forgotten and the error is
						// rethrown, wrapped in a CancelException with the same message if a
						// handler marked it handled.
						retry = OnObjectSourceRetry(retry, ex, out handled);
						if(retry == false)
						{
							htCounts.Remove(idTransaction);
							if(handled)
							{
								throw new CancelException(ex.Message, ex);
							}
							else
							{
								throw ex;
							}
						}
					}
				} 
				while(retry == true);

				trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				htTransactions[idTransaction] = trans;
				htConnections[idTransaction] = conn;
			}
			else
			{
				icount = (int) count;
			}
			htCounts[idTransaction] = icount + 1;
		}
		
		/// <summary>
		/// Removes one level of nesting. Only when the count reaches zero is the transaction
		/// finished, using the commit flag of that last call, and the connection closed and
		/// disposed. Example: after two BeginUpdate calls, Commit leaves the count at 1 with
		/// nothing written, and a following Rollback rolls back all the work.
		/// </summary>
		private void decrUpdate(Guid idTransaction, bool commit)
		{
			int icount = (int) htCounts[idTransaction];
			icount--;
			htCounts[idTransaction] = icount;
			if(icount == 0)
			{
				htCounts.Remove(idTransaction);
				IDbTransaction trans = GetTransaction(idTransaction);
				htTransactions.Remove(idTransaction);
				if(commit)
				{
					trans.Commit();
				}
				else
				{
					// Errors from Rollback are ignored so that the connection below is still
					// closed.
					try 
					{
						trans.Rollback();
					} 
					catch {}
				}
				IDbConnection conn = htConnections[idTransaction] as IDbConnection;
				if(conn != null)
				{
					conn.Close();
					conn.Dispose();
				}
				htConnections.Remove(idTransaction);
			}
		}
		/// <summary>
		/// Returns null for an id with no open transaction, since the Hashtable lookup yields null
		/// and the as-cast keeps it.
		/// </summary>
		public IDbTransaction GetTransaction(Guid idTransaction)
		{
			return htTransactions[idTransaction] as IDbTransaction;
		}
		public void BeginUpdate(Guid idTransaction)
		{
			incrUpdate(idTransaction);
		}
		/// <summary>
		/// Throws when no transaction is open for the id, so an extra Commit or Rollback fails
		/// rather than driving the count below zero.
		/// </summary>
		public void Commit(Guid idTransaction)
		{
			IDbTransaction trans = GetTransaction(idTransaction);
			if(trans == null)
				throw new Exception("no transaction started");
	
			decrUpdate(idTransaction, true);
		}
		
		public void Rollback(Guid idTransaction)
		{
			IDbTransaction trans = GetTransaction(idTransaction);
			if(trans == null)
				throw new Exception("no transaction started");
	
			decrUpdate(idTransaction, false);
		}

		public event ObjectSourceRetryEventHandler ObjectSourceRetry;
		/// <summary>
		/// Calls subscribers one at a time, in order, and stops at the first that sets Handled. The
		/// returned value is the Retry flag left in the event args, and handled is true only if
		/// some subscriber set Handled.
		/// </summary>
		protected virtual bool OnObjectSourceRetry(bool retry, Exception ex, out bool handled)
		{
			handled = false;
			ObjectSourceRetryEventArgs e = new ObjectSourceRetryEventArgs(retry, ex);
			if (ObjectSourceRetry != null)
			{
				Delegate[] invkList = ObjectSourceRetry.GetInvocationList();
				foreach (ObjectSourceRetryEventHandler handler in invkList)
				{
					handler(this, e);
					if (e.Handled)
					{
						handled = true;
						break;
					}
				}
			}
			return e.Retry;
		}

		/// <summary>
		/// Forwards retry notices from the relational source to this object's ObjectSourceRetry
		/// subscribers and copies their Retry and Handled answers back into the source's event
		/// args.
		/// </summary>
		private void RelationalSource_DbRelationSourceRetry(object sender, DbRelationSourceRetryEventArgs e)
		{
			bool handled;
			e.Retry = OnObjectSourceRetry(e.Retry, e.Exception, out handled);
			e.Handled = handled;
		}
		#endregion
		#region ExecuteNonQuery
		public void ExecuteNonQuery(string query, IDictionary args)
		{
			this.ExecuteNonQuery(rootDomain.ParseQuery(query), args);
		}
		/// <summary>
		/// Runs a statement that returns no rows; named arguments stay a dictionary.
		/// </summary>
		public void ExecuteNonQuery(ObjectQuery query, IDictionary args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				IDictionary args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				RelationalSource.ExecuteNonQuery(rq, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}

		public void ExecuteNonQuery(string query, params object[] args)
		{
			this.ExecuteNonQuery(rootDomain.ParseQuery(query), args);
		}

		/// <summary>
		/// Positional variant; arguments become an ICollection.
		/// </summary>
		public void ExecuteNonQuery(ObjectQuery query, params object[] args2)
		{
			DateTime start = DateTime.Now;
			if (logTiming.IsDebugEnabled)
			{
				logTiming.DebugFormat("Start @ '{0:s}'", start);
			}
			try
			{
				ICollection args = RelationalQueryGenerator.GenerateArgs(args2);
				RelationalQuery rq = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, query);
				RelationalSource.ExecuteNonQuery(rq, args);
			}
			finally
			{
				if (logTiming.IsDebugEnabled)
				{
					DateTime end = DateTime.Now;
					TimeSpan delta = end - start;
					logTiming.DebugFormat("End @ '{0:s}' delta '{1}'", end, delta);
				}
			}
		}
		#endregion

	}
}
