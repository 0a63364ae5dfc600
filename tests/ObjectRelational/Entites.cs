using System.Collections;
using System.Data.SqlTypes;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>
    /// Entités mappées par ObjetRelationnel.xml (tables Or* de ObjetRelationnel.sql).
    /// </summary>
    public abstract class OrClient
    {
        public virtual string Nom { get { return m_Nom; } set { m_Nom = value; } }
        public virtual SqlDecimal Solde { get { return m_Solde; } set { m_Solde = value; } }
        public virtual bool Actif { get { return m_Actif; } set { m_Actif = value; } }
        public virtual SqlDateTime Naissance { get { return m_Naissance; } set { m_Naissance = value; } }
        public virtual SqlInt32 Points { get { return m_Points; } set { m_Points = value; } }
        public virtual string Code { get { return m_Code; } }
        public virtual IList Commandes { get { return m_Commandes; } }
        public virtual IList Etiquettes { get { return m_Etiquettes; } }
        public virtual OrEtiquette Favori { get { return m_Favori; } set { m_Favori = value; } }

        protected abstract string m_Nom { get; set; }
        protected abstract SqlDecimal m_Solde { get; set; }
        protected abstract bool m_Actif { get; set; }
        protected abstract SqlDateTime m_Naissance { get; set; }
        protected abstract SqlInt32 m_Points { get; set; }
        protected abstract string m_Code { get; }
        protected abstract IList m_Commandes { get; }
        protected abstract IList m_Etiquettes { get; }
        protected abstract OrEtiquette m_Favori { get; set; }
    }

    public abstract class OrCommande
    {
        public virtual string Numero { get { return m_Numero; } set { m_Numero = value; } }
        public virtual double Montant { get { return m_Montant; } set { m_Montant = value; } }
        public virtual OrClient Client { get { return m_Client; } set { m_Client = value; } }

        protected abstract string m_Numero { get; set; }
        protected abstract double m_Montant { get; set; }
        protected abstract OrClient m_Client { get; set; }
    }

    public abstract class OrEtiquette
    {
        public virtual string Libelle { get { return m_Libelle; } set { m_Libelle = value; } }

        protected abstract string m_Libelle { get; set; }
    }

    public abstract class OrVehicule
    {
        public virtual string Marque { get { return m_Marque; } set { m_Marque = value; } }

        protected abstract string m_Marque { get; set; }
    }

    public abstract class OrVoiture : OrVehicule
    {
        public virtual int Portes { get { return m_Portes; } set { m_Portes = value; } }

        protected abstract int m_Portes { get; set; }
    }

    public abstract class OrVelo : OrVehicule
    {
        public virtual bool Electrique { get { return m_Electrique; } set { m_Electrique = value; } }

        protected abstract bool m_Electrique { get; set; }
    }

    public abstract class OrCompteur
    {
        public virtual string Libelle { get { return m_Libelle; } set { m_Libelle = value; } }

        protected abstract string m_Libelle { get; set; }
    }
}
