/*
 * Ties a cash-desk representation id string to its IRepresentation and to the offline tickets
 * recorded for it. IdRep is not stored; it is derived from that string on each read.
 */
using System.Collections.Generic;
using Norvatro.Norverex.Apps4.Core.Common;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class RepresantionCaisse : IRepresentationCaisse
    {
        private IRepresentation _Representation;
        private string _IdRepCaisse;
        /// <summary>
        /// Each instance starts with its own empty list; the setter can replace it entirely.
        /// </summary>
        private IList<ITicketOffline> _Tickets = new List<ITicketOffline>();

        public RepresantionCaisse(string pIdrepCaisse)
        {
            _IdRepCaisse = pIdrepCaisse;
        }

        #region IRepresentationCaisse Membres

        public IRepresentation Representation
        {
            get
            {
                return _Representation;
            }
            set
            {
                _Representation = value;
            }
        }

        public string IdRepCaisse
        {
            get
            {
                return _IdRepCaisse;
            }
            set
            {
                _IdRepCaisse = value;
            }
        }

        /// <summary>
        /// Recomputed on every read from the current IdRepCaisse through DumpHelper. Changing
        /// IdRepCaisse therefore changes IdRep at once, with no cached copy to go stale.
        /// </summary>
        public int IdRep
        {
            get
            {
                return DumpHelper.GetIdRepFromIdRepCaisse(_IdRepCaisse); ;
            }
        }

        public IList<ITicketOffline> Tickets
        {
            get
            {
                return _Tickets;
            }
            set
            {
                _Tickets = value;
            }
        }
        #endregion
    }
}
