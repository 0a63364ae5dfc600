/*
 * Adds read-only RepresentationCaisse and Increment values and a string-returning
 * GetRepresentationCaisse to a ticket.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface ITicketOffline : ITicket, IIndexed, IComparable
    {
        String GetRepresentationCaisse();
        Int32 RepresentationCaisse { get; }
        Int32 Increment { get; }
    }
}
