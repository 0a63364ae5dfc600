using System;
using System.Collections;

namespace Norvatro.Acces.Objets
{
    /// <summary>
    /// Point de contrôle de la base des billets (table PointControle), mappé par Objets.xml.
    /// </summary>
    public abstract class PointControle
    {
        public virtual int Type { get { return m_Type; } }
        public virtual string AdresseIp { get { return m_AdresseIp; } }
        public virtual string Cote { get { return m_Cote; } }
        /// <summary>
        /// Flags are stored as short; any non-zero value counts as true.
        /// </summary>
        public virtual bool IsEntree { get { return m_IsEntree != 0; } }
        public virtual bool IsSortie { get { return m_IsSortie != 0; } }
        public virtual bool OuvertureUnique { get { return m_OuvertureUnique != 0; } }
        public virtual int SecondesParPersonne { get { return m_SecondesParPersonne; } }
        /// <summary>
        /// Free text owned by the device driver. Dilax keeps its saved state here.
        /// </summary>
        public virtual string Data { get { return m_Data; } set { m_Data = value; } }
        /// <summary>
        /// PointControleInfos adds passages to these counters and saves them.
        /// </summary>
        public virtual int NbEntrees { get { return m_NbEntrees; } set { m_NbEntrees = value; } }
        public virtual int NbSorties { get { return m_NbSorties; } set { m_NbSorties = value; } }
        /// <summary>Manifestations contrôlées à ce point (table PointControleManifestation).</summary>
        public virtual ICollection Manifestations { get { return m_Manifestations; } }

        /// <summary>
        /// Supplied by the mapping layer; the public members above only wrap them.
        /// </summary>
        protected abstract int m_Type { get; }
        protected abstract string m_AdresseIp { get; }
        protected abstract string m_Cote { get; }
        protected abstract short m_IsEntree { get; }
        protected abstract short m_IsSortie { get; }
        protected abstract short m_OuvertureUnique { get; }
        protected abstract int m_SecondesParPersonne { get; }
        protected abstract string m_Data { get; set; }
        protected abstract int m_NbEntrees { get; set; }
        protected abstract int m_NbSorties { get; set; }
        protected abstract ICollection m_Manifestations { get; }
    }

    /// <summary>
    /// Représentation (séance) : ouverte du début à la fin, un nombre d'accès par billet.
    /// </summary>
    public abstract class Representation
    {
        public virtual int IdManifestation { get { return m_IdManifestation; } }
        public virtual DateTime Debut { get { return m_Debut; } }
        public virtual DateTime Fin { get { return m_Fin; } }
        /// <summary>
        /// CanAccess compares this with the number of non-cancelled Acces for each barcode.
        /// </summary>
        public virtual int NbreAccesPossibles { get { return m_NbreAccesPossibles; } }

        protected abstract int m_IdManifestation { get; }
        protected abstract DateTime m_Debut { get; }
        protected abstract DateTime m_Fin { get; }
        protected abstract int m_NbreAccesPossibles { get; }
    }

    /// <summary>
    /// Billet (son code barre est son OID) ; un billet groupe ouvre pour les billets dont il est le CodeBarreGroupe.
    /// </summary>
    public abstract class Billet
    {
        public virtual Representation Representation { get { return m_Representation; } }
        public virtual bool Annule { get { return m_Annule != 0; } }
        /// <summary>
        /// Set on each place of a group. CanAccess looks up the places whose CodeBarreGroupe equals
        /// the scanned code.
        /// </summary>
        public virtual string CodeBarreGroupe { get { return m_CodeBarreGroupe; } }

        protected abstract Representation m_Representation { get; }
        protected abstract short m_Annule { get; }
        protected abstract string m_CodeBarreGroupe { get; }
    }

    /// <summary>
    /// Manifestation (son OID est son IdManifestation).
    /// </summary>
    public abstract class Manifestation
    {
    }

    /// <summary>
    /// Accès (passage) enregistré à un point de contrôle ; ModifieLe le porte dans le delta suivant des platines.
    /// </summary>
    public abstract class Acces
    {
        /// <summary>
        /// The point's OID, parsed as an int from PointControle.ToString() in CreateAcces.
        /// </summary>
        public virtual int ClePointControl { get { return m_ClePointControl; } set { m_ClePointControl = value; } }
        public virtual string CodeBarre { get { return m_CodeBarre; } set { m_CodeBarre = value; } }
        public virtual int CleNorverex { get { return m_CleNorverex; } set { m_CleNorverex = value; } }
        public virtual DateTime DateAcces { get { return m_DateAcces; } set { m_DateAcces = value; } }
        public virtual bool Annule { get { return m_Annule != 0; } set { m_Annule = (short)(value ? 1 : 0); } }
        /// <summary>
        /// CreateAcces sets this together with DateAcces.
        /// </summary>
        public virtual DateTime ModifieLe { get { return m_ModifieLe; } set { m_ModifieLe = value; } }

        protected abstract int m_ClePointControl { get; set; }
        protected abstract string m_CodeBarre { get; set; }
        protected abstract int m_CleNorverex { get; set; }
        protected abstract DateTime m_DateAcces { get; set; }
        protected abstract short m_Annule { get; set; }
        protected abstract DateTime m_ModifieLe { get; set; }
    }
}
