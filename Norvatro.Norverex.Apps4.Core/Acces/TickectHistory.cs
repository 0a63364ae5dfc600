/*
 * A history entry for a ticket. It extends TicketBase with the agent label, the time as an
 * IHoriaire, and whether the event was offline.
 */
using Norvatro.Norverex.Apps4.Core.Common;





namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class TickectHistory : TicketBase, ITickectHistory
    {
        private ILabel _Agent;
        private IHoriaire _Heure;
        private bool _IsOffline;

        #region ITickectHistory Membres

        public ILabel Agent
        {
            get
            {
                return _Agent;
            }
            set
            {
                _Agent = value;
            }
        }

        public IHoriaire Heure
        {
            get
            {
                return _Heure;
            }
            set
            {
                _Heure = value;
            }
        }
        #endregion ITickectHistory Membres

        #region IOffline Membres

        public bool IsOffline
        {
            get
            {
                return _IsOffline;
            }
            set
            {
                _IsOffline = value;
            }
        }

        #endregion

        /// <summary>
        /// Agent and Heure must both be set before this is called, because their members are read
        /// without null checks. The output is the base text, then "Agent:", the agent Valeur and
        /// the time.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + "Agent:" + Agent.Valeur + " Date :" + Heure.Heure.ToString();
        }
    }
}
