/*
 * Holds the per-session settings parsed from a query-string dictionary, plus the sync state
 * carried between requests. The dictionary constructor runs Configure once. UpdateConfiguration
 * then applies later requests, re-reading only the page, mode, id, barcode, date, delta and list
 * keys. FlushNeeded, Reset and UpdateMinMaxDate work on the séance oid lists, SendingDeltaDate and
 * the MinDate/MaxDate window, which the caller advances with each server date. Assigning a
 * compostage, décompostage or notification list raises its Do flag, and UpdateConfiguration clears
 * that flag when the same list arrives again.
 */
#region Using Directives
using System.Collections.Generic;

using Common;

using Norvatro.Norverex.Apps4.Core.Acces;




#endregion

/*
 Nom Fichier : CypherConfiguration.cs

 Description : Contient tous les éléments de configuration utilisés entre les différents module de Cypher (Core et UI)
 ---------------------------------------------------------------------------- */
namespace Norvatro.Norverex.Apps4.Core.Common
{
    public class CypherConfiguration
    {
        //section travaillée par le web service
        private int _clePointControl = -1;
        private int _cleDigitcick;
        private PAGES_NORVEREX_ENUM _currentPage = PAGES_NORVEREX_ENUM.P13;
        private string _oidManifestation;
        /// <summary>
        /// Only the parameterless constructor keeps this default. Configure and UpdateConfiguration
        /// both set Delta to "1" when the dt key is absent or empty.
        /// </summary>
        private string _delta = "1478";
        /// <summary>
        /// Id and SessionID each start as a fresh random GUID string per instance; only Id is
        /// overwritten, by the se key.
        /// </summary>
        public string _Id = System.Guid.NewGuid().ToString();
        private string _ip;
        private string _deltaDate;
        private string _sendingDeltaDate = string.Empty;
        /// <summary>
        /// The date window starts at one year before construction and ends at construction time;
        /// UpdateMinMaxDate moves it afterwards.
        /// </summary>
        private System.DateTime _previousMinDate = System.DateTime.Now.AddYears(-1);
        private System.DateTime _minDate = System.DateTime.Now.AddYears(-1);
        private System.DateTime _maxDate = System.DateTime.Now;
        /// <summary>
        /// A static floor that UpdateMinMaxDate assigns to PreviousMinDate. It is parsed once, with
        /// the current culture, when the type is initialized.
        /// </summary>
        public static System.DateTime MinDateTime = System.DateTime.Parse("01/01/1900 00:00:00");
        private int _minCle;
        private int _maxCle;
        private bool _usePhone;
        private bool _useListing;
        private string _sessionID = System.Guid.NewGuid().ToString();
        /// <summary>
        /// ListeSeancesOids and PreviousSeancesOids start as two distinct empty lists. See the
        /// ListeSeancesOids setter for when they become one object.
        /// </summary>
        private List<string> _ListeSeancesOids = new List<string>();
        private List<string> _ListeIdRepIdCaisse = new List<string>();
        private List<string> _PreviousSeancesOids = new List<string>();
        private Ticket_Of_Day _TypeDeTelechargement;
        /// <summary>
        /// These lists start as null, so the first non-null list received under cl, dl or nl counts
        /// as a change and goes through its setter.
        /// </summary>
        private string _ListeCompostage = null;		
		private string _ListeDecompostage = null;
        private string _ListeNotification = null;
        /// <summary>
        /// The Do flags start true, so each action stays requested until UpdateConfiguration sees
        /// an unchanged list.
        /// </summary>
        private bool _DoComposatage = true;
        private bool _DoDeComposatage = true;
        private bool _DoNotifiaction = true;
        private Level_Of_Name_Detail _LevelOfNameDetail;
        private Level_Of_Update_Detail _LevelOfUpdateDetail;
        private Level_Of_Place_Detail _LevelOfPlaceDetail;
        private bool _Full = false;

        public int ClePointControl { get { return _clePointControl; } set { _clePointControl = value; } }
        public int CleNorverex { get { return _cleDigitcick; } set { _cleDigitcick = value; } }
        public string OidManifestation { get { return _oidManifestation; } set { _oidManifestation = value; } }
        public PAGES_NORVEREX_ENUM CurrentPage { get { return _currentPage; } set { _currentPage = value; } }
        public string Ip { get { return _ip; } set { _ip = value; } }
        public string Delta { get { return _delta; } set { _delta = value; } }
        public string DeltaDate { get { return _deltaDate; } set { _deltaDate = value; } }
        public string Id { get { return _Id; } set { _Id = value; } }
        public string SendingDeltaDate { get { return _sendingDeltaDate; } set { _sendingDeltaDate = value; } }
        public System.DateTime PreviousMinDate { get { return _previousMinDate; } set { _previousMinDate = value; } }
        public System.DateTime MinDate { get { return _minDate; } set { _minDate = value; } }
        public System.DateTime MaxDate { get { return _maxDate; } set { _maxDate = value; } }
        public int MinCle { get { return _minCle; } set { _minCle = value; } }
        public int MaxCle { get { return _maxCle; } set { _maxCle = value; } }

        // return false : la doc suivant stipule que l'information de numero de tph n'est plus traiter
        public bool UsePhone { get { return false; } set { _usePhone = value; } }
        public bool UseListing { get { return _useListing; } set { _useListing = value; } }
        /// <summary>
        /// Name detail drives two switches: any level except IGNORE enables names, and only
        /// DOWLOAND also enables first names.
        /// </summary>
        public bool UseName { get { return LevelOfNameDetail != Level_Of_Name_Detail.IGNORE; } }
        
        public bool UseFirstName { get { return LevelOfNameDetail == Level_Of_Name_Detail.DOWLOAND; } }
        public bool UsePlacement { get { return LevelOfPlaceDetail == Level_Of_Place_Detail.DOWLOAND; } }
        public string SessionID { get { return _sessionID; } set { _sessionID = value; } }
        public Ticket_Of_Day TypeDeTelechargement { get { return _TypeDeTelechargement; } set { _TypeDeTelechargement = value; } }
        /// <summary>
        /// At most one of these two is true. Both are false for NONE or for any other
        /// TypeDeTelechargement value.
        /// </summary>
        public bool BilletDuJour { get { return TypeDeTelechargement == Ticket_Of_Day.TICKETS; } }
        public bool RepresentationDuJour { get { return TypeDeTelechargement == Ticket_Of_Day.EVENTS; } }
        
        public List<string> ListeSeancesOids
        {
            get { return _ListeSeancesOids; }
            // The first list assigned while PreviousSeancesOids is empty is stored in both
            // properties as the same object. Until one of them is reassigned, changes made through
            // either one show in both, and FlushNeeded passes that single list to ListEquals
            // twice.
            set
            {
                _ListeSeancesOids = value;
                if (_PreviousSeancesOids.Count == 0)
                {
                    _PreviousSeancesOids = value;
                }
            }
        }

        public List<string> ListeIdRepIdCaisse
        {
            get { return _ListeIdRepIdCaisse; }
            set
            {
                _ListeIdRepIdCaisse = value;
            }
        }

        public List<string> PreviousSeancesOids { get { return _PreviousSeancesOids; } set { _PreviousSeancesOids = value; } }
        /// <summary>
        /// Every assignment raises the matching Do flag, even one that repeats the current value.
        /// UpdateConfiguration therefore only calls these setters on a changed list, and clears the
        /// flag directly otherwise.
        /// </summary>
        public string ListeCompostage { get { return _ListeCompostage; } set { _ListeCompostage = value;_DoComposatage=true; } }
        public string ListeDecompostage { get { return _ListeDecompostage; } set { _ListeDecompostage = value;_DoDeComposatage=true; } }
        public string ListeNotification { get { return _ListeNotification; } set { _ListeNotification = value;_DoNotifiaction=true; } }
        public bool DoComposatage {  get { return _DoComposatage; } }
        public bool DoDeComposatage { get { return _DoDeComposatage; } }
        public bool DoNotifiaction { get { return _DoNotifiaction; } }
        
        /// <summary>
        /// These initial values remain until UpdateConfiguration sees the cb or da key. That key
        /// replaces them even when its value is an empty string.
        /// </summary>
        private string _CodeBarre = "CODEBARRE";
        private string _Date = "DateCODEBARRE";

        public string CodeBarre { get { return _CodeBarre; } set { _CodeBarre = value; } }
        public string Date { get { return _Date; } set { _Date = value; } }

        public Level_Of_Name_Detail LevelOfNameDetail { get { return _LevelOfNameDetail; } set { _LevelOfNameDetail = value; } }
        public Level_Of_Update_Detail LevelOfUpdateDetail { get { return _LevelOfUpdateDetail; } set { _LevelOfUpdateDetail = value; } }
        public Level_Of_Place_Detail LevelOfPlaceDetail { get { return _LevelOfPlaceDetail; } set { _LevelOfPlaceDetail = value; } }
        
        public bool Full { get { return _Full; } set { _Full = value; } }

        //constructeur
        public CypherConfiguration()
        {
            //setting default config
        }

        //interprète le querystring suivant la version
        public CypherConfiguration(Dictionary<string, string> pQueryParameters)
        {
            Configure(pQueryParameters);
        }
        /// <summary>
        /// Order matters here: pa is read before id, because the id switch below depends on
        /// CurrentPage. Every key is tested with ContainsKey before it is indexed, so absent keys
        /// leave the field defaults in place.
        /// </summary>
        private void Configure(Dictionary<string, string> QueryParameters)
        {
            //obligatoire
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_se) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_se]))
            {
                Id = System.Convert.ToString(QueryParameters[NorverexConstant.Norverex_QueryParams_se]);
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_ph) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_ph]))
            {
                // The text is converted to an integer, then to a boolean: "0" gives false, any
                // other integer such as "2" gives true, and non-numeric text throws
                // FormatException.
                UsePhone = System.Convert.ToBoolean(System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_ph]));
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_li) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_li]))
            {
                UseListing = System.Convert.ToBoolean(System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_li]));
            }

            // The enum keys share one pattern. The text is converted before Enum.IsDefined runs,
            // so a non-numeric value throws FormatException, while a number with no matching
            // member is skipped and the previous level is kept.
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_pl) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_pl]) &&
                System.Enum.IsDefined(typeof(Level_Of_Place_Detail), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_pl])))
            {
                LevelOfPlaceDetail = (Level_Of_Place_Detail)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_pl]);
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_na) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_na]) &&
                System.Enum.IsDefined(typeof(Level_Of_Name_Detail), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_na])))
            {
                LevelOfNameDetail = (Level_Of_Name_Detail)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_na]);
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_hi) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_hi]) &&
                System.Enum.IsDefined(typeof(Level_Of_Update_Detail), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_hi])))
            {
                LevelOfUpdateDetail = (Level_Of_Update_Detail)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_hi]);
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_jo) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_jo]) &&
                System.Enum.IsDefined(typeof(Ticket_Of_Day), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_jo])))
            {
                TypeDeTelechargement = (Ticket_Of_Day)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_jo]);
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_pa) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_pa]) &&
                System.Enum.IsDefined(typeof(PAGES_NORVEREX_ENUM), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_pa])))
            {
                CurrentPage = (PAGES_NORVEREX_ENUM)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_pa]);

            }

            //full mode
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_ba) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_ba]))
            {
                Full = System.Convert.ToBoolean(System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_ba]));
            }
            else
            {
                // When ba is absent or empty, Full is reset to false rather than keeping its
                // previous value.
                Full = false;
            }


            //optionel
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_id) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_id]))
            {
                // Here only P51 and P53 use id, parsing it as the integer CleNorverex; on those
                // pages a non-numeric id throws FormatException. Every other page ignores id.
                switch (CurrentPage)
                {
                    case PAGES_NORVEREX_ENUM.P51:
                    case PAGES_NORVEREX_ENUM.P53:
                        CleNorverex = System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_id]);
                        break;
                }
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_da) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_da]))
            {
                // DeltaDate changes only for a non-empty da value.
                DeltaDate = QueryParameters[NorverexConstant.Norverex_QueryParams_da];
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_dt) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_dt]))
            {
                Delta = QueryParameters[NorverexConstant.Norverex_QueryParams_dt];
            }
            else
            {
                // An absent or empty dt resets Delta to "1", which replaces the field default.
                Delta = "1";
            }

        }

        /// <summary>
        /// Applies a follow-up request on top of the existing state. The ph, li, pl, na and hi keys
        /// are not read here, so those settings persist from construction. Both pa and jo are
        /// parsed before id, because the id branch depends on CurrentPage and on the day mode.
        /// </summary>
        public void UpdateConfiguration(Dictionary<string, string> QueryParameters)
        {
            //obligatoire
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_se) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_se]))
            {
                Id = System.Convert.ToString(QueryParameters[NorverexConstant.Norverex_QueryParams_se]);
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_pa) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_pa]) &&
                System.Enum.IsDefined(typeof(PAGES_NORVEREX_ENUM), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_pa])))
            {
                CurrentPage = (PAGES_NORVEREX_ENUM)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_pa]);
            }

            //full mode
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_ba) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_ba]))
            {
                Full = System.Convert.ToBoolean(System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_ba]));
            }
            else
            {
                Full = false;
            }

            // The day mode is reset to NONE first, so a request without a valid jo clears the
            // previous mode; Configure, by contrast, keeps the prior value.
            TypeDeTelechargement = Ticket_Of_Day.NONE;
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_jo) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_jo]) &&
                System.Enum.IsDefined(typeof(Ticket_Of_Day), System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_jo])))
            {
                TypeDeTelechargement = (Ticket_Of_Day)System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_jo]);
            }

            //optionel
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_id) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_id]))
            {
                // For P41 the id is a manifestation oid; for P51 and P53 its meaning depends on
                // the day mode; P52 and any other page ignore it.
                switch (CurrentPage)
                {
                    case PAGES_NORVEREX_ENUM.P41:
                        OidManifestation = QueryParameters[NorverexConstant.Norverex_QueryParams_id];//id manifestation
                        break;
                    case PAGES_NORVEREX_ENUM.P51:
                    case PAGES_NORVEREX_ENUM.P53:
                        // In day mode the id is stored as a manifestation oid string; otherwise it
                        // must parse as an integer key.
                        if (BilletDuJour || RepresentationDuJour)
                        {
                             OidManifestation = QueryParameters[NorverexConstant.Norverex_QueryParams_id];//id manifestation
                        }
                        else 
                        {
                             CleNorverex = System.Convert.ToInt32(QueryParameters[NorverexConstant.Norverex_QueryParams_id]);
                        }
                        break;
                    case PAGES_NORVEREX_ENUM.P52:
                        //Rien pour les billets à venir
                        break;
                }

            }

            // The barcode is taken as-is whenever the key exists, even when empty. Date follows
            // the same rule, while DeltaDate below needs a non-empty value, so an empty da sets
            // Date to "" and leaves DeltaDate unchanged.
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_cb))
            {
                CodeBarre = QueryParameters[NorverexConstant.Norverex_QueryParams_cb];
            }
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_da))
                Date = QueryParameters[NorverexConstant.Norverex_QueryParams_da];

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_da) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_da]))
            {
                DeltaDate = QueryParameters[NorverexConstant.Norverex_QueryParams_da];
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_dt) &&
                !string.IsNullOrEmpty(QueryParameters[NorverexConstant.Norverex_QueryParams_dt]))
            {
                Delta = QueryParameters[NorverexConstant.Norverex_QueryParams_dt];
            }
            else
            {
                Delta = "1";
            }

            // Change detection: a different list goes through the setter and raises DoComposatage,
            // while an identical one clears the flag. An absent key leaves the flag as it was. For
            // example, the same cl value sent on two calls gives true, then false.
            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_cl))
            {
                if (!QueryParameters[NorverexConstant.Norverex_QueryParams_cl].Equals(ListeCompostage))
                {
                    ListeCompostage = QueryParameters[NorverexConstant.Norverex_QueryParams_cl];
                }
                else
                    _DoComposatage = false;
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_dl))
            {
                if (!QueryParameters[NorverexConstant.Norverex_QueryParams_dl].Equals(ListeDecompostage))
                {
                    ListeDecompostage = QueryParameters[NorverexConstant.Norverex_QueryParams_dl];
                }
                else
                    _DoDeComposatage = false;
            }

            if (QueryParameters.ContainsKey(NorverexConstant.Norverex_QueryParams_nl))
            {
                // The static string.Equals used here treats a null value and a null current list
                // as equal.
                if (!string.Equals(QueryParameters[NorverexConstant.Norverex_QueryParams_nl], ListeNotification))
                {
                    ListeNotification = QueryParameters[NorverexConstant.Norverex_QueryParams_nl];
                }
                else
                    _DoNotifiaction = false;
            }
        }

        /// <summary>
        /// Returns true while nothing has been sent, that is, while SendingDeltaDate is empty.
        /// After that, it returns true only when DumpHelper.ListEquals does not report the previous
        /// and current séance oid lists as equal.
        /// </summary>
        public bool FlushNeeded()
        {
            if (string.IsNullOrEmpty(SendingDeltaDate))
            {
                return true;
            }
            else
            {
                return (!DumpHelper.ListEquals<string>(PreviousSeancesOids, ListeSeancesOids));
            }
        }

        //Gerer la mise à jour page P12 vers P13
        public void Reset()
        {
            // Both lists are cleared in place, so any other holder of these list objects sees them
            // empty too. With PreviousSeancesOids now empty, the next ListeSeancesOids assignment
            // also becomes the previous list, and the empty SendingDeltaDate makes FlushNeeded
            // return true.
            ListeSeancesOids.Clear();
            PreviousSeancesOids.Clear();
            SendingDeltaDate = string.Empty;
        }

        /// <summary>
        /// There are three cases, and afterwards MaxDate always becomes the server date. If nothing
        /// has been sent yet or Full is off, PreviousMinDate drops to MinDateTime and MinDate is
        /// unchanged. If the sent delta equals DeltaDate, the window slides forward: Min=T1, Max=T2
        /// and server T3 give Previous=T1, Min=T2, Max=T3. Otherwise MinDate falls back to
        /// PreviousMinDate, here T1, so the window restarts at T1 with Max=T3.
        /// </summary>
        public void UpdateMinMaxDate(System.DateTime pServerDate)
        {
            if (string.IsNullOrEmpty(SendingDeltaDate) || !Full)
            {

                PreviousMinDate = MinDateTime;
            }
            else if (SendingDeltaDate.Equals(DeltaDate))
            {
                PreviousMinDate = MinDate;
                MinDate = MaxDate;
            }
            else
            {               
                MinDate = PreviousMinDate;
            }

            MaxDate = pServerDate;
        }
    }
}
