/*
 * A ticket whose extra data are read from its barcode. Increment parses a fixed slice of
 * CodeBarre, and RepresentationCaisse caches the number that DumpHelper extracts from it.
 */
using Norvatro.Norverex.Apps4.Core.Common;




using System;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class TicketOffline : TicketBase, ITicketOffline
    {
        /// <summary>
        /// The value -1 marks "not yet computed" for the lazy getter below.
        /// </summary>
        private int _RepresentationCaisse = -1;

        #region constructeurs, destructeurs

        public TicketOffline()
        {
        }

        ~TicketOffline()
        { }

        public override void Dispose()
        { }
        #endregion constructeurs, destructeurs

        #region ITicketOffine Membres

        public int Increment
        {
            get
            {
                // Reads 6 characters starting at index 14, so CodeBarre needs at least 20
                // characters. For example, "000123" in that slice gives 123. A shorter string
                // throws ArgumentOutOfRangeException, and non-digits throw FormatException.
                return Convert.ToInt32(CodeBarre.Substring(14, 6));
            }
        }

        public int RepresentationCaisse
        {
            get
            {
                // Computed on first read. A null from DumpHelper leaves -1, so the next read tries
                // again. Once a value is cached, a later change to CodeBarre is no longer
                // reflected.
                if (_RepresentationCaisse == -1)
                {
                    string Valeur = GetRepresentationCaisse();
                    if (Valeur != null)
                    {
                        _RepresentationCaisse = Convert.ToInt32(Valeur);
                    }
                }
                return _RepresentationCaisse;
            }
        }

        public string GetRepresentationCaisse()
        {
            return DumpHelper.GetIdRepIdRepCaisseFromCodeBarre(CodeBarre);
        }
        #endregion ITicketOffine Membres
    }
}
