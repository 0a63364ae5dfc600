/*
 * A typed LabelBase for INom; the constructor forwards its string.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class Nom : LabelBase, INom
    {
        public Nom(string pValeur) : base(pValeur)
        { }
    }
}
