/*
 * Parses OQL against the root of the ObjetLivres domain and checks the resulting ObjectQuery: its
 * query type, its path tree (ScanPath, JoinPath, FilterPath and cross paths), its correlations,
 * its select columns and its modification parts. Expressions are compared as text produced by
 * ExpressionStringizer, and correlation names through Objets.Correlations. The error cases compare
 * only the start of ParseException messages.
 */
using System;
using System.Collections;
using Mivirio.Expression;
using Mivirio.Object.Domain;
using Mivirio.Object.Query;
using Xunit;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Les requêtes objet (OQL) et les chemins objet analysés sur les domaines de test.
    /// </summary>
    public class ObjectQueryTests
    {
        private static ObjectQuery Analyser(string pOql)
        {
            return Objets.Livres.RootDomain.ParseQuery(pOql);
        }

        private static string Texte(ExpressionNode pNoeud)
        {
            return ExpressionStringizer.Evaluate(pNoeud);
        }

        [Fact]
        public void Select_JointureParUneReference_CorrelationsEtColonnes()
        {
            // The where clause wraps the join path in a FilterPath. Correlation a reaches
            // ObjetAuteur through the Auteur role from source l. Each column keeps its expression,
            // only the second one has an alias, and VirtualEntityData has one property per column.
            ObjectQuery requete = Analyser("select distinct l.Titre, a.Nom as Auteur from ObjetLivre l, l.Auteur a where a.Nom = ? and l.Pages > ?");

            Assert.Equal(QueryType.Select, requete.QueryType);
            Assert.True(requete.Distinct);
            Assert.Equal("a,l", Objets.Correlations(requete.Path));
            Assert.IsType<FilterPath>(requete.Path);
            Correlation auteur = (Correlation)requete.Path.Correlations["a"];
            Assert.Same(Objets.Entite("ObjetAuteur"), auteur.EntityData);
            Assert.Equal("Auteur", auteur.ReferenceData.TargetRole);
            Assert.Equal("l", auteur.Source.Name);
            Assert.Equal(new[] { "l.Titre", "a.Nom" }, Array.ConvertAll(requete.SelectColumns, c => Texte(c.Expr)));
            Assert.Equal("Auteur", requete.SelectColumns[1].Alias);
            Assert.Equal(2, requete.VirtualEntityData.PropertyInfos.Count);
        }

        [Fact]
        public void Chemin_LeftJoinEtOuter_JointuresExternes()
        {
            // "left join" and "outer" both mark the join as outer; a plain comma join is inner.
            JoinPath gauche = (JoinPath)Analyser("select l.Titre from ObjetLivre l left join l.Auteur a").Path;
            JoinPath externe = (JoinPath)Analyser("ObjetLivre l, l.Auteur outer a").Path;
            JoinPath interne = (JoinPath)Analyser("ObjetLivre l, l.Auteur a").Path;

            Assert.True(gauche.IsOuterJoin);
            Assert.True(externe.IsOuterJoin);
            Assert.False(interne.IsOuterJoin);
            Assert.Equal("Auteur", gauche.Role);
            Assert.Equal("a", gauche.Alias);
        }

        [Fact]
        public void Chemin_FiltreDeSousType_CorrelationDuSousType()
        {
            // "!Entity" after a role narrows the correlation to that subtype; without it, the
            // correlation has the declared type ObjetCommande.
            JoinPath chemin = (JoinPath)Analyser("ObjetClient c, c.Commandes!ObjetCommandeWeb w").Path;

            Assert.Equal("ObjetCommandeWeb", chemin.ReferenceFilter);
            Assert.Same(Objets.Entite("ObjetCommandeWeb"), ((Correlation)chemin.Correlations["w"]).EntityData);
            Assert.Same(Objets.Entite("ObjetCommande"), ((Correlation)Analyser("ObjetClient c, c.Commandes w").Path.Correlations["w"]).EntityData);
        }

        [Fact]
        public void Select_GroupByHavingOrderByTop()
        {
            // TopCount takes the top value, and a query with no top clause gets long.MaxValue.
            // Group by, having and a descending order by are kept as separate parts of the query.
            ObjectQuery requete = Analyser("select top 5 a.Nom, count(l) as N from ObjetLivre l, l.Auteur a group by a.Nom having count(l) > 1 order by a.Nom desc");

            Assert.Equal(5, requete.TopCount);
            Assert.Equal("a.Nom", Texte(Assert.Single(requete.GroupBy).Expr));
            Assert.Equal("count(l) > 1", Texte(requete.Having.Expr));
            Assert.Equal(ScannerToken.Desc, Assert.Single(requete.SortOrder).SortType);
            Assert.Equal(long.MaxValue, Analyser("ObjetLivre l").TopCount);
        }

        [Fact]
        public void Select_UnionAll_UneRequeteParBranche()
        {
            // Union all gives one query per branch, the first branch included, and each branch has
            // its own path and correlations.
            ObjectQuery requete = Analyser("select l.Titre from ObjetLivre l union all select a.Nom from ObjetAuteur a where a.Nom like 'H%'");

            Assert.Equal(2, requete.UnionAllObjectQueries.Length);
            Assert.Equal("l", Objets.Correlations(requete.UnionAllObjectQueries[0].Path));
            Assert.Equal("a", Objets.Correlations(requete.UnionAllObjectQueries[1].Path));
            Assert.IsType<FilterPath>(requete.UnionAllObjectQueries[1].Path);
        }

        [Fact]
        public void Select_SousRequete_AnalyseeDansLeDomaineRacine()
        {
            // The subquery's correlation l does not appear among the correlations of the outer
            // path.
            FilterPath chemin = (FilterPath)Analyser("ObjetAuteur a where exists (select l from ObjetLivre l where l.Auteur = a)").Path;

            Assert.Equal("a", Objets.Correlations(chemin));
        }

        [Fact]
        public void Insert_ChampsDeLEntiteEtValeurs()
        {
            // Insert fields are qualified with the entity name. InsertValues is an array of
            // expressions for a values list, or a nested ObjectQuery for insert ... select.
            ObjectQuery requete = Analyser("insert into ObjetTheme (IdTheme, Libelle) values (?, 'Roman')");

            Assert.Equal(QueryType.Insert, requete.QueryType);
            Assert.Equal("ObjetTheme", requete.ModificationEntity);
            Assert.Equal(new[] { "ObjetTheme.IdTheme", "ObjetTheme.Libelle" }, Array.ConvertAll(requete.InsertFields, c => Texte(c)));
            Assert.Equal(new[] { "?", "'Roman'" }, Array.ConvertAll((ExpressionNode[])requete.InsertValues, Texte));
            Assert.IsType<ObjectQuery>(Analyser("insert into ObjetTheme (IdTheme) select t.IdTheme from ObjetTheme t").InsertValues);
        }

        [Fact]
        public void Update_AffectationsEtCheminDeLEntite()
        {
            // UpdatePath is a ScanPath over the entity, and the where clause turns Path into a
            // FilterPath. "=" gives the Assign mode and "+=" gives Add.
            ObjectQuery requete = Analyser("update ObjetLivre set ObjetLivre.Pages = ObjetLivre.Pages + 1, ObjetLivre.Themes += ? where ObjetLivre.Titre = ?");

            Assert.Equal(QueryType.Update, requete.QueryType);
            Assert.Equal("ObjetLivre", requete.ModificationEntity);
            Assert.Same(Objets.Entite("ObjetLivre"), ((ScanPath)requete.UpdatePath).EntityData);
            Assert.IsType<FilterPath>(requete.Path);
            Assert.Equal(new[] { SetExpressionModes.Assign, SetExpressionModes.Add }, Array.ConvertAll(requete.SetExpressions, s => s.SetExpressionMode));
        }

        [Fact]
        public void Delete_CheminDeLEntiteEtCondition()
        {
            // Without a where clause, Path stays a plain ScanPath.
            ObjectQuery requete = Analyser("delete ObjetLivre where ObjetLivre.Pages < 3");

            Assert.Equal(QueryType.Delete, requete.QueryType);
            Assert.Equal("ObjetLivre", requete.ModificationEntity);
            Assert.IsType<ScanPath>(requete.UpdatePath);
            Assert.IsType<FilterPath>(requete.Path);
            Assert.IsType<ScanPath>(Analyser("delete ObjetLivre").Path);
        }

        [Fact]
        public void ObjectPath_ParseEtConstructionFluide()
        {
            ObjectDomain racine = Objets.Livres.RootDomain;

            ObjectPath analyse = ObjectPath.Parse(racine, "ObjetLivre l, l.Themes t, ObjetAuteur a where l.Auteur = a");
            // In the fluent form, Cross without an alias names the correlation after the entity,
            // which is why the condition refers to ObjetAuteur. EntityData.GetPath("x") gives a
            // single correlation x.
            ObjectPath construit = racine.GetPath("ObjetLivre", "l").Join("l.Themes t").Cross("ObjetAuteur").Where("l.Auteur = ObjetAuteur");

            Assert.Equal("a,l,t", Objets.Correlations(analyse));
            Assert.Equal("l,ObjetAuteur,t", Objets.Correlations(construit));
            Assert.Equal("l,t", Objets.Correlations(racine.ParsePath("ObjetLivre l, l.Themes t")));
            Assert.Equal("x", Objets.Correlations(Objets.Entite("ObjetLivre").GetPath("x")));
        }

        [Fact]
        public void Where_DomaineDeclareSansRacine_EstSaPropreRacine()
        {
            ObjectDomain domaine = new ObjectDomain(null);
            domaine.Name = "ObjetSansRacine";
            domaine.AssemblyName = "Backend.Tests";
            domaine.MapFileName = "Backend.Tests#ObjetLivres.xml";
            try
            {
                // A named domain with no root acts as its own root for parsing. The finally block
                // removes it from the registry.
                ObjectQuery requete = domaine.ParseQuery("ObjetLivre l where l.Pages > ?");

                Assert.IsType<FilterPath>(requete.Path);
                Assert.Equal("l", Objets.Correlations(requete.Path));
            }
            finally
            {
                domaine.Name = null;
            }
        }

        [Fact]
        public void Cross_SourceAPlusieursCorrelations_GardeLeursNoms()
        {
            ObjectDomain racine = Objets.Livres.RootDomain;
            ObjectPath auteurs = racine.GetPath("ObjetAuteur", "a").Join("a.Livres l");

            // Crossing with a source that has several correlations keeps both a and l, so the
            // condition can refer to l.
            ObjectPath chemin = racine.GetPath("ObjetTheme", "t").Cross(auteurs, "a", null, false, JoinHint.None).Where("l.Pages > ?");

            Assert.Equal("a,l,t", Objets.Correlations(chemin));
            Assert.Same(Objets.Entite("ObjetAuteur"), ((Correlation)chemin.Correlations["a"]).EntityData);
            Assert.Same(Objets.Entite("ObjetLivre"), ((Correlation)chemin.Correlations["l"]).EntityData);
        }

        /// <summary>Relève les jointures que l'évaluation d'un chemin produit.</summary>
        private class Jointures : IObjectPathEvaluator
        {
            /// <summary>
            /// Records each join as "alias:SourceEntity.Role" and descends through InnerQuery for
            /// joins and filters; the other node kinds are ignored.
            /// </summary>
            public readonly ArrayList Roles = new ArrayList();
            public bool InOuterJoin { get; set; }
            public void EvaluateScan(ScanPath a) { }
            public void EvaluateJoin(JoinPath j) { Roles.Add(j.Alias + ":" + j.ReferenceData.SourceData.EntityType.Name + "." + j.Role); j.InnerQuery.EvaluateFrom(this); }
            public void EvaluateCross(CrossPath j) { }
            public void EvaluateCrossQuery(CrossPathQuery j) { }
            public void EvaluateFilter(FilterPath f) { f.InnerQuery.EvaluateFrom(this); }
            public void EvaluateIntersect(IntersectPath i) { }
            public void EvaluateScanQuery(ScanPathQuery s) { }
        }

        [Fact]
        public void EvaluateFrom_RelationInverseDansUnDomaineSansRacine_EntiteDuDomaine()
        {
            ObjectDomain domaine = new ObjectDomain(null);
            domaine.AssemblyName = "Backend.Tests";
            domaine.MapFileName = "Backend.Tests#ObjetLivres.xml";
            Jointures jointures = new Jointures();

            // Auteur.ObjetLivre goes through the inverse relation. The evaluator sees it as a join
            // with alias ObjetLivre, and the relation's source is the Auteur role of ObjetLivre.
            domaine.ParsePath("ObjetAuteur Auteur where Auteur.ObjetLivre = ?").EvaluateFrom(jointures);

            Assert.Equal(new[] { "ObjetLivre:ObjetLivre.Auteur" }, jointures.Roles.ToArray());
        }

        [Theory]
        [InlineData("ObjetInconnu i", "entity info not found for type ObjetInconnu")]
        [InlineData("ObjetLivre l where Pages > 3", "Illegal use of unqualified name Pages: all names should be qualified")]
        [InlineData("select x.Titre from ObjetLivre l", "Unknown correlation x.Titre")]
        [InlineData("select l.Titre ObjetLivre l", "syntax error")]
        [InlineData("update ObjetLivre ObjetLivre.Pages = 1", "'Set' Expected")]
        public void Analyse_Erronee_Echoue(string pOql, string pMessage)
        {
            // Only the start of the message is compared.
            ParseException erreur = Assert.Throws<ParseException>(() => Analyser(pOql).Path);

            Assert.StartsWith(pMessage, erreur.Message);
        }
    }
}
