/*
 * Keeps an object context's entities in a DataSet wrapped by a DataSetRelationalStore and answers
 * object queries against it locally. Types and query strings are turned into an ObjectPath or
 * ObjectQuery by the root domain. RelationalQueryGenerator translates them with the Local mapping
 * strategy and normalises their arguments with GenerateArgs, and then the store runs them. Entity
 * creation and lookup go through the IEntityFactory that the root domain registers for the
 * entity's type. A RootDomain name must be set before any call that takes a type or a query
 * string, since those calls dereference the resolved domain.
 */
using System;
using System.Collections;
using System.Data;

using Mivirio.Data;
using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;
using Mivirio.Object.Relational;
using Mivirio.Relational;

namespace Mivirio.Object.Disconnected
{
	/// <summary>
	/// Stockage local des entités d'un ObjectContext : un DataSet (une table par table mappée, une ligne par entité)
	/// tenu par un DataSetRelationalStore, sur lequel les requêtes objet sont évaluées localement.
	/// </summary>
	public class DataSetObjectStorage : IObjectStorage
	{
		private DataSetRelationalStore store;
		private string rootDomainName = "";
		private ObjectDomain _rootDomain = null;
		private ChildDomainCollection childDomains = new ChildDomainCollection();
		private IServiceProvider serviceProvider;
		private bool checkIntegrity;

		/// <summary>
		/// The public constructor starts from an empty DataSet; the private one lets copies wrap a
		/// DataSet they already have.
		/// </summary>
		public DataSetObjectStorage() : this(new DataSet())
		{
		}

		private DataSetObjectStorage(DataSet dataSet)
		{
			this.store = new DataSetRelationalStore(dataSet);
		}

		protected ObjectDomain rootDomain
		{
			get
			{
				// The domain is resolved from its name on first use and cached; a null or empty
				// name leaves it null.
				if (_rootDomain == null && rootDomainName != null && rootDomainName != "")
					_rootDomain = ObjectDomain.Get(rootDomainName);
				return _rootDomain;
			}
		}

		public DataSet DataSet
		{
			get { return store.DataSet; }
		}

		public string RootDomain
		{
			get { return rootDomainName; }
			// Dropping the cached domain makes the next rootDomain access resolve the new name.
			set { rootDomainName = value; _rootDomain = null; }
		}

		public ChildDomainCollection ChildDomains
		{
			get { return childDomains; }
		}

		public IServiceProvider ServiceProvider
		{
			get { return serviceProvider; }
			set { serviceProvider = value; }
		}

		/// <summary>Le contexte dont ce stockage est le stockage local.</summary>
		public ObjectContext Context
		{
			// The context is looked up through the service provider on every read; with no
			// provider there is no context.
			get { return serviceProvider == null ? null : (ObjectContext) serviceProvider.GetService(typeof(ObjectContext)); }
		}

		public bool CheckIntegrity
		{
			get { return checkIntegrity; }
			set { checkIntegrity = value; }
		}

		public string Name
		{
			get { return DataSet.DataSetName; }
		}

		#region Tables
		public DataRow CreateRow(string tableName, ICollection dataColumns)
		{
			return store.CreateRow(tableName, dataColumns);
		}

		public DataTable GetTable(string tableName, ICollection dataColumns)
		{
			return store.GetTable(tableName, dataColumns);
		}

		public DataView GetIndex(string tableName, string sortColumns)
		{
			return store.GetIndex(tableName, sortColumns);
		}

		public void FillTable(string tableName, ICollection dataColumns, DataView rows)
		{
			store.FillTable(tableName, dataColumns, rows);
		}

		/// <summary>Copie du stockage (données, états des lignes et propriétés des tables).</summary>
		public DataSetObjectStorage Copy()
		{
			// DataSet.Copy carries the schema, the rows and their row states, so pending changes
			// remain pending in the copy.
			return copy(DataSet.Copy());
		}

		private DataSetObjectStorage copy(DataSet dataSet)
		{
			DataSetObjectStorage storage = new DataSetObjectStorage(dataSet);
			// Only the root domain name and the service provider are carried over; the copy
			// resolves the domain again on first use.
			storage.RootDomain = RootDomain;
			storage.serviceProvider = serviceProvider;
			return storage;
		}

		public IObjectStorage Clone(CloneMode mode)
		{
			switch (mode)
			{
				case CloneMode.Empty:
					// Empty: a storage with no tables at all.
					return copy(new DataSet());
				case CloneMode.NoData:
					// NoData: the same tables and columns with no rows, since DataSet.Clone copies
					// only the schema.
					return copy(DataSet.Clone());
				case CloneMode.NewData:
					DataSetObjectStorage storage = Copy();
					// NewData: after AcceptChanges every row is Unchanged, deleted rows are gone
					// and current values become the originals, so the clone starts with no pending
					// changes.
					storage.DataSet.AcceptChanges();
					return storage;
				default:
					// Any other mode yields a full copy that keeps its pending changes.
					return Copy();
			}
		}

		public string GetXml()
		{
			return DataSet.GetXml();
		}

		public void Clear()
		{
			// Besides the rows, each table's extended properties are emptied; the tables and their
			// columns stay in the DataSet.
			foreach (DataTable table in DataSet.Tables)
				table.ExtendedProperties.Clear();
			DataSet.Clear();
		}

		public void Cancel()
		{
			// RejectChanges restores the original values and removes rows added since the last
			// AcceptChanges.
			DataSet.RejectChanges();
		}
		#endregion

		#region Entities
		public Type GetType(object entity)
		{
			return rootDomain.GetType(entity);
		}

		public T Create<T>(params object[] args)
		{
			return (T) Create(typeof(T), args);
		}

		public object Create(Type type, params object[] args)
		{
			// The root domain's entity info for the type supplies the factory, which creates the
			// entity in this storage.
			return ((IEntityFactory) rootDomain.EntityInfos[type].GetService(typeof(IEntityFactory))).Create(this, args);
		}

		public T Find<T>(string oid)
		{
			return (T) Find(typeof(T), oid);
		}

		public object Find(Type baseType, string oid)
		{
			return Find(rootDomain.EntityInfos[baseType], oid);
		}

		public object Find(EntityData entityData, string oid)
		{
			// The OID may denote a subtype, so the actual entity data is resolved first and its
			// own factory does the lookup.
			EntityData actual = entityData.GetActualEntityData(oid);
			return ((IEntityFactory) actual.GetService(typeof(IEntityFactory))).Find(this, oid);
		}

		public ICollection Collect(Type type)
		{
			// A type is queried as the whole path of that type, with no arguments.
			return Collect(new ObjectQuery(rootDomain.GetPath(type)), (object[]) null);
		}

		public ICollection Collect(string query, IDictionary dicArgs)
		{
			return Collect(rootDomain.ParseQuery(query), dicArgs);
		}

		public ICollection Collect(string query, params object[] args)
		{
			return Collect(rootDomain.ParseQuery(query), args);
		}

		public ICollection Collect(ObjectQuery query, params object[] args)
		{
			return collect(query, RelationalQueryGenerator.GenerateArgs(args));
		}

		public ICollection Collect(ObjectQuery query, IDictionary args)
		{
			return collect(query, RelationalQueryGenerator.GenerateArgs(args));
		}

		/// <summary>Un argument qui n'est ni une liste ni un dictionnaire (une entité) est le seul argument positionnel.</summary>
		public ICollection Collect(ObjectQuery query, object args)
		{
			// Example: a single entity e becomes new object[] { e }, while null, lists and
			// dictionaries pass unchanged; a string is not an ICollection, so it is wrapped too.
			return collect(query, RelationalQueryGenerator.GenerateArgs(args == null || args is ICollection ? args : new object[] {args}));
		}

		/// <summary>Les entités de la corrélation sélectionnée (ou de la racine du chemin), trouvées dans le stockage.</summary>
		private ICollection collect(ObjectQuery query, object args)
		{
			Correlation correlation = null;
			// A query that selects exactly one plain name picks the correlation of that name; for
			// example, selecting c returns entities of correlation c.
			if (query.SelectColumns != null && query.SelectColumns.Length == 1 && query.SelectColumns[0].Expr is ExpressionName)
				correlation = (Correlation) query.Path.Correlations[((ExpressionName) query.SelectColumns[0].Expr).Value];
			else
			{
				// Otherwise the correlation with no source, the root of the path, is chosen (the
				// last one enumerated if there are several). The query is then rewritten to select
				// just that correlation by name.
				foreach (Correlation c in query.Path.Correlations.Values)
					if (c.Source == null)
						correlation = c;
				query = new ObjectQuery(query.Path, new SelectExpression[] {new SelectExpression(new ExpressionName("", correlation.Name), "")});
			}
			// Rows are read into a case-insensitive scratch table and wrapped with the
			// correlation's entity data, so that CollectCollection can map them back to entities
			// of this storage.
			DataTable table = DataUtils.CreateCaseInsesitiveDataTable();
			store.Fill(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), args, table);
			return new CollectCollection(correlation.EntityData, this, new DataView(table));
		}

		/// <summary>
		/// The entity must implement IEntity; its state performs the deletion, which for
		/// EntityState is DataRow.Delete on its row.
		/// </summary>
		public void Delete(object entity)
		{
			((IEntity) entity).State.Delete();
		}

		public void DeleteAll(Type type)
		{
			DeleteAll(rootDomain.GetPath(type), null);
		}

		public void DeleteAll(ObjectPath path, params object[] args)
		{
			// Deletion uses a relational operator built from the path rather than a query, and the
			// store runs it as a delete.
			store.ExecuteDelete(RelationalQueryGenerator.GenerateOperator(MappingStrategyEnum.Local, path), RelationalQueryGenerator.GenerateArgs(args));
		}

		public void DeleteAll(string query, params object[] args)
		{
			DeleteAll(rootDomain.ParsePath(query), args);
		}
		#endregion

		#region Fill
		private static DataTable getTable(DataSet dataset, string tableName)
		{
			// A null name always yields a new unnamed case-insensitive table, which the DataSet
			// names by default when it is added; a named table is reused if present, or else
			// created under that name.
			DataTable table = tableName == null ? null : dataset.Tables[tableName];
			if (table == null)
			{
				table = tableName == null ? DataUtils.CreateCaseInsesitiveDataTable() : new DataTable(tableName);
				dataset.Tables.Add(table);
			}
			return table;
		}

		/// <summary>
		/// The overloads without a table name therefore add a new table to the DataSet on every
		/// call.
		/// </summary>
		public void Fill(DataSet dataset, Type type) { Fill(getTable(dataset, null), type); }
		public void Fill(DataSet dataset, ObjectQuery query, params object[] args) { Fill(getTable(dataset, null), query, args); }
		public void Fill(DataSet dataset, string query, params object[] args) { Fill(getTable(dataset, null), query, args); }
		public void Fill(DataSet dataset, string query, IDictionary args) { Fill(getTable(dataset, null), query, args); }
		public void Fill(DataSet dataset, string tableName, Type type) { Fill(getTable(dataset, tableName), type); }
		public void Fill(DataSet dataset, string tableName, ObjectQuery query, params object[] args) { Fill(getTable(dataset, tableName), query, args); }
		public void Fill(DataSet dataset, string tableName, string query, params object[] args) { Fill(getTable(dataset, tableName), query, args); }

		public void Fill(DataTable table, Type type)
		{
			Fill(table, new ObjectQuery(rootDomain.GetPath(type)), (object[]) null);
		}

		public void Fill(DataTable table, string query, params object[] args)
		{
			Fill(table, rootDomain.ParseQuery(query), args);
		}

		public void Fill(DataTable table, string query, IDictionary args)
		{
			Fill(table, rootDomain.ParseQuery(query), args);
		}

		public void Fill(DataTable table, ObjectQuery query, params object[] args)
		{
			// Every query overload for tables ends here or in its dictionary twin: the query is
			// translated with the Local strategy, the arguments are normalised, and the store
			// fills the caller's table.
			store.Fill(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args), table);
		}

		public void Fill(DataTable table, ObjectQuery query, IDictionary args)
		{
			store.Fill(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args), table);
		}
		#endregion

		#region Count, reader, scalar, statements
		public long GetCount(Type type)
		{
			return GetCount(new ObjectQuery(rootDomain.GetPath(type)), (object[]) null);
		}

		public long GetCount(ObjectQuery query, params object[] args)
		{
			// Counting, readers, scalars and statements all follow the same path: local
			// translation of the query, normalised arguments, then the matching store call.
			return store.ExecuteCount(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args));
		}

		public long GetCount(string query, params object[] args)
		{
			return GetCount(rootDomain.ParseQuery(query), args);
		}

		public IDataReader GetDataReader(Type type)
		{
			return GetDataReader(new ObjectQuery(rootDomain.GetPath(type)), (object[]) null);
		}

		public IDataReader GetDataReader(ObjectQuery query, params object[] args)
		{
			return store.ExecuteReader(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args));
		}

		public IDataReader GetDataReader(string query, params object[] args)
		{
			return GetDataReader(rootDomain.ParseQuery(query), args);
		}

		public object GetScalar(ObjectQuery query, params object[] args)
		{
			return store.GetScalar(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args));
		}

		public object GetScalar(string query, params object[] args)
		{
			return GetScalar(rootDomain.ParseQuery(query), args);
		}

		public void ExecuteNonQuery(string query, IDictionary args)
		{
			ExecuteNonQuery(rootDomain.ParseQuery(query), args);
		}

		public void ExecuteNonQuery(ObjectQuery query, IDictionary args)
		{
			store.ExecuteNonQuery(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args));
		}

		public void ExecuteNonQuery(string query, params object[] args)
		{
			ExecuteNonQuery(rootDomain.ParseQuery(query), args);
		}

		public void ExecuteNonQuery(ObjectQuery query, params object[] args)
		{
			store.ExecuteNonQuery(RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Local, query), RelationalQueryGenerator.GenerateArgs(args));
		}
		#endregion

		public event ObjectSourceRetryEventHandler ObjectSourceRetry;

		public void Dispose()
		{
			// Disposing the storage disposes its store.
			store.Dispose();
		}
	}
}
