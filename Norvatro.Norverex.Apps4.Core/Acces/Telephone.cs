/*
 * A typed LabelBase for ITelephone; the constructor forwards its string.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class Telephone : LabelBase, ITelephone
    {
        public Telephone(string pValeur)
            : base(pValeur)
        { }
    }
}
