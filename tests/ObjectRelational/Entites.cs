/*
 * Abstract entity classes whose properties have no bodies; MappingTests obtains concrete instances
 * from a storage's Create method. OrVoiture and OrVelo derive from OrVehicule, so a query or Find
 * on the base class can return either subtype. The Sql* types let a value be unset, which the
 * tests check through IsNull.
 */
using System.Collections;
using System.Data.SqlTypes;

namespace Backend.Tests.ObjectRelational
{
    /// <summary>Entités mappées par ObjetRelationnel.xml (tables Or* de ObjetRelationnel.sql).</summary>
    public abstract class OrClient
    {
        public abstract string Nom { get; set; }
        /// <summary>
        /// Until a value is stored, Solde stays IsNull rather than 0.
        /// </summary>
        public abstract SqlDecimal Solde { get; set; }
        /// <summary>
        /// Has a getter only, so its value comes from the database; a re-read client shows
        /// "NOUVEAU".
        /// </summary>
        public abstract string Code { get; }
        public abstract string Numero { get; set; }
        public abstract byte[] Photo { get; set; }
        public abstract SqlGuid Jeton { get; set; }
        public abstract IList Commandes { get; }
        public abstract IList Etiquettes { get; }
        /// <summary>
        /// A single reference that is stored through a link table, OrClientFavori.
        /// </summary>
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
        /// <summary>Rôles inverses en lecture seule (OrInverseEnLecture) : des requêtes les suivent, ils n'ont pas d'écrivain.</summary>
        public abstract IList Clients { get; }
        public abstract IList Fans { get; }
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

    /// <summary>Clé composée (Annee, Numero).</summary>
    public abstract class OrEdition
    {
        public abstract string Libelle { get; set; }
    }
}
