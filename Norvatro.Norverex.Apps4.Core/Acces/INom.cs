/*
 * Declares INom as an ILabel that adds no members of its own.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public interface INom : ILabel
    {
    }
}
