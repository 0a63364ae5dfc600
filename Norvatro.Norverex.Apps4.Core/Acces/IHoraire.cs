/*
 * Declares a time value exposed as DateTime, string and byte-array forms.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface IHoriaire : IIndexed, IComparable
    {
        string Date14 { get; }
        byte[] Date3 { get; }
        DateTime Heure { get; set; }
    }
}
