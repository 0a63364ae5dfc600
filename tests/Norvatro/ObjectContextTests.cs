/*
 * Tests Norvatro.ObjectContext against the test database, with each test starting from an empty
 * NvClient table and a fresh root context. Entities are created in the current context through
 * Nv.Client, saved with Update and read back after ResetRootContext, so the reads come from the
 * database. Nested contexts are pushed with BeginTransaction and popped with CommitTransaction,
 * RollBackTransaction or DiscardSubcontext, and Current follows that stack. Other tests cover
 * CreateSubcontext per clone mode, asynchronous saves, the audit stamps taken from
 * Thread.CurrentPrincipal and auto-incremented keys.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Backend.Tests.Apps4;
using Norvatro;
using NvEntites;
using Xunit;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Norvatro.ObjectContext sur MariaDB : lecture, enregistrement, sous-contextes et tampons d'audit.
    /// </summary>
    public class ObjectContextTests
    {
        public ObjectContextTests()
        {
            Nv.Vider();
            Nv.Initialiser();
        }

        [Fact]
        public void Enregistrer_PuisRelireParToutesLesVoies()
        {
            // ToString of an entity gives its OID, which is kept to look the client up after the
            // reset.
            string oid = Nv.Client("Durand", "Lyon").ToString();
            Nv.Client("Martin", "Lyon");
            Nv.Client("Petit", "Nantes");
            // A single Update saves all three new clients.
            ObjectContext.Current.Update();

            ObjectContext.ResetRootContext();
            ObjectContext contexte = ObjectContext.Current;
            NvClient lu = (NvClient)contexte.Find(oid);
            Assert.Equal("Durand", lu.Nom);
            // The generic Find returns the instance the untyped Find already loaded, so one OID
            // maps to one object per context.
            Assert.Same(lu, contexte.Find<NvClient>(oid));
            // The names are sorted because the query has no order of its own.
            Assert.Equal(new[] { "Durand", "Martin" }, contexte.Collect("NvClient c where c.Ville = ?", "Lyon").Cast<NvClient>().Select(c => c.Nom).OrderBy(n => n));
            Assert.Equal(2, contexte.GetCount("NvClient c where c.Ville = ?", "Lyon"));
            DataTable table = new DataTable();
            // Fill exposes the mapped Nom property as a DataTable column of the same name.
            contexte.Fill(table, "NvClient c where c.Ville = ?", "Nantes");
            Assert.Equal("Petit", table.Rows[0]["Nom"]);
            using (IDataReader lecteur = contexte.GetReader("NvClient c where c.Ville = ?", "Nantes"))
            {
                Assert.True(lecteur.Read());
                Assert.Equal("Petit", lecteur["Nom"]);
            }
            // Preload loads the remaining rows of the class; the client already read plus the
            // other two gives 3 in LocalStorage.
            contexte.Preload(typeof(NvClient));
            Assert.Equal(3, contexte.LocalStorage.Collect(typeof(NvClient)).Count);
        }

        [Fact]
        public void Transactions_ValiderFusionneDansLeParentEtAnnulerLaisseLeParent()
        {
            ObjectContext racine = ObjectContext.Current;
            NvClient client = Nv.Client("Durand", "Lyon");
            racine.Update();

            // BeginTransaction pushes a Full clone and returns its ContextId, which is now that of
            // Current.
            Guid id = ObjectContext.BeginTransaction("Modification", CloneMode.Full);
            Assert.Equal(id, ObjectContext.Current.ContextId);
            ObjectContext.Current.Find<NvClient>(client.ToString()).Ville = "Paris";
            // The change is made on the subcontext's own copy, so only the subcontext is dirty.
            Assert.True(ObjectContext.Current.IsDirty);
            Assert.False(racine.IsDirty);
            // Committing with true merges into the parent and pops, so the root's original
            // instance now reads "Paris".
            ObjectContext.CommitTransaction(true);
            Assert.Same(racine, ObjectContext.Current);
            Assert.Equal("Paris", client.Ville);

            ObjectContext.BeginTransaction("Abandon", CloneMode.Full);
            ObjectContext.Current.Find<NvClient>(client.ToString()).Ville = "Brest";
            // The rollback discards "Brest"; the root Update below writes the "Paris" kept from
            // the commit, and the table's single row shows it.
            ObjectContext.RollBackTransaction();
            Assert.Same(racine, ObjectContext.Current);
            racine.Update();
            Assert.Equal("Paris", Donnees.Scalar("SELECT Ville FROM NvClient"));
        }

        [Fact]
        public void Transactions_ValiderSansDepilerPuisEnregistrerLeSousContexte()
        {
            ObjectContext racine = ObjectContext.Current;
            NvClient garde = Nv.Client("Durand", "Lyon");
            string supprime = Nv.Client("Martin", "Lyon").ToString();
            racine.Update();

            ObjectContext.BeginTransaction("Suppression", CloneMode.Full);
            ObjectContext sous = ObjectContext.Current;
            sous.LocalStorage.Delete(sous.Find<NvClient>(supprime));
            sous.Find<NvClient>(garde.ToString()).Ville = "Paris";
            // Committing with false merges the delete and the change into the parent but keeps the
            // subcontext as Current.
            ObjectContext.CommitTransaction(false);
            Assert.Same(sous, ObjectContext.Current);
            Assert.Null(racine.LocalStorage.Find<NvClient>(supprime));
            Assert.Equal("Paris", garde.Ville);

            // The subcontext's own Update writes both changes, and discarding it then returns to
            // the root.
            sous.Update();
            ObjectContext.DiscardSubcontext();
            Assert.Same(racine, ObjectContext.Current);
            Assert.Equal("Durand:Paris", Donnees.Scalar("SELECT GROUP_CONCAT(Nom, ':', Ville) FROM NvClient"));
            // With only the root left, DiscardSubcontext throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ObjectContext.DiscardSubcontext());
        }

        /// <summary>
        /// Un client créé dans un sous-contexte dont la table a une colonne de plus que celle du parent est enregistré par le parent.
        /// </summary>
        [Fact]
        public void Transactions_ValiderUnNouveauClientDUneTableAutrementFaite_LEnregistre()
        {
            ObjectContext racine = ObjectContext.Current;
            Nv.Client("Durand", "Lyon");
            racine.Update();

            ObjectContext.BeginTransaction("Colonne en plus", CloneMode.Full);
            // The column is added only to the subcontext's NvClient table, so the parent's table
            // differs when the new client is merged.
            ObjectContext.Current.GetDataSet().Tables["NvClient"].Columns.Add("Remarque", typeof(string));
            Nv.Client("Martin", "Nantes");
            ObjectContext.CommitTransaction(true);
            racine.Update();

            // Both rows in the database show that the commit and the root Update saved the client
            // from the wider table.
            Assert.Equal("Durand:Martin", Donnees.Scalar("SELECT GROUP_CONCAT(Nom ORDER BY Nom SEPARATOR ':') FROM NvClient"));
        }

        /// <summary>
        /// Empty gives no NvClient table, NoData the table without rows, UseParentValues the row as
        /// Unchanged, and Full the row keeping its Added state from the unsaved root.
        /// </summary>
        [Theory]
        [InlineData(CloneMode.Empty, 0, null)]
        [InlineData(CloneMode.NoData, 1, null)]
        [InlineData(CloneMode.UseParentValues, 1, DataRowState.Unchanged)]
        [InlineData(CloneMode.Full, 1, DataRowState.Added)]
        public void CreateSubcontext_SelonLeMode(CloneMode pMode, int pTables, DataRowState? pEtat)
        {
            ObjectContext racine = ObjectContext.Current;
            Nv.Client("Durand", "Lyon");

            // Unlike BeginTransaction, CreateSubcontext leaves the root as Current.
            ObjectContext sous = ObjectContext.CreateSubcontext("Copie", pMode);

            Assert.Same(racine, ObjectContext.Current);
            DataTable[] tables = sous.GetDataSet().Tables.Cast<DataTable>().Where(t => t.TableName == "NvClient").ToArray();
            Assert.Equal(pTables, tables.Length);
            // SingleOrDefault gives null when no row was copied, matching the null expected for
            // Empty and NoData.
            Assert.Equal(pEtat, tables.SelectMany(t => t.Rows.Cast<DataRow>()).Select(r => (DataRowState?)r.RowState).SingleOrDefault());
        }

        /// <summary>
        /// Ce qu'écrit AX500Manager.processTicket : un sous-contexte sur les valeurs du parent, que RollBackTransaction referme.
        /// </summary>
        [Fact]
        public void SousContexteDeProcessTicket_LitLesValeursDuParentPuisLaPileRepart()
        {
            string oid = Nv.Client("Durand", "Lyon").ToString();
            ObjectContext.Current.Update();

            // With UseParentValues the saved client can be read from the subcontext.
            ObjectContext contexte = ObjectContext.CreateSubcontext("ProcessTicket", CloneMode.UseParentValues);
            try
            {
                Assert.Equal("Lyon", contexte.Find<NvClient>(oid).Ville);
            }
            finally
            {
                // The finally runs RollBackTransaction even when the assertion fails, and the root
                // still finds the client afterwards.
                ObjectContext.RollBackTransaction();
            }
            Assert.Equal("Lyon", ObjectContext.Current.Find<NvClient>(oid).Ville);
        }

        [Fact]
        public void AsyncUpdate_EnregistrePuisAppelleLeRappel()
        {
            Nv.Client("Durand", "Lyon");
            ManualResetEvent fini = new ManualResetEvent(false);

            ObjectContext.Current.AsyncUpdate(() => fini.Set());

            // The callback sets the event once the save is done; the test waits up to 20 seconds.
            Assert.True(fini.WaitOne(TimeSpan.FromSeconds(20)));
            // Both audit names come from the principal set by Nv.Initialiser, "nv-testeur" by
            // default.
            Assert.Equal("Durand:nv-testeur:nv-testeur", Donnees.Scalar("SELECT CONCAT_WS(':', Nom, CreePar, ModifiePar) FROM NvClient"));
        }

        /// <summary>
        /// Un enregistrement asynchrone qui échoue (Nom manquant) laisse vivre le processus et rend sa prise : le contexte que l'appelant relâche est disposé.
        /// </summary>
        [Fact]
        public void AsyncUpdate_EnEchec_RendLaPriseDuContexte()
        {
            ObjectContext sous = ObjectContext.CreateSubcontext("Asynchrone", CloneMode.Empty);
            sous.LocalStorage.Create(typeof(NvClient));

            // The client has no Nom, so the asynchronous save fails.
            sous.AsyncUpdate();
            sous.ReleaseDispose();

            // Polls every 100 ms, up to 200 times (20 seconds), until ContextId becomes
            // Guid.Empty, the sign the test uses for a disposed context.
            for (int i = 0; i < 200 && sous.ContextId != Guid.Empty; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(Guid.Empty, sous.ContextId);
            // The failed save leaves the table empty.
            Assert.Equal(0L, Convert.ToInt64(Donnees.Scalar("SELECT COUNT(*) FROM NvClient")));
        }

        [Fact]
        public void TamponsDAudit_CreationPuisModificationAuNomDuPrincipal()
        {
            string oid = Nv.Client("Durand", "Lyon").ToString();
            ObjectContext.Current.Update();

            ObjectContext.ResetRootContext();
            NvClient cree = ObjectContext.Current.Find<NvClient>(oid);
            Assert.Equal(new[] { "nv-testeur", "nv-testeur" }, new[] { cree.CreePar, cree.ModifiePar });
            // The creation time only has to be within five minutes of now, to allow for clock and
            // time-zone differences.
            Assert.True(Math.Abs((DateTime.Now - cree.CreeLe).TotalMinutes) < 5);
            // Changing the principal before the second Update changes ModifiePar only; CreePar
            // keeps the first name.
            Thread.CurrentPrincipal = new global::Norvatro.Security.Principal.Principal(new GenericIdentity("l'éditeur"));
            cree.Ville = "Paris";
            ObjectContext.Current.Update();

            ObjectContext.ResetRootContext();
            NvClient modifie = ObjectContext.Current.Find<NvClient>(oid);
            Assert.Equal(new[] { "nv-testeur", "l'éditeur", "Paris" }, new[] { modifie.CreePar, modifie.ModifiePar, modifie.Ville });
            Assert.True(modifie.ModifieLe >= modifie.CreeLe);
        }

        [Fact]
        public void CleAutoIncrementee_LueSurLaSourceDeDonneesDuContexte()
        {
            // No key is set by hand; it is assigned during Update.
            NvNumero numero = (NvNumero)ObjectContext.Current.LocalStorage.Create(typeof(NvNumero));
            numero.Libelle = "nouveau";
            ObjectContext.Current.Update();

            Assert.Equal("42", numero.ToString());
            Assert.Equal("nouveau", Donnees.Scalar("SELECT Libelle FROM NvNumero WHERE Id = 42"));
            // The row is removed here because the constructor only empties NvClient.
            Donnees.Scalar("DELETE FROM NvNumero WHERE Id = 42");
        }
    }
}
