/*
 * Exercises the ObjetRelationnel mappings from entity creation to stored rows. The constructor
 * empties the Or* tables and opens a context. A test typically creates entities in that context's
 * local storage, writes them with Update, and re-reads them through a fresh context so that it
 * sees what the database returned. It then changes them there, updates again, and checks the rows
 * directly with Donnees.Scalar. An entity's ToString() gives the OID that Find takes as its key.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
using System.Linq;
using Backend.Tests.Apps4;
using Mivirio.Data.Odbc;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Relational;
using Xunit;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>
    /// Les mappages de ObjetRelationnel.xml sur MariaDB : propriétés, références (clé étrangère, son inverse, tables de
    /// liens), fabriques de clés et polymorphisme.
    /// </summary>
    public class MappingTests
    {
        /// <summary>
        /// The first context of each test; Creer places new entities in its local storage, and its
        /// Update writes them.
        /// </summary>
        private readonly ObjectContext _Contexte;

        public MappingTests()
        {
            Mappage.Initialiser();
            _Contexte = Mappage.Contexte();
        }

        private T Creer<T>()
        {
            return (T)_Contexte.LocalStorage.Create(typeof(T));
        }

        /// <summary>L'entité relue de la base dans un nouveau contexte.</summary>
        private static T Relire<T>(object pEntite, out ObjectContext pContexte)
        {
            // A new context has empty local storage, so Find has to load the entity from the
            // database.
            pContexte = Mappage.Contexte();
            return (T)pContexte.Find(typeof(T), pEntite.ToString());
        }

        [Fact]
        public void Proprietes_LongueurNullEtLectureSeule()
        {
            OrClient client = Creer<OrClient>();
            client.Nom = "Bartholomé Durand";
            _Contexte.Update();
            OrClient relu = Relire<OrClient>(client, out ObjectContext lecture);
            relu.Solde = 12.5m;
            lecture.Update();

            // The stored name comes back truncated to its first ten characters.
            Assert.Equal("Bartholomé", relu.Nom);
            Assert.Equal("NOUVEAU", relu.Code);
            Assert.Equal(12.5m, ((OrClient)Mappage.Contexte().Find(typeof(OrClient), client.ToString())).Solde.Value);
            // The original instance lives in the first context, which never reloads, so its Solde
            // is still unset.
            Assert.True(client.Solde.IsNull);
        }

        [Fact]
        public void Proprietes_EffacerEtGuid()
        {
            Guid jeton = Guid.NewGuid();
            OrClient client = Creer<OrClient>();
            client.Nom = "Léa";
            client.Numero = "L-1";
            client.Photo = new byte[] { 1, 2 };
            _Contexte.Update();
            OrClient relu = Relire<OrClient>(client, out ObjectContext lecture);
            relu.Numero = null;
            relu.Photo = null;
            lecture.Update();
            // Le jeton reste dans le stockage local : l'ODBC de Mono envoie un Guid comme une chaîne vide.
            relu.Jeton = new SqlGuid(jeton);

            // Setting null reads back as an empty string in memory, yet the column is written as
            // NULL, as the count below shows.
            Assert.Equal("", relu.Numero);
            Assert.Equal(jeton, relu.Jeton.Value);
            Assert.Equal(1L, Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM OrClient WHERE Numero IS NULL AND Photo IS NULL")));
        }

        [Fact]
        public void CleEtrangereEtSonInverse_NaviguerAjouterRetirer()
        {
            OrClient client = Creer<OrClient>();
            client.Nom = "Marc";
            OrCommande premiere = Creer<OrCommande>();
            premiere.Numero = "M-1";
            // The two orders are attached from opposite sides, one through the foreign key and one
            // through the inverse collection, and both end up linked to the client.
            premiere.Client = client;
            OrCommande seconde = Creer<OrCommande>();
            seconde.Numero = "M-2";
            client.Commandes.Add(seconde);
            premiere.Montant = seconde.Montant = 1;
            _Contexte.Update();
            OrClient relu = Relire<OrClient>(client, out ObjectContext lecture);
            string[] numeros = relu.Commandes.Cast<OrCommande>().Select(k => k.Numero).OrderBy(n => n).ToArray();
            // Removing an order from the inverse collection clears that order's IdClient, so only
            // M-2 keeps its client.
            relu.Commandes.Remove(relu.Commandes.Cast<OrCommande>().Single(k => k.Numero == "M-1"));
            lecture.Update();

            Assert.Equal(new[] { "M-1", "M-2" }, numeros);
            // Within one context, Find returns the instance already loaded, so the order's Client
            // is the same object as relu.
            Assert.Same(relu, ((OrCommande)lecture.Find(typeof(OrCommande), seconde.ToString())).Client);
            Assert.Equal("M-2:" + client, Donnees.Scalar("SELECT GROUP_CONCAT(Numero, ':', IFNULL(IdClient, '')) FROM OrCommande WHERE IdClient IS NOT NULL"));
        }

        [Fact]
        public void TablesDeLiens_NaviguerAjouterRetirer()
        {
            OrClient client = Creer<OrClient>();
            client.Nom = "Nina";
            OrEtiquette or = Creer<OrEtiquette>();
            or.Libelle = "Or";
            OrEtiquette argent = Creer<OrEtiquette>();
            argent.Libelle = "Argent";
            client.Etiquettes.Add(or);
            client.Etiquettes.Add(argent);
            // The favourite is also Or, stored in its own link table separate from Etiquettes.
            client.Favori = or;
            _Contexte.Update();
            OrClient relu = Relire<OrClient>(client, out ObjectContext lecture);
            string[] libelles = relu.Etiquettes.Cast<OrEtiquette>().Select(e => e.Libelle).OrderBy(l => l).ToArray();
            string favori = relu.Favori.Libelle;
            // The query runs before the removal, while the client still has Argent.
            ICollection clients = lecture.Collect("OrClient c, c.Etiquettes e where e.Libelle = ?", "Argent");
            relu.Etiquettes.Remove(relu.Etiquettes.Cast<OrEtiquette>().Single(e => e.Libelle == "Or"));
            // The new favourite must come from lecture's storage; an entity from another storage
            // would be rejected (see the last test).
            relu.Favori = (OrEtiquette)lecture.Find(typeof(OrEtiquette), argent.ToString());
            lecture.Update();

            Assert.Equal(new[] { "Argent", "Or" }, libelles);
            Assert.Equal("Or", favori);
            Assert.Same(relu, clients.Cast<OrClient>().Single());
            // After the update, both link tables hold only Argent's OID.
            Assert.Equal(argent.ToString(), Donnees.Scalar("SELECT GROUP_CONCAT(IdEtiquette) FROM OrClientEtiquette"));
            Assert.Equal(argent.ToString(), Donnees.Scalar("SELECT GROUP_CONCAT(IdEtiquette) FROM OrClientFavori"));
        }

        [Fact]
        public void TablesDeLiens_InversesEnLecture()
        {
            OrClient client = Creer<OrClient>();
            client.Nom = "Paul";
            OrEtiquette or = Creer<OrEtiquette>();
            or.Libelle = "Or";
            client.Etiquettes.Add(or);
            client.Favori = or;
            _Contexte.Update();
            ObjectContext lecture = Mappage.Contexte();

            // The read-only inverse roles can only be followed in queries; both lead from the Or
            // label back to Paul.
            Assert.Equal(new[] { "Or" }, lecture.Collect("OrEtiquette e, e.Clients c where c.Nom = ?", "Paul").Cast<OrEtiquette>().Select(e => e.Libelle));
            Assert.Equal(new[] { "Or" }, lecture.Collect("OrEtiquette e, e.Fans c where c.Nom = ?", "Paul").Cast<OrEtiquette>().Select(e => e.Libelle));
        }

        [Fact]
        public void TableDeLienSimple_StockageSansContexte()
        {
            // A storage used alone, without a context or database: the link-table reference is
            // null until it is set.
            DataSetObjectStorage stockage = new DataSetObjectStorage { RootDomain = Mappage.Domaine };
            OrClient client = (OrClient)stockage.Create(typeof(OrClient));
            OrEtiquette or = (OrEtiquette)stockage.Create(typeof(OrEtiquette));
            OrEtiquette avant = client.Favori;
            client.Favori = or;

            Assert.Null(avant);
            Assert.Same(or, client.Favori);
        }

        /// <summary>Valeurs du contexte, où AutoIncrementKeyFactory lit la source de données (« DataSource »).</summary>
        private class Valeurs : Hashtable, IContextStorage
        {
            /// <summary>
            /// Each key reads and writes the Hashtable entry directly; removing a missing key does
            /// nothing.
            /// </summary>
            public object GetPersistentValues(string pCle) { return this[pCle]; }
            public void SetPersistentValues(string pCle, object pValeur) { this[pCle] = pValeur; }
            public void RemovePersistentValues(string pCle) { Remove(pCle); }
        }

        [Fact]
        public void FabriquesDeCles_GuidEtMaximum()
        {
            // ContextStorage is static, so the previous value is saved and restored in finally to
            // avoid affecting other tests.
            IContextStorage precedent = ObjectContext.ContextStorage;
            ObjectContext.ContextStorage = new Valeurs { { "DataSource", new OdbcDataSourceBuilder(Donnees.ConnectionString).DataSource } };
            try
            {
                // With an existing Id of 41, the maximum-based factory hands the two new counters
                // 42 and 43.
                Donnees.Scalar("INSERT INTO OrCompteur VALUES (41, 'existant')");
                OrClient client = Creer<OrClient>();
                client.Nom = "Oscar";
                OrCompteur[] compteurs = { Creer<OrCompteur>(), Creer<OrCompteur>() };
                compteurs[0].Libelle = compteurs[1].Libelle = "c";
                _Contexte.Update();

                // The GUID factory's key has 33 hex or dash characters followed by 201, the same
                // shape that Mappage.Oid builds: a 24-character prefix, nine digits and a suffix.
                Assert.Matches("^[0-9a-f-]{33}201$", client.ToString());
                Assert.Equal("41,42,43", Donnees.Scalar("SELECT GROUP_CONCAT(Id ORDER BY Id) FROM OrCompteur"));
            }
            finally
            {
                ObjectContext.ContextStorage = precedent;
            }
        }

        [Fact]
        public void CleComposee_ValeurRepeteeDansUneColonne()
        {
            // Two editions sharing the year 2024 and differing only in Numero.
            Donnees.Scalar("INSERT INTO OrEdition VALUES (2024, 1, 'Printemps'), (2024, 2, 'Automne')");

            // Preloading every edition into local storage lets LocalStorage.Find resolve the key
            // without a database query; the key joins the parts as "2024:2".
            _Contexte.Preload("OrEdition e where e.Libelle like ?", "%");

            Assert.Equal("Automne", ((OrEdition)_Contexte.LocalStorage.Find(typeof(OrEdition), "2024:2")).Libelle);
        }

        [Fact]
        public void Polymorphisme_TypeConcretTrouveParSonOid()
        {
            OrVoiture voiture = Creer<OrVoiture>();
            voiture.Marque = "Renault";
            voiture.Portes = 5;
            OrVelo velo = Creer<OrVelo>();
            velo.Marque = "Peugeot";
            velo.Electrique = true;
            _Contexte.Update();
            ObjectContext lecture = Mappage.Contexte();

            // Finding through the base type returns the concrete subtype, so the cast to OrVoiture
            // works.
            Assert.Equal(5, ((OrVoiture)lecture.Find(typeof(OrVehicule), voiture.ToString())).Portes);
            Assert.True(((OrVelo)lecture.Find(typeof(OrVehicule), velo.ToString())).Electrique);
            // "%e%" matches both Peugeot and Renault, so the query returns one vehicle of each
            // subtype.
            Assert.Equal(new[] { "Peugeot", "Renault" }, lecture.Collect("OrVehicule v where v.Marque like ?", "%e%").Cast<OrVehicule>().Select(v => v.Marque).OrderBy(m => m));
        }

        [Fact]
        public void Erreurs_OidInconnuStockagesMelesLienAbsent()
        {
            OrCommande commande = Creer<OrCommande>();
            // Created in another context's storage, so assigning it to commande fails.
            OrClient etranger = (OrClient)Mappage.Contexte().LocalStorage.Create(typeof(OrClient));

            // An OID whose suffix is 999 is rejected as a bad key.
            Assert.StartsWith("bad key", Assert.Throws<ArgumentException>(() => _Contexte.Find(typeof(OrVehicule), Mappage.Oid(1, "999"))).Message);
            Assert.StartsWith("storage mismatch", Assert.Throws<Exception>(() => commande.Client = etranger).Message);
            // Removing an order that isn't in the client's Commandes throws "constraint
            // violation".
            Assert.Equal("constraint violation", Assert.Throws<Exception>(() => Creer<OrClient>().Commandes.Remove(commande)).Message);
        }
    }
}
