/*
 * Tests the context storages for web applications, using hand-built HttpContext requests for two
 * sessions. WebContextStorage keeps one context stack per session, while
 * WebApplicationContextStorage shares one root between sessions unless SessionIsolation is set.
 * Requete switches HttpContext.Current between sessions, and Dispose removes the application
 * entries and resets the current request and storage.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Norvatro;
using Norvatro.Web;
using NvEntites;
using Xunit;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Les contextes rangés dans la session ASP.NET (WebContextStorage) ou dans l'application (WebApplicationContextStorage).
    /// </summary>
    public class WebStorageTests : IDisposable
    {
        private readonly HttpSessionStateContainer _SessionA = Session("A");
        private readonly HttpSessionStateContainer _SessionB = Session("B");
        /// <summary>
        /// The last request built; Dispose reads its Application state to remove the entries.
        /// </summary>
        private HttpContext _Requete;

        /// <summary>
        /// Le domaine est compilé hors requête : la requête faite à la main n'a pas de configuration web à lire.
        /// </summary>
        public WebStorageTests()
        {
            Nv.Vider();
            Nv.Initialiser();
            Assert.NotNull(ObjectDomain.Current.EntityInfos[typeof(NvClient)]);
            // The storage is reset after Initialiser so the web Initialize calls in each test set
            // it again.
            ObjectContext.ContextStorage = null;
        }

        public void Dispose()
        {
            // These application entries are removed so a later test starts without them.
            foreach (string cle in new[] { "WebApplicationContextStorage", "DataSourceBuilderType", "ConnectionString" })
            {
                _Requete.Application.Remove(cle);
            }
            HttpContext.Current = null;
            ObjectContext.ContextStorage = null;
        }

        private static HttpSessionStateContainer Session(string pId)
        {
            // A new in-process, cookie-based, writable session with a 20-minute timeout.
            return new HttpSessionStateContainer(pId, new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
                HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
        }

        /// <summary>
        /// Une requête de la session donnée devient la requête courante ; rend la session vue par la requête.
        /// </summary>
        private HttpSessionState Requete(HttpSessionStateContainer pSession)
        {
            _Requete = new HttpContext(new HttpRequest("", "http://127.0.0.1/Index.aspx", ""), new HttpResponse(new StringWriter()));
            // The session has to be attached before the request becomes Current, so the storage
            // finds it on its first access.
            SessionStateUtility.AddHttpSessionStateToContext(_Requete, pSession);
            HttpContext.Current = _Requete;
            return _Requete.Session;
        }

        private static void Fournir(object pSender, QueryPersistentValueArgs pArgs)
        {
            // Only fills in a value still missing, giving the connection string or the builder
            // type when session B has none stored.
            if (pArgs.Value == null)
            {
                pArgs.Value = pArgs.Name == "ConnectionString" ? (object)Nv.ConnectionString : Nv.Connexion().DataSourceBuilderType;
            }
        }

        [Fact]
        public void WebContextStorage_UnePileParSession()
        {
            HttpSessionState sessionA = Requete(_SessionA);
            // Passing true selects WebContextStorage, which is checked just after.
            ObjectContext.Initialize(Nv.Connexion(), true);
            Assert.IsType<WebContextStorage>(ObjectContext.ContextStorage);
            string oid = Nv.Client("Durand", "Lyon").ToString();
            ObjectContext.Current.Update();
            ObjectContext racineA = ObjectContext.Current;
            // The stack sits in session A under "webContextStorage", with the root on top.
            Assert.Same(racineA, ((Stack)sessionA["webContextStorage"]).Peek());
            Assert.Equal(Nv.ConnectionString, sessionA["ConnectionString"]);

            Requete(_SessionB);
            WebContextStorage.QueryPersistentValue += Fournir;
            try
            {
                // Session B gets its own root, which reads the client saved from session A through
                // the shared database.
                Assert.NotSame(racineA, ObjectContext.Current);
                Assert.Equal("Lyon", ObjectContext.Current.Find<NvClient>(oid).Ville);
            }
            finally
            {
                WebContextStorage.QueryPersistentValue -= Fournir;
            }

            Requete(_SessionA);
            // Back in session A, Current is again the same root instance.
            Assert.Same(racineA, ObjectContext.Current);
        }

        [Fact]
        public void WebApplicationContextStorage_PartageeOuIsoleeParSession()
        {
            WebApplicationContextStorage stockage = new WebApplicationContextStorage();
            Requete(_SessionA);
            ObjectContext.Initialize(stockage, Nv.Connexion());
            string oid = Nv.Client("Durand", "Lyon").ToString();
            ObjectContext.Current.Update();
            ObjectContext racine = ObjectContext.Current;

            Requete(_SessionB);
            // Without isolation, session B sees the same root as session A.
            Assert.Same(racine, ObjectContext.Current);

            stockage.SessionIsolation = true;
            ObjectContext racineB = ObjectContext.Current;
            Assert.NotSame(racine, racineB);
            Assert.Equal("Lyon", racineB.Find<NvClient>(oid).Ville);
            Requete(_SessionA);
            // With SessionIsolation on, session A no longer gets session B's root.
            Assert.NotSame(racineB, ObjectContext.Current);
        }
    }
}
