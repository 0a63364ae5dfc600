/*
 * Holds one DateTime and exposes it three ways: as the raw Heure, and as Date14 and Date3, which
 * DumpHelper derives from it on every read, so setting Heure changes both. CompareTo orders
 * instances by time.
 */
using Norvatro.Norverex.Apps4.Core.Common;




namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class HoriaireBase : IndexedBase,  IHoriaire
    {
        private System.DateTime _Heure;


        public HoriaireBase(System.DateTime pDate)
        {
            _Heure = pDate;
        }

        ~HoriaireBase()
        { }
		
		public override void Dispose()
        {  }

        public string Date14
        {
            get
            {
                return DumpHelper.GetDate14(_Heure);
            }
        }

        public byte[] Date3
        {
            get
            {

                return DumpHelper.GetDate3(_Heure);
            }
        }

        #region IHoraire Membres

        public System.DateTime Heure { get { return _Heure; } set { _Heure = value; } }
        #endregion
        #region IComparable Membres

        /// <summary>
        /// Casts obj to IHoriaire, so a non-IHoriaire argument throws InvalidCastException and a
        /// null one throws NullReferenceException on Hor.Heure; otherwise earlier times sort first.
        /// </summary>
        public int CompareTo(object obj)
        {
            IHoriaire Hor = (IHoriaire)obj;
            return Heure.CompareTo(Hor.Heure);
        }

        #endregion
    }
}
