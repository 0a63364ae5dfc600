/*
 * Declares a representation as a label with start and end times, tariffs, indexed online tickets
 * and an access count.
 */
using System;
using System.Collections.Generic;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface IRepresentation : ILabel, IIndexed, IComparable
    {
        Int32 CleNorverex { get; set; }
        IHoriaire Debut { get; set; }
        IHoriaire Fin { get; set; }
        IList<ITarif> Tarifs { get; set; }
        IndexedList<ITicketOnline> TicketOnlines { get; set; }
        Int32 NombreAccesPossible { get; set; }
    }
}
