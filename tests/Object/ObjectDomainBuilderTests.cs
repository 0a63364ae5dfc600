/*
 * Builds entity classes from XML maps and checks what comes out. In generated mode (ObjetGenere),
 * each entity becomes a class compiled at runtime in a separate assembly. In non-generated mode,
 * the builder subclasses types from the test assembly. Entities are created through their
 * IEntityFactory service with a DataSetObjectStorage, and property writes are checked against the
 * DataSet rows they fill. The last tests write altered copies of the ObjetLivres.xml resource to
 * the temp folder, to trigger a map error and to check that a subtype is skipped.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Xunit;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Les domaines construits depuis leur carte XML : classes d'entités générées et compilées à l'exécution (mode généré,
    /// sans assembly d'entités), ou sous-classes des types d'une assembly (mode non généré).
    /// </summary>
    public class ObjectDomainBuilderTests
    {
        /// <summary>
        /// Abstract entities expose no IEntityFactory, so this helper only works for concrete ones.
        /// </summary>
        private static object Creer(string pEntite, IObjectStorage pStockage)
        {
            return ((IEntityFactory)Objets.Entite(pEntite).GetService(typeof(IEntityFactory))).Create(pStockage);
        }

        /// <summary>
        /// Uses reflection because the generated types are not known when the tests are compiled.
        /// </summary>
        private static object Lire(object pEntite, string pPropriete)
        {
            return pEntite.GetType().GetProperty(pPropriete).GetValue(pEntite);
        }

        private static void Ecrire(object pEntite, string pPropriete, object pValeur)
        {
            pEntite.GetType().GetProperty(pPropriete).SetValue(pEntite, pValeur);
        }

        [Fact]
        public void Build_ModeGenere_CompileUneClasseParEntite()
        {
            // Generated classes are named ObjetGenere.<entity>, live outside the test assembly and
            // implement IEntity. Scalar properties keep their mapped type, and Commandes becomes
            // an IList. The abstract ObjetCommande gives an abstract base class that
            // ObjetCommandeWeb derives from, and the subtype's PropertyInfos, sorted, are exactly
            // Adresse and Montant.
            Type client = Objets.Genere.EntityInfos["ObjetClient"].EntityType;
            EntityData commande = Objets.Genere.EntityInfos["ObjetCommande"];
            Type web = Objets.Genere.EntityInfos["ObjetCommandeWeb"].EntityType;

            Assert.Equal("ObjetGenere.ObjetClient", client.FullName);
            Assert.NotEqual(typeof(ObjectDomainBuilderTests).Assembly, client.Assembly);
            Assert.True(typeof(IEntity).IsAssignableFrom(client));
            Assert.Equal(typeof(string), client.GetProperty("Nom").PropertyType);
            Assert.Equal(typeof(int), client.GetProperty("Age").PropertyType);
            Assert.Equal(typeof(IList), client.GetProperty("Commandes").PropertyType);
            Assert.True(commande.IsAbstract);
            Assert.True(commande.EntityType.IsAbstract);
            Assert.Same(commande.EntityType, web.BaseType);
            Assert.Same(commande, Objets.Genere.EntityInfos["ObjetCommandeWeb"].ParentData);
            Assert.Equal(typeof(decimal), web.GetProperty("Montant").PropertyType);
            Assert.Equal(new[] { "Adresse", "Montant" }, Noms(Objets.Genere.EntityInfos["ObjetCommandeWeb"].PropertyInfos));
        }

        /// <summary>
        /// Sorts the names so the assertion does not depend on the collection's order.
        /// </summary>
        private static string[] Noms(PropertyDataCollection pProprietes)
        {
            ArrayList noms = new ArrayList();
            foreach (PropertyData propriete in pProprietes)
            {
                noms.Add(propriete.Name);
            }
            noms.Sort();
            return (string[])noms.ToArray(typeof(string));
        }

        [Fact]
        public void Create_ModeGenere_LesProprietesPassentParLesFabriquesDuMapping()
        {
            DataSetObjectStorage stockage = new DataSetObjectStorage();
            // Writes through the properties land in the storage. The ObjetCommandeWeb row receives
            // Adresse, the client's OID in IdClient and the order's own OID in OID. ToString
            // returns the state's OID, which ends with the discriminator 203.
            object client = Creer("ObjetClient", stockage);
            object commande = Creer("ObjetCommandeWeb", stockage);

            Ecrire(client, "Nom", "Durand");
            Ecrire(commande, "Adresse", "rue des Lilas");
            Ecrire(commande, "Montant", 12.5m);
            Ecrire(commande, "Client", client);

            Assert.Equal("Durand", Lire(client, "Nom"));
            Assert.Equal(12.5m, Lire(commande, "Montant"));
            Assert.Same(client, Lire(commande, "Client"));
            Assert.EndsWith("203", commande.ToString());
            Assert.Equal(((IEntity)commande).State.Oid, commande.ToString());
            DataRow ligne = stockage.DataSet.Tables["ObjetCommandeWeb"].Rows[0];
            Assert.Equal("rue des Lilas", ligne["Adresse"]);
            Assert.Equal(client.ToString(), ligne["IdClient"]);
            Assert.Equal(commande.ToString(), ligne["OID"]);
        }

        [Fact]
        public void Create_EntiteAbstraite_Echoue()
        {
            // The abstract entity offers no factory, so it cannot be created.
            Assert.Null(Objets.Entite("ObjetCommande").GetService(typeof(IEntityFactory)));
        }

        [Fact]
        public void Build_ModeNonGenere_SousClasseLesTypesDeLAssembly()
        {
            DataSetObjectStorage stockage = new DataSetObjectStorage();
            // EntityType stays the assembly class ObjetLivre, but instances are of the runtime
            // subclass ObjetLivre_ in Backend.Tests.Object.Runtime. The Pages property is stored
            // in the NbPages column.
            ObjetAuteur auteur = (ObjetAuteur)Creer("ObjetAuteur", stockage);
            ObjetLivre livre = (ObjetLivre)Creer("ObjetLivre", stockage);

            auteur.Nom = "Hugo";
            livre.Titre = "Les Misérables";
            livre.Pages = 1500;
            livre.Auteur = auteur;

            Assert.Equal("Backend.Tests.Object.Runtime.ObjetLivre_", livre.GetType().FullName);
            Assert.Same(typeof(ObjetLivre), Objets.Entite("ObjetLivre").EntityType);
            Assert.Equal("Les Misérables", livre.Titre);
            Assert.Equal(1500, livre.Pages);
            Assert.Same(auteur, livre.Auteur);
            Assert.EndsWith("102", livre.ToString());
            Assert.Equal(1500, stockage.DataSet.Tables["ObjetLivre"].Rows[0]["NbPages"]);
        }

        [Fact]
        public void Build_CarteDepuisUnFichier_TypeDeProprieteDifferentDeLaClasse_Echoue()
        {
            // The copy of the map types Pages as System.String while the class declares int. Build
            // then fails with a message that holds both the file path and the property name.
            string fichier = Path.Combine(Path.GetTempPath(), "ObjetErrone.xml");
            using (StreamReader carte = new StreamReader(typeof(ObjetLivre).Assembly.GetManifestResourceStream("ObjetLivres.xml")))
            {
                File.WriteAllText(fichier, carte.ReadToEnd().Replace("<Pages><typing:property type=\"System.Int32\"", "<Pages><typing:property type=\"System.String\""));
            }
            ObjectDomain domaine = new ObjectDomain(null);
            domaine.AssemblyName = "Backend.Tests";
            domaine.MapFileName = fichier;

            Exception erreur = Assert.Throws<Exception>(() => domaine.Build());

            Assert.Equal("Error reading map file " + fichier + ": type mismatch for property Pages", erreur.Message);
        }

        [Fact]
        public void Build_SousTypeSansElementDeMapping_Ignore()
        {
            // The copy adds an ObjetRoman element that holds only its typing:entity declaration.
            // Build still succeeds, ObjetLivre keeps its assembly type, and no entity info is
            // registered for ObjetRoman.
            string fichier = Path.Combine(Path.GetTempPath(), "ObjetSousTypeSansMapping.xml");
            using (StreamReader carte = new StreamReader(typeof(ObjetLivre).Assembly.GetManifestResourceStream("ObjetLivres.xml")))
            {
                File.WriteAllText(fichier, carte.ReadToEnd().Replace("</ObjetLivres>",
                    "<ObjetRoman><typing:entity type=\"Backend.Tests.Object.ObjetRoman, Backend.Tests\" parent=\"Backend.Tests.Object.ObjetLivre, Backend.Tests\" /></ObjetRoman></ObjetLivres>"));
            }
            ObjectDomain domaine = new ObjectDomain(null);
            domaine.AssemblyName = "Backend.Tests";
            domaine.MapFileName = fichier;
            Objets.InitialiserOid();

            domaine.Build();

            Assert.Same(typeof(ObjetLivre), domaine.EntityInfos["ObjetLivre"].EntityType);
            Assert.Null(domaine.EntityInfos["ObjetRoman"]);
        }
    }
}
