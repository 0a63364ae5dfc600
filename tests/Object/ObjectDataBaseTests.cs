/*
 * Checks that an object database joins a domain to an ADO.NET connection, either given by the
 * caller or created from an invariant provider name, and that Open and Close act on that
 * connection. Queries are parsed in the base's domain, so their correlations come out as they
 * would from the domain itself.
 */
using System;
using System.Data;
using System.Data.Odbc;
using Backend.Tests.Apps4;
using Mivirio.Object;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;
using Xunit;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Une base objet : un domaine et sa connexion ADO.NET, donnée ou créée par le fournisseur de son nom invariant
    /// (System.Data.Odbc, enregistré dans le machine.config de Mono).
    /// </summary>
    public class ObjectDataBaseTests
    {
        [Fact]
        public void OpenClose_ConnexionDuFournisseurNommeEtDomaineEnregistre()
        {
            ObjectDomain racine = Objets.Livres.RootDomain;
            // Built from a domain name, the base reports the same instance as the Livres root
            // domain. Its connection is an OdbcConnection that holds the connection string
            // unchanged.
            ObjectDataBase baseObjet = new ObjectDataBase("ObjetRacine", Donnees.ConnectionString, "System.Data.Odbc");

            Assert.IsType<OdbcConnection>(baseObjet.Connection);
            Assert.Equal(Donnees.ConnectionString, baseObjet.Connection.ConnectionString);
            baseObjet.Open();
            Assert.Equal(ConnectionState.Open, baseObjet.Connection.State);
            baseObjet.Close();
            Assert.Equal(ConnectionState.Closed, baseObjet.Connection.State);
            Assert.Same(racine, baseObjet.Domain);
        }

        [Fact]
        public void ParseQuery_AnalyseDansLeDomaineDeLaBase()
        {
            using (OdbcConnection connexion = new OdbcConnection(Donnees.ConnectionString))
            {
                // A connection passed in by the caller is used as it is. The using block disposes
                // of it, not the base.
                ObjectDataBase baseObjet = new ObjectDataBase(Objets.Livres.RootDomain, connexion);

                ObjectQuery requete = baseObjet.ParseQuery("select l.Titre from ObjetLivre l, l.Auteur a where a.Nom = ?");
                ObjectQuery chemin = baseObjet.ParseQuery(new ObjectQuery(), "ObjetLivre l, l.Themes t");

                Assert.Same(connexion, baseObjet.Connection);
                Assert.Equal("a,l", Objets.Correlations(requete.Path));
                Assert.Equal("l,t", Objets.Correlations(chemin.Path));
                baseObjet.Open();
                Assert.Equal(ConnectionState.Open, connexion.State);
                baseObjet.Close();
            }
        }

        [Fact]
        public void Constructeur_FournisseurInconnu_Echoue()
        {
            // An unknown provider name throws ArgumentException as soon as the base is
            // constructed.
            Assert.Throws<ArgumentException>(() => new ObjectDataBase(Objets.Livres, Donnees.ConnectionString, "Fournisseur.Inconnu"));
        }
    }
}
