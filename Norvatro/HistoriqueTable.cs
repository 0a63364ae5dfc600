using System;

namespace Norvatro
{
    /// <summary>
    /// Read-only history record. Each public property returns the matching abstract protected
    /// getter, so subclasses supply every value.
    /// </summary>
    public abstract class HistoriqueTable
    {
        #region Properties

        /// <summary>
        /// Clé de l'enregistrement dans la table
        /// </summary>
        public virtual int Cle
        {
            get { return m_Cle; }
        }

        /// <summary>
        /// Action effectuée sur l'enregistrement
        /// </summary>
        public virtual HistoriqueTableActions Action
        {
            get { return m_Action; }
        }

        /// <summary>
        /// Nom de la table
        /// </summary>
        public virtual string NomTable
        {
            get { return m_NomTable; }
        }

        /// <summary>
        /// Utilisateur ayant fait la modification
        /// </summary>
        public virtual string ModifiePar
        {
            get { return m_ModifiePar; }
        }

        /// <summary>
        /// Date de la modification
        /// </summary>
        public virtual DateTime ModifieLe
        {
            get { return m_ModifieLe; }
        }

        #endregion

        /// <summary>
        /// Must use [CreateInstance] factory method because constructor is protected
        /// </summary>
        protected virtual void OnCreate(object[] args)
        {
            // Always throws here. Only a subclass that overrides OnCreate can be created through
            // it, and its override must not call this base method.
            throw new NotSupportedException("Cannot create instance of HistoriqueTable");
        }

        #region Abstractions

        /// <summary>
        /// Clé de l'enregistrement dans la table
        /// </summary>
        protected abstract int m_Cle { get; }
        /// <summary>
        /// Action effectuée sur l'enregistrement
        /// </summary>
        protected abstract HistoriqueTableActions m_Action { get; }
        /// <summary>
        /// Nom de la table
        /// </summary>
        protected abstract string m_NomTable { get; }
        /// <summary>
        /// Date de la modification
        /// </summary>
        protected abstract DateTime m_ModifieLe { get; }
        /// <summary>
        /// Utilisateur ayant fait la modification
        /// </summary>
        protected abstract string m_ModifiePar { get; }

        #endregion
    }
}
