namespace Norvatro.Norverex.Apps4.Core.Acces
{
    /// <summary>
    /// The text is held by LabelBase. This type only adds ITarif.
    /// </summary>
    public class Tarif : LabelBase, ITarif
    {
        /// <summary>
        /// Constructeur de tarif
        /// </summary>
        /// <param name="pValeur"></param>
        public Tarif(string pValeur) : base(pValeur)
        { }
    }
}
