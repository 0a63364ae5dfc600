/*
 * Declares a comparable, indexed string value with a Benched flag.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface ILabel : IIndexed, IComparable
    {
        string Valeur { get; set; }
        bool Benched { get; set; }
    }
}
