/*
 * A typed LabelBase for IPrenom; the constructor forwards its string.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class Prenom : LabelBase, IPrenom
    {
        public Prenom(string pValeur) : base(pValeur)
        { }
    }
}
