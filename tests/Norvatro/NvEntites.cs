using System;

namespace NvEntites
{
    /// <summary>
    /// Client (table NvClient), entité mappée par NvMapping.xml, avec les tampons d'audit.
    /// </summary>
    public abstract class NvClient
    {
        /// <summary>
        /// The public accessors go through the abstract members below. The audit properties have no
        /// setter, so callers can only read them.
        /// </summary>
        public virtual string Nom { get { return m_Nom; } set { m_Nom = value; } }
        public virtual string Ville { get { return m_Ville; } set { m_Ville = value; } }
        public virtual string CreePar { get { return m_CreePar; } }
        public virtual DateTime CreeLe { get { return m_CreeLe; } }
        public virtual string ModifiePar { get { return m_ModifiePar; } }
        public virtual DateTime ModifieLe { get { return m_ModifieLe; } }

        /// <summary>
        /// The class is abstract, so instances come from LocalStorage.Create, as in Nv.Client, and
        /// never from new.
        /// </summary>
        protected abstract string m_Nom { get; set; }
        protected abstract string m_Ville { get; set; }
        protected abstract string m_CreePar { get; }
        protected abstract DateTime m_CreeLe { get; }
        protected abstract string m_ModifiePar { get; }
        protected abstract DateTime m_ModifieLe { get; }
    }

    /// <summary>
    /// Historique (table NvHistorique), sur la base HistoriqueTable de Norvatro.
    /// </summary>
    public abstract class NvHistorique : Norvatro.HistoriqueTable
    {
    }

    /// <summary>
    /// Catalogue des classes (table NvTables), sur la base NorvatroTables de Norvatro.
    /// </summary>
    public abstract class NvTable : Norvatro.NorvatroTables
    {
    }

    /// <summary>
    /// Numéro (table NvNumero), clé donnée par AutoIncrementKeyFactory.
    /// </summary>
    public abstract class NvNumero
    {
        /// <summary>
        /// There is no key property. The key assigned on save is read back through ToString.
        /// </summary>
        public virtual string Libelle { get { return m_Libelle; } set { m_Libelle = value; } }

        protected abstract string m_Libelle { get; set; }
    }
}
