/*
 * Keeps the context stack and the persistent values in the current HTTP session only, with no
 * application-level fallback. The session is resolved again on each access from
 * HttpContext.Current, then passed through the QuerySession event so that handlers can supply or
 * replace it. After the session lookup, reads also go through the static QueryPersistentValue
 * event, which lets subscribers override or supply a value. Members lock on the instance, and
 * DataSourceBuilderType and ConnectionString are typed wrappers over the persistent values.
 */
namespace Norvatro.Web
{
	using System;
	using System.Collections;
	using System.Data.SqlClient;
	using Mivirio.Object;
	using Mivirio.Object.Domain;
	using Mivirio.Object.Disconnected;
	using Mivirio.Data.SqlClient;
	using System.Web;
	using System.Web.SessionState;

    /// <summary>
    /// Stockage de session web.
    /// </summary>
    public class WebContextStorage : Norvatro.INorvatroContextStorage
    {
        /// <summary>
        /// Arguments de l'événement QuerySession
        /// </summary>
        public class QuerySessionEventArgs : EventArgs
        {
            private HttpSessionState current;

            public QuerySessionEventArgs(HttpSessionState current)
            {
                this.current = current;
            }

            /// <summary>
            /// Propriétés
            /// </summary>
            public HttpSessionState Current
            {
                get { return current; }
                set { current = value; }
            }
        }

        /// <summary>
        /// Delegate
        /// </summary>
        public delegate void QuerySessionEventHandler(object sender, QuerySessionEventArgs e);

        /// <summary>
        /// Persistent values share the session with the stack, so no value key may equal this
        /// string.
        /// </summary>
        private const string contextStackSessionKey = "webContextStorage";
        /// <summary>
        /// Every ContextStack read overwrites this field from the session, so the session entry
        /// remains the real store and this field only holds the last stack fetched.
        /// </summary>
        private System.Collections.Stack contextStack;

        /// <summary>
        /// Constructeur
        /// </summary>
        public WebContextStorage()
        {
        }

        /// <summary>
        /// Propriéte Stack
        /// </summary>
        public Stack ContextStack
        {
            get
            {
                // lock(this) can be re-entered by the same thread, so the nested lock taken inside
                // Session does not block here.
                lock (this)
                {
                    // ContextStack needs a session: it indexes Session without first testing it
                    // for null, and each access of Session raises QuerySession again.
                    contextStack = Session[contextStackSessionKey] as System.Collections.Stack;

                    if (contextStack == null)
                    {
                        // A new session starts with an empty stack of initial capacity 2, which is
                        // stored back so later reads in the same session reuse it.
                        contextStack = new System.Collections.Stack(2);
                        Session[contextStackSessionKey] = contextStack;
                    }

                    return contextStack;
                }
            }
        }

        /// <summary>
        /// Renvoi la valeur persistente demandée
        /// </summary>
        /// <param name="key">Clé</param>
        /// <returns>Valeur persistente</returns>
		public object GetPersistentValues(string key)
		{
            lock (this)
            {
                object val = null;

                // Session is evaluated up to three times in this method, and each time
                // QuerySession is raised again.
                if (Session != null)
                {
                    val = Session[key];
                }

                // This runs even when there is no session or no stored value, so a handler can
                // supply a default. For example, with no session val starts as null, and whatever
                // the handler puts in Value is returned.
                OnQueryPersistentValue(key, ref val, Session);

                return val;
            }
		}

        #region Ecriture et suppression des valeurs
        /// <summary>
        /// Assigne une valeur persistente à la clé indiquée
        /// </summary>
        public void SetPersistentValues(string key, object value)
        {
            lock (this)
            {
                // Without a session the write is dropped without error, and writes are never
                // routed through QueryPersistentValue.
                if (Session != null)
                {
                    Session[key] = value;
                }
            }
        }

        /// <summary>
        /// Supprime une valeur persistente
        /// </summary>
        public void RemovePersistentValues(string key)
        {
            lock (this)
            {
                // Without a session nothing is removed, and the call returns quietly.
                if (Session != null)
                {
                    Session.Remove(key);
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Retourne la propriété Session
        /// </summary>
        public System.Web.SessionState.HttpSessionState Session
        {
            get
            {
                lock (this)
                {
                    HttpSessionState session = null;

                    if (HttpContext.Current != null)
                    {
                        session = HttpContext.Current.Session;
                    }

                    // Handlers may replace or supply the session, for example when
                    // HttpContext.Current is null.
                    session = OnQuerySession(session);

                    return session;
                }
            }
        }

        /// <summary>
        /// Evenement QuerySession
        /// </summary>
        public event QuerySessionEventHandler QuerySession;

        /// <summary>
        /// Handlers run in subscription order, and the last Current set wins; with no handlers the
        /// input is returned unchanged.
        /// </summary>
        protected virtual HttpSessionState OnQuerySession(HttpSessionState session)
        {
            QuerySessionEventArgs e = new QuerySessionEventArgs(session);

            if (QuerySession != null)
            {
                QuerySession(this, e);
            }

            return e.Current;
        }

        #endregion

        /// <summary>
        /// Type de DataSourceBuilder à fabriquer si on a pas le DataSourceBuilder directement, utilisé par le désérialiseur
        /// </summary>
        public Type DataSourceBuilderType
        {
            get
            {
                // A missing key or no session gives null, unless a QueryPersistentValue handler
                // supplies a value. A non-Type value makes the cast throw.
                return (Type)GetPersistentValues("DataSourceBuilderType");
            }
            set
            {
                SetPersistentValues("DataSourceBuilderType", value);
            }
        }

        /// <summary>
        /// ChaineConnection --- + de propriétés
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // A missing key gives null unless a handler supplies one, and a non-string value
                // makes the cast throw.
                return (string)GetPersistentValues("ConnectionString");
            }
            set
            {
                SetPersistentValues("ConnectionString", value);
            }
        }

        #region Events Application

        /// <summary>
        /// Evénement Query
        /// </summary>
        public static event QueryPersistentValueDelegate QueryPersistentValue;

        /// <summary>
        /// The event is static, so one subscription sees lookups from every instance, with this
        /// instance as sender. The ref parameter hands the possibly replaced Value back to
        /// GetPersistentValues.
        /// </summary>
        protected virtual void OnQueryPersistentValue(string name, ref object val, HttpSessionState session)
        {
            QueryPersistentValueArgs e = new QueryPersistentValueArgs(name, val, session);

            if (QueryPersistentValue != null)
            {
                QueryPersistentValue(this, e);
            }

            val = e.Value;
        }

        #endregion
	}

	/// <summary>
	/// Argument d'un evénement
	/// </summary>
    public class QueryPersistentValueArgs : EventArgs
    {
        private string name;
        private object val;
        private HttpSessionState session;

        /// <summary>
        /// Only Value is read back by OnQueryPersistentValue, so a handler that changes Name or
        /// Session has no effect on the lookup.
        /// </summary>
        public QueryPersistentValueArgs(string name, object val, HttpSessionState session)
        {
            this.name = name;
            this.val = val;
            this.session = session;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public object Value
        {
            get { return val; }
            set { val = value; }
        }

        public HttpSessionState Session
        {
            get { return session; }
            set { session = value; }
        }
    }
}
