/*
 * Stores the context stack and the persistent values of a web application in the shared
 * HttpApplicationState. When SessionIsolation is on, it uses the current HttpSessionState first
 * and falls back to the application. Application and Session are resolved again on every access
 * from HttpContext.Current, then passed through the QueryApplication and QuerySession events,
 * whose handlers may substitute another container. Reads fall back to application state when the
 * session has no value. Writes and removals go to the session when isolation is on and a session
 * exists, and to the application otherwise. DataSourceBuilderType and ConnectionString are typed
 * wrappers over these persistent values.
 */
namespace Norvatro.Web
{
	using System;
	using System.Web;
	using System.Collections;
	using System.Data.SqlClient;
	using Mivirio.Object;
	using Mivirio.Object.Domain;
	using Mivirio.Object.Disconnected;
	using Mivirio.Data.SqlClient;
	using System.Web.SessionState;

    /// <summary>
    /// Stockage des contextes d'application.
    /// </summary>
	public class WebApplicationContextStorage : Norvatro.INorvatroContextStorage
	{
        /// <summary>
        /// Conteneur Application
        /// </summary>
        public class QueryApplicationEventArgs : EventArgs
        {
            private HttpApplicationState current;

            public QueryApplicationEventArgs(HttpApplicationState current)
            {
                this.current = current;
            }

            public HttpApplicationState Current
            {
                get { return current; }
                // A handler can replace Current, and the last value left here is what
                // OnQueryApplication returns.
                set { current = value; }
            }
        }

        /// <summary>
        /// Conteneur Session
        /// </summary>
        public class QuerySessionEventArgs : EventArgs
        {
            private HttpSessionState current;

            public QuerySessionEventArgs(HttpSessionState current)
            {
                this.current = current;
            }

            public HttpSessionState Current
            {
                get { return current; }
                // A handler can replace Current, and the last value left here is what
                // OnQuerySession returns.
                set { current = value; }
            }
        }

        /// <summary>
        /// Delegate : Application
        /// </summary>
        public delegate void QueryApplicationEventHandler(object sender, QueryApplicationEventArgs e);
        /// <summary>
        /// Delegate : Session
        /// </summary>
        public delegate void QuerySessionEventHandler(object sender, QuerySessionEventArgs e);

        /// <summary>
        /// The same key holds the stack in session state and in application state. Persistent
        /// values live in those same stores, so no value key may equal this string or it would
        /// replace the stack.
        /// </summary>
        private const string contextStackApplicationKey = "WebApplicationContextStorage";
        private bool sessionIsolation;

        /// <summary>
        /// Constructeur
        /// </summary>
        public WebApplicationContextStorage ()
        {
            // Isolation starts off, so the stack and all values go to application state until
            // SessionIsolation is set to true.
            sessionIsolation = false;
        }

        /// <summary>
        /// Session Isolation
        /// </summary>
        public bool SessionIsolation
        {
            get
            {
                return sessionIsolation;
            }
            set
            {
                sessionIsolation = value;
            }
        }

        /// <summary>
        /// ContextStack
        /// </summary>
        public Stack ContextStack
        {
            get
            {
                Stack contextStack = null;

                // Under isolation each session gets its own stack, created lazily with initial
                // capacity 2. Without a session, control falls through to the stack shared by the
                // whole application.
                if(SessionIsolation == true)
                {
                    HttpSessionState session = this.Session;

                    if(session != null)
                    {
                        contextStack = session[contextStackApplicationKey] as Stack;
                        if(contextStack == null)
                            session[contextStackApplicationKey] = contextStack = new Stack(2);
                    }

                    if(contextStack != null)
                    {
                        return contextStack;
                    }
                }

                HttpApplicationState application = this.Application;

                if(application != null)
                {
                    // Lock and UnLock bracket the check-and-create, so two requests cannot each
                    // store a new stack under the key. The stack returned is shared by every
                    // request that reaches this branch.
                    application.Lock();
                    contextStack = this.Application[contextStackApplicationKey] as Stack;

                    if (contextStack == null)
                    {
                        contextStack = new Stack(2);
                        this.Application[contextStackApplicationKey] = contextStack;
                    }
                    application.UnLock();

                    return contextStack;
                }

                // Null only when isolation finds no session and no application container is
                // available either.
                return null;
            }
        }

        #region Read application or session variable

        /// <summary>
        /// Lit une valeur de session ou d'application
        /// </summary>
		public object GetPersistentValues(string key)
		{
			// Under isolation, a null session value counts as missing and the application value is
			// returned instead. For example, a ConnectionString written while isolation was off
			// lands in Application, and a later isolated read finds null in the session and
			// returns that application value.
			if (SessionIsolation == true)
            {
				object val = null;
				HttpSessionState session = Session;

				if (session != null)
				{
					val = session[key];
				}
				
				if (val != null)
                {
            		return val;
                }
            }

            // Each access of Application repeats the HttpContext lookup and raises
            // QueryApplication again; here that happens twice.
            if (Application != null)
			{
            	return Application[key];
			}

            return null;
		}

        #endregion

        #region Write application or session variable
        /// <summary>
        /// Ecrit une valeur de session ou d'application
        /// </summary>
        public void SetPersistentValues(string key, object value)
        {
            // A value is written to one store only. With isolation on and a live session, the
            // session receives it and the method returns; otherwise the application gets it.
            if (SessionIsolation == true)
            {
                HttpSessionState session = Session;

                if (session != null)
                {
                    session[key] = value;
                    return;
                }
            }

            if (Application != null)
            {
                Application[key] = value;
                // When neither container is available, the value is dropped without error.
                return;
            }
        }

        /// <summary>
        /// Supprime une valeur de session ou d'application
        /// </summary>
        public void RemovePersistentValues(string key)
        {
            // Under isolation only the session entry is removed, so an application value with the
            // same key stays readable through the fallback in GetPersistentValues.
            if (SessionIsolation)
            {
                HttpSessionState session = Session;

                if (session != null)
                {
                    session.Remove(key);
                    return;
                }
            }

            if (Application != null)
            {
                Application.Remove(key);
                return;
            }
        }
        #endregion

        /// <summary>
        /// Etat de l'application courante
        /// </summary>
		public System.Web.HttpApplicationState Application
		{
			get
			{
				HttpApplicationState application = null;

				// Outside a request HttpContext.Current is null, which leaves null for the
				// QueryApplication handlers to replace.
				if (HttpContext.Current != null && HttpContext.Current.Application != null)
				{
					application = HttpContext.Current.Application;
				}

				application = OnQueryApplication(application);

				return application;
			}
		}

        /// <summary>
        /// evénement : Application
        /// </summary>
        public event QueryApplicationEventHandler QueryApplication;

        /// <summary>
        /// Handlers run in subscription order, each seeing Current as the previous one left it.
        /// With no handlers, the input is returned unchanged.
        /// </summary>
        protected virtual HttpApplicationState OnQueryApplication(HttpApplicationState application)
        {
            QueryApplicationEventArgs e = new QueryApplicationEventArgs(application);

            if (QueryApplication != null)
            {
                QueryApplication(this, e);
            }

            return e.Current;
        }

        /// <summary>
        /// Type de DataSourceBuilder à fabriquer
        /// </summary>
        public Type DataSourceBuilderType
        {
            get
            {
                // A missing key gives null, while a stored value that is not a Type makes the cast
                // throw InvalidCastException.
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
                // A missing key gives null, while a stored value that is not a string makes the
                // cast throw.
                return (string)GetPersistentValues("ConnectionString");
            }
            set
            {
                SetPersistentValues("ConnectionString", value);
            }
        }

        /// <summary>
        /// Session courante
        /// </summary>
        public System.Web.SessionState.HttpSessionState Session
        {
            get
            {
                System.Web.SessionState.HttpSessionState session = null;

                // Outside a request there is no HttpContext, so session stays null unless a
                // QuerySession handler supplies one.
                if (HttpContext.Current != null)
                {
                    session = HttpContext.Current.Session;
                }

                session = OnQuerySession(session);

                return session;
            }
        }

        /// <summary>
        /// Session Event
        /// </summary>
        public event QuerySessionEventHandler QuerySession;

        /// <summary>
        /// Handlers run in subscription order, and the last Current set wins; with no handlers the
        /// input is returned unchanged.
        /// </summary>
        protected virtual System.Web.SessionState.HttpSessionState OnQuerySession(System.Web.SessionState.HttpSessionState session)
        {
            QuerySessionEventArgs e = new QuerySessionEventArgs(session);

            if (QuerySession != null)
            {
                QuerySession(this, e);
            }

            return e.Current;
        }
	}
}
