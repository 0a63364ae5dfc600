/*
 * Pairs a representation with a string identifier, a read-only int IdRep and its offline tickets.
 */
using System.Collections.Generic;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface IRepresentationCaisse
    {
        IRepresentation Representation { get; set; }
        string IdRepCaisse { get; set; }
        int IdRep { get; }
        IList<ITicketOffline> Tickets { get; set; }
    }
}
