/*
 * Exercises the key factories that turn entity keys into OID strings and back, and the key
 * managers that take an OID and return the concrete entity of a polymorphic hierarchy. Each test
 * gets its factory from an entity's OidData through Cle, so the factories come from the shared
 * test domains reached through Objets. Some tests change shared state: the static OID type in
 * CUtilTypeOID, the UTILISATEUR and ObjetRond tables, and the static ObjectContext.ContextStorage.
 * Each of those tests restores that state in a finally block, so later tests find an initialised
 * OID type and the previous context storage.
 */
using System;
using System.Collections;
using Backend.Tests.Apps4;
using Mivirio.Data.Odbc;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Relational;
using Xunit;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Les clés et OID des entités (GuidKeyFactory, CustomKeyFactory, SmartKeyFactory, AutoIncrementKeyFactory) et les
    /// gestionnaires de polymorphisme qui retrouvent l'entité réelle d'un OID (SuffixKeyManager, PrefixKeyManager,
    /// SmartKeyManager).
    /// </summary>
    public class KeyTests
    {
        /// <summary>
        /// Casts the entity's OidData to the factory type the test expects; because the cast is
        /// explicit, a wrong T throws InvalidCastException instead of returning null.
        /// </summary>
        private static T Cle<T>(string pEntite) where T : class
        {
            return (T)Objets.Entite(pEntite).OidData;
        }

        /// <summary>
        /// Returns null for a null entity, so the possibly null result of GetActualEntityData can
        /// be compared with a plain type name.
        /// </summary>
        private static string Nom(EntityData pEntite)
        {
            return pEntite == null ? null : pEntite.EntityType.Name;
        }

        [Fact]
        public void CUtilTypeOID_LuDansUTILISATEUR()
        {
            // Once initialised the OID type reads as New; after ResetTypeOID, reading TypeOID
            // throws with the quoted message. The finally block initialises it again so later
            // tests still find it set.
            Objets.InitialiserOid();
            Assert.Equal(ETypeOID.New, CUtilTypeOID.TypeOID);

            CUtilTypeOID.ResetTypeOID();
            try
            {
                Exception erreur = Assert.Throws<Exception>(() => CUtilTypeOID.TypeOID);
                Assert.Equal("Le type des OID n'a pas été initialisé", erreur.Message);
            }
            finally
            {
                Objets.InitialiserOid();
            }
        }

        [Fact]
        public void CUtilTypeOID_UTILISATEURVide()
        {
            // The rows of UTILISATEUR are copied to a side table before the table is emptied. The
            // finally block copies them back and drops the copy, so the rows return whatever the
            // assertions do. With the table empty, Initialiser still returns true and the type
            // comes out as New.
            Donnees.Scalar("CREATE TABLE UtilisateurCopie AS SELECT * FROM UTILISATEUR");
            Donnees.Scalar("DELETE FROM UTILISATEUR");
            try
            {
                CUtilTypeOID.ResetTypeOID();
                Assert.True(CUtilTypeOID.Initialiser(new OdbcDataSourceBuilder(Donnees.ConnectionString)));
                Assert.Equal(ETypeOID.New, CUtilTypeOID.TypeOID);
            }
            finally
            {
                Donnees.Scalar("INSERT INTO UTILISATEUR SELECT * FROM UtilisateurCopie");
                Donnees.Scalar("DROP TABLE UtilisateurCopie");
                Objets.InitialiserOid();
            }
        }

        [Fact]
        public void GuidKeyFactory_OidTermineParLaClasseEtCleNumerique()
        {
            GuidKeyFactory cle = Cle<GuidKeyFactory>("ObjetAuteur");

            // CreateNewKey gives a 36-character GUID string that ends with the discriminator
            // "101", and two calls give different values. CreateKeyFromCle(42) writes 42 into the
            // fourth group and 101 at the end, and GetCleFromOID reads 42 back. If the first 23
            // characters are rewritten (every 0 becomes a, every 1 becomes b), GetCleFromOID
            // returns -1.
            string oid = cle.CreateNewKey();

            Assert.Equal(36, oid.Length);
            Assert.EndsWith("101", oid);
            Assert.True(Guid.TryParse(oid, out Guid _));
            Assert.NotEqual(oid, cle.CreateNewKey());
            Assert.Equal("101", cle.Discriminator);
            Assert.Equal("OID", cle.PrimaryKey);
            Assert.Equal("00000000-0000-0000-0042-000000000101", cle.CreateKeyFromCle(42));
            Assert.Equal(42, cle.GetCleFromOID(cle.CreateKeyFromCle(42)));
            Assert.Equal(-1, cle.GetCleFromOID(oid.Substring(0, 23).Replace('0', 'a').Replace('1', 'b') + oid.Substring(23)));
            // ExtractKey keeps the whole OID as its single key value, and GetOid gives the same
            // string back.
            Assert.Equal(oid, cle.GetOid(cle.ExtractKey(oid)));
            Assert.Equal(oid, cle.ExtractKey(oid).Values[0]);
        }

        [Fact]
        public void CustomKeyFactory_OidDesValeursDeLaCle()
        {
            CustomKeyFactory cle = Cle<CustomKeyFactory>("ObjetTheme");

            // The OID is the key values joined with ':', so (3, "x") gives "3:x", while
            // KeyValue.ToString joins them with ';'. A DBNull key gives a null OID.
            // ExtractKey("7") returns the integer 7, not the string.
            Assert.Equal("7", cle.GetOid(new KeyValue(7)));
            Assert.Equal(7, cle.ExtractKey("7").Values[0]);
            Assert.Equal("3:x", cle.GetOid(new KeyValue(3, "x")));
            Assert.Null(cle.GetOid(new KeyValue(DBNull.Value)));
            Assert.Equal("ObjetTheme:", cle.Discriminator);
            Assert.Equal("3;x", new KeyValue(3, "x").ToString());
        }

        [Fact]
        public void SmartKeyFactory_ClasseDansLOctetDePoidsFort()
        {
            SmartKeyFactory voiture = Cle<SmartKeyFactory>("ObjetVoiture");
            // The stored key of an ObjetVoiture already carries its discriminator 1 above the low
            // MaskLength bits. The OID is that key written in decimal. For these assertions to
            // hold, MaskLength must be 24: key 16777216 + 5 = 16777221 gives the OID "16777221",
            // and ExtractKey parses it back.
            string oid = ((1 << SmartKeyFactory.MaskLength) + 5).ToString();

            Assert.Equal(1, voiture.Discriminator);
            Assert.Equal(2, Cle<SmartKeyFactory>("ObjetCamion").Discriminator);
            Assert.Equal(oid, voiture.GetOid(new KeyValue((1 << 24) + 5)));
            Assert.Equal((1 << 24) + 5, voiture.ExtractKey(oid).Values[0]);
            Assert.Null(voiture.GetOid(new KeyValue(DBNull.Value)));
        }

        [Fact]
        public void SmartKeyManager_EntiteReelleParLaClasseDeLOid()
        {
            // The manager reads the bits above the low 24. A value of 1 gives ObjetVoiture and 2
            // gives ObjetCamion. A value of 3 matches no entity: it gives null when false is
            // passed, and otherwise an ArgumentException whose ParamName is "oid".
            EntityData vehicule = Objets.Entite("ObjetVehicule");

            Assert.Equal("ObjetVoiture", Nom(vehicule.GetActualEntityData(((1 << 24) + 5).ToString())));
            Assert.Equal("ObjetCamion", Nom(vehicule.GetActualEntityData(((2 << 24) + 9).ToString())));
            Assert.Null(vehicule.GetActualEntityData((3 << 24).ToString(), false));
            Assert.Equal("oid", Assert.Throws<ArgumentException>(() => vehicule.GetActualEntityData((3 << 24).ToString())).ParamName);
        }

        [Fact]
        public void SuffixKeyManager_EntiteReelleParLaFinDeLOid()
        {
            // The subtype is chosen from the end of a GUID OID, where each factory appends its
            // discriminator, so OIDs from CreateNewKey and from CreateKeyFromCle both resolve. An
            // empty string gives null even without false. A client OID does not belong to the
            // ObjetCommande hierarchy: it gives null with false and throws without it. ObjetLivre
            // resolves to itself.
            EntityData commande = Objets.Entite("ObjetCommande");
            GuidKeyFactory web = Cle<GuidKeyFactory>("ObjetCommandeWeb");
            GuidKeyFactory magasin = Cle<GuidKeyFactory>("ObjetCommandeMagasin");

            Assert.Equal("ObjetCommandeWeb", Nom(commande.GetActualEntityData(web.CreateNewKey())));
            Assert.Equal("ObjetCommandeMagasin", Nom(commande.GetActualEntityData(magasin.CreateNewKey())));
            Assert.Equal("ObjetCommandeMagasin", Nom(commande.GetActualEntityData(magasin.CreateKeyFromCle(12))));
            Assert.Null(commande.GetActualEntityData(""));
            Assert.Null(commande.GetActualEntityData(Cle<GuidKeyFactory>("ObjetClient").CreateNewKey(), false));
            Assert.Throws<ArgumentException>(() => commande.GetActualEntityData(Cle<GuidKeyFactory>("ObjetClient").CreateNewKey()));
            Assert.Equal("ObjetLivre", Nom(Objets.Entite("ObjetLivre").GetActualEntityData(Cle<GuidKeyFactory>("ObjetLivre").CreateNewKey())));
        }

        [Fact]
        public void PrefixKeyManager_EntiteReelleParLeDebutDeLOid()
        {
            // The subtype is chosen from the text before the colon, the same "Entity:" form
            // CustomKeyFactory uses as its discriminator. A null OID gives null. An unknown prefix
            // gives null when false is passed and an ArgumentException otherwise.
            EntityData forme = Objets.Entite("ObjetForme");

            Assert.Equal("ObjetCarre", Nom(forme.GetActualEntityData("ObjetCarre:4")));
            Assert.Equal("ObjetRond", Nom(forme.GetActualEntityData("ObjetRond:12")));
            Assert.Null(forme.GetActualEntityData(null));
            Assert.Null(forme.GetActualEntityData("ObjetTriangle:1", false));
            Assert.Throws<ArgumentException>(() => forme.GetActualEntityData("ObjetTriangle:1"));
        }

        /// <summary>
        /// A minimal IContextStorage backed by a Hashtable, so a missing key reads as null. The
        /// test below puts the ODBC data source under "DataSource" before installing it.
        /// </summary>
        private class Contexte : IContextStorage
        {
            private readonly Hashtable _Valeurs = new Hashtable();
            public object GetPersistentValues(string key) { return _Valeurs[key]; }
            public void SetPersistentValues(string key, object value) { _Valeurs[key] = value; }
            public void RemovePersistentValues(string key) { _Valeurs.Remove(key); }
        }

        [Fact]
        public void AutoIncrementKeyFactory_CleSuivantLePlusGrandCodeDeLaTable()
        {
            // The table is reset to one row with code 41. The first entity created then gets 42,
            // and the second gets 43 rather than 42 again, because it continues from the first
            // within the same storage. Both new rows land in the storage's ObjetRond table with
            // those codes.
            Donnees.Scalar("DELETE FROM ObjetRond");
            Donnees.Scalar("INSERT INTO ObjetRond VALUES (41, 1)");
            // ContextStorage is static, so the previous value is kept here and put back in the
            // finally block.
            IContextStorage ancien = ObjectContext.ContextStorage;
            Contexte contexte = new Contexte();
            contexte.SetPersistentValues("DataSource", new OdbcDataSourceBuilder(Donnees.ConnectionString).DataSource);
            ObjectContext.ContextStorage = contexte;
            try
            {
                IEntityFactory fabrique = (IEntityFactory)Objets.Entite("ObjetRond").GetService(typeof(IEntityFactory));
                DataSetObjectStorage stockage = new DataSetObjectStorage();

                Assert.Equal("42", fabrique.Create(stockage).ToString());
                Assert.Equal("43", fabrique.Create(stockage).ToString());
                Assert.Equal(new object[] { 42, 43 }, new[] { stockage.DataSet.Tables["ObjetRond"].Rows[0]["Code"], stockage.DataSet.Tables["ObjetRond"].Rows[1]["Code"] });
            }
            finally
            {
                ObjectContext.ContextStorage = ancien;
            }
        }

        [Fact]
        public void KeyFactory_SansClassIdOuSansPrimaryKey_Echoue()
        {
            // The factories read their settings from the key XML node. GuidKeyFactory needs a
            // classId attribute and CustomKeyFactory a primaryKey attribute; when one is missing,
            // the factory throws a message that names the entity type.
            EntityData theme = Objets.Entite("ObjetTheme");

            Assert.Equal("attribute @classId not found for type ObjetTheme",
                Assert.Throws<Exception>(() => new GuidKeyFactory(theme, Noeud("primaryKey=\"IdTheme\""))).Message);
            Assert.Equal("attribute @primaryKey not found for type ObjetTheme",
                Assert.Throws<Exception>(() => new CustomKeyFactory(theme, Noeud(""))).Message);
        }

        /// <summary>
        /// Wraps the raw attribute text in a key element, so primaryKey="IdTheme" becomes &lt;key
        /// primaryKey="IdTheme" /&gt;.
        /// </summary>
        private static System.Xml.XmlNode Noeud(string pAttributs)
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml("<key " + pAttributs + " />");
            return document.DocumentElement;
        }
    }
}
