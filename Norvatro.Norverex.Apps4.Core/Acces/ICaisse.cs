/*
 * Declares a record with an ArrayList File, position fields and a flat list of offline tickets.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface ICaisse
    {
        Int32 Id { get; set; }
        Int32 FileId { get; set; }
        Int32 Offset { get; set; }
        Int32 Index { get; set; }
        ArrayList File { get; set; }
        IList<ITicketOffline> Tickets { get; set; }
        IList<Int32> RepresentationIds { get; set; }
        /// <summary>
        /// Groups offline tickets by an Int32 key.
        /// </summary>
        Dictionary<Int32, IList<ITicketOffline>> TicketsByRepresentation { get; set; }
    }
}
