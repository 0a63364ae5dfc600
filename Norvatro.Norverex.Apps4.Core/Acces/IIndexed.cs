/*
 * Declares index, indexed flag and offset inherited by label, time and ticket contracts.
 */
using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface IIndexed
    {
        Int32 Index { get; set; }
        Boolean IsIndexed { get; set; }
        Int32 Offset { get; set; }
    }
}
