/*
 * Tests loading object domains from an assembly resource and from a file after all domains have
 * been cleared. Clearing changes static state used by every other test, so the constructor saves
 * the Norvatro current domain, the Domains table and the private Mivirio registry, and Dispose
 * puts them back before resetting the root context.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using Norvatro;
using NvEntites;
using Xunit;

namespace Backend.Tests.Norvatro
{
    /// <summary>
    /// Norvatro.ObjectDomain : domaines tirés d'une ressource d'assembly ou d'un fichier, effacés puis rendus aux autres tests.
    /// </summary>
    public class ObjectDomainTests : IDisposable
    {
        /// <summary>
        /// Both fields are private statics reached by reflection, since they have no public setter.
        /// </summary>
        private static readonly FieldInfo _Courant = typeof(ObjectDomain).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo _Registre = typeof(Mivirio.Object.Domain.ObjectDomain).GetField("domains", BindingFlags.NonPublic | BindingFlags.Static);
        private readonly object _RacineAvant;
        private readonly Hashtable _DomainesAvant;
        private readonly DictionaryEntry[] _RegistreAvant;

        /// <summary>
        /// Retient l'état global des domaines (racine Norvatro, Domains, registre de Mivirio), que Dispose remet.
        /// </summary>
        public ObjectDomainTests()
        {
            Nv.Initialiser();
            _RacineAvant = _Courant.GetValue(null);
            _DomainesAvant = ObjectDomain.Domains;
            // The entries are copied into an array because Dispose clears the same dictionary
            // before refilling it.
            _RegistreAvant = ((IDictionary)_Registre.GetValue(null)).Cast<DictionaryEntry>().ToArray();
        }

        public void Dispose()
        {
            _Courant.SetValue(null, _RacineAvant);
            ObjectDomain.Domains = _DomainesAvant;
            // The existing registry object is refilled rather than replaced, so any code still
            // holding it sees the restored entries.
            IDictionary registre = (IDictionary)_Registre.GetValue(null);
            registre.Clear();
            foreach (DictionaryEntry entree in _RegistreAvant)
            {
                registre[entree.Key] = entree.Value;
            }
            ObjectContext.ResetRootContext();
        }

        [Fact]
        public void AjouterDepuisRessourceEtFichier_ApresEffacement()
        {
            // The resource is copied to a temporary file because this overload of AddObjectDomain
            // takes a path.
            string fichier = Path.Combine(Path.GetTempPath(), "NvFichier.xml");
            using (Stream ressource = typeof(Nv).Assembly.GetManifestResourceStream("NvFichier.xml"))
            using (FileStream copie = File.Create(fichier))
            {
                ressource.CopyTo(copie);
            }

            // After clearing, no domain is registered and NvClient has no mapping.
            ObjectDomain.ClearObjectDomain();
            Assert.Empty(ObjectDomain.Domains);
            Assert.Null(ObjectDomain.Current.EntityInfos[typeof(NvClient)]);

            Mivirio.Object.Domain.ObjectDomain domaine = ObjectDomain.AddObjectDomain(typeof(NvClient).Assembly, "NvMapping.xml");
            Mivirio.Object.Domain.ObjectDomain domaineFichier = ObjectDomain.AddObjectDomain("NvFichier", fichier);
            // A domain from an assembly is keyed by the assembly's full name, one from a file by
            // the name passed in.
            Assert.Same(domaine, ObjectDomain.Domains[typeof(NvClient).Assembly.FullName]);
            Assert.Same(domaineFichier, ObjectDomain.Domains["NvFichier"]);
            Assert.Same(domaine, ObjectDomain.Current.EntityInfos[typeof(NvClient)].Domain);

            ObjectContext.ResetRootContext();
            // The NvNote class is not referenced at compile time, so its type name and Texte
            // property are checked by reflection.
            object note = ObjectContext.Current.Collect("NvNote n").Cast<object>().Single();
            Assert.Equal("NvGenere.NvNote", note.GetType().FullName);
            Assert.Equal("Note du fichier", note.GetType().GetProperty("Texte").GetValue(note));
            Assert.Same(note, ObjectContext.Current.Find(note.ToString()));
        }
    }
}
