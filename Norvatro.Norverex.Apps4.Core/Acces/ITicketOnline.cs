/*
 * Extends a ticket with Editeur, Nom, Placement, Prenom, Telephone and Tarif references, a
 * remaining compostage count and a key.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface ITicketOnline : ITicket, IIndexed, IComparable
    {
        ILabel Editeur { get; set; }
        ILabel Nom { get; set; }
        ILabel Placement { get; set; }
        ILabel Prenom { get; set; }
        ILabel Telephone { get; set; }
        ITarif Tarif { get; set; }
        /// <summary>
        /// Each string pairs with the same-named reference above; the contract does not tie the two
        /// together.
        /// </summary>
        String ValeurEditeur { get; set; }
        String ValeurNom { get; set; }
        String ValeurPlacement { get; set; }
        String ValeurPrenom { get; set; }
        String ValeurTelephone { get; set; }
        String ValeurTarif { get; set; }
        Int32 NbCompostageRestant { get; set; }
        Int32 CleNorverex { get; set; }
    }
}
