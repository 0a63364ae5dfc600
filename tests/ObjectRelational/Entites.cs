using System.Collections;
using System.Data.SqlTypes;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>Entités mappées par ObjetRelationnel.xml (tables Or* de ObjetRelationnel.sql).</summary>
    public abstract class OrClient
    {
        public abstract string Nom { get; set; }
        public abstract SqlDecimal Solde { get; set; }
        public abstract string Code { get; }
        public abstract string Numero { get; set; }
        public abstract IList Commandes { get; }
        public abstract IList Etiquettes { get; }
        public abstract OrEtiquette Favori { get; set; }
    }

    public abstract class OrCommande
    {
        public abstract string Numero { get; set; }
        public abstract double Montant { get; set; }
        public abstract OrClient Client { get; set; }
    }

    public abstract class OrEtiquette
    {
        public abstract string Libelle { get; set; }
    }

    public abstract class OrVehicule
    {
        public abstract string Marque { get; set; }
    }

    public abstract class OrVoiture : OrVehicule
    {
        public abstract int Portes { get; set; }
    }

    public abstract class OrVelo : OrVehicule
    {
        public abstract bool Electrique { get; set; }
    }

    public abstract class OrCompteur
    {
        public abstract string Libelle { get; set; }
    }
}
