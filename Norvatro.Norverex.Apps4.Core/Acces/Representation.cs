/*
 * A session entry keyed by CleNorverex. It carries a label from LabelBase, a start and an end
 * IHoriaire, an access count, and its own tariff and online-ticket lists. The constructors differ
 * only in which of these they fill. The lists are created per instance and can be replaced whole
 * through their setters.
 */
using System.Collections.Generic;

namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class Representation : LabelBase, IRepresentation
    {
        #region membre prive
        private int _CleNorverex;
        private int _NombreAccesPossible;
        private IHoriaire _Debut;
        private IHoriaire _Fin;

        /// <summary>
        /// Each instance gets its own empty list, so a new Representation never exposes null here
        /// unless a setter assigns null.
        /// </summary>
        private IList<ITarif> _Tarifs = new List<ITarif>();
        /// <summary>
        /// Using IndexedList keeps online tickets that are already Contained from being added
        /// twice, and lets BuildIndex number them by position.
        /// </summary>
        private IndexedList<ITicketOnline> _TicketOnlines = new IndexedList<ITicketOnline>();
        #endregion membre prive

        /// <summary>
        /// Constructeur incomplet de représentation
        /// Pour reporting dans les log
        /// </summary>
        /// <param name="pCleDigictick"></param>
        /// <param name="pLibelle"></param>
        public Representation(int pCleDigictick, string pLibelle)
            : base(pLibelle)
        {
            // Only the key and label are set; Debut and Fin stay null and NombreAccesPossible
            // stays 0. Code that reads the schedule or the capacity must handle such a partial
            // instance.
            _CleNorverex = pCleDigictick;
        }

        public Representation(int pCleDigictick, string pLibelle, IHoriaire pDebut, IHoriaire pFin, int pNombreAccesPossible)
            : base(pLibelle)
        {
            _CleNorverex = pCleDigictick;
            _Debut = pDebut;
            _Fin = pFin;
            _NombreAccesPossible = pNombreAccesPossible;

        }

        /// <summary>
        /// Same as the five-argument form, except that NombreAccesPossible keeps its default of 0.
        /// </summary>
        public Representation(int pCleDigictick, string pLibelle, IHoriaire pDebut, IHoriaire pFin)
            : base(pLibelle)
        {
            _CleNorverex = pCleDigictick;
            _Debut = pDebut;
            _Fin = pFin;
        }

        #region IRepresentation Membres
        public int CleNorverex
        {
            get
            {
                return _CleNorverex;
            }
            set
            {
                _CleNorverex = value;
            }
        }

        public int NombreAccesPossible
        {
            get
            {
                return _NombreAccesPossible;
            }
            set
            {
                _NombreAccesPossible = value;
            }
        }

        public IHoriaire Debut
        {
            get
            {
                return _Debut;
            }
            set
            {
                _Debut = value;
            }
        }

        public IHoriaire Fin
        {
            get
            {
                return _Fin;
            }
            set
            {
                _Fin = value;
            }
        }

        public IList<ITarif> Tarifs
        {
            get
            {
                return _Tarifs;
            }
            set
            {
                _Tarifs = value;
            }
        }

        public IndexedList<ITicketOnline> TicketOnlines
        {
            get
            {
                return _TicketOnlines;
            }
            set
            {
                _TicketOnlines = value;
            }
        }

        #endregion IRepresentation Membres

        /// <summary>
        /// The output is the base ToString text, a space, then Valeur.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + " " + Valeur;
        }


    }
}
