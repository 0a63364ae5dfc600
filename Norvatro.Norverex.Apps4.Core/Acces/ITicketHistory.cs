/*
 * Extends a ticket with an agent label, a time and an offline flag.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface ITickectHistory : ITicket, IIndexed, IComparable
    {
        ILabel Agent { get; set; }
        IHoriaire Heure { get; set; }
        Boolean IsOffline { get; set; }
    }
}
