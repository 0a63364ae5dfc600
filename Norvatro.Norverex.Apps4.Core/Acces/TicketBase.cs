/*
 * State holder for a ticket: a barcode plus flags and counters for compostage, décompostage,
 * duplicata, notification and deletion. No rule links these members, so NbAccesEffectue may exceed
 * NbAccesAutorise and any flags may be set together. Instances compare and sort by CodeBarre, and
 * ToString builds on the base text that derived types extend further.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class TicketBase : IndexedBase, ITicket
    {
        private string _CodeBarre;
        private bool _Compostage;
        private bool _Compostagelocal;
        private bool _Decompostage;
        private bool _Duplicata;
        private int _NbAccesAutorise;
        private int _NbAccesEffectue;
        private bool _Notification;
        private bool _Supprimer;
        private string _ValeurAgent;
        private int _NbCompostageRestant;

        /// <summary>
        /// Every field starts at its default: CodeBarre and ValeurAgent are null, the counters are
        /// 0 and the flags are false.
        /// </summary>
        public TicketBase()
        {
        }

        /// <summary>
        /// The finalizer and Dispose are both empty; this class holds nothing of its own to
        /// release.
        /// </summary>
        ~TicketBase()
        { }

        public override void Dispose()
        { }


        public string CodeBarre
        {
            get
            {
                return _CodeBarre;
            }
            set
            {
                _CodeBarre = value;
            }
        }

        public bool Compostage
        {
            get
            {
                return _Compostage;
            }
            set
            {
                _Compostage = value;
            }
        }

        public bool Compostagelocal
        {
            get
            {
                return _Compostagelocal;
            }
            set
            {
                _Compostagelocal = value;
            }
        }

        public bool Decompostage
        {
            get
            {
                return _Decompostage;
            }
            set
            {
                _Decompostage = value;
            }
        }

        public bool Duplicata
        {
            get
            {
                return _Duplicata;
            }
            set
            {
                _Duplicata = value;
            }
        }

        public int NbAccesAutorise
        {
            get
            {
                return _NbAccesAutorise;
            }
            set
            {
                _NbAccesAutorise = value;
            }
        }

        public int NbAccesEffectue
        {
            get
            {
                return _NbAccesEffectue;
            }
            set
            {
                _NbAccesEffectue = value;
            }
        }

        public bool Notification
        {
            get
            {
                return _Notification;
            }
            set
            {
                _Notification = value;
            }
        }

        public bool Supprimer
        {
            get
            {
                return _Supprimer;
            }
            set
            {
                _Supprimer = value;
            }
        }

        public string ValeurAgent
        {
            get
            {
                return _ValeurAgent;
            }
            set
            {
                _ValeurAgent = value;
            }
        }

        public int NbCompostageRestant
        {
            get
            {
                return _NbCompostageRestant;
            }
            set
            {
                _NbCompostageRestant = value;
            }
        }

        #region IComparable Membres

        /// <summary>
        /// string.Compare with two strings is culture-sensitive. A null CodeBarre sorts before any
        /// non-null one, and two nulls compare equal. A non-ITicket obj throws
        /// InvalidCastException, and a null obj throws NullReferenceException on Ticket.CodeBarre.
        /// </summary>
        public int CompareTo(object obj)
        {
            ITicket Ticket = (ITicket)obj;
            return string.Compare(CodeBarre, Ticket.CodeBarre);
        }

        #endregion

        /// <summary>
        /// No separator is placed between the base text and "CodeBarre:".
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + "CodeBarre:" + CodeBarre;
        }
    }
}
