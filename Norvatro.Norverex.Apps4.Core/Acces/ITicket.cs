/*
 * Declares the members shared by online, offline and history tickets: a barcode string, several
 * state flags, two access counts and an agent value.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface ITicket : IIndexed, IComparable
    {
        String CodeBarre { get; set; }
        Boolean Compostage { get; set; }
        Boolean Compostagelocal { get; set; }
        Boolean Decompostage { get; set; }
        Boolean Duplicata { get; set; }
        Int32 NbAccesAutorise { get; set; }
        Int32 NbAccesEffectue { get; set; }
        Boolean Notification { get; set; }
        Boolean Supprimer { get; set; }
        String ValeurAgent { get; set; }
    }
}
