/*
 * Tests the Helpers utilities, EntityTypeConverter and the HistoriqueTable and NorvatroTables
 * bases against the test domain and database. xUnit builds a new instance for each test, so the
 * constructor empties NvClient and reinitialises Norvatro every time. The tests cover entity state
 * across contexts, moving entities between contexts, the round trip between key and OID, the
 * shared data source, the string helpers and reading history and catalogue rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using Norvatro;
using NvEntites;
using Xunit;
using EntityStatus = Mivirio.Object.Entity.EntityStatus;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Helpers, EntityTypeConverter et les bases HistoriqueTable / NorvatroTables, sur le domaine des tests.
    /// </summary>
    public class HelpersTests
    {
        /// <summary>
        /// The exact OID expected for an NvClient with key 42; the tests compare against this
        /// string, so any change in how an OID is built shows up here.
        /// </summary>
        private const string OidDe42 = "00000000-0000-0000-0042-000000000901";

        public HelpersTests()
        {
            Nv.Vider();
            Nv.Initialiser();
        }

        [Fact]
        public void ConvertToContext_EtEtatsDeLEntite()
        {
            // The root is kept in a variable because BeginTransaction below makes the new
            // subcontext Current.
            ObjectContext racine = ObjectContext.Current;
            NvClient client = Nv.Client("Durand", "Lyon");
            // A new client is Added until Update saves it; after that it is Unchanged.
            Assert.Equal(EntityStatus.Added, Helpers.GetEntityState(client));
            racine.Update();
            Assert.Equal(EntityStatus.Unchanged, Helpers.GetEntityState(client));
            // With CloneMode.Empty the subcontext starts without the client, so the conversion
            // below has to build a separate instance with the same OID and Nom.
            ObjectContext.BeginTransaction("Vide", CloneMode.Empty);

            NvClient converti = Helpers.ConvertToCurrentContext(client);
            Assert.NotSame(client, converti);
            Assert.Equal(new[] { client.ToString(), "Durand" }, new[] { converti.ToString(), converti.Nom });
            // Converting back to the root returns the original instance, not a third copy.
            Assert.Same(client, Helpers.ConvertToGivenContext(converti, racine, false));
            // A second conversion into the current context returns the instance made on the first
            // conversion.
            Assert.Same(converti, Helpers.ConvertToCurrentContext((object)client, false));
            converti.Ville = "Paris";
            Assert.Equal(EntityStatus.Modified, Helpers.GetEntityState(converti));
            // A value that is not an entity gives EntityStatus.Null instead of an exception.
            Assert.Equal(EntityStatus.Null, Helpers.GetEntityState("pas une entité"));
            // Rolling back drops the subcontext together with the change to Ville.
            ObjectContext.RollBackTransaction();
        }

        /// <summary>
        /// Le preload vers un contexte donné déconnecté (autre que le courant) charge l'entité depuis la base, puis rend le contexte déconnecté.
        /// </summary>
        [Fact]
        public void ConvertToGivenContext_ContexteDeconnecte_PreloadLitLaBase()
        {
            NvClient client = Nv.Client("Durand", "Lyon");
            // Update writes the row to the database, which the preload into the empty,
            // disconnected contexts below has to read.
            ObjectContext.Current.Update();
            ObjectContext cible = ObjectContext.CreateSubcontext("Cible", CloneMode.Empty);
            ObjectContext autre = ObjectContext.CreateSubcontext("Autre", CloneMode.Empty);
            cible.MivirioContext.Disconnected = autre.MivirioContext.Disconnected = true;

            // The generic overload is checked with one context and the object overload with the
            // other, so each starts without the client loaded.
            Assert.Equal("Durand", Helpers.ConvertToGivenContext(client, cible, true)?.Nom);
            Assert.Equal("Durand", (Helpers.ConvertToGivenContext((object)client, autre, true) as NvClient)?.Nom);
            Assert.True(cible.Disconnected && autre.Disconnected);
        }

        [Fact]
        public void CleEtOid_AllerRetourEtEntitesCreees()
        {
            // Key to OID, OID to key and OID to type must agree for the same class and key.
            Assert.Equal(OidDe42, Helpers.CreateOIDFromCle(typeof(NvClient), 42));
            Assert.Equal(42, Helpers.GetCleFromOID(typeof(NvClient), OidDe42));
            Assert.Equal(typeof(NvClient), Helpers.GetTypeFromOid(OidDe42));

            NvClient cree = (NvClient)Helpers.CreateEntityFromCle(typeof(NvClient), 42);
            Assert.Equal(OidDe42, cree.ToString());
            cree.Nom = "Quarante-deux";
            // FindOrCreate finds the entity already in the context and returns that instance, so
            // it neither creates a second one nor reads the database.
            Assert.Same(cree, Helpers.FindOrCreate<NvClient>(OidDe42));
            ObjectContext.Current.Update();

            // Resetting the root drops the loaded entities, so the next FindOrCreate must read Nom
            // back from the database.
            ObjectContext.ResetRootContext();
            Assert.Equal("Quarante-deux", Helpers.FindOrCreate<NvClient>(OidDe42).Nom);
            // Key 43 has no row, so FindOrCreate creates a new entity that is Added until an
            // Update.
            NvClient nouveau = Helpers.FindOrCreate<NvClient>(Helpers.CreateOIDFromCle(typeof(NvClient), 43));
            Assert.Equal(EntityStatus.Added, Helpers.GetEntityState(nouveau));
            Assert.Equal(43, Helpers.GetCleFromOID(typeof(NvClient), nouveau));
        }

        [Fact]
        public void DataSource_OuvreLaBaseDuStockageCourant()
        {
            using (IDbConnection connexion = Helpers.DataSource.CreateConnection())
            using (IDbCommand commande = connexion.CreateCommand())
            {
                connexion.Open();
                commande.CommandText = "SELECT COUNT(*) FROM UTILISATEUR";
                // ExecuteScalar returns whatever numeric type the provider uses, so
                // Convert.ToInt64 normalises it before comparing with 1L.
                Assert.Equal(1L, Convert.ToInt64(commande.ExecuteScalar()));
            }
        }

        [Fact]
        public void Chaines_EchappementAccentsEtMajuscules()
        {
            // EscapeString doubles both single and double quotes, and UnEscapeString reverses
            // this.
            Assert.Equal("l''été \"\"chaud\"\"", Helpers.EscapeString("l'été \"chaud\""));
            Assert.Equal("l'été \"chaud\"", Helpers.UnEscapeString("l''été \"\"chaud\"\""));
            // Only the accents are removed; case, spaces and punctuation stay as they are.
            Assert.Equal("Eleve a l'ecole, Francoise", Helpers.RemoveDiacritics("Élève à l'école, Françoise"));
            // A capital follows a hyphen or an apostrophe as well as a space, and the other
            // letters are lowered ("DE" becomes "De").
            Assert.Equal("Jean-Pierre De L'Île", Helpers.UppercaseFirstLetterInWords("jean-pierre DE l'île"));
        }

        [Fact]
        public void EntityTypeConverter_EntiteEtOid()
        {
            NvClient client = Nv.Client("Durand", "Lyon");
            string oid = client.ToString();
            EntityTypeConverter convertisseur = new EntityTypeConverter();

            // Only string and Guid are accepted as source types; int is refused.
            Assert.Equal(new[] { true, true, false }, new[] { typeof(string), typeof(Guid), typeof(int) }.Select(t => convertisseur.CanConvertFrom(t)));
            // Converting from the OID, or from the same OID as a Guid, returns the instance
            // already loaded in the current context.
            Assert.Same(client, convertisseur.ConvertFrom(oid));
            Assert.Same(client, convertisseur.ConvertFrom(new Guid(oid)));
            Assert.Equal(oid, convertisseur.ConvertTo(client, typeof(string)));
            Assert.Equal(new Guid(oid), convertisseur.ConvertTo(client, typeof(Guid)));
            // Converting to a type other than string or Guid raises NotSupportedException.
            Assert.Throws<NotSupportedException>(() => convertisseur.ConvertTo(null, null, client, typeof(int)));
        }

        [Fact]
        public void Find_OidSansClasseConnue_RendNull()
        {
            // Both the untyped and the generic Find return null for this OID instead of throwing.
            Assert.Null(ObjectContext.Current.Find("00000000-0000-0000-0042-000000000999"));
            Assert.Null(ObjectContext.Current.Find<NvClient>("00000000-0000-0000-0042-000000000999"));
        }

        [Fact]
        public void HistoriqueTableEtNorvatroTables_LuesCommeEntites()
        {
            // This history row is read from the test database; no test here creates it.
            NvHistorique historique = ObjectContext.Current.Find<NvHistorique>("00000000-0000-0000-0001-000000000902");
            Assert.Equal(new object[] { 7, HistoriqueTableActions.Updated, "NvClient", "historien", new DateTime(2026, 1, 2, 3, 4, 5) },
                new object[] { historique.Cle, historique.Action, historique.NomTable, historique.ModifiePar, historique.ModifieLe });
            // The catalogue is queried like any entity, with the prefix passed as the "?"
            // parameter.
            NvTable table = ObjectContext.Current.Collect("NvTable t where t.Prefix = ?", "NVC").Cast<NvTable>().Single();
            Assert.Equal(new object[] { 901, "NvClient" }, new object[] { table.ClassId, table.Class });

            // Creating a history entity is refused. The NotSupportedException arrives wrapped in
            // TargetInvocationException, as an exception thrown from a member invoked by
            // reflection is.
            TargetInvocationException refus = Assert.Throws<TargetInvocationException>(() => ObjectContext.Current.LocalStorage.Create(typeof(NvHistorique)));
            Assert.IsType<NotSupportedException>(refus.InnerException);
        }
    }
}
