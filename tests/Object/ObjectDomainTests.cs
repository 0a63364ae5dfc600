/*
 * Covers registering domains by name, root and referenced domains, and the objectDomains
 * configuration section. Registration is global: setting Name adds the domain to a
 * case-insensitive registry, renaming moves it, and setting Name to null removes it. That is why
 * tests set Name back to null when they finish. The configuration tests run the nested
 * Configuration class in a fresh AppDomain and return strings that are compared in the calling
 * domain.
 */
using System;
using System.Configuration;
using System.Xml;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;
using Xunit;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Les domaines objet déclarés, enregistrés par leur nom et lus dans la section &lt;objectDomains&gt; de
    /// Backend.Tests.dll.config (tests/App.config).
    /// </summary>
    public class ObjectDomainTests
    {
        [Fact]
        public void Name_EnregistreLeDomaineParSonNom()
        {
            ObjectDomain domaine = new ObjectDomain(null);
            domaine.Name = "ObjetDeclare";
            domaine.AssemblyName = "Backend.Tests";
            domaine.MapFileName = "Backend.Tests#ObjetLivres.xml";

            // The lookup ignores case, both through ObjectDomain.Get and through the default
            // collection.
            Assert.Same(domaine, ObjectDomain.Get("ObjetDeclare"));
            Assert.Same(domaine, ObjectDomain.Get("objetdeclare"));
            Assert.Same(domaine, ObjectDomainCollection.Default.Get("OBJETDECLARE"));
            Assert.Equal("Backend.Tests#ObjetLivres.xml", ObjectDomain.Get("ObjetDeclare").MapFileName);

            // Renaming drops the old name from the registry. Setting null at the end leaves
            // nothing registered.
            domaine.Name = "ObjetRenomme";
            Assert.Null(ObjectDomain.Get("ObjetDeclare"));
            Assert.Same(domaine, ObjectDomain.Get("ObjetRenomme"));
            domaine.Name = null;
            Assert.Null(ObjectDomain.Get("ObjetRenomme"));
            Assert.Null(ObjectDomain.Get("ObjetInconnu"));
        }

        [Fact]
        public void RootDomain_NeSePoseQuUneFois()
        {
            ObjectDomain racine = new ObjectDomain(null);
            ObjectDomain autre = new ObjectDomain(null);
            ObjectDomain domaine = new ObjectDomain(null);

            // RootDomain can only be set once; the second assignment is ignored. A domain
            // constructed with a root argument reports that root.
            domaine.RootDomain = racine;
            domaine.RootDomain = autre;

            Assert.Same(racine, domaine.RootDomain);
            Assert.Same(racine, new ObjectDomain(racine).RootDomain);
        }

        [Fact]
        public void References_AjouteUnDomaineOuLeDomaineEnregistreSousUnNom()
        {
            ObjectDomain reference = new ObjectDomain(null);
            reference.Name = "ObjetReference";
            ObjectDomain domaine = new ObjectDomain(null);

            // References accept either a domain or a name. A name is resolved without regard to
            // case, and a name never declared is still counted but reads back as null. The last
            // line removes the reference domain from the registry.
            domaine.References.Add(reference);
            domaine.References.Add("objetreference");
            domaine.References.Add("ObjetJamaisDeclare");

            Assert.Equal(3, domaine.References.Count);
            Assert.Same(reference, domaine.References[0]);
            Assert.Same(reference, domaine.References[1]);
            Assert.Null(domaine.References[2]);
            reference.Name = null;
        }

        [Fact]
        public void ChildDomainCollection_GardeLesNomsDesDomainesFils()
        {
            // Child entries hold only domain names. ToString returns the name, or the type's full
            // name when the name is empty.
            ChildDomainCollection fils = new ChildDomainCollection();
            fils.Add("ObjetLivres");
            fils.Add(new ChildDomain("ObjetGenere"));

            Assert.Equal(2, fils.Count);
            Assert.Equal("ObjetLivres", fils[0].Domain);
            Assert.Equal("ObjetGenere", fils[1].ToString());
            Assert.Equal(typeof(ChildDomain).FullName, new ChildDomain("").ToString());
        }

        [Fact]
        public void EntityInfos_DuDomaineRacineVoitLesEntitesDesDomainesReferences()
        {
            ObjectDomain livres = Objets.Livres;

            // Lookups through the root domain see entities of the referenced domains, so
            // ObjetClient from ObjetGenere is found case-insensitively, while Livres alone does
            // not see it. Entities can be found by name or by CLR type, and GetPath without an
            // alias uses the entity name as the alias.
            EntityData livre = livres.RootDomain.EntityInfos["ObjetLivre"];

            Assert.Same(livres, livre.Domain);
            Assert.Same(livre, livres.EntityInfos[typeof(ObjetLivre)]);
            Assert.Same(Objets.Genere.EntityInfos["ObjetClient"], livres.RootDomain.EntityInfos["objetclient"]);
            Assert.Null(livres.EntityInfos["ObjetClient"]);
            ScanPath chemin = (ScanPath)livres.RootDomain.GetPath("ObjetLivre", "l");
            Assert.Same(livre, chemin.EntityData);
            Assert.Equal("l", chemin.Alias);
            Assert.Equal("ObjetAuteur", ((ScanPath)livres.GetPath(typeof(ObjetAuteur))).Alias);
        }

        [Fact]
        public void GetPath_EntiteInconnue_Echoue()
        {
            Exception erreur = Assert.Throws<Exception>(() => Objets.Livres.GetPath("ObjetInconnu"));

            Assert.Equal("entity info not found for type ObjetInconnu", erreur.Message);
        }

        /// <summary>
        /// Lit la configuration dans un domaine d'application neuf : dès que System.Web a servi dans le domaine des
        /// tests (HttpRuntime), Mono lit les sections par WebConfigurationManager, qui ignore Backend.Tests.dll.config.
        /// </summary>
        private static string[] DansUnDomaineNeuf(string pMethode)
        {
            // The new domain reuses the current setup information, so it reads the same
            // configuration file. The finally block unloads it even when the call throws.
            AppDomain domaine = AppDomain.CreateDomain("Configuration", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Creates the helper inside the new domain and calls the named method on the proxy
                // through reflection.
                Configuration lecteur = (Configuration)domaine.CreateInstanceAndUnwrap(typeof(Configuration).Assembly.FullName, typeof(Configuration).FullName);
                return (string[])typeof(Configuration).GetMethod(pMethode).Invoke(lecteur, null);
            }
            finally
            {
                AppDomain.Unload(domaine);
            }
        }

        public class Configuration : MarshalByRefObject
        {
            public string[] Section()
            {
                // Reading the section twice leaves the same instance registered under ObjetConfig,
                // so the first entry of the result is "True". The expected values are an empty
                // AssemblyName, the ObjetGenere map, the domain acting as its own root, a single
                // reference equal to ObjetConfigRacine, and correlations "c,o".
                ConfigurationManager.GetSection("objectDomains");
                ObjectDomain domaine = ObjectDomain.Get("ObjetConfig");
                ConfigurationManager.GetSection("objectDomains");
                Objets.InitialiserOid();
                return new[]
                {
                    (domaine == ObjectDomain.Get("ObjetConfig")).ToString(),
                    domaine.AssemblyName,
                    domaine.MapFileName,
                    (domaine.RootDomain == domaine).ToString(),
                    domaine.References.Count + ":" + (domaine.References[0] == ObjectDomain.Get("ObjetConfigRacine")),
                    Objets.Correlations(domaine.ParseQuery("ObjetClient c, c.Commandes o where c.Age > ?").Path)
                };
            }

            public string[] Default()
            {
                // Default.Get builds a domain from the section when the name is not registered.
                // Once the first instance is unregistered, a second Get gives a distinct instance
                // with the same map file. A name missing from the configuration gives null.
                ObjectDomain premier = ObjectDomainCollection.Default.Get("ObjetConfigRacine");
                premier.Name = null;
                ObjectDomain second = ObjectDomainCollection.Default.Get("ObjetConfigRacine");
                return new[]
                {
                    premier.MapFileName,
                    second.MapFileName,
                    (premier == second).ToString(),
                    (ObjectDomainCollection.Default.Get("ObjetAbsentDeLaConfiguration") == null).ToString()
                };
            }
        }

        [Fact]
        public void Section_objectDomains_DeclareLesDomainesDuFichierDeConfiguration()
        {
            Assert.Equal(new[] { "True", "", "Backend.Tests#ObjetGenere.xml", "True", "1:True", "c,o" }, DansUnDomaineNeuf("Section"));
        }

        [Fact]
        public void Default_Get_LitLaSectionPourUnDomaineNonEnregistre()
        {
            Assert.Equal(new[] { "Backend.Tests#ObjetRacine.xml", "Backend.Tests#ObjetRacine.xml", "False", "True" }, DansUnDomaineNeuf("Default"));
        }

        [Fact]
        public void SectionHandler_SansMapFileName_Echoue()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<objectDomains><ObjetSansCarte><AssemblyName /></ObjetSansCarte></objectDomains>");
            IConfigurationSectionHandler lecteur = new ObjectDomainSectionHandler();

            // The handler requires MapFileName. The domain is already registered when the handler
            // throws, so the test removes it from the registry afterwards.
            Exception erreur = Assert.Throws<Exception>(() => lecteur.Create(null, null, document.DocumentElement));

            Assert.Equal("MapFileName not found", erreur.Message);
            ObjectDomain.Get("ObjetSansCarte").Name = null;
        }

        [Fact]
        public void Build_CarteIntrouvable_Echoue()
        {
            ObjectDomain domaine = new ObjectDomain(null);
            domaine.MapFileName = "Backend.Tests#ObjetAbsent.xml";

            // When the map resource does not exist, Build throws a message that names the map.
            Exception erreur = Assert.Throws<Exception>(() => domaine.Build());

            Assert.Equal("Map file Backend.Tests#ObjetAbsent.xml not found", erreur.Message);
        }
    }
}
