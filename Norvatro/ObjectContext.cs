using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using Mivirio.Object.Query;
using Mivirio.Object.Relational;
using Mivirio.Object.Disconnected;
using System.Collections.Generic;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;
using Mivirio.Relational;
using Mivirio.Data;
using Norvatro.Relational.SqlClient;
using Norvatro.Relational;
using log4net;

namespace Norvatro
{
    /// <summary>
    /// Norvatro  ObjectContext Class
    /// </summary>
    public class ObjectContext : IDisposable
    {
        /// <summary>
        /// Delegate des internals AsyncXXX routine (private)
        /// </summary>
        private delegate System.Threading.ThreadStart internalMethodCall(System.Threading.ThreadStart callBack);

        /// <summary>
        /// Nom du context racine
        /// </summary>
        private const string rootContextName = "Root Context";

        /// <summary>
        /// ObjectContext d'mivirio, sous jacent
        /// </summary>
        private Mivirio.Object.Disconnected.ObjectContext mivirioContext;
        
        /// <summary>
        /// Nombre de GLOBALE updates en cours
        /// </summary>
        private int  cntUpdateInProgress;

        /// <summary>
        /// Nom du context
        /// </summary>
        private string m_ContextName;

        /// <summary>
        /// Identifiant du context
        /// </summary>
        Guid contextId;

        /// <summary>
        /// Dataset accueillant les objets supprimés du "contenu physique" de ce context jusqu'au commit de la transaction.
        /// </summary>
        private DataSet dsDeleted = new DataSet();

        /// <summary>
        /// Compteur des holders de la possibilité de ne pas disposer du context. Au dipose, on release. A zéro, on dispose
        /// </summary>
        private int cntDispose = 1;

        /// <summary>
        /// One logger for the type. endUpdate writes asynchronous update failures to it.
        /// </summary>
        protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="contextName"></param>
        /// <param name="mivirioContext"></param>
        public ObjectContext(string contextName, Mivirio.Object.Disconnected.ObjectContext mivirioContext) {
            // Each context gets a new Guid. Dispose later resets it to Guid.Empty.
            this.m_ContextName  = contextName;
            this.mivirioContext = mivirioContext;
            this.contextId = Guid.NewGuid();
        }

        public Mivirio.Object.Disconnected.ObjectContext MivirioContext
        {
            get { return this.mivirioContext; }
        }

        public static void Initialize(NamedConnection namedConnection, bool webApplication)
        {
            if (webApplication)
            {
                // Picks the storage kind from the host. Only the first storage ever passed in
                // becomes the singleton.
                Initialize(new Web.WebContextStorage(), namedConnection);
            }
            else
            {
                Initialize(new Application.ApplicationContextStorage(), namedConnection);
            }
        }

        /// <summary>
        /// Returns true if LocalStorage really changed since last save
        /// </summary>
        public bool IsDirty
        {
            get
            {
                // Requires a DataSetObjectStorage, otherwise the cast throws. HasChanges counts
                // added, modified and deleted rows.
                DataSet ds = ((DataSetObjectStorage)this.MivirioContext.LocalStorage).DataSet;
                return ds.HasChanges();
            }
        }


        /// <summary>
        /// Initializes the singleton ContextStorage.
        /// </summary>
        /// <remarks>
        /// The ContextStorage should be initialized prior to accessing any ObjectContext.
        /// </remarks>
        /// <param name="namedConnection"></param>
        /// <param name="storage"></param>
        public static void Initialize(INorvatroContextStorage storage, NamedConnection namedConnection)
        {
            // The first storage stays the singleton. Later calls keep it, but still write
            // connection settings into the storage argument.
            if (ObjectContext.ContextStorage == null)
            {
                ObjectContext.ContextStorage = storage;
            }

            // With a named connection, the storage takes its builder type and connection string
            // and caches the data source under "DataSource". CUtilTypeOID is then initialised from
            // the same builder.
            if (namedConnection != null)
            {
                storage.DataSourceBuilderType = namedConnection.DataSourceBuilderType;
                storage.ConnectionString = namedConnection.ConnectionString;
                IDataSourceBuilder builder = namedConnection.DataSourceBuilder;
                storage.SetPersistentValues("DataSource", builder.DataSource);

                CUtilTypeOID.Initialiser(builder);
            }
            else if (storage != null)
            {
                // provider right assignment
                if (storage.DataSourceBuilderType != null)
                {
                    // Without a named connection, the builder is rebuilt from the storage's own
                    // values through a constructor taking only the connection string. When the
                    // storage has no builder type, nothing is initialised.
                    if (typeof(SqlDataSourceBuilder) == storage.DataSourceBuilderType)
                        CUtilTypeOID.Initialiser((IDataSourceBuilder)Activator.CreateInstance(storage.DataSourceBuilderType, storage.ConnectionString));
                    else
                        CUtilTypeOID.Initialiser((IDataSourceBuilder)Activator.CreateInstance(storage.DataSourceBuilderType, storage.ConnectionString));
                }
                
            }
        }

        /// <summary>
        /// Number of updateInternal calls running on this context. mergeContext waits for it to
        /// reach zero.
        /// </summary>
        public int CountUpdateInProgress
        {
            get { return this.cntUpdateInProgress; }
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        private ObjectContext()
        {
        }

        #region Context States stuffs
        /// <summary>
        /// ObjectContext Storage singleton
        /// </summary>
        public static INorvatroContextStorage ContextStorage
        {
            // The storage is shared with the Mivirio context class; setting it here sets it there
            // too.
            get { return (INorvatroContextStorage)Mivirio.Object.Disconnected.ObjectContext.ContextStorage; }
            set { Mivirio.Object.Disconnected.ObjectContext.ContextStorage = value; }

        }

        public static Stack TransactionStack 
        {
            get 
            { 
                // Without storage, every read returns a new empty stack, so pushes onto it are not
                // kept. Members that lock on ContextStorage throw before reaching this, because
                // Monitor.Enter rejects null.
                if(ContextStorage == null)
                    return new Stack();
                
                return ContextStorage.ContextStack; 
            }
        }

        private static void ensureRootContext() {
            // The root is built lazily, only when the stack is empty: on first use or after
            // ResetRootContext. Callers must hold the ContextStorage lock so that two threads
            // cannot push two roots.
            if (TransactionStack.Count == 0) {                
                DataSetObjectStorage storage = new DataSetObjectStorage();
                storage.RootDomain = "Root";

                storage.DataSet.DataSetName = rootContextName;      //Nom du dataset
                Mivirio.Object.Disconnected.ObjectContext ec = new Mivirio.Object.Disconnected.ObjectContext( new RemoteSourceProvider(ContextStorage,storage.RootDomain));

                NamedConnection nc = new NamedConnection();
                nc.DataSourceBuilderType = ContextStorage.DataSourceBuilderType;
                nc.ConnectionString = ContextStorage.ConnectionString;

                ec.LocalStorage = storage;
                // The root raises BeginTransactionContext just like a sub-context.
                TransactionStack.Push(new ObjectContext(rootContextName, ec));

                OnBeginTransactionContext();
            }
        }

        /// <summary>
        /// Nom du context
        /// </summary>
        public string ContextName
        {
            get
            {
                return m_ContextName;        
            }
        }


        /// <summary>
        /// Identifiant unique du context (généré par le pattern)
        /// </summary>
        public Guid ContextId
        {
            get
            {
                return contextId;
            }
        }

        /// <summary>
        /// Indicates whether the underlying context is disconnected.
        /// </summary>
        public bool Disconnected
        {
            get
            {
                return this.MivirioContext.Disconnected;
            }
            set
            {
                // Helpers sets this to false for the duration of a preloading lookup and then
                // restores it.
                this.MivirioContext.Disconnected = value;
            }
        }
        
        /// <summary>
        /// Context courant sur l'arborescence des contextes
        /// </summary>
        public static ObjectContext Current {
            get {
                // Locking the storage object serialises root creation with Begin, Commit, Rollback
                // and Discard, which lock the same object. Monitor is reentrant, so
                // BeginTransaction can reach Current through CreateSubcontext while holding the
                // lock.
                Monitor.Enter(ContextStorage);
                try
                {
                    ensureRootContext();

                    // The top of the stack is the innermost open sub-context, or the root when
                    // none is open.
                    return (ObjectContext)TransactionStack.Peek();
                }
                finally
                {
                    Monitor.Exit(ContextStorage);
                }
            }
        }

        /// <summary>
        /// RelationalObjectSource sous-jacente servant aux accès à la source distante
        /// </summary>
        public RelationalObjectSource RemoteSource {
            get {
                // Contexts built by ensureRootContext and CreateSubcontext always have a
                // RemoteSourceProvider. A context passed to the public constructor may not, and
                // the cast then throws.
                return ((RemoteSourceProvider)this.mivirioContext.RemoteSourceProvider).ObjectSource;
            }
        }

        /// <summary>
        /// And access to the local storage
        /// </summary>
        public IObjectStorage LocalStorage
        {
            get
            {
                return this.MivirioContext.LocalStorage;
            }
        }

        private static EventHandler beginTransactionContext;

        /// <summary>
        /// Notification de début de transaction
        /// </summary>
        public static event EventHandler BeginTransactionContext {
            // Add and remove lock on the ObjectContext type, so concurrent subscriptions cannot
            // lose a handler.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { beginTransactionContext += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { beginTransactionContext -= value; }
        }

        /// <summary>
        /// Déclenchement de l'événement de début de transaction
        /// </summary>
        protected static void OnBeginTransactionContext() {
            // The event is raised with a null sender.
            if (beginTransactionContext != null)
                beginTransactionContext(null, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the storaged context to its default PredefinedData state.
        /// </summary>
        public static void ResetRootContext() {
            // The root is cleared too, and the next Current builds a new one. Contexts removed
            // here are not disposed.
            TransactionStack.Clear();
        }

        /// <summary>
        /// Début d'un sous-context
        /// </summary>
        /// <param name="aTransactionName"></param>
        /// <param name="mode"></param>
        public static Guid BeginTransaction(string aTransactionName, CloneMode mode) {
            Monitor.Enter(ContextStorage);
            try
            {
                // The sub-context is cloned from Current before being pushed, so it then becomes
                // Current. Its id is returned.
                ObjectContext cc = CreateSubcontext(aTransactionName, mode);
                TransactionStack.Push(cc);
                OnBeginTransactionContext();
                return cc.ContextId;
            }
            finally
            {
                Monitor.Exit(ContextStorage);
            }
        }

        /// <summary>
        /// End and validate current subontext
        /// </summary>
        [Obsolete("Use CommitTransaction(bool pop", true)]
        public static void CommitTransaction() 
        {
            CommitTransaction(true);
        }

        /// <summary>
        /// End and validate current subontext
        /// </summary>
        /// <param name="pop">If true, the last context ir definitivly closed. If false, the context is commited but stays </param>
        public static void CommitTransaction(bool pop)
        {
            Monitor.Enter(ContextStorage);
            try
            {

                // Pop comes first so that Current below resolves to the parent. Deleted rows are
                // gathered into dsDeleted before the merge so the parent can drop them. If only
                // the root was on the stack, Current builds a fresh root, and that root becomes
                // the merge target.
                ObjectContext current = (ObjectContext)TransactionStack.Pop();

                //constuire le dataset supprimé de la merge
                current.mergeToDsDeleted();

                mergeContext(current, Current);

                // With pop false the committed context is pushed back and stays Current. Its rows
                // and dsDeleted are kept, so a later commit merges them again.
                if (!pop)
                    TransactionStack.Push(current);
            }
            finally
            {
                Monitor.Exit(ContextStorage);
            }
        }

        /// <summary>
        /// Attention : ne vide pas les OIDs liés, ne vide pas la liste dsDeleted
        /// </summary>
        public void ClearContext()
        {
            // DataSet.Clear removes the rows of every table but keeps tables, columns and keys.
            this.GetDataSet().Clear();
        }

        /// <summary>
        /// Merge du context subordonné (contextSource) à son parent (contextDest)
        /// </summary>
        /// <param name="contextSource"></param>
        /// <param name="contextDest"></param>
        private static void mergeContext(ObjectContext contextSource, ObjectContext contextDest)
        {
            // Waits in 100 ms steps, with no time limit, until no update runs on either context.
            while (contextSource.cntUpdateInProgress > 0 || contextDest.cntUpdateInProgress > 0)
                Thread.Sleep(100);

            DataSet dsSrc = ((DataSetObjectStorage)contextSource.MivirioContext.LocalStorage).DataSet;
            DataSet dsDest = ((DataSetObjectStorage)contextDest.MivirioContext.LocalStorage).DataSet;

            // Extended properties are cleared first because dt.Copy below would carry them into
            // the parent.
            clearExtendedProperties(dsSrc);
            mergeDataSet(dsSrc, dsDest, contextSource.dsDeleted);
        }

        private static void mergeDataSet(DataSet source, DataSet dest, DataSet sourceDeleted) 
        {
            DataTable dtDest;
            
            foreach (DataTable dt in source.Tables) {
                // Rows are matched on the primary key. A table already present in the parent needs
                // a key, or Rows.Find throws MissingPrimaryKeyException.
                DataColumn[] pks = dt.PrimaryKey;
                int argCount = pks.Length;
                object[] args = new object[argCount];

                dtDest = dest.Tables[dt.TableName];
                if (dtDest == null)
                {
                    // A table unknown to the parent is copied whole, with its row states,
                    // including deleted rows.
                    dtDest = dt.Copy();
                    dtDest.TableName = dt.TableName;
                    dest.Tables.Add(dtDest);
                }
                else 
                {
                    List<int> ignored = new List<int>();
                   
                    // Only source columns that are absent from the parent are dropped. The
                    // remaining values are then assigned to the parent columns by position.
                    if (dtDest.Columns.Count != dt.Columns.Count)
                    {
                        //Problem when columns do not match
                        //At this point we currently do not know the column to be staled. The most probable is that the data table is generated
                        // by a call to a stored procedure, and that this stored procedure was altered. 
                        foreach (DataColumn c in dt.Columns)
                        {
                            if (!dtDest.Columns.Contains(c.ColumnName))
                            {
                                // Ordinals are gathered in ascending order, so the removal loop
                                // below runs backward to keep earlier indexes valid. Removing
                                // ordinals 1 and 3 from [a,b,c,d,e] gives [a,c,e].
                                ignored.Add(c.Ordinal);
                            }
                        }
                    }

                    // Equal column counts are taken as the same layout, and values are copied by
                    // position.
                    bool mustCopy = dtDest.Columns.Count == dt.Columns.Count;
                    // Notifications, index upkeep and constraints are suspended while rows are
                    // written. EndLoadData checks them again and may throw ConstraintException.
                    dtDest.BeginLoadData();
                    foreach (DataRow rc in dt.Rows) 
                    {

                        // The values of a deleted row cannot be read, so reading them would throw
                        // DeletedRowInaccessibleException.
                        if (rc.RowState == DataRowState.Deleted)
                            continue;   // les lignes supprimées passent par sourceDeleted
                        for (int i = 0; i < argCount; i++) 
                        {
                            args[i] = rc[pks[i].Ordinal];
                        }
                        DataRow dr = dtDest.Rows.Find(args);
                        // A parent row in Modified state keeps its own values and the child's
                        // version is dropped.
                        if ((dr == null) || (dr.RowState != DataRowState.Modified)) 
                        {
                            if (mustCopy)
                            {
                                if (dr == null)
                                {
                                    // A new parent row stays Added only if the child row was
                                    // Added. Otherwise AcceptChanges makes it Unchanged, so a
                                    // later Update does not insert rows that came from the
                                    // database.
                                    dr = dtDest.Rows.Add(rc.ItemArray);
                                    if (rc.RowState != DataRowState.Added)
                                    {
                                        dr.AcceptChanges();
                                    }
                                }
                                else
                                {
                                    // Existing parent rows are overwritten. They become Unchanged
                                    // only when the child row was Unchanged, so a Modified child
                                    // row stays pending in the parent.
                                    dr.ItemArray = rc.ItemArray;
                                    if (rc.RowState == DataRowState.Unchanged)
                                        dr.AcceptChanges();
                                }
                            }
                            else
                            {
                                // copy only the selected columns
                                // test columns retrieved in order to have missing concerned columns
                                ArrayList columns = new ArrayList(rc.ItemArray);
                                
                                for (int i = ignored.Count - 1; i >= 0; i--)
                                {
                                    columns.RemoveAt(ignored[i]);
                                }
                                
                                if (dr == null)
                                {
                                    dr = dtDest.Rows.Add(columns.ToArray());
                                    if (rc.RowState != DataRowState.Added)
                                    {
                                        dr.AcceptChanges();
                                    }
                                    
                                }
                                else
                                {
                                    dr.ItemArray = columns.ToArray();
                                    if (rc.RowState == DataRowState.Unchanged)
                                        dr.AcceptChanges();
                                }


                            }
                        }
                    }
                    dtDest.EndLoadData();
                }
            }

            // Rows in dsDeleted are in Deleted state, whose current values cannot be read.
            // RejectChanges brings back their original values so the keys can be read below.
            sourceDeleted.RejectChanges(); // to be sure that we already have an AcceptChange() 
            
            DataTable dt2;
            foreach (DataTable dt in sourceDeleted.Tables) 
            {
                DataColumn[] pks = dt.PrimaryKey;

                int argCount = pks.Length;

                // A table absent from the parent has nothing to delete.
                dt2 = dest.Tables[dt.TableName];
                if (dt2 != null)
                {
                    dt2.BeginLoadData();
                    object[] args = new object[argCount];
                    foreach (DataRow rc in dt.Rows)
                    {
                        for (int i = 0; i < argCount; i++)
                        {
                            args[i] = rc[pks[i].Ordinal];
                        }
                        DataRow dr = dt2.Rows.Find(args);
                        if (dr != null)
                        {
                            // Delete followed by AcceptChanges removes the row from the parent
                            // with no pending change, so the parent's Update sends no delete for
                            // it.
                            dr.Delete();
                            dr.AcceptChanges();
                        }
                    }

                    dt2.EndLoadData();
                }
            }
        }


        /// <summary>
        /// Runs on every clone and on each source before a merge.
        /// </summary>
        private static void clearExtendedProperties(DataSet ds) 
        {
            foreach(DataTable dt in ds.Tables) 
                dt.ExtendedProperties.Clear();
        }

        /// <summary>
        /// Annulation
        /// </summary>
        public static void RollBackTransaction()
        {
            Monitor.Enter(ContextStorage);
            try
            {
                // The popped context is not merged. ReleaseDispose drops the creator's count of 1,
                // so the context is disposed unless an update still holds it. Unlike
                // DiscardSubcontext, this also pops the root, and Current then builds a new one.
                ObjectContext cc = (ObjectContext)TransactionStack.Pop();
                cc.ReleaseDispose();   //Indices may have been instanciated temporarily, so a refresh might be necessary in some places. We release...
            }
            finally
            {
                Monitor.Exit(ContextStorage);
            }
        }

        /// <summary>
        /// Creation d'un context de transaction (contexte) 
        /// </summary>
        /// <param name="aContextName"></param>
        /// <param name="mode"></param>
        public static ObjectContext CreateSubcontext(string aContextName, CloneMode mode)
        {
            // The new context is cloned from Current.
            return CreateSubcontext(aContextName, mode, Current);
        }


        public static ObjectContext CreateSubcontext(string aContextName, CloneMode mode, ObjectContext source)
        {
            Monitor.Enter(ContextStorage);
            try
            {
                // The clone mode decides which of the source's local data the new context starts
                // with.
                IObjectStorage storage = source.MivirioContext.LocalStorage.Clone(translateCloneMode(mode)); 
                Mivirio.Object.Disconnected.ObjectContext ec = new Mivirio.Object.Disconnected.ObjectContext(new RemoteSourceProvider(ContextStorage, storage.RootDomain));
                // The Site is passed on, so the sub-context works in the same functional object
                // context as its source.
                ec.Site = source.MivirioContext.Site;  // Transfert du contexte objet fonctionnel
                ec.LocalStorage = storage;
                clearExtendedProperties(((DataSetObjectStorage)ec.LocalStorage).DataSet);
                ((DataSetObjectStorage)ec.LocalStorage).DataSet.DataSetName = aContextName;
                // The sub-context is not pushed here; BeginTransaction does that.
                return new ObjectContext(aContextName, ec);
            }
            finally
            {
                Monitor.Exit(ContextStorage);
            }
        }


        /// <summary>
        /// Annulation des modifications du sous-contexte en cours. Si le contexte en cours est le contexte racine, une exception est levée.
        /// </summary>
        public static void DiscardSubcontext()
        {
            Monitor.Enter(ContextStorage);
            try
            {
                // The root is never discarded. A popped sub-context is dropped without a merge and
                // without ReleaseDispose.
                if (TransactionStack.Count > 1)
                    TransactionStack.Pop();
                else
                    throw new InvalidOperationException("Discarding the root context is not allowed.");
            }
            finally
            {
                Monitor.Exit(ContextStorage);
            }
        }

        /// <summary>
        /// NewData maps to Information and NoData to Structure. UseParentValues equals NewData and
        /// maps the same way. NoData is 3 and Full is 2, so stored numbers depend on these explicit
        /// values. Any other integer cast to CloneMode throws NotSupportedException.
        /// </summary>
        private static Mivirio.Object.Entity.CloneMode translateCloneMode(CloneMode mode)
        {
            switch (mode)
            {
                case CloneMode.Empty:
                    return Mivirio.Object.Entity.CloneMode.Empty;
                case CloneMode.NewData:
                    return Mivirio.Object.Entity.CloneMode.Information;
                case CloneMode.NoData:
                    return Mivirio.Object.Entity.CloneMode.Structure;
                case CloneMode.Full:
                    return Mivirio.Object.Entity.CloneMode.Full;
                default:
                    throw new NotSupportedException("Invalid value for CloneMode enum : " + mode.ToString());
            }
        }
        #endregion

        #region ObjectContext Exposed Methods

        /// <summary>
        /// Retourne le dataset du storage local
        /// </summary>
        /// <returns></returns>
        public DataSet GetDataSet()
        {
            // Requires a DataSetObjectStorage, otherwise the cast throws.
            return ((DataSetObjectStorage)this.MivirioContext.LocalStorage).DataSet;
        }
        #endregion






        /// <summary>
        /// Remplit le dataset en fonction du type
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="type"></param>
        public void Fill(DataSet dataset, Type type) {
            // All Fill, GetCount, GetReader, Collect and Preload overloads pass their arguments
            // unchanged to this instance's Mivirio context.
            MivirioContext.Fill(dataset, type);
        }

        /// <summary>
        /// Remplit le dataset en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataSet dataset, string query, IDictionary args) {
            MivirioContext.Fill(dataset, query, args);
        }
        
        /// <summary>
        /// Remplit le dataset en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataSet dataset, string query, params object[] args) {
            MivirioContext.Fill(dataset, query, args);
        }

        /// <summary>
        /// Remplit le dataset en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataSet dataset, ObjectQuery query, object[] args) {
            MivirioContext.Fill(dataset, query, args);
        }

        /// <summary>
        /// Remplit la table en fonction du type
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="type"></param>
        public void Fill(DataSet dataset, string tableName, Type type) {
            MivirioContext.Fill(dataset, tableName, type);
        }

        /// <summary>
        /// Remplit la table en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataSet dataset, string tableName, string query, IDictionary args) {
            MivirioContext.Fill(dataset, tableName, query, args);
        }

        /// <summary>
        /// Remplit la table en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataSet dataset, string tableName, string query, params object[] args) {
            MivirioContext.Fill(dataset, tableName, query, args);
        }

        /// <summary>
        /// Remplit la table en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataSet dataset, string tableName, ObjectQuery query, object[] args) {
            MivirioContext.Fill(dataset, tableName, query, args);
        }

        /// <summary>
        /// Remplit la table en fonction du type
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="type"></param>
        public void Fill(DataTable table, Type type) {
            MivirioContext.Fill(table, type);
        }

        /// <summary>
        /// Remplit la table en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataTable table, string query, IDictionary args) {
            MivirioContext.Fill(table, query, args);
        }

        /// <summary>
        /// Remplit la table en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataTable table, string query, params object[] args) {
            MivirioContext.Fill(table, query, args);
        }

        /// <summary>
        /// Remplit la table en fonction des arguments
        /// Open connexion if needed
        /// </summary>
        /// <param name="dataset"></param>
        /// <param name="query"></param>
        /// <param name="args"></param>
        public void Fill(DataTable table, ObjectQuery query, object[] args) {
            MivirioContext.Fill(table, query, args);
        }

        /// <summary>
        /// Retourne le count d'une entité placée en root d'un ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="entityData"></param>
        /// <returns></returns>
        public long GetCount(Type type) {
            return MivirioContext.GetCount(type);
        }

        /// <summary>
        /// Retourne le count à partir d'un ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public long GetCount(ObjectQuery query, IDictionary args) {
            return MivirioContext.GetCount(query, args);
        }

        /// <summary>
        /// Retourne le count à partir d'un ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public long GetCount(ObjectQuery query, object[] args) {
            return MivirioContext.GetCount(query, args);
        }

        /// <summary>
        /// Retourne le count à partir d'un ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public long GetCount(string query, params object[] args) {
            return MivirioContext.GetCount(query, args);
        }

        /// <summary>
        /// Retourne un DataReader sur une ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public IDataReader GetReader(Type type) {
            return MivirioContext.GetReader(type);
        }

        /// <summary>
        /// Retourne un DataReader sur une ObjectQUery
        /// Open connexion if needed
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public IDataReader GetReader(ObjectQuery query, IDictionary args) {
            return MivirioContext.GetReader(query, args);
        }
        
        /// <summary>
        /// Retourne un DataReader sur une ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public IDataReader GetReader(ObjectQuery query, object[] args) {
            return MivirioContext.GetReader(query, args);
        }

        /// <summary>
        /// Retourne un DataReader sur une ObjectQuery
        /// Open connexion if needed
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public IDataReader GetReader(string query, params object[] args) {
            return MivirioContext.GetReader(query, args);
        }

        /// <summary>
        /// Trouve un objet dont le type est inclus dans la hiérarchie du typé passé en argument
        /// </summary>
        /// <param name="baseType"></param>
        /// <param name="oid"></param>
        /// <returns></returns>
        public Object Find(Type baseType, string oid) {
            return MivirioContext.Find(baseType, oid);
        }

        /// <summary>
        /// Trouve un objet fortement typé
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public Object Find(string oid) {
            // The type comes from the OID's registered entity info. An unknown OID gives null
            // without a lookup.
            if (string.IsNullOrEmpty(oid))
            {
                return null;
            }
            Type t = Helpers.GetTypeFromOid(oid);
            return t == null ? null : MivirioContext.Find(t, oid);
        }

        /// <summary>
        /// Trouve un objet fortement typé
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public Object Find(EntityData entityData, string oid) {
            return MivirioContext.Find(entityData, oid);
        }

        /// <summary>
        /// Trouve un objet fortement typé - Avec verif du type (l'objet n'est renvoyé que s'il est de type T)
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public T Find<T>(string oid)
        {
            if (string.IsNullOrEmpty(oid))
            {
                return default(T);
            }
            Type t = Helpers.GetTypeFromOid(oid);
            // An OID whose type is not T or a subtype gives default, the same as a missing entity.
            if (t != null && typeof(T).IsAssignableFrom(t))
            {
                return (T)MivirioContext.Find(t, oid);
            }
            return default(T);
        }

        /// <summary>
        /// Collecte d'objet à partir d'un type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public ICollection Collect(Type type) {
            return MivirioContext.Collect(type);
        }

        /// <summary>
        /// Collecte d'objet à partir d'un ObjectQuery
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public ICollection Collect(ObjectQuery query, IDictionary args) {
            return MivirioContext.Collect(query, args);
        }

        /// <summary>
        /// Collecte d'objet à partir d'un ObjectQuery
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public ICollection Collect(ObjectQuery query, object[] args) {
            return MivirioContext.Collect(query, args);
        }

        /// <summary>
        /// Collecte d'objet à partir d'un ObjectQuery
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public ICollection Collect(string query, IDictionary args) {
            return MivirioContext.Collect(query, args);
        }

        /// <summary>
        /// Collecte d'objet à partir d'un ObjectQuery
        /// </summary>
        /// <param name="query"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public ICollection Collect(string query, params object[] args) {
            return MivirioContext.Collect(query, args);
        }

        /// <summary>
        /// Pré-chargement
        /// </summary>
        /// <param name="type"></param>
        public void Preload(Type type) {
            MivirioContext.Preload(type);
        }

        /// <summary>
        /// Pré-chargement
        /// </summary>
        /// <param name="text"></param>
        /// <param name="args"></param>
        public void Preload(string text, params object[] args) {
            MivirioContext.Preload(text, args);
        }

        /// <summary>
        /// Pré-chargement
        /// </summary>
        /// <param name="path"></param>
        /// <param name="args"></param>
        public void Preload(ObjectPath path, object[] args) {
            MivirioContext.Preload(path, args);
        }

        #region Propriétés liées au RelationalObjectSource
        ///<summary>
        ///Comportement du RelationalObjectSource :
        ///If CheckIntegrity is true, all updated or deleted Entities are checked to verify that they were not changed by another user since their last update.
        ///The CheckIntegrity property established here applies to this RelationalObjectSource, and the associated IObjectStorage is updated accordingly. The CheckIntegrity property of this ObjectContext will read and write to the appropriate property on the IObjectStorage.
        ///</summary>
        public bool CheckIntegrity
        {
            get { return MivirioContext.LocalStorage.CheckIntegrity; }
            set { MivirioContext.LocalStorage.CheckIntegrity = value; }
        }
                #endregion
        #region Méthodes liées au services de mise à jour
        /// <summary>
        /// Mise à jour du storage local
        /// </summary>
        private void mergeToDsDeleted()
        {
            // GetChanges returns null when no row is deleted. AddWithKey adds missing tables
            // together with their primary keys, which mergeDataSet needs for Rows.Find.
            DataSet dsDiff = GetDataSet().GetChanges(DataRowState.Deleted);
            if (dsDiff != null)
                dsDeleted.Merge(dsDiff, true, MissingSchemaAction.AddWithKey);
        }

        /// <summary>
        /// Mise à jour du storage distant
        /// </summary>
        public void Update()
        {
            updateInternal(null);
        }

        /// <summary>
        /// Mise à jour du storage distant des CElementDataSource(s) de ce ObjectContext dont le DataSet n'est pas en 'IsUpdating' et ceux des 'entitypes' passés en paramètre
        /// </summary>
        /// <param name="entitypes">Les EntityTypes des CElementsDataSource à mettre à jour</param>
        public void UpdateSelectedEntities(params Type[] entitypes)
        {
            // Every type must be registered. An unknown one throws before anything is sent.
            List<EntityData> lentd = new List<EntityData>(entitypes.Length);
            EntityDataCollection edc = ObjectDomain.Current.EntityInfos;
            
            foreach (Type entitype in entitypes)
            {
                EntityData entd = edc[entitype];
               
                if (entd == null)
                {
                    throw new Exception("EntityType '" + entitype.Name + "' is not a registered entity ");
                }
                lentd.Add(entd);
            }
            this.mivirioContext.UpdateSelectedEntities(lentd.ToArray());
        }


        /// <summary>
        /// Mise à jour du storage distant
        /// </summary>
        public void AsyncUpdate() {
            AsyncUpdate(null);
        }

        /// <summary>
        /// Mise à jour du storage distant
        /// </summary>
        public void AsyncUpdate(System.Threading.ThreadStart callBack) {
            // This hold is released in endUpdate, so the context stays alive until the background
            // update and its callback are done, even if the caller releases first.
            HoldDispose(); //Comme rien n'est à attendre (puisque c'est Async), on Dispose this ici s'il en reste un à faire
            System.Security.Principal.IPrincipal principal = Thread.CurrentPrincipal; //Mono ne le transmet pas au thread de BeginInvoke
            internalMethodCall IMC = new internalMethodCall(delegate(System.Threading.ThreadStart cb) {
                System.Security.Principal.IPrincipal precedent = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = principal;
                try { return this.updateInternal(cb); }
                finally { Thread.CurrentPrincipal = precedent; }
            });
            // The delegate is passed as state so that endUpdate can call EndInvoke on it.
            IMC.BeginInvoke(callBack, new AsyncCallback(endUpdate),IMC);
        }

        private System.Threading.ThreadStart updateInternal(System.Threading.ThreadStart callBack)
        {
            // The counter lets mergeContext wait for running updates, and the hold keeps the
            // context from being disposed mid-update. Both are undone in finally, even when Update
            // throws.
            Interlocked.Increment(ref cntUpdateInProgress);
            HoldDispose();
            try 
            {
                // Deleted rows are copied into dsDeleted before Update, so a later commit can
                // still remove them from the parent.
                mergeToDsDeleted();
                this.MivirioContext.Update();
                // The callback is returned rather than run, so it runs in endUpdate after
                // EndInvoke.
                return callBack;
            }
            finally
            {
                Interlocked.Decrement(ref cntUpdateInProgress);
                ReleaseDispose();
            }
        }

        private void endUpdate(IAsyncResult res) 
        {
            internalMethodCall IMC = (internalMethodCall)res.AsyncState;
            //Retrieve the asynchronous delegate from the AsyncState
            //property on the IAsyncResult passed to the callback
            //method
            try
            {
                // EndInvoke rethrows any exception raised by updateInternal. That exception and
                // any callback failure are only logged.
                System.Threading.ThreadStart executeAsyncCallback = IMC.EndInvoke(res);
                if (executeAsyncCallback != null)
                {
                    executeAsyncCallback(); //Execution du callBack
                }
            }
            catch (Exception ex)
            {
                log.Error("AsyncUpdate du context '" + m_ContextName + "'", ex); //Sur le thread du pool, l'exception arrêterait le processus
            }
            finally
            {
                // Matches the HoldDispose in AsyncUpdate.
                ReleaseDispose();
            }
        }
        #endregion

        #region Dispose management
        /// <summary>
        /// Permet de ne pas disposer le context quand une méthode appelante diposera (appelle ReleaseDispose()). Appelle autant de fois HoldDispose que ReleaseDispose.
        /// Savoir disposer les objets un temps soit peu indispensable à la sécurité transactionelle.
        /// </summary>
        public void HoldDispose()
        {
            // The count starts at 1 for the creator, and every HoldDispose needs one
            // ReleaseDispose.
            Interlocked.Increment(ref cntDispose);
        }

        /// <summary>
        /// Décrémente le compteur des chargements et dispose le context lorsqu'il atteint 0
        /// A n'utiliser que pour libérer des ressources sans en avoir l'utilité. Dans le cas contraire, risque de touver la connexion fermée !
        /// </summary>
        public void ReleaseDispose()
        {
            // Only the call that brings the count to exactly 0 disposes. Created (1), then
            // HoldDispose (2), then two ReleaseDispose calls reach 0. Further releases go below
            // zero and do nothing.
            if (Interlocked.Decrement(ref cntDispose) == 0)
            {
                if (this.MivirioContext != null)
                    this.MivirioContext.Dispose();
                this.Dispose();
            }
        }

        /// <summary>
        /// Implémentation d'IDisposable
        /// </summary>
        public void Dispose() {
            // Dispose leaves the Mivirio context and the counter alone. Only ReleaseDispose
            // disposes the Mivirio context as well.
            this.contextId = Guid.Empty;
            this.dsDeleted.Dispose();
            this.m_ContextName = null;
        }
        #endregion
    }
    #region Enum CloneMode, HistoriqueTableActions
    /// <summary>
    /// State du storage lors d'une action de Clone
    /// </summary>
    public enum CloneMode
    {
        /// <summary>
        /// Empty= Pas de tables, pas d'infos,...
        /// </summary>
        Empty,
        
        /// <summary>
        /// Nouveau context avec les info du parent
        /// </summary>
        NewData,
        
        /// <summary>
        /// Nouveau context avec simulation dataset vide
        /// </summary>
        NoData = 3,

        /// <summary>
        /// Clone complet du dataset 
        /// </summary>
        Full = 2,

        /// <summary>
        /// Nom sous lequel les appelants écrivent NewData
        /// </summary>
        UseParentValues = NewData
    }

    /// <summary>
    /// Values start at 1, so default(HistoriqueTableActions), which is 0, matches no name.
    /// </summary>
    public enum HistoriqueTableActions
    {
        Added = 1,
        Updated = 2,
        Deleted = 3

    }
    #endregion
}
