/*
 * Keeps one lazily built root Mivirio object domain and a table of child domains keyed by assembly
 * full name or by a given domain name. Loading a domain from an assembly registers it under the
 * root. It then walks that assembly's referenced assemblies and loads a domain for each one that
 * carries a matching embedded mapping resource, recursively, adding each as a reference of its
 * parent. Clearing resets the table and the root and clears Mivirio's own domain list.
 */
using System;
using System.Collections;
using System.Reflection;
using Mivirio.Object.Domain;
using Mivirio.Object.Relational;
using System.IO;
using log4net;
using log4net.Config;

namespace Norvatro
{
    /// <summary>
    /// Point d'accès à l'ObjectDomain de Mivirio.
    /// </summary>
    public class ObjectDomain
    {
        protected static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        static private Mivirio.Object.Domain.ObjectDomain current;
        private static Hashtable domains;

        static public Mivirio.Object.Domain.ObjectDomain Current 
        {
            get 
            {
                // The root is built on first read with no parent, an empty mapping resource and
                // itself as its own root domain.
                if (current == null)
                {
                    current = new Mivirio.Object.Domain.ObjectDomain(null);
                    current.Name = "Root";
                    current.AssemblyName = "Norvatro";
                    current.MapFileName = "Norvatro#Norvatro.EmptyMapping.xml";
                    current.RootDomain = current;
                }
                return current;
            }
        }

        public static Hashtable Domains 
        {
            get 
            {
                if(domains == null)
                    domains = new Hashtable();
                return domains;
            }
            set { domains = value; }
        }

        private ObjectDomain()
        {
        }
       
        public static void ClearObjectDomain() {
            domains = new Hashtable();
            // Nulling the root makes the next read of Current build a fresh one.
            current = null;
            Mivirio.Object.Domain.ObjectDomain.ClearDomains();
        }

        [Obsolete("Cette signature est obsolète, utiliser AddObjectDomain(Assembly assembly, string resourceName)")]
        public static Mivirio.Object.Domain.ObjectDomain AddObjectDomain(Assembly assembly, string resourceName, IDictionary extendedProperties)
        {
            return AddObjectDomain(assembly, resourceName);
        }

        /// <summary>
        /// Charge un ObjectDomain de Mivirio à partir d'une assembly
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static Mivirio.Object.Domain.ObjectDomain AddObjectDomain(Assembly assembly, string resourceName) {
            Mivirio.Object.Domain.ObjectDomain dom = null;
            // An assembly already in the table returns null, not its existing domain, so callers
            // needing it must look it up in Domains.
            if (!Domains.Contains(assembly.FullName)) {
                string assemblyName = assembly.GetName().Name;

                dom = new Mivirio.Object.Domain.ObjectDomain(Current);
                dom.AssemblyName = assemblyName;
                dom.Name = assemblyName;
                dom.MapFileName = assemblyName + "#" + resourceName;
                addDomain(dom, assembly.FullName);
                addDomainReferences(dom, assembly, resourceName);
            }
            return dom;
        }

        public static Mivirio.Object.Domain.ObjectDomain AddObjectDomain(string domainName, string fileName)
        {
            Mivirio.Object.Domain.ObjectDomain dom = new Mivirio.Object.Domain.ObjectDomain(Current);
            dom.AssemblyName = "";
            dom.MapFileName = fileName;
            dom.Name = domainName;
            addDomain(dom, domainName);
            return dom;
        }

        private static void addDomain(Mivirio.Object.Domain.ObjectDomain domain, string domainName)
        {
            log.Debug("Added Domain " + domainName);
            // Hashtable.Add throws on a duplicate key, so adding the same domain name twice
            // through the name and file overload fails here.
            Domains.Add(domainName, domain);
            current.References.Add(domain);
        }
        
        private static void addDomainReferences(Mivirio.Object.Domain.ObjectDomain parent, Assembly assembly, string resourceName)
        {
            foreach (AssemblyName name in assembly.GetReferencedAssemblies())
            {
                Assembly a = Assembly.Load(name);
                string casRessource = resourceName;
                string assemblyName = assembly.GetName().Name;
                
                // The resource name is rebased onto the referenced assembly: "App.Mapping.xml"
                // from assembly "App" becomes "Core.Mapping.xml" for reference "Core". Names not
                // starting with the assembly name are tried unchanged.
                if (casRessource.StartsWith(assemblyName))
                    casRessource = a.GetName().Name + casRessource.Substring(assemblyName.Length);

                // The key is the reference's full name, matching the assembly.FullName key that
                // AddObjectDomain stores.
                Mivirio.Object.Domain.ObjectDomain dom = Domains[name.FullName] as Mivirio.Object.Domain.ObjectDomain;
                if (dom == null)
                {
                    // The stream is only checked for existence. A referenced assembly without the
                    // resource gets no domain and is not walked further.
                    using (Stream stream = a.GetManifestResourceStream(casRessource))
                    {
                        if(stream != null)
                            dom = AddObjectDomain(a, casRessource);
                    }
                }

                if (dom != null) {
                    parent.References.Add(dom);
                }
            }
        }
    }
}
