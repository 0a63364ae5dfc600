using System;
using System.Collections;
using System.Data.SqlTypes;
using System.Linq;
using Backend.Tests.Apps4;
using Mivirio.Data.Odbc;
using Mivirio.Object.Disconnected;
using Xunit;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>
    /// Les mappages de ObjetRelationnel.xml sur MariaDB : propriétés, références (clé étrangère, son inverse, tables de
    /// liens), fabriques de clés et polymorphisme.
    /// </summary>
    public class MappingTests
    {
        public MappingTests()
        {
            Mappage.Initialiser();
        }

        private static object Scalaire(string pSql, params object[] pValeurs)
        {
            return Donnees.Scalar(pSql, pValeurs);
        }

        private static T Creer<T>(ObjectContext pContexte)
        {
            return (T)pContexte.LocalStorage.Create(typeof(T));
        }

        private static T Relire<T>(object pEntite)
        {
            return (T)Mappage.Contexte().Find(typeof(T), pEntite.ToString());
        }

        [Fact]
        public void Proprietes_TypesNullsEtLectureSeule()
        {
            ObjectContext contexte = Mappage.Contexte();
            OrClient client = Creer<OrClient>(contexte);
            client.Nom = "Bartholomé Durand";
            client.Actif = true;
            client.Naissance = new DateTime(1990, 5, 17);
            contexte.Update();
            OrClient relu = Relire<OrClient>(client);
            client.Solde = 12.5m;
            client.Points = 4;
            client.Nom = "Léa";
            contexte.Update();
            OrClient modifie = Relire<OrClient>(client);

            Assert.Equal("Bartholom", relu.Nom.Substring(0, 9));
            Assert.Equal(10, relu.Nom.Length);
            Assert.True(relu.Actif);
            Assert.Equal(new DateTime(1990, 5, 17), relu.Naissance.Value);
            Assert.True(relu.Solde.IsNull);
            Assert.True(relu.Points.IsNull);
            Assert.Equal("NOUVEAU", relu.Code);
            Assert.Equal("Léa", modifie.Nom);
            Assert.Equal(12.5m, modifie.Solde.Value);
            Assert.Equal(4, modifie.Points.Value);
        }

        [Fact]
        public void CleEtrangereEtSonInverse_NaviguerAjouterRetirer()
        {
            ObjectContext contexte = Mappage.Contexte();
            OrClient client = Creer<OrClient>(contexte);
            client.Nom = "Marc";
            OrCommande premiere = Creer<OrCommande>(contexte);
            premiere.Numero = "M-1";
            premiere.Montant = 1;
            premiere.Client = client;
            OrCommande seconde = Creer<OrCommande>(contexte);
            seconde.Numero = "M-2";
            seconde.Montant = 2;
            client.Commandes.Add(seconde);
            contexte.Update();
            ObjectContext lecture = Mappage.Contexte();
            OrClient relu = (OrClient)lecture.Find(typeof(OrClient), client.ToString());
            string[] numeros = relu.Commandes.Cast<OrCommande>().Select(k => k.Numero).OrderBy(n => n).ToArray();
            relu.Commandes.Remove(relu.Commandes.Cast<OrCommande>().Single(k => k.Numero == "M-1"));
            lecture.Update();

            Assert.Equal(new[] { "M-1", "M-2" }, numeros);
            Assert.Same(relu, ((OrCommande)lecture.Find(typeof(OrCommande), seconde.ToString())).Client);
            Assert.Equal(DBNull.Value, Scalaire("SELECT IdClient FROM OrCommande WHERE Numero = 'M-1'"));
            Assert.Equal(client.ToString(), Scalaire("SELECT IdClient FROM OrCommande WHERE Numero = 'M-2'"));
        }

        [Fact]
        public void TablesDeLiens_NaviguerAjouterRetirer()
        {
            ObjectContext contexte = Mappage.Contexte();
            OrClient client = Creer<OrClient>(contexte);
            client.Nom = "Nina";
            OrEtiquette or = Creer<OrEtiquette>(contexte);
            or.Libelle = "Or";
            OrEtiquette argent = Creer<OrEtiquette>(contexte);
            argent.Libelle = "Argent";
            client.Etiquettes.Add(or);
            client.Etiquettes.Add(argent);
            client.Favori = or;
            contexte.Update();
            ObjectContext lecture = Mappage.Contexte();
            OrClient relu = (OrClient)lecture.Find(typeof(OrClient), client.ToString());
            string[] libelles = relu.Etiquettes.Cast<OrEtiquette>().Select(e => e.Libelle).OrderBy(l => l).ToArray();
            string favori = relu.Favori.Libelle;
            ICollection clients = lecture.Collect("OrClient c, c.Etiquettes e where e.Libelle = ?", "Argent");
            relu.Etiquettes.Remove(relu.Etiquettes.Cast<OrEtiquette>().Single(e => e.Libelle == "Or"));
            relu.Favori = (OrEtiquette)lecture.Find(typeof(OrEtiquette), argent.ToString());
            lecture.Update();

            Assert.Equal(new[] { "Argent", "Or" }, libelles);
            Assert.Equal("Or", favori);
            Assert.Same(relu, clients.Cast<OrClient>().Single());
            Assert.Equal(argent.ToString(), Scalaire("SELECT GROUP_CONCAT(IdEtiquette) FROM OrClientEtiquette WHERE IdClient = ?", client.ToString()));
            Assert.Equal(argent.ToString(), Scalaire("SELECT IdEtiquette FROM OrClientFavori WHERE IdClient = ?", client.ToString()));
        }

        /// <summary>Stockage des valeurs du contexte où les fabriques de clés lisent la source de données (« DataSource »).</summary>
        private class Valeurs : Hashtable, IContextStorage
        {
            public object GetPersistentValues(string pCle) { return this[pCle]; }
            public void SetPersistentValues(string pCle, object pValeur) { this[pCle] = pValeur; }
            public void RemovePersistentValues(string pCle) { Remove(pCle); }
        }

        [Fact]
        public void FabriquesDeCles_GuidEtMaximum()
        {
            IContextStorage precedent = ObjectContext.ContextStorage;
            ObjectContext.ContextStorage = new Valeurs { { "DataSource", new OdbcDataSourceBuilder(Donnees.ConnectionString).DataSource } };
            ObjectContext contexte = Mappage.Contexte();
            try
            {
                Donnees.Scalar("INSERT INTO OrCompteur VALUES (41, 'existant')");
                OrClient client = Creer<OrClient>(contexte);
                client.Nom = "Oscar";
                OrCompteur[] compteurs = { Creer<OrCompteur>(contexte), Creer<OrCompteur>(contexte) };
                foreach (OrCompteur compteur in compteurs) compteur.Libelle = "c";
                contexte.Update();

                Assert.Matches("^[0-9a-f-]{33}201$", client.ToString());
                Assert.Equal(new[] { "42", "43" }, compteurs.Select(c => c.ToString()));
                Assert.Equal(3L, Convert.ToInt64(Scalaire("SELECT COUNT(*) FROM OrCompteur")));
            }
            finally
            {
                ObjectContext.ContextStorage = precedent;
            }
        }

        [Fact]
        public void Polymorphisme_TypeConcretTrouveParSonOid()
        {
            ObjectContext contexte = Mappage.Contexte();
            OrVoiture voiture = Creer<OrVoiture>(contexte);
            voiture.Marque = "Renault";
            voiture.Portes = 5;
            OrVelo velo = Creer<OrVelo>(contexte);
            velo.Marque = "Peugeot";
            velo.Electrique = true;
            contexte.Update();
            ObjectContext lecture = Mappage.Contexte();

            Assert.Equal(5, ((OrVoiture)lecture.Find(typeof(OrVehicule), voiture.ToString())).Portes);
            Assert.True(((OrVelo)lecture.Find(typeof(OrVehicule), velo.ToString())).Electrique);
            Assert.Equal(new[] { "Peugeot", "Renault" }, lecture.Collect("OrVehicule v where v.Marque like ?", "%e%").Cast<OrVehicule>().Select(v => v.Marque).OrderBy(m => m));
        }
    }
}
