/*
 * Serves object queries from a local object storage and, unless Disconnected is set, first pulls
 * the needed data from remote sources into that storage. Every read (Fill, GetCount, GetReader,
 * Collect, Find) parses or builds an ObjectQuery against the root domain, calls Preload on the
 * query path, then reads from LocalStorage. Preload walks the path's correlations source-first,
 * fetching references and loading entities through services found on the entity and reference
 * data. Update validates entity factories, then writes through one transaction id shared by every
 * ITransactional remote source, retrying on TransactionRetryException. The root domain is looked
 * up from LocalStorage's RootDomain name, so LocalStorage must be set before any query call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;
using log4net;

namespace Mivirio.Object.Disconnected
{
	/// <summary>
	/// Acts as its own service provider: assigning LocalStorage hands this instance to the storage
	/// as its ServiceProvider.
	/// </summary>
	public class ObjectContext : Component, IServiceProvider
	{
		#region Constructors
		/// <summary>
		/// Uses a new, empty RemoteSourceProvider.
		/// </summary>
		public ObjectContext() : this(new RemoteSourceProvider()) { }
        /// <summary>
        /// Upper bound on attempts in Update; with 5, the fifth TransactionRetryException in a row
        /// is rethrown instead of retried.
        /// </summary>
        private int deadlockRetry = 5;
		public ObjectContext(RemoteSourceProvider remoteSourceProvider)
		{
			this.remoteSourceProvider = remoteSourceProvider;
		}

		#endregion

		#region IServiceProvider Membres

		object IServiceProvider.GetService(Type type)
		{
			// True when the requested type is this object's runtime type or one of its bases or
			// interfaces (for example IServiceProvider or Component); any other type gets null.
			if (type.IsAssignableFrom(GetType()))
				return this;

			return null;
		}

		#endregion

		#region Properties
		/// <summary>
		/// Static, so one value is shared by every context in the process.
		/// </summary>
		public static IContextStorage ContextStorage
		{
			get {return contextStorage;}
			set {contextStorage = value;}
		}

		public RemoteSourceProvider RemoteSourceProvider
		{
			get {return remoteSourceProvider;}
			set {remoteSourceProvider = value;}
		}

		public ObjectDomain rootDomain
		{
			get
			{
				// A missing storage or an empty RootDomain name leaves the domain null and the
				// lookup is tried again on the next access.
				string rootDomainName = localStorage == null ? "" : localStorage.RootDomain;
				if (_rootDomain == null && rootDomainName != null && rootDomainName != "")
					_rootDomain = ObjectDomain.Get(rootDomainName);
				// Once resolved the domain stays cached, so replacing LocalStorage later does not
				// change it.
				return _rootDomain;
			}
		}

		public IObjectStorage LocalStorage
		{
			get {return localStorage;}
			// The old storage is detached before the new one is attached, so at most one storage
			// at a time points back at this context.
			set
			{
				if (localStorage != null)
					localStorage.ServiceProvider = null;

				localStorage = value;

				if (localStorage != null)
					localStorage.ServiceProvider = this;
			}
		}

		/// <summary>
		/// When true, every read skips Preload and Find skips the remote loader, so results come
		/// only from what is already in LocalStorage.
		/// </summary>
		public bool Disconnected
		{
			get {return disconnected;}
			set {disconnected = value;}
		}
		#endregion

		#region IObjectSource
		public void Fill(DataSet dataset, Type type)
		{
			// The whole type is queried through its path in the root domain, with no arguments.
			Fill(dataset, new ObjectQuery(rootDomain.GetPath(type)), (object[])null);
		}

		public void Fill(DataSet dataset, string query, params object[] args) 
		{
			Fill(dataset, rootDomain.ParseQuery(query), args);
		}

		public void Fill(DataSet dataset, string query, IDictionary args)
		{
			Fill(dataset, rootDomain.ParseQuery(query), args);
		}

		/// <summary>
		/// Preload receives the dictionary itself, while the storage receives it wrapped as the
		/// single element of an object array.
		/// </summary>
		public void Fill(DataSet dataset, ObjectQuery query, IDictionary args)
		{
			if (!Disconnected)
				Preload(query.Path, args);
            LocalStorage.Fill(dataset, query, new object[] { args });
		}

		public void Fill(DataSet dataset, ObjectQuery query, object[] args)
		{
			if (!Disconnected)
				Preload(query.Path, args);
			LocalStorage.Fill(dataset, query, args);
		}

		public void Fill(DataSet dataset, string tableName, Type type)
		{
			Fill(dataset, tableName, new ObjectQuery(rootDomain.GetPath(type)), (object[])null);
		}

		public void Fill(DataSet dataset, string tableName, string query, params object[] args) 
		{
			Fill(dataset, tableName, rootDomain.ParseQuery(query), args);
		}

		public void Fill(DataSet dataset, string tableName, string query, IDictionary args) 
		{
			Fill(dataset, tableName, rootDomain.ParseQuery(query), args);
		}

		public void Fill(DataSet dataset, string tableName, ObjectQuery query, object[] args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
			LocalStorage.Fill(dataset, tableName, query, args);
		}

		public void Fill(DataSet dataset, string tableName, ObjectQuery query, IDictionary args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
            LocalStorage.Fill(dataset, tableName, query, new object[] { args });
		}

		public void Fill(DataTable table, Type type)
		{
			Fill(table, new ObjectQuery(rootDomain.GetPath(type)), (object[])null);
		}

		public void Fill(DataTable table, string query, params object[] args) 
		{
			Fill(table, rootDomain.ParseQuery(query), args);
		}

		public void Fill(DataTable table, string query, IDictionary args) 
		{
			Fill(table, rootDomain.ParseQuery(query), args);
		}

		/// <summary>
		/// Unlike the DataSet overloads, the dictionary is passed to the storage directly, not
		/// wrapped in an array.
		/// </summary>
		public void Fill(DataTable table, ObjectQuery query, IDictionary dicArgs) 
		{
			if (!Disconnected)
				Preload(query.Path, dicArgs);
			LocalStorage.Fill(table, query, dicArgs);
		}

		public void Fill(DataTable table, ObjectQuery query, object[] args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
			LocalStorage.Fill(table, query, args);
		}

		/// <summary>
		/// Preload by type uses the type's full path with no arguments, so all its data is fetched
		/// before counting.
		/// </summary>
		public long GetCount(Type type)
		{
			if (!Disconnected)
				Preload(type);
			return LocalStorage.GetCount(type);
		}

		public long GetCount(string query, IDictionary args) 
		{
			return GetCount(rootDomain.ParseQuery(query), args);
		}

		public long GetCount(ObjectQuery query, IDictionary args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
            return LocalStorage.GetCount(query, new object[] { args });
		}

		public long GetCount(ObjectQuery query, object[] args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
			return LocalStorage.GetCount(query, args);
		}

		public long GetCount(string query, params object[] args) 
		{
			return GetCount(rootDomain.ParseQuery(query), args);
		}

		public IDataReader GetReader(Type type)
		{
			if (!Disconnected)
				Preload(type);
			return LocalStorage.GetDataReader(type);
		}

		public IDataReader GetReader(ObjectQuery query, IDictionary args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
            return LocalStorage.GetDataReader(query, new object[] { args });
		}

		public IDataReader GetReader(ObjectQuery query, object[] args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
			return LocalStorage.GetDataReader(query, args);
		}

		public IDataReader GetReader(string query, IDictionary args) 
		{
			return GetReader(rootDomain.ParseQuery(query), args);
		}

		public IDataReader GetReader(string query, params object[] args) 
		{
            // The query is parsed against the root domain, so rootDomain must already be
            // resolvable.
            ObjectQuery q = rootDomain.ParseQuery(query);
            return GetReader(q, args);
		}

		/// <summary>
		/// Search entity in the context by it's oid
		/// </summary>
        /// <param name="baseType">Type of the entity, entity data will be determined with the object by ID</param>
		/// <param name="oid">oid used to identify the object</param>
		/// <returns>the entity or null if not found.</returns>
        public object Find(Type baseType, string oid)
        {
            // Throws when the root domain has no entity data registered for the type.
            EntityData baseEntity = rootDomain.EntityInfos[baseType];
            if (baseEntity == null)
                throw new Exception("entity info not found for type " + baseType.Name);
            return Find(baseEntity, oid);
        }

		/// <summary>
		/// Search entity in the context by it's oid
		/// </summary>
		/// <param name="oid">oid used to identify the instance</param>
		/// <remarks>
		/// The "T" type should NOT be an abstract entity with derived types.
		/// </remarks>
        [Obsolete("Mauvaises performances si le type générique T à des types dérivés mappés par mivirio (requête avec union sur plusieurs tables). Préférer la méthode 'public object Find(Type baseType, string oid)' avec baseType étant le type de l'objet à trouver.", true)]
        public T Find<T>(string oid)
        {
            Type type = typeof(T);
            EntityData entityData = rootDomain.EntityInfos[type];
            if (entityData == null)
                throw new Exception("entity info not found for type " + type.Name);
            return (T)Find(entityData, oid);
        }

        /// <summary>
        /// Looks the oid up locally first and goes to the remote loader only on a local miss while
        /// connected.
        /// </summary>
        public object Find(EntityData entityData, string oid)
		{
			// A null or empty oid is treated as not found without touching storage.
			if (oid == null || oid == "")
				return null;

            // Resolves the concrete entity data from the oid, so the factory and loader used below
            // belong to the concrete type rather than the base one.
            EntityData entityDataActual = entityData.GetActualEntityData(oid);
            if (entityDataActual == null)
                throw new Exception("Actual entity data not found for type " + entityData.EntityType.Name);

            IEntityFactory factory = (IEntityFactory)entityDataActual.GetService(typeof(IEntityFactory));
            IEntity entity = factory.Find(LocalStorage, oid);

            // A locally deleted entity counts as not found, and because it is not null the remote
            // load below is skipped, so it is not fetched again.
            if (entity != null && entity.State.Status == EntityStatus.Deleted)
                return null;


            // The loader fills LocalStorage for this oid and the local lookup is repeated; it can
            // still return null if the remote side has nothing.
            if (entity == null && !Disconnected)
            {
                IEntityLoader loader = (IEntityLoader)entityDataActual.GetService(typeof(IEntityLoader));
                loader.Load(this, oid);
                entity = factory.Find(LocalStorage, oid);
            }

			
			return entity;
		}

		public ICollection Collect(String query, IDictionary args) 
		{
			return Collect(rootDomain.ParseQuery(query), args);
		}

		public ICollection Collect(Type type)
		{
			if (!Disconnected)
				Preload(type);
			// Preload by type fetches every instance of the type before the local collection is
			// built.
			return LocalStorage.Collect(type);
		}

		public ICollection Collect(ObjectQuery query, IDictionary args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
			return LocalStorage.Collect(query, args);
		}

		public ICollection Collect(ObjectQuery query, object[] args) 
		{
			if (!Disconnected)
				Preload(query.Path, args);
			return LocalStorage.Collect(query, args);
		}

		public ICollection Collect(string query, params object[] args) 
		{
			return Collect(rootDomain.ParseQuery(query), args);
		}

		/// <summary>
		/// Runs Validate for each entity data that has a factory, across the root domain and every
		/// domain it references directly or indirectly.
		/// </summary>
		private void validateAll()
		{
			foreach (ObjectDomain domain in getAllDomains())
				foreach (EntityData entityData in domain.EntityInfos)
				{
					IEntityFactory factory = (IEntityFactory)entityData.GetService(typeof (IEntityFactory));
					if (factory != null)
						factory.Validate(LocalStorage, this);
				}
		}

		/// <summary>
		/// Same as validateAll but limited to the given entity data.
		/// </summary>
		private void validateSelectedEntities(EntityData[] entities)
		{
			foreach (EntityData entity in entities)
			{
				IEntityFactory factory = (IEntityFactory)entity.GetService(typeof (IEntityFactory));
				if (factory != null)
					factory.Validate(LocalStorage, this);
			}
		}

		/// <summary>
		/// Depth-first from the root domain, each domain listed once; for example, root A
		/// referencing B and C, with B referencing A, gives [A, B, C].
		/// </summary>
		private ArrayList getAllDomains()
		{
			ArrayList al = new ArrayList();
			appendDomain(al, rootDomain);
			return al;
		}

		private void appendDomain(ArrayList al, ObjectDomain domain)
		{
			// Stops on a domain already listed, which also ends cycles in References.
			if (al.Contains(domain))
				return;
			al.Add(domain);
			foreach (ObjectDomain child in domain.References)
				appendDomain(al, child);
		}

		/// <summary>
		/// Validation runs once, before any attempt; each attempt begins a transaction on every
		/// transactional source, runs the updater, and commits each source, all under the same
		/// transaction id.
		/// </summary>
		public void Update()
		{
			validateAll();
			bool retry = false;
			int count = 0;
			DateTime dtStart, dtCurrent;
			TimeSpan tsLoopTime;
			Guid transId = Guid.NewGuid();
			do
			{
                // Reset on each attempt so the logged deltas are measured from the start of the
                // current attempt.
                dtStart = DateTime.Now;
				retry = false;
                if (logTiming.IsDebugEnabled)
                    logTiming.DebugFormat("Start update ctx : '{0}' @ '{1:s}'", LocalStorage.Name, dtStart);
				foreach (RemoteSource remoteSource in remoteSourceProvider)
				{
					IObjectSource source = remoteSource.ObjectSource;
					if (source is ITransactional)
					{
						((ITransactional)source).BeginUpdate(transId);
					}
				}
				try
				{
                    if (logTiming.IsDebugEnabled)
                    {
                        dtCurrent = DateTime.Now;
                        tsLoopTime = dtCurrent - dtStart;
                        logTiming.DebugFormat("Start update ctx  step 2 : '{0}' @ '{1:s}' delta : {2}", LocalStorage.Name, dtCurrent, tsLoopTime);
                    }

					updateAll(transId);

                    if (logTiming.IsDebugEnabled)
                    {
                        dtCurrent = DateTime.Now;
                        tsLoopTime = dtCurrent - dtStart;
                        logTiming.DebugFormat("Start update ctx  step 3 : '{0}' @ '{1:s}' delta : {2}", LocalStorage.Name, dtCurrent, tsLoopTime);
                    }

					foreach (RemoteSource remoteSource in remoteSourceProvider)
					{
						IObjectSource source = remoteSource.ObjectSource;
						if (source is ITransactional)
							((ITransactional)source).Commit(transId);
					}

                    if (logTiming.IsDebugEnabled)
                    {
                        dtCurrent = DateTime.Now;
                        tsLoopTime = dtCurrent - dtStart;
                        logTiming.DebugFormat("Start update ctx  step 3 : '{0}' @ '{1:s}' delta : {2}", LocalStorage.Name, dtCurrent, tsLoopTime);
                    }
                }
				catch (Exception e)
				{
					// Every transactional source is rolled back before the exception is retried or
					// rethrown.
					foreach (RemoteSource remoteSource in remoteSourceProvider)
					{
						IObjectSource source = remoteSource.ObjectSource;
						if (source is ITransactional)
						{
							((ITransactional)source).Rollback(transId);
						}
					}
					// Only TransactionRetryException is retried; with deadlockRetry at 5, failures
					// one to four loop again and the fifth rethrows with count at 5.
					if (e is TransactionRetryException)
					{
						count++;
						retry = true;
						if (count >= deadlockRetry)
							throw;
					}
					else
						throw;
				}
			} while(retry && count < deadlockRetry);
		}

		/// <summary>
		/// Same begin, commit and rollback sequence as Update but limited to the given entities,
		/// with no retry: any exception is rolled back on every transactional source and rethrown.
		/// </summary>
		public void UpdateSelectedEntities(EntityData[] entities)
		{
			validateSelectedEntities(entities);
			Guid transId = Guid.NewGuid();

			foreach (RemoteSource remoteSource in remoteSourceProvider)
			{
				IObjectSource source = remoteSource.ObjectSource;
				if (source is ITransactional)
					((ITransactional)source).BeginUpdate(transId);
			}

			try
			{
				updateSelectedEntities(transId, entities);
				foreach (RemoteSource remoteSource in remoteSourceProvider)
				{
					IObjectSource source = remoteSource.ObjectSource;
					if (source is ITransactional)
						((ITransactional)source).Commit(transId);
				}
			}
			catch (Exception)
			{
				foreach (RemoteSource remoteSource in remoteSourceProvider)
				{
					IObjectSource source = remoteSource.ObjectSource;
					if (source is ITransactional)
						((ITransactional)source).Rollback(transId);
				}
				throw;
			}
		}

		/// <summary>
		/// Scans every entity data of every reachable domain and keeps the first IEntityUpdater
		/// found; that single updater then updates all domains.
		/// </summary>
		private void updateAll(Guid transactionId)
		{
			ArrayList domains = getAllDomains();
			IEntityUpdater updater = null;

			foreach (ObjectDomain domain in domains)
				foreach (EntityData entityData in domain.EntityInfos)
					if (updater == null)
						updater = (IEntityUpdater)entityData.GetService(typeof(IEntityUpdater));
			// Throws when no entity data in any reachable domain offers an updater.
			if (updater != null)
			{
				updater.UpdateAll(transactionId, this, domains);
			}
			else
			{
				throw new Exception("Updater no found");
			}
		}

		/// <summary>
		/// Two passes: all selected entities are written before any of their relations, so relation
		/// updates can rely on the entity rows already being written.
		/// </summary>
		private void updateSelectedEntities(Guid transactionId, EntityData[] entities)
		{
			foreach (EntityData entityData in entities)
			{
				IEntityUpdater updater = (IEntityUpdater)entityData.GetService(typeof(IEntityUpdater));
				if (updater != null)
					updater.UpdateEntities(transactionId, this, null);
			}
			foreach (EntityData entityData in entities)
			{
				IEntityUpdater updater = (IEntityUpdater)entityData.GetService(typeof(IEntityUpdater));
				if (updater != null)
					updater.UpdateRelations(transactionId, this, null);
			}
		}

		#endregion

		#region Preload
		/// <summary>
		/// Null arguments and a null reference list, so GloballyLoadedEvaluator decides which
		/// references are fetched in one call.
		/// </summary>
		public void Preload(Type type)
		{
			Preload(rootDomain.GetPath(type), null, null);
		}

		public void Preload(string text, params object[] args)
		{
			// The text is parsed as a path against the root domain before preloading.
			ObjectPath path = ObjectPath.Parse(rootDomain, text);
			Preload(path, args);
		}

		public void Preload(Mivirio.Object.Query.ObjectPath path, IDictionary args)
		{
			Preload(path, args, null);
		}

		public void Preload(Mivirio.Object.Query.ObjectPath path, object[] args)
		{
			Preload(path, args, null);
		}

		/// <summary>
		/// Every public overload passes null for globallyLoadableReferences, so the evaluator
		/// branch is the one they use.
		/// </summary>
		private void Preload(ObjectPath path, object args, string[] globallyLoadableReferences)
		{			
			// Excluded correlations are seeded as already fetched, so TopologicalPreload never
			// calls an entity loader for them.
			IDictionary alreadyFetched = CollectionsUtil.CreateCaseInsensitiveHashtable();
			foreach (Correlation correlation in path.Correlations.Values)
				if (correlation.Excluded)
					alreadyFetched.Add(correlation.Name, correlation);

			// globallyLoaded is a list of correlations of references
			// that are loaded in one service call
			IDictionary globallyLoaded;
			// Without an explicit list, the evaluator decides which references are loaded in one
			// service call; with a list, each name is looked up in the path's correlations.
			if (globallyLoadableReferences == null)
				globallyLoaded = GloballyLoadedEvaluator.Evaluate(path);
			else
			{
				globallyLoaded = CollectionsUtil.CreateCaseInsensitiveHashtable();
				if (globallyLoadableReferences != null)
					foreach (string name in globallyLoadableReferences)
						globallyLoaded.Add(name, path.Correlations[name]);
			}
			// Debug output lists excluded correlations and the globally loadable references that
			// are not excluded.
			if (log.IsDebugEnabled)
			{
				log.Debug("Begin preload");
				string cname = "";
				foreach (string name in alreadyFetched.Keys)
				{
					if (cname != "") cname += ", ";
					cname += name;
				}
				log.Debug("Excluded correlations: (" + cname + ")");

				cname = "";
				foreach (string name in globallyLoaded.Keys)
				{
					if (alreadyFetched[name] == null) // Not excluded
					{
						if (cname != "") cname += ", ";
						cname += name;
					}
				}
				log.Debug("Globally loadable references: (" + cname + ")");
			}

			// A correlation with a source is queued for a reference fetch unless both it and its
			// source are excluded; for example, with only the source excluded the reference is
			// still fetched.
			IDictionary referencesToLoad = CollectionsUtil.CreateCaseInsensitiveHashtable();
			foreach (Correlation correlation in path.Correlations.Values)
            {
                if (correlation.Source != null)
				{
                    if (alreadyFetched[correlation.Name] == null || alreadyFetched[correlation.Source.Name] == null)
						referencesToLoad.Add(correlation.Name, correlation);
                }
            }

			// Each correlation is visited, and the recursion inside processes sources before the
			// correlations that depend on them.
			foreach (Correlation correlation in path.Correlations.Values)
				TopologicalPreload(path, args, correlation,
					alreadyFetched, referencesToLoad, globallyLoaded);

			if (log.IsDebugEnabled)
			{
				log.Debug("End preload");
			}
		}

		/// <summary>
		/// Recurses to the source first, then fetches the reference linking source and correlation
		/// if queued, then loads the correlation's entities if not yet fetched.
		/// </summary>
		private void TopologicalPreload(ObjectPath path, object args, Correlation correlation,
			IDictionary alreadyFetched, IDictionary referencesToFetch, IDictionary globallyLoaded)
		{
            if (correlation.Source != null)
			{
				TopologicalPreload(path, args, correlation.Source,
					alreadyFetched, referencesToFetch, globallyLoaded);

				if (referencesToFetch[correlation.Name] != null)
				{
					ReferenceData joinReference = correlation.ReferenceData;

					// Tells the reference reader whether this reference is covered by a single
					// service call.
					bool existsGloballyLoaded = globallyLoaded[correlation.Name] != null;

					IReferenceReader reader = (IReferenceReader)joinReference.GetService(typeof(IReferenceReader));
                    reader.FetchReference(this, path, args, correlation.Source.Name, correlation.Name, existsGloballyLoaded);
				}
			}

			// The alreadyFetched guard makes a source reached through several correlations load
			// only once.
			if (alreadyFetched[correlation.Name] == null)
			{		
				IEntityLoader loader = (IEntityLoader) correlation.EntityData.GetService(typeof(IEntityLoader));
				loader.Load(this, correlation.Name, path, args);
				alreadyFetched[correlation.Name] = correlation;
			}
		}
		#endregion

		#region RemoteSourceRetry
		/// <summary>
		/// Static and shared by every context; add and remove are synchronized so concurrent
		/// subscriptions do not lose handlers.
		/// </summary>
		public static event RemoteSourceRetryEventHandler RemoteSourceRetry
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {remoteSourceRetry = (RemoteSourceRetryEventHandler)Delegate.Combine(remoteSourceRetry, value);}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {remoteSourceRetry = (RemoteSourceRetryEventHandler)Delegate.Remove(remoteSourceRetry, value);}
		}

		/// <summary>
		/// Calls handlers one at a time with the same event args and stops at the first one that
		/// sets Handled; returns the args' Retry value after the handlers ran.
		/// </summary>
		private static bool OnRemoteSourceRetry(object sender, bool retry, Exception ex, out bool handled)
		{
			handled = false;

			RemoteSourceRetryEventArgs e =
				new RemoteSourceRetryEventArgs(retry, ex);
			if(remoteSourceRetry != null)
			{
				Delegate[] items = remoteSourceRetry.GetInvocationList();
				foreach(Delegate item in items)
				{
					item.DynamicInvoke(new object[] {sender, e});
					if(e.Handled)
					{
						handled = true;
						break;
					}
				}
			}
			return e.Retry;
		}
		#endregion
		/// <summary>
		/// The context disposes LocalStorage along with itself, so a storage should not be shared
		/// with a context that outlives it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (LocalStorage != null)
				LocalStorage.Dispose();
		}

		protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Named with a "Timing." prefix so timing output can be enabled separately from the
		/// class's regular log.
		/// </summary>
		protected static ILog logTiming = LogManager.GetLogger("Timing." + MethodBase.GetCurrentMethod().DeclaringType.FullName);
		private static IContextStorage contextStorage = null;
		private static RemoteSourceRetryEventHandler remoteSourceRetry;

		/// <summary>
		/// Set through LocalStorage so the storage's ServiceProvider stays in step.
		/// </summary>
		private IObjectStorage localStorage;
		private bool disconnected;
		private RemoteSourceProvider remoteSourceProvider;
		/// <summary>
		/// Cache filled by rootDomain on first successful lookup.
		/// </summary>
		private ObjectDomain _rootDomain;
		#region GloballyLoadedEvaluator class
		/// <summary>
		/// Return the list of correlations loaded in the same service call
		/// </summary>
		private class GloballyLoadedEvaluator : IObjectPathEvaluator
		{
			/// <summary>
			/// Uses a fresh evaluator per path, so nothing carries over between calls.
			/// </summary>
			public static IDictionary Evaluate(ObjectPath path)
			{
				GloballyLoadedEvaluator evaluator = new GloballyLoadedEvaluator();
				path.EvaluateFrom(evaluator);
				return evaluator.globallyLoaded;
			}

			public void EvaluateScan(ScanPath a)
			{
			}

			/// <summary>
			/// Example: with c, b and a present and c and b inner joins, removing c also removes b
			/// and a; if b is an outer join, removal stops after b and a stays.
			/// </summary>
			private static void RemoveCorrelation(IDictionary globallyLoaded, Correlation c)
			{
				// Removes this correlation and all its sources from the list of globallyLoaded correlations.
				while (globallyLoaded.Contains(c.Name))
				{
					globallyLoaded.Remove(c.Name);
					if (c.Source != null && !c.IsOuterJoin)
						c = c.Source; else
						break;
				}

			}

			/// <summary>
			/// The inner query is evaluated first, so along a chain of inner joins only the last
			/// alias remains; for a join b join c, b is added then removed when c is added, leaving
			/// c.
			/// </summary>
			public void EvaluateJoin(JoinPath j)
			{
				bool inOuterJoin = InOuterJoin;
				InOuterJoin = j.IsOuterJoin;
				try
				{
					j.InnerQuery.EvaluateFrom(this);
					Correlation c = (Correlation)j.Correlations[j.Alias];
					// Hashtable.Add throws when the alias is already present.
					globallyLoaded.Add(j.Alias, c);
					if (c.Source != null && !c.IsOuterJoin)
						RemoveCorrelation(globallyLoaded, c.Source);
				}
				finally
				{
					// The previous outer-join flag is restored even when evaluation throws, so
					// nested paths see their own setting.
					InOuterJoin = inOuterJoin;
				}
			}

			/// <summary>
			/// Both sides are walked and nothing is removed for the cross itself.
			/// </summary>
			public void EvaluateCross(CrossPath j)
			{
				bool inOuterJoin = InOuterJoin;
				InOuterJoin = j.IsOuterJoin;
				try
				{
					j.Source1.EvaluateFrom(this);
					j.Source2.EvaluateFrom(this);
				}
				finally
				{
					InOuterJoin = inOuterJoin;
				}
			}

			/// <summary>
			/// Only the first source is walked.
			/// </summary>
			public void EvaluateCrossQuery(CrossPathQuery j)
			{
				bool inOuterJoin = InOuterJoin;
				InOuterJoin = j.IsOuterJoin;
				try
				{
					j.Source1.EvaluateFrom(this);
				}
				finally
				{
					InOuterJoin = inOuterJoin;
				}
			}

			public void EvaluateScanQuery(ScanPathQuery s)
			{
			}

			/// <summary>
			/// Correlations named in the filter condition are dropped, along with their inner-join
			/// sources.
			/// </summary>
			public void EvaluateFilter(FilterPath f)
			{
				f.InnerQuery.EvaluateFrom(this);
				RestrictionEvaluator.Evaluate(f.Condition, globallyLoaded);
			}

			/// <summary>
			/// Only the first source is walked, then the first correlation of the intersection is
			/// dropped along with its inner-join sources, when present.
			/// </summary>
			public void EvaluateIntersect(IntersectPath i)
			{
				i.Source1.EvaluateFrom(this);
				Correlation c = (Correlation)globallyLoaded[i.Correlation1];
				if (c != null)
					RemoveCorrelation(globallyLoaded, c);
			}

			public bool InOuterJoin
			{
				get { return inOuterJoin; }
				set { inOuterJoin = value; }
			}

			private IDictionary globallyLoaded = CollectionsUtil.CreateCaseInsensitiveHashtable();
			private bool inOuterJoin = false;

			#region RestrictionEvaluator class
			/// <summary>
			/// Walks a filter condition and drops every globally loaded correlation it names.
			/// </summary>
			private class RestrictionEvaluator : ExpressionNavigator
			{
				private IDictionary globallyLoaded;

                public static void Evaluate(ExpressionNode en, IDictionary globallyLoaded)
				{
					RestrictionEvaluator renavigator = new RestrictionEvaluator(globallyLoaded);
					en.Accept(renavigator);
				}

				private RestrictionEvaluator(IDictionary globallyLoaded)
				{
					this.globallyLoaded = globallyLoaded;
				}

				public override void VisitName(ExpressionName n)
				{
					// A qualified name is matched by its qualifier; an unqualified one by its
					// value.
					string name = n.Qualifier != "" ? n.Qualifier : n.Value;
					Correlation c = (Correlation)globallyLoaded[name];
					if (c != null)
						RemoveCorrelation(globallyLoaded, c);
				}

				/// <summary>
				/// Overridden with an empty body, so visiting a function node drops nothing.
				/// </summary>
				public override void VisitFunction(ExpressionFunction f)
				{
				}
			}
			#endregion
		}
		#endregion
	}
}
