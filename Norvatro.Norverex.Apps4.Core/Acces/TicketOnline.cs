/*
 * Holds the data of one online ticket as two parallel sets of properties, with no logic of its
 * own. One set is label objects for telephone, editor, name, placement and first name, plus a
 * tariff object. The other set is the matching string values and an integer key. Every property is
 * a plain get/set over a private field, so nothing is validated or converted, and the two sets are
 * never kept in step by this class.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    /// <summary>
    /// Implements ITicketOnline on top of TicketBase; the finalizer and Dispose are both empty, so
    /// no resource is released here.
    /// </summary>
    public class TicketOnline : TicketBase, ITicketOnline
    {
        public TicketOnline()
        {
        }

        ~TicketOnline()
        {
        }

        /// <summary>
        /// Overrides the base Dispose with an empty body, so calling it neither releases nor clears
        /// any of the fields below.
        /// </summary>
        public override void Dispose()
        {
        }

        #region ITicketOnline Membres

        /// <summary>
        /// Label objects start as null and stay null until a caller assigns them, because the
        /// constructor sets nothing.
        /// </summary>
        ILabel _Telephone;
        public ILabel Telephone
        {
            get { return _Telephone; }
            set { _Telephone = value; }
        }
        ILabel _Editeur;
        public ILabel Editeur
        {
            get { return _Editeur; }
            set { _Editeur = value; }
        }
        ILabel _Nom;
        public ILabel Nom
        {
            get { return _Nom; }
            set { _Nom = value; }
        }
        ILabel _Placement;
        public ILabel Placement
        {
            get { return _Placement; }
            set { _Placement = value; }
        }
        ILabel _Prenom;
        public ILabel Prenom
        {
            get { return _Prenom; }
            set { _Prenom = value; }
        }
        ITarif _Tarif;
        public ITarif Tarif
        {
            get { return _Tarif; }
            set { _Tarif = value; }
        }

        #endregion

        #region ITicketOnline Membres

        /// <summary>
        /// The Valeur* strings carry the values for the labels above, but they are stored
        /// separately and setting one does not update its label.
        /// </summary>
        string _ValeurEditeur;
        public string ValeurEditeur
        {
            get
            {
                return _ValeurEditeur;
            }
            set
            {
                _ValeurEditeur = value;
            }
        }

        string _ValeurNom;
        public string ValeurNom
        {
            get
            {
                return _ValeurNom;
            }
            set
            {
                _ValeurNom = value;
            }
        }

        string _ValeurPlacement;
        public string ValeurPlacement
        {
            get
            {
                return _ValeurPlacement;
            }
            set
            {
                _ValeurPlacement = value;
            }
        }

        string _ValeurPrenom;
        public string ValeurPrenom
        {
            get
            {
                return _ValeurPrenom;
            }
            set
            {
                _ValeurPrenom = value;
            }
        }

        string _ValeurTelephone;
        public string ValeurTelephone
        {
            get
            {
                return _ValeurTelephone;
            }
            set
            {
                _ValeurTelephone = value;
            }
        }

        string _ValeurTarif;
        public string ValeurTarif
        {
            get
            {
                return _ValeurTarif;
            }
            set
            {
                _ValeurTarif = value;
            }
        }

        /// <summary>
        /// Integer key, which defaults to 0 until it is set.
        /// </summary>
        int _CleNorverex;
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

        #endregion
    }
}
