/*
 * Two abstract entities in which each public virtual property only forwards to a protected
 * abstract member, so a subclass decides how values are stored. Salle exposes a writable name and
 * city plus read-only creation and change audit data. Spectacle holds a title, a seat count and
 * the Salle it plays in.
 */
using System;

namespace Exemple
{
    /// <summary>
    /// Salle de spectacle (table Salle), entité mappée par Spectacles.xml.
    /// </summary>
    public abstract class Salle
    {
        public virtual string Nom { get { return m_Nom; } set { m_Nom = value; } }
        public virtual string Ville { get { return m_Ville; } set { m_Ville = value; } }
        /// <summary>
        /// Audit values have getters only, so callers cannot set them through this class; their
        /// values come from the subclass.
        /// </summary>
        public virtual string CreePar { get { return m_CreePar; } }
        public virtual DateTime CreeLe { get { return m_CreeLe; } }
        public virtual string ModifiePar { get { return m_ModifiePar; } }
        public virtual DateTime ModifieLe { get { return m_ModifieLe; } }

        /// <summary>
        /// Each public property reads or writes through one of these members.
        /// </summary>
        protected abstract string m_Nom { get; set; }
        protected abstract string m_Ville { get; set; }
        protected abstract string m_CreePar { get; }
        protected abstract DateTime m_CreeLe { get; }
        protected abstract string m_ModifiePar { get; }
        protected abstract DateTime m_ModifieLe { get; }
    }

    /// <summary>
    /// Spectacle (table Spectacle), joué dans une salle.
    /// </summary>
    public abstract class Spectacle
    {
        public virtual string Titre { get { return m_Titre; } set { m_Titre = value; } }
        /// <summary>
        /// No range check here: zero or negative counts reach m_Places unchanged.
        /// </summary>
        public virtual int Places { get { return m_Places; } set { m_Places = value; } }
        /// <summary>
        /// Null is not rejected here; the setter passes it to m_Salle as given.
        /// </summary>
        public virtual Salle Salle { get { return m_Salle; } set { m_Salle = value; } }
        public virtual string ModifiePar { get { return m_ModifiePar; } }
        public virtual DateTime ModifieLe { get { return m_ModifieLe; } }

        protected abstract string m_Titre { get; set; }
        protected abstract int m_Places { get; set; }
        protected abstract Salle m_Salle { get; set; }
        protected abstract string m_ModifiePar { get; }
        protected abstract DateTime m_ModifieLe { get; }
    }
}
