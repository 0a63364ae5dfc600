/*
 * Turns the ticket rows in `billets` and the session rows in `seances` into a binary dump stored
 * in `_allBytes`, whose shape is driven by the `Configuration` and `Version` set beforehand.
 * `Build` first runs `BuildModel`, which maps rows into tickets, representations, tills and label
 * lists, then sorts, benches, indexes and cross-links them. It then runs `BuildBinary`, which
 * appends a header followed by either the full blocks or the increment blocks. Each block is
 * framed by `AddBloc`. The `CreateBloc` methods share scratch buffers and counters, so their call
 * order matters: block 8 fills the tariff-pair list that block 19 searches, and blocks 19 and 43
 * feed the totals that block 41 writes. `GetContent` and `GetMd5` read the finished bytes, and
 * `Dispose` empties and drops every structure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using Norvatro.Norverex.Apps4.Core.Acces;
using Norvatro.Norverex.Apps4.Core.Common;
using Norvatro.Norverex.Common;
using static Norvatro.Norverex.Apps4.Core.Common.Logger;
using Common;

namespace Norvatro.Norverex.Apps4.Core.Dump
{
    /// <summary>
    /// Holds the model and the byte buffers for one dump; the lists only grow during `BuildModel`,
    /// and the counters are not reset between builds, so an instance is meant for a single `Build`
    /// followed by `GetContent` or `GetMd5` and then `Dispose`.
    /// </summary>
    public class DumpFile : IDisposable
    {
        #region privateChamp

        /// <summary>
        /// Defaults to 1; the header stores it in 2 bytes. Value 2 adds the remaining-stamp and
        /// access-count fields and a 3-byte representation key. `CreateBloc_43` chooses its V1
        /// layout only for 1, and the V2 layout for any other value.
        /// </summary>
        private int _version = 1;
        /// <summary>
        /// Every finished block is appended here, and only through `AddBloc`; `GetContent` and
        /// `GetMd5` copy it out as a byte array.
        /// </summary>
        private ArrayList _allBytes = new ArrayList();
        /// <summary>
        /// Scratch payload shared by every `CreateBloc` method; each one clears it first, so a
        /// block must be handed to `AddBloc` before the next `CreateBloc` runs.
        /// </summary>
        private ArrayList _tmpBytes = new ArrayList();
        /// <summary>
        /// Holds 3-byte start positions of each record inside `_tmpBytes`, taken before the record
        /// is written, for the index blocks.
        /// </summary>
        private ArrayList _tmpBytesOffset = new ArrayList();
        /// <summary>
        /// In the V1 layout this accumulates the one shared file of offline ticket segments.
        /// </summary>
        private ArrayList _tmpBytesTicketsFile = new ArrayList();
        /// <summary>
        /// Holds a single offline ticket record before it is copied into its file.
        /// </summary>
        private ArrayList _tmpBytesTickets = new ArrayList();
        /// <summary>
        /// Receives the offsets of online ticket records, grouped by name in `ticketsByName` order.
        /// </summary>
        private ArrayList _tmpBytesOffsetBloc20 = new ArrayList();
        /// <summary>
        /// Receives one 3-byte offset per online ticket, in ticket order, equal to that ticket's
        /// `Offset`.
        /// </summary>
        private ArrayList _tmpBytesOffsetBloc21 = new ArrayList();
        private ArrayList _tmpBytesOffsetBloc22 = new ArrayList();
        /// <summary>
        /// Receives one 16777215 marker, the largest value 3 bytes hold, per written online ticket.
        /// </summary>
        private ArrayList _tmpBytesOffsetBloc23 = new ArrayList();
        /// <summary>
        /// Keys joining a representation id (first 7 characters) and a till id (next 5).
        /// `BuildLists` replaces this with the configuration's list, so keys found on offline
        /// tickets are added to whatever list that property returned.
        /// </summary>
        private IList<string> ListeIdRepIdCaisses = new List<string>();
        /// <summary>
        /// Distinct representation ids from online tickets, offline keys and configured keys;
        /// `BuildLists` loads `seances` rows only for these ids.
        /// </summary>
        private IList<int> ListeIdReps = new List<int>();
        /// <summary>
        /// Distinct till ids; the first time an id is added by `GetTicketOffline`, `caisseCount` is
        /// also seeded for it.
        /// </summary>
        private IList<int> ListIdCaisses = new List<int>();
        /// <summary>
        /// Packed `(representation index &lt;&lt; 16) + tariff index` pairs, in the order
        /// `CreateBloc_8` writes them. A pair's position here is the ordinal that `CreateBloc_19`
        /// writes for a ticket.
        /// </summary>
        private IList<int> ListeRepTarif = new List<int>();

        /// <summary>
        /// Representations keyed by their `CleNorverex` value; a key with no session row never gets
        /// an entry, and `Get` on it is then checked for null.
        /// </summary>
        private ListRepresentation representations = new ListRepresentation();
        /// <summary>
        /// Shared date list; a representation's `Debut` and `Fin` come from `horaires.Get`, and
        /// `CreateBloc_2` writes their `Index` positions into `CreateBloc_6`'s date block.
        /// </summary>
        private ListHoraire horaires = new ListHoraire();

        private IndexedList<ITicketOnline> ticketOnlines = new IndexedList<ITicketOnline>();
        private IndexedList<ITicketOffline> ticketOfflines = new IndexedList<ITicketOffline>();
        private IndexedList<ITickectHistory> tickethistories = new IndexedList<ITickectHistory>();

        /// <summary>
        /// Tariff labels from ticket rows and from session rows land in the same list, so a ticket
        /// and a representation share one `ITarif` per label.
        /// </summary>
        private ListTarif tarifs = new ListTarif(false, false);
        /// <summary>
        /// Only `noms`, `prenoms`, `placements` and `telephones` go through `ProcessBench`; for
        /// those, a `Benched` label is written in tickets as a 2-byte index, and any other label is
        /// written inline.
        /// </summary>
        private LabelBenchedList agents = new LabelBenchedList(false, false);
        private LabelBenchedList editeurs = new LabelBenchedList(false, false);
        private LabelBenchedList evenements = new LabelBenchedList(false, false);
        private LabelBenchedList noms = new LabelBenchedList(false, true);
        private LabelBenchedList prenoms = new LabelBenchedList(false, true);
        private LabelBenchedList placements = new LabelBenchedList(false, true);
        private LabelBenchedList telephones = new LabelBenchedList(true, true);

        /// <summary>
        /// One entry per rep/till key; holds that pair's offline tickets and, after
        /// `BuildReferences`, its representation or null.
        /// </summary>
        private Dictionary<string, IRepresentationCaisse> representationsCaisses = new Dictionary<string, IRepresentationCaisse>();

        /// <summary>
        /// Tills by id; enumeration order decides both `Caisse.Index` and the order of till data in
        /// block 43.
        /// </summary>
        private Dictionary<int, ICaisse> caissesById = new Dictionary<int, ICaisse>();
        /// <summary>
        /// Number of offline tickets seen per till id, counted in `GetTicketOffline`.
        /// </summary>
        private Dictionary<int, int> caisseCount = new Dictionary<int, int>();
        /// <summary>
        /// Gets a 0-based sequence number for each till whose count is nonzero, in `caisseCount`
        /// key order.
        /// </summary>
        private Dictionary<int, int> caisseFile = new Dictionary<int, int>();

        /// <summary>
        /// Buckets of online tickets by cleaned last name; block 19 walks the keys in the
        /// dictionary's order to write the name-ordered offsets.
        /// </summary>
        private SortedDictionary<string, IList<ITicketOnline>> ticketsByName = new SortedDictionary<string, IList<ITicketOnline>>();

        private Norvatro.Norverex.Apps4.Core.Common.CypherConfiguration _CypherConfiguration;

        /// <summary>
        /// One row per ticket; the `IsNew` and `IsOffLine` columns decide whether a row becomes an
        /// online, offline or history ticket.
        /// </summary>
        public DataTable billets = new DataTable();
        /// <summary>
        /// Session rows filtered by `CleNorverex`; each matching row creates or extends a
        /// representation and adds one tariff to it.
        /// </summary>
        public DataTable seances = new DataTable();

        /// <summary>
        /// When set, `BuildBinary` writes the erase block and then clears this flag, so the next
        /// build does not erase again.
        /// </summary>
        private bool _eraseDb;

        /// <summary>
        /// Totals written by `CreateBloc_41`. `CreateBloc_19` and `CreateBloc_43` add to them, and
        /// they are never reset, so they carry over if `BuildBinary` runs again on the same
        /// instance.
        /// </summary>
        private int l_lnbTicketValides;
        private int l_lnbTicketCompostes;
        private int l_lnbTicketEffaces;
        private int l_lnbPalcesTicketValides;
        private int l_lnbPalcesTicketCompostes;
        private int l_lnbPalcesTicketEffaces;
        /// <summary>
        /// Per rep/till totals; `CreateBloc_43` zeroes these three at each entry and writes them
        /// into that entry.
        /// </summary>
        private int l_lnbTicketDegradeValides;
        private int lnbTicketDegradeCompostes;
        private int lnbTicketDegradeEffaces;

        #endregion privateChamp

        #region Properties

        #region public

        /// <summary>
        /// Must be set before `Build`, since nearly every step reads its flags, `Ip` and lists;
        /// `BuildBinary` also writes the delta dates and previous session ids back into it.
        /// </summary>
        public Norvatro.Norverex.Apps4.Core.Common.CypherConfiguration Configuration
        {
            get { return _CypherConfiguration; }
            set { _CypherConfiguration = value; }
        }

        /// <summary>
        /// Set before `Build`, because `GetTicketOnline`, `GetTicketOffline` and
        /// `GetRepresentation` read it while mapping rows.
        /// </summary>
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Read by `Build` and `BuildBinary` to choose between skipping the model and writing the
        /// erase block.
        /// </summary>
        public bool EraseDb
        {
            get { return _eraseDb; }
            set { _eraseDb = value; }
        }

        #endregion public

        #endregion Properties

        #region BuildHelpers

        #region Model

        /// <summary>
        /// Builds the whole dump in one call; `Configuration`, `Version`, `EraseDb` and both tables
        /// must already be set.
        /// </summary>
        public void Build()
        {
            // The condition reduces to `!_eraseDb || !Configuration.Full`. The model is skipped
            // only when erasing with a full configuration, the one case where `BuildBinary` writes
            // just the header and erase blocks.
            if (!_eraseDb || (_eraseDb && !Configuration.Full))
            {
                BuildModel();
            }
            BuildBinary();
        }

        /// <summary>
        /// Maps one new online row into a ticket and registers its labels in the shared lists, so
        /// the later sort, bench and index steps cover them. Label objects are attached only later,
        /// in `BuildReferences`.
        /// </summary>
        private ITicketOnline GetTicketOnline(DataRow dr)
        {
            TicketOnline ticketOnline = new TicketOnline();

            ticketOnline.CodeBarre = DumpHelper.GetString(dr[StoredProcedureColonneNames.CodeBarre]);
            ticketOnline.Compostage = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.compostage]);
            ticketOnline.Supprimer = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.suppression]);
            ticketOnline.Duplicata = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.duplicata]);
            ticketOnline.Compostagelocal = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.compostagelocal]);

            // The remaining-stamp count is read only in version 2 and only when the column exists;
            // otherwise it keeps its default.
            if (Version == 2 && dr.Table.Columns.Contains(StoredProcedureColonneNames.NbCompostageRestant.ToString()))
            {
                ticketOnline.NbCompostageRestant = DumpHelper.GetInt(dr[StoredProcedureColonneNames.NbCompostageRestant]);
            }

            // Unlike the remaining-stamp count, the access count is read in either version
            // whenever the column is present.
            if (dr.Table.Columns.Contains(StoredProcedureColonneNames.NbreAccesPossibles.ToString()))
            {
                ticketOnline.NbAccesAutorise = DumpHelper.GetInt(dr[StoredProcedureColonneNames.NbreAccesPossibles]);
            }

            ticketOnline.Decompostage = false;
            ticketOnline.Notification = false;

            ticketOnline.ValeurTarif = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.LibelleTarif]), true);
            // The editor label is fixed, so `editeurs` receives only this one value from this
            // code, and it receives it only when online tickets exist.
            ticketOnline.ValeurEditeur = "NORVATRO";
            ticketOnline.ValeurAgent = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.Agent]), true);
            agents.Add(ticketOnline.ValeurAgent);
            editeurs.Add(ticketOnline.ValeurEditeur);
            tarifs.Add(ticketOnline.ValeurTarif);

            // The representation key is collected so that `BuildLists` later loads its session
            // rows. Without it, the ticket's representation would be null and block 19 would skip
            // the ticket.
            int valueKey = DumpHelper.GetInt(dr[StoredProcedureColonneNames.CleNorverex]);
            ticketOnline.CleNorverex = valueKey; //Cle representation
            if (!ListeIdReps.Contains(valueKey))
            {
                ListeIdReps.Add(valueKey);
            }

            // Names are collected only when enabled. With listing on, an empty bucket is created
            // here, and `BuildReferences` fills it.
            if (Configuration.UseName)
            {
                ticketOnline.ValeurNom = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.Nom]), true);
                noms.Add(ticketOnline.ValeurNom);
                if (Configuration.UseListing)
                {
                    if (!ticketsByName.ContainsKey(ticketOnline.ValeurNom))
                    {
                        ticketsByName.Add(ticketOnline.ValeurNom, new List<ITicketOnline>());
                    }
                }
            }

            if (Configuration.UseFirstName)
            {
                ticketOnline.ValeurPrenom = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.Prenom]), true);
                prenoms.Add(ticketOnline.ValeurPrenom);
            }

            if (Configuration.UsePhone)
            {
                // Phone numbers go through `CleanPhone` rather than `Clean`; in block 19 an inline
                // phone is also written compressed instead of zero-terminated.
                ticketOnline.ValeurTelephone = DumpHelper.CleanPhone(DumpHelper.GetString(dr[StoredProcedureColonneNames.Telephone]));
                telephones.Add(ticketOnline.ValeurTelephone);
            }
            if (Configuration.UsePlacement)
            {
                ticketOnline.ValeurPlacement = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.Placement]), true);
                placements.Add(ticketOnline.ValeurPlacement);
            }

            return ticketOnline;
        }

        /// <summary>
        /// Maps one new offline row; it returns null when the ticket yields no rep/till key, and
        /// `BuildLists` then drops it.
        /// </summary>
        private ITicketOffline GetTicketOffline(DataRow dr)
        {
            TicketOffline ticketOffline = new TicketOffline();

            ticketOffline.CodeBarre = DumpHelper.GetString(dr[StoredProcedureColonneNames.CodeBarre]);
            ticketOffline.Compostage = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.compostage]);
            ticketOffline.Supprimer = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.suppression]);
            ticketOffline.Duplicata = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.duplicata]);
            ticketOffline.Compostagelocal = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.compostagelocal]);
            ticketOffline.Decompostage = false;
            ticketOffline.Notification = false;

            if (Version == 2 && dr.Table.Columns.Contains(StoredProcedureColonneNames.NbCompostageRestant.ToString()))
            {
                ticketOffline.NbCompostageRestant = DumpHelper.GetInt(dr[StoredProcedureColonneNames.NbCompostageRestant]);
            }

            if (dr.Table.Columns.Contains(StoredProcedureColonneNames.NbreAccesPossibles.ToString()))
            {
                ticketOffline.NbAccesAutorise = DumpHelper.GetInt(dr[StoredProcedureColonneNames.NbreAccesPossibles]);
            }

            // The agent label is registered before the key check, so `agents` keeps it even when
            // the ticket is then dropped.
            ticketOffline.ValeurAgent = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.Agent]), true);

            agents.Add(ticketOffline.ValeurAgent);

            // The key comes from the ticket itself, built from the fields set above, rather than
            // from a row column.
            string representationCaisseKey = ticketOffline.GetRepresentationCaisse();
            if (representationCaisseKey == null)
            {
                return null;
            }
            if (!ListeIdRepIdCaisses.Contains(representationCaisseKey))
            {
                ListeIdRepIdCaisses.Add(representationCaisseKey);
            }

            int idrep = DumpHelper.GetIdRepFromIdRepCaisse(representationCaisseKey);
            if (!ListeIdReps.Contains(idrep))
            {
                ListeIdReps.Add(idrep);
            }

            // `caisseCount` starts at 1 the first time a till id is seen and then counts up, e.g.
            // three tickets for till 45 give 3. This relies on `ListIdCaisses` and `caisseCount`
            // being filled together here, before `BuildLists` adds configured tills.
            int idcaisse = DumpHelper.GetIdCaisseFromIdRepCaisse(representationCaisseKey);
            if (!ListIdCaisses.Contains(idcaisse))
            {
                ListIdCaisses.Add(idcaisse);
                caisseCount[idcaisse] = 1;
            }
            else
            {
                caisseCount[idcaisse]++;
            }

            return ticketOffline;
        }

        /// <summary>
        /// Maps a row that is not new into a history record; it never resolves a representation or
        /// till.
        /// </summary>
        private ITickectHistory GetTicketHistory(DataRow dr)
        {
            TickectHistory ticketHistory = new TickectHistory();

            ticketHistory.CodeBarre = DumpHelper.GetString(dr[StoredProcedureColonneNames.CodeBarre]);
            ticketHistory.Compostage = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.compostage]);
            ticketHistory.Supprimer = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.suppression]);
            ticketHistory.Duplicata = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.duplicata]);
            ticketHistory.Compostagelocal = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.compostagelocal]);

            ticketHistory.Decompostage = false;
            ticketHistory.Notification = false;
            ticketHistory.IsOffline = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.IsOffLine]);

            // The time is optional: `Heure` stays null when `ModifieLe` is `DBNull`, and block 38
            // then writes a 3-byte shorter record without the bit that marks a time.
            bool hourExist = dr[StoredProcedureColonneNames.ModifieLe] != DBNull.Value;
            ticketHistory.ValeurAgent = DumpHelper.Clean(DumpHelper.GetString(dr[StoredProcedureColonneNames.Agent]), true);
            agents.Add(ticketHistory.ValeurAgent);

            if (hourExist)
            {
                // A non-null `ModifieLe` must be a `DateTime`, or this direct cast throws
                // `InvalidCastException`.
                DateTime entredate = (DateTime)dr[StoredProcedureColonneNames.ModifieLe];
                ticketHistory.Heure = new HoriaireBase(entredate);
            }

            return ticketHistory;
        }

        /// <summary>
        /// Called once per matching session row: the first row for a key creates the
        /// representation, and later rows reuse it. Every row adds its tariff, so a representation
        /// ends with one tariff entry per row.
        /// </summary>
        private IRepresentation GetRepresentation(DataRow dr)
        {
            IRepresentation representation = null;

            // The key is read with `Convert.ToInt32`, which throws on a `DBNull` key instead of
            // defaulting.
            int keyId = Convert.ToInt32(dr[StoredProcedureColonneNames.CleNorverex]);

            if (representations.ContainsValue(keyId))
            {
                representation = representations.Get(keyId);
            }
            else
            {
                if (Version == 2)
                {
                    // Defaults to 1 access when the column is absent in version 2.
                    int nbaccespossible = 1;
                    if (dr.Table.Columns.Contains(StoredProcedureColonneNames.NbreAccesPossibles.ToString()))
                    {
                        nbaccespossible = DumpHelper.GetInt(dr[StoredProcedureColonneNames.NbreAccesPossibles]);
                    }

                    representation = new Representation(DumpHelper.GetInt(dr[StoredProcedureColonneNames.CleNorverex]),
                        DumpHelper.GetString(dr[StoredProcedureColonneNames.LibelleSeance]),
                        horaires.Get(DumpHelper.GetDate(dr[StoredProcedureColonneNames.Debut])),
                        horaires.Get(DumpHelper.GetDate(dr[StoredProcedureColonneNames.Fin])), nbaccespossible);
                }
                else
                {
                    representation = new Representation(DumpHelper.GetInt(dr[StoredProcedureColonneNames.CleNorverex]),
                        DumpHelper.GetString(dr[StoredProcedureColonneNames.LibelleSeance]),
                        horaires.Get(DumpHelper.GetDate(dr[StoredProcedureColonneNames.Debut])),
                        horaires.Get(DumpHelper.GetDate(dr[StoredProcedureColonneNames.Fin])));
                }

                representations.Add(representation);
            }

            // The representation label is added to `evenements` on every row; `CreateBloc_2` later
            // finds its position there.
            evenements.Add(representation.Valeur);
            representation.Tarifs.Add(GetTarif(dr));
            return representation;
        }

        /// <summary>
        /// Adds the label and then fetches it back, so the caller gets the single instance kept by
        /// `tarifs`.
        /// </summary>
        private ITarif GetTarif(DataRow drTarif)
        {
            string valueTarif = DumpHelper.Clean(DumpHelper.GetString(drTarif[StoredProcedureColonneNames.LibelleTarif]), true);
            tarifs.Add(valueTarif);

            return tarifs.Get(valueTarif);
        }

        /// <summary>
        /// The steps must run in this order: lists are filled, then sorted, then benched, then
        /// indexed, then linked. That way every `Index` read later by the blocks is taken from the
        /// final list order.
        /// </summary>
        private void BuildModel()
        {
            // Restarts the shared stopwatch; each step's `LogWatch` then logs time elapsed since
            // this point, not the step's own duration.
            StartWatch();

            BuildLists();
            Sort();
            Bench();
            BuildIndexs();
            BuildReferences();

            StopWatch("BuildModel");
            LogModel();
        }

        /// <summary>
        /// Writes representations, the offline tickets of each rep/till key and of each till, and
        /// then the history records, to the model log.
        /// </summary>
        private void LogModel()
        {
            LoggerModel.Debug("Representation ");
            foreach (IRepresentation representation in representations)
            {
                LoggerModel.Debug(representation.ToString());
            }

            LoggerModel.Debug("Caisses ");
            foreach (string idrepcaisse in representationsCaisses.Keys)
            {
                LoggerModel.Debug("IdRepCaisse" + idrepcaisse);

                if (representationsCaisses[idrepcaisse].Tickets.Count > 0)
                {
                    foreach (ITicketOffline ticketOffline in representationsCaisses[idrepcaisse].Tickets)
                    {
                        LoggerModel.Debug(ticketOffline.ToString());
                    }
                }
            }

            foreach (int idcaisse in caissesById.Keys)
            {
                LoggerModel.Debug("IdCaisse" + idcaisse);

                if (caissesById[idcaisse].Tickets.Count > 0)
                {
                    foreach (ITicketOffline ticketOffline in caissesById[idcaisse].Tickets)
                    {
                        LoggerModel.Debug(ticketOffline.ToString());
                    }
                }
            }

            LoggerModel.Debug("history ");
            foreach (ITickectHistory tickectHistory in tickethistories)
            {
                LoggerModel.Debug(tickectHistory.ToString());
            }
        }

        /// <summary>
        /// Splits `billets` into the three ticket lists, creates rep/till and till entries for
        /// every key, and loads the representations for every collected id.
        /// </summary>
        private void BuildLists()
        {
            ListeIdRepIdCaisses = Configuration.ListeIdRepIdCaisse;
            foreach (DataRow dr in billets.Rows)
            {
                bool isOffline = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.IsOffLine]);
                bool isNew = DumpHelper.GetBoolean(dr[StoredProcedureColonneNames.IsNew]);
                ITicket ticket = null;
                // New rows are online or offline by `IsOffLine`. Rows that are not new always
                // become history records, and `IsOffLine` is then only stored on the record.
                if (isNew)
                {
                    if (isOffline)
                    {
                        ticket = GetTicketOffline(dr);
                        if (ticket != null)
                        {
                            ticketOfflines.Add((ticket as ITicketOffline));
                        }
                    }
                    else
                    {
                        ticket = GetTicketOnline(dr);
                        if (ticket != null)
                        {
                            ticketOnlines.Add((ticket as ITicketOnline));
                        }
                    }
                }
                else
                {
                    ticket = GetTicketHistory(dr);
                    if (ticket != null)
                    {
                        tickethistories.Add((ticket as ITickectHistory));
                    }
                }
            }

            // Covers both configured keys and keys added by offline tickets. Each key gets one
            // `RepresantionCaisse`, and each till gets one `Caisse`, which can be shared by
            // several keys, with an empty per-representation ticket list per id.
            foreach (string key in ListeIdRepIdCaisses)
            {
                int idrep = DumpHelper.GetIdRepFromIdRepCaisse(key);
                int idcaisse = DumpHelper.GetIdCaisseFromIdRepCaisse(key);

                if (!ListeIdReps.Contains(idrep))
                {
                    ListeIdReps.Add(idrep);
                }
                if (!ListIdCaisses.Contains(idcaisse))
                {
                    ListIdCaisses.Add(idcaisse);
                }

                // A new object is built even when the key exists; only the first instance for a
                // key is stored.
                IRepresentationCaisse repcaisse = new RepresantionCaisse(key);
                if (!representationsCaisses.ContainsKey(key))
                {
                    representationsCaisses.Add(key, repcaisse);
                }

                ICaisse caisse = new Caisse(idcaisse);
                if (!caissesById.ContainsKey(idcaisse))
                {
                    caissesById.Add(idcaisse, caisse);
                }
                else
                {
                    caisse = caissesById[idcaisse];
                }

                if (!caisse.RepresentationIds.Contains(idrep))
                {
                    caisse.RepresentationIds.Add(idrep);
                    // Guarded by the `RepresentationIds` check, so the dictionary `Add` never
                    // meets a duplicate id for this till.
                    caisse.TicketsByRepresentation.Add(idrep, new List<ITicketOffline>());
                }
            }

            // Ids with no session rows get no representation; their tickets and rep/till entries
            // are skipped by the later null checks.
            if (seances != null)
            {
                foreach (int idrep in ListeIdReps)
                {
                    DataRow[] drs = null;
                    // The filter names the `CleNorverex` column literally, so this relies on that
                    // column name in the `seances` table.
                    drs = seances.Select(string.Format(" CleNorverex ={0}", idrep));
                    if (drs != null && drs.Length > 0)
                    {
                        foreach (DataRow dr in drs)
                        {
                            GetRepresentation(dr);
                        }
                    }
                }
            }
            // Logs the time elapsed since `StartWatch`, then one line per collection size tagged
            // with the configured IP.
            LogWatch("BuildLists");

            DumpFileLogger.Info(string.Format("IP:{0}-ticketOfflines:{1}", Configuration.Ip, ticketOfflines.Count));
            DumpFileLogger.Info(string.Format("IP:{0}-ticketOnlines:{1}", Configuration.Ip, ticketOnlines.Count));
            DumpFileLogger.Info(string.Format("IP:{0}-tickethistories:{1}", Configuration.Ip, tickethistories.Count));
            DumpFileLogger.Info(string.Format("IP:{0}-representations:{1}", Configuration.Ip, representations.Count));
            DumpFileLogger.Info(string.Format("IP:{0}-representationsCaisses:{1}", Configuration.Ip, representationsCaisses.Count));
            DumpFileLogger.Info(string.Format("IP:{0}-caissesById:{1}", Configuration.Ip, caissesById.Count));
        }

        /// <summary>
        /// Sorts every list except `evenements`; `CreateBloc_2` looks event labels up by value, so
        /// their order does not affect the representation records.
        /// </summary>
        private void Sort()
        {
            representations.Sort();
            ticketOnlines.Sort();
            ticketOfflines.Sort();
            tickethistories.Sort();
            horaires.Sort();
            tarifs.Sort();
            agents.Sort();
            editeurs.Sort();
            noms.Sort();
            prenoms.Sort();
            placements.Sort();
            telephones.Sort();

            LogWatch("Sort");
        }

        /// <summary>
        /// Only these four lists decide which labels are `Benched`; block 19 reads that flag to
        /// write either an index or inline text.
        /// </summary>
        private void Bench()
        {
            noms.ProcessBench();
            prenoms.ProcessBench();
            placements.ProcessBench();
            telephones.ProcessBench();
            LogWatch("Bench");
        }

        /// <summary>
        /// Fixes the `Index` of each representation, date, tariff and label that the blocks write.
        /// Tills are numbered 0, 1, 2… in dictionary order, and block 43 writes this number.
        /// </summary>
        private void BuildIndexs()
        {
            representations.BuildIndex();
            horaires.BuildIndex();
            ticketOnlines.BuildIndex();
            ticketOfflines.BuildIndex();
            tarifs.BuildIndex();
            agents.BuildIndex();
            editeurs.BuildIndex();
            noms.BuildIndex();
            prenoms.BuildIndex();
            placements.BuildIndex();
            telephones.BuildIndex();

            int i = 0;
            foreach (Caisse caisse in caissesById.Values)
            {
                caisse.Index = i++;
            }

            LogWatch("BuildIndexs");
        }

        private void BuildReferences()
        {
            foreach (IRepresentationCaisse repCaisse in representationsCaisses.Values)
            {
                // `Get` yields null for an id without session rows; block 43 skips rep/till
                // entries whose `Representation` is null.
                IRepresentation rep = representations.Get(repCaisse.IdRep);

                repCaisse.Representation = rep;
            }

            foreach (ITicketOffline ticketOffline in ticketOfflines)
            {
                // The key layout is 7 characters of representation id followed by 5 of till id,
                // e.g. "000012300045" gives representation 123 and till 45.
                string key = ticketOffline.GetRepresentationCaisse();
                int idcaisse = Convert.ToInt32(key.Substring(7, 5));
                int idrep = Convert.ToInt32(key.Substring(0, 7));

                IRepresentation r = representations.Get(idrep);

                // Only tickets with a known representation are attached. The three lookups cannot
                // miss, because `BuildLists` created an entry and per-representation list for
                // every key in `ListeIdRepIdCaisses`, which includes each offline ticket's key.
                if (r != null)
                {
                    representationsCaisses[key].Tickets.Add(ticketOffline);
                    caissesById[idcaisse].Tickets.Add(ticketOffline);
                    caissesById[idcaisse].TicketsByRepresentation[idrep].Add(ticketOffline);
                }
            }

            // Numbers each till with tickets in `caisseCount` key order, e.g. counts {7: 3, 9: 1}
            // give till 7 → 0 and till 9 → 1. Every count starts at 1, so no till is skipped.
            int TotalCaisse = 0;
            foreach (int i in caisseCount.Keys)
            {
                if (caisseCount[i] != 0)
                {
                    caisseFile[i] = TotalCaisse;
                    TotalCaisse++;
                }
            }

            // Resolves each label value to the shared label object; tickets are appended to name
            // buckets in sorted ticket order.
            foreach (TicketOnline ticketOnline in ticketOnlines)
            {
                ticketOnline.Nom = noms.Get(ticketOnline.ValeurNom);
                ticketOnline.Prenom = prenoms.Get(ticketOnline.ValeurPrenom);
                ticketOnline.Telephone = telephones.Get(ticketOnline.ValeurTelephone);
                ticketOnline.Placement = placements.Get(ticketOnline.ValeurPlacement);
                ticketOnline.Tarif = tarifs.Get(ticketOnline.ValeurTarif);

                if (Configuration.UseListing && Configuration.UseName)
                {
                    if (!ticketsByName.ContainsKey(ticketOnline.ValeurNom))
                    {
                        ticketsByName.Add(ticketOnline.ValeurNom, new List<ITicketOnline>());
                    }
                    ticketsByName[ticketOnline.ValeurNom].Add(ticketOnline);
                }
            }

            // Histories only need their agent; block 38 packs `Agent.Index` into each record.
            foreach (TickectHistory ticketHistory in tickethistories)
            {
                ticketHistory.Agent = agents.Get(ticketHistory.ValeurAgent);
            }

            LogWatch("BuildReferences");
        }

        /// <summary>
        /// Public, but it relies on the model built by `Build`; with a full configuration and the
        /// erase flag set, it writes only the header and the erase block.
        /// </summary>
        public void BuildBinary()
        {
            StartWatch();

            // The header is always the first block.
            CreateBloc_0();

            // If erasing or not in full mode, the erase block follows the header. A non-full
            // configuration then gets the complete blocks (flag false). Otherwise the increment
            // blocks (flag true) are written, including the history block 38.
            if (_eraseDb || !Configuration.Full)
            {
                _eraseDb = false;
                CreateBloc_1();

                if (!Configuration.Full)
                {
                    // Block 8 must come before block 19 (tariff pairs), and blocks 19 and 43
                    // before block 41 (counters). The `Use*` flags must match the ones used when
                    // the model was built.
                    CreateBloc_4(false);
                    CreateBloc_6(false);
                    CreateBloc_2(false);
                    CreateBloc_7(false);
                    CreateBloc_8(false);
                    CreateBloc_9(false);
                    CreateBloc_10(false);
                    if (Configuration.UseFirstName)
                    {
                        CreateBloc_11(false);
                    }
                    if (Configuration.UseName)
                    {
                        CreateBloc_13(false);
                    }
                    if (Configuration.UsePhone)
                    {
                        CreateBloc_15(false);
                    }
                    if (Configuration.UsePlacement)
                    {
                        CreateBloc_17(false);
                    }
                    CreateBloc_19(false);
                    CreateBloc_43(false);
                    CreateBloc_41(false);
                }
            }
            else
            {
                CreateBloc_4(true);
                CreateBloc_6(true);
                CreateBloc_2(true);
                CreateBloc_7(true);
                CreateBloc_8(true);
                CreateBloc_9(true);
                CreateBloc_10(true);
                if (Configuration.UseFirstName)
                {
                    CreateBloc_11(true);
                }
                if (Configuration.UseName)
                {
                    CreateBloc_13(true);
                }
                if (Configuration.UsePhone)
                {
                    CreateBloc_15(true);
                }
                if (Configuration.UsePlacement)
                {
                    CreateBloc_17(true);
                }
                CreateBloc_19(true);
                CreateBloc_38(true);
                CreateBloc_43(true);
                CreateBloc_41(true);
            }

            // Session ids are recorded as the previous ones only after the blocks are written.
            Configuration.PreviousSeancesOids = Configuration.ListeSeancesOids;

            StopWatch("BuildBinary");
        }

        /// <summary>
        /// Add a new binary  block to the global binary file
        /// </summary>
        /// <param name="content"></param>
        /// <param name="pTypeBloc"></param>
        public void AddBloc(ArrayList content, Type_Bloc pTypeBloc)
        {
            // Frames each block as a 3-byte payload length, a 1-byte type, then the payload, e.g.
            // 5 payload bytes append 3 + 1 + 5 = 9 bytes. Empty payloads are dropped, except the
            // erase block, which is written with length 0.
            LogWatch("Bloc Added :" + Enum.GetName(typeof(Type_Bloc), pTypeBloc));
            if (content.Count > 0 || pTypeBloc == Type_Bloc.EFFACEMENT)
            {
                byte[] values = (byte[])content.ToArray(typeof(byte));

                _allBytes.AddRange(DumpHelper.GetByte3(values.Length));
                _allBytes.Add(DumpHelper.GetByte1((short)pTypeBloc));
                _allBytes.AddRange(values);
            }
        }

        /// <summary>
        /// Get the binary content of the file
        /// </summary>
        /// <returns></returns>
        public byte[] GetContent()
        {
            // Returns a copy of the current bytes; later blocks do not change an array already
            // returned.
            byte[] values = (byte[])_allBytes.ToArray(typeof(byte));

            return values;
        }

        /// <summary>
        /// Get the md5 of the binary file
        /// </summary>
        /// <returns></returns>
        public string GetMd5()
        {
            // The hash covers exactly the bytes `GetContent` would return at this moment.
            byte[] values = (byte[])_allBytes.ToArray(typeof(byte));

            return DumpHelper.GetMD5(values);
        }

        #region Bloc_0

        /// <summary>
        /// Payload is a 2-byte version, the current time formatted by `GetDate14`, the configured
        /// `Delta`, then a 0 byte. That time is also stored in both delta-date settings of the
        /// configuration.
        /// </summary>
        public void CreateBloc_0()
        {
            _tmpBytes.Clear();
            Configuration.SendingDeltaDate = Configuration.DeltaDate = DumpHelper.GetDate14(DateTime.Now);
            _tmpBytes.AddRange(DumpHelper.GetByte2((short)_version));
            _tmpBytes.AddRange(DumpHelper.Tobytes(Configuration.DeltaDate));
            _tmpBytes.AddRange(DumpHelper.Tobytes(Configuration.Delta));
            _tmpBytes.Add(DumpHelper.GetByte1(0));
            AddBloc(_tmpBytes, Type_Bloc.ENTETE);
        }

        #endregion Bloc_0

        #region Bloc_1

        /// <summary>
        /// The empty payload still produces a block, because `AddBloc` special-cases this type.
        /// </summary>
        public void CreateBloc_1()
        {
            _tmpBytes.Clear();
            AddBloc(_tmpBytes, Type_Bloc.EFFACEMENT);
        }

        #endregion Bloc_1

        #region Bloc_2

        /// <summary>
        /// One record per representation in sorted order: 2-byte event index, 2-byte start and end
        /// date indexes, then in version 2 a capped access byte and a 3-byte key. In version 1, the
        /// compressed key follows instead. Offsets are gathered in both modes but written only in
        /// full mode.
        /// </summary>
        public void CreateBloc_2(bool pIncremental)
        {
            _tmpBytesOffset.Clear();
            _tmpBytes.Clear();

            foreach (IRepresentation r in representations)
            {
                _tmpBytesOffset.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));
                // Looks the label up by value and takes its position in `evenements`, which is not
                // sorted, so this is insertion order.
                _tmpBytes.AddRange(DumpHelper.GetByte2((short)evenements.IndexOf(evenements.Get(r.Valeur))));
                _tmpBytes.AddRange(DumpHelper.GetByte2((short)r.Debut.Index));
                _tmpBytes.AddRange(DumpHelper.GetByte2((short)r.Fin.Index));
                if (Version == 2)
                {
                    // One byte holds at most 255, so larger counts are clamped, e.g. 300 accesses
                    // are written as 255.
                    if (r.NombreAccesPossible > 255)
                    {
                        _tmpBytes.Add(DumpHelper.GetByte1(255));
                    }
                    else
                    {
                        _tmpBytes.Add(DumpHelper.GetByte1((short)r.NombreAccesPossible));
                    }
                    _tmpBytes.AddRange(DumpHelper.GetByte3(r.CleNorverex));
                }
                else
                {
                    _tmpBytes.AddRange(DumpHelper.Compress(r.CleNorverex.ToString()));
                }
            }

            if (!pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.ID_REPRESENTATIONS);
                AddBloc(_tmpBytesOffset, Type_Bloc.INDEX_REPRESENTATIONS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_ID_REPRESENTATION);
            }
        }

        #endregion Bloc_2

        #region Bloc_4

        /// <summary>
        /// Zero-terminated event labels; the 3-byte offset of each label is recorded only for the
        /// full block, which gets an index block beside it.
        /// </summary>
        public void CreateBloc_4(bool pIncremental)
        {
            _tmpBytesOffset.Clear();
            _tmpBytes.Clear();
            foreach (ILabel l1 in evenements)
            {
                if (!pIncremental)
                {
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));
                }
                _tmpBytes.AddRange(DumpHelper.Tobytes(l1.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(0));
            }

            if (!pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.EVENEMENTS);
                AddBloc(_tmpBytesOffset, Type_Bloc.INDEX_EVENEMENTS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_EVENEMENTS);
            }
        }

        #endregion Bloc_4

        #region Bloc_6

        /// <summary>
        /// Stockage des dates de représentation
        /// </summary>
        public void CreateBloc_6(bool pIncremental)
        {
            // Concatenates each date's 3-byte form in sorted order, so a date's `Index` is its
            // position here.
            _tmpBytes.Clear();
            foreach (IHoriaire h in horaires)
            {
                _tmpBytes.AddRange(h.Date3);
            }
            if (!pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.DATE_REPRESENTATIONS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_DATES);
            }
        }

        #endregion Bloc_6

        #region Bloc_7

        /// <summary>
        /// Stockage des des tarifs
        /// </summary>
        public void CreateBloc_7(bool pIncremental)
        {
            // Zero-terminated tariff labels with no index block; block 8 refers to them by
            // `Index`.
            _tmpBytes.Clear();
            foreach (ITarif t in tarifs)
            {
                _tmpBytes.AddRange(DumpHelper.Tobytes(t.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(0));
            }

            if (pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_LABEL_TARIFS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.LABEL_TARIFS);
            }
        }

        #endregion Bloc_7

        #region Bloc_8

        /// <summary>
        /// Writes 2-byte representation and tariff index pairs and records each packed pair.
        /// Because the list starts empty, a pair's position equals its ordinal in this block, e.g.
        /// representation 2 with tariff 3 is stored as 131075.
        /// </summary>
        public void CreateBloc_8(bool pIncremental)
        {
            _tmpBytes.Clear();
            foreach (IRepresentation rep in representations)
            {
                foreach (ITarif tarif in rep.Tarifs)
                {
                    _tmpBytes.AddRange(DumpHelper.GetByte2((short)rep.Index));
                    _tmpBytes.AddRange(DumpHelper.GetByte2((short)tarif.Index));
                    ListeRepTarif.Add(((short)rep.Index << 16) + (short)tarif.Index);
                }
            }
            if (pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_TARIFS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.ID_TARIFS);
            }
        }

        #endregion Bloc_8

        #region Bloc_9

        /// <summary>
        /// Zero-terminated editor labels; block 19 packs an editor's `Index` into each online
        /// ticket.
        /// </summary>
        public void CreateBloc_9(bool pIncremental)
        {
            _tmpBytes.Clear();
            foreach (ILabel editeur in editeurs)
            {
                _tmpBytes.AddRange(DumpHelper.Tobytes(editeur.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(DumpHelper.GetByte1(0)));
            }
            if (pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_EDITEURS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.NOM_EDITEURS);
            }
        }

        #endregion Bloc_9

        #region Bloc_10

        /// <summary>
        /// Zero-terminated agent labels with no index block; block 38 refers to them by
        /// `Agent.Index`.
        /// </summary>
        public void CreateBloc_10(bool pIncremental)
        {
            _tmpBytes.Clear();
            foreach (ILabel agent in agents)
            {
                _tmpBytes.AddRange(DumpHelper.Tobytes(agent.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(DumpHelper.GetByte1(0)));
            }
            if (pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_AGENT);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.ID_AGENTS);
            }
        }

        #endregion Bloc_10

        #region Bloc_11

        /// <summary>
        /// First names with offsets; the full block adds an index block so the 2-byte indexes
        /// written for benched first names can be resolved.
        /// </summary>
        public void CreateBloc_11(bool pIncremental)
        {
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();

            foreach (ILabel prenomLabel in prenoms)
            {
                _tmpBytesOffset.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));
                _tmpBytes.AddRange(DumpHelper.Tobytes(prenomLabel.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(DumpHelper.GetByte1(0)));
            }

            if (pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_PRENOMS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.LABEL_PRENON);
                AddBloc(_tmpBytesOffset, Type_Bloc.INDEX_PRENOM);
            }
        }

        #endregion Bloc_11

        #region Bloc_13

        /// <summary>
        /// - Liste des nom/RS sans utilisé des codes spéciaux
        /// </summary>
        public void CreateBloc_13(bool pIncremental)
        {
            // Last names, laid out like the first-name block: zero-terminated labels plus, in full
            // mode, an offset index.
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();

            foreach (ILabel nomlabel in noms)
            {
                _tmpBytesOffset.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));
                _tmpBytes.AddRange(DumpHelper.Tobytes(nomlabel.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(DumpHelper.GetByte1(0)));
            }
            if (pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_NOMS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.LABEL_NOMS);
                AddBloc(_tmpBytesOffset, Type_Bloc.INDEX_NOMS);
            }
        }

        #endregion Bloc_13

        #region Bloc_15

        /// <summary>
        /// Bloc des des téléphones
        /// </summary>
        public void CreateBloc_15(bool pIncremental)
        {
            // Phones use plain zero-terminated labels here, although inline phones inside block 19
            // are compressed.
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();

            foreach (ILabel tellabel in telephones)
            {
                _tmpBytesOffset.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));
                _tmpBytes.AddRange(DumpHelper.Tobytes(tellabel.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(DumpHelper.GetByte1(0)));
            }

            if (!pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.LABEL_PHONE);
                AddBloc(_tmpBytesOffset, Type_Bloc.INDEX_PHONE);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_PHONES);
            }
        }

        #endregion Bloc_15

        #region Bloc_17

        /// <summary>
        /// Bloc des des placements
        /// </summary>
        public void CreateBloc_17(bool pIncremental)
        {
            // Placement labels with offsets, written the same way as the name blocks.
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();

            foreach (ILabel placementLabel in placements)
            {
                _tmpBytesOffset.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));
                _tmpBytes.AddRange(DumpHelper.Tobytes(placementLabel.Valeur));
                _tmpBytes.Add(DumpHelper.GetByte1(DumpHelper.GetByte1(0)));
            }
            if (!pIncremental)
            {
                AddBloc(_tmpBytes, Type_Bloc.LABEL_PLACES);
                AddBloc(_tmpBytesOffset, Type_Bloc.INDEX_PLACES);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_PLACES);
            }
        }

        #endregion Bloc_17

        #region Bloc_21

        /// <summary>
        /// Bloc des des nom/RS indexés
        /// </summary>
        public void CreateBloc_21()
        {
        }

        #endregion Bloc_21

        #region Bloc_23

        /// <summary>
        /// Bloc des des telephones indexés
        /// </summary>
        public void CreateBloc_23()
        {
        }

        #endregion Bloc_23

        #region Bloc_19

        /// <summary>
        /// Writes one variable-length record per online ticket with a known representation, and
        /// stores each record's offset on the ticket. The name-ordered offsets are gathered after
        /// all records are written, so every `Offset` is already set.
        /// </summary>
        public void CreateBloc_19(bool pIncremente)
        {
            _tmpBytes.Clear();
            _tmpBytesOffsetBloc20.Clear();
            _tmpBytesOffsetBloc21.Clear();
            _tmpBytesOffsetBloc22.Clear();
            _tmpBytesOffsetBloc23.Clear();
            foreach (ITicketOnline ticket in ticketOnlines)
            {
                // Tickets without a representation get no record and no offset entries, so all
                // index blocks skip them alike.
                IRepresentation representation = representations.Get(ticket.CleNorverex);
                if (representation != null)
                {
                    _tmpBytesOffsetBloc21.AddRange(DumpHelper.GetByte3(_tmpBytes.Count));

                    bool hasNom = !string.IsNullOrEmpty(ticket.ValeurNom);
                    bool hasPrenom = !string.IsNullOrEmpty(ticket.ValeurPrenom);
                    bool hasPlacement = !string.IsNullOrEmpty(ticket.ValeurPlacement);
                    bool hasTelephone = !string.IsNullOrEmpty(ticket.ValeurTelephone);

                    // One 16777215 marker per written ticket, so this block lines up entry for
                    // entry with the barcode offset block.
                    _tmpBytesOffsetBloc23.AddRange(DumpHelper.GetByte3(16777215));

                    // Kept for the name-ordered offset block built after the loop.
                    ticket.Offset = _tmpBytes.Count;

                    int index = 0;
                    // First flag byte: 64 erased or else 128 stamped, +32 duplicate, +16 local
                    // stamp, name +8 benched or +4 inline, first name +2 benched or +1 inline. For
                    // example, an erased duplicate with a benched name gives 104.
                    if (ticket.Supprimer)
                    {
                        index += 64;// 2^6
                        //ticket effacé
                        l_lnbTicketEffaces++;
                        l_lnbPalcesTicketEffaces++;
                    }
                    else if (ticket.Compostage)
                    {
                        index += 128;// 2^7
                        //ticket compostés
                        l_lnbTicketCompostes++;
                        l_lnbPalcesTicketCompostes++;
                    }
                    else
                    {
                        //ticket valide
                        l_lnbTicketValides++;
                        l_lnbPalcesTicketValides++;
                    }
                    if (ticket.Duplicata)
                    {
                        index += 32;// 2^5
                    }
                    if (ticket.Compostagelocal)
                    {
                        index += 16;// 2^4
                    }
                    if (hasNom)
                    {
                        index += noms.Get(ticket.ValeurNom).Benched ? 8 : 4;
                    }
                    if (hasPrenom)
                    {
                        index += prenoms.Get(ticket.ValeurPrenom).Benched ? 2 : 1;
                    }

                    _tmpBytes.Add(DumpHelper.GetByte1((short)index));

                    // Version 2 inserts a byte of remaining stamps clamped to 255 right after the
                    // first flag byte.
                    if (Version == 2)
                    {
                        if (ticket.NbCompostageRestant > 255)
                        {
                            _tmpBytes.Add(DumpHelper.GetByte1(255));
                        }
                        else
                        {
                            _tmpBytes.Add(DumpHelper.GetByte1((short)ticket.NbCompostageRestant));
                        }
                    }

                    index = 0;
                    // Second byte: editor index shifted left 5, plus 4 always, plus 2 when the
                    // barcode is numeric, e.g. editor 1 with a numeric barcode gives 38.
                    index += ((short)(editeurs.Get(ticket.ValeurEditeur).Index)) << 5;
                    index += 4;

                    if (DumpHelper.IsNumerique(ticket.CodeBarre))
                    {
                        index += 2;
                    }

                    _tmpBytes.Add(DumpHelper.GetByte1((short)index));

                    int indexRepresentation = representations.IndexOf(representation);
                    ITarif tarif = tarifs.Get(ticket.ValeurTarif);
                    int indexTarif = tarif.Index;

                    // The ticket's representation and tariff indexes are packed the same way as in
                    // block 8, and the pair's position is written; `IndexOf` gives -1 when no
                    // session row paired that tariff with that representation.
                    int index_tarifs = ListeRepTarif.IndexOf((indexRepresentation << 16) + indexTarif);
                    _tmpBytes.AddRange(DumpHelper.GetByte2((short)index_tarifs));

                    // Index dans le lot des versions
                    _tmpBytes.Add(DumpHelper.GetByte1(1));

                    // Un code barre comme numerique
                    if (DumpHelper.IsNumerique(ticket.CodeBarre))
                    {
                        // A numeric barcode is compressed and flagged by bit 2 of the second byte;
                        // any other barcode is written as plain bytes.
                        _tmpBytes.AddRange(DumpHelper.Compress(ticket.CodeBarre, false));
                    }
                    else // un code barre comme literal avec masque
                    {
                        _tmpBytes.AddRange(DumpHelper.Tobytes(ticket.CodeBarre)); // le masque est contenu dans le ticket pour l'instant
                    }

                    // Third byte starts at 192 (3 << 6); phone adds 8 if benched or 4 if inline,
                    // placement adds 2 or 1.
                    index = 3 << 6;
                    if (hasTelephone)
                    {
                        index += telephones.Get(ticket.ValeurTelephone).Benched ? 8 : 4;
                    }
                    if (hasPlacement)
                    {
                        index += placements.Get(ticket.ValeurPlacement).Benched ? 2 : 1;
                    }
                    _tmpBytes.Add(DumpHelper.GetByte1((short)index));

                    // The optional fields follow in flag order: name, first name, phone,
                    // placement. A benched value is a 2-byte index; an inline value is
                    // zero-terminated text, except the phone, which is compressed with no
                    // terminator.
                    if (hasNom)
                    {
                        ILabel label = noms.Get(ticket.ValeurNom);
                        if (label.Benched)
                        {
                            _tmpBytes.AddRange(DumpHelper.GetByte2((short)label.Index));
                        }
                        else
                        {
                            _tmpBytes.AddRange(DumpHelper.Tobytes(label.Valeur));
                            _tmpBytes.Add(DumpHelper.GetByte1((0)));
                        }
                    }
                    if (hasPrenom)
                    {
                        ILabel label = prenoms.Get(ticket.ValeurPrenom);
                        if (label.Benched)
                        {
                            _tmpBytes.AddRange(DumpHelper.GetByte2((short)label.Index));
                        }
                        else
                        {
                            _tmpBytes.AddRange(DumpHelper.Tobytes(label.Valeur));
                            _tmpBytes.Add(DumpHelper.GetByte1((0)));
                        }
                    }
                    if (hasTelephone)
                    {
                        ILabel label = telephones.Get(ticket.ValeurTelephone);
                        if (label.Benched)
                        {
                            _tmpBytes.AddRange(DumpHelper.GetByte2((short)label.Index));
                        }
                        else
                        {
                            _tmpBytes.AddRange(DumpHelper.Compress(label.Valeur));
                        }
                    }
                    if (hasPlacement)
                    {
                        ILabel label = placements.Get(ticket.ValeurPlacement);
                        if (label.Benched)
                        {
                            _tmpBytes.AddRange(DumpHelper.GetByte2((short)label.Index));
                        }
                        else
                        {
                            _tmpBytes.AddRange(DumpHelper.Tobytes(label.Valeur));
                            _tmpBytes.Add(DumpHelper.GetByte1((0)));
                        }
                    }
                }
            }

            // Full mode writes the ticket block before its index blocks. Increment mode writes the
            // barcode offsets before the increment ticket block.
            if (!pIncremente)
            {
                AddBloc(_tmpBytes, Type_Bloc.BILLETS);
            }

            // Stays empty unless both listing and names are on; `AddBloc` then drops the
            // name-index block.
            foreach (string itemKey in ticketsByName.Keys)
            {
                foreach (ITicketOnline ticket in ticketsByName[itemKey])
                {
                    _tmpBytesOffsetBloc20.AddRange(DumpHelper.GetByte3(ticket.Offset));
                }
            }

            // These index blocks are written only in full mode; increment mode keeps only the
            // barcode offsets.
            if (!pIncremente)
            {
                AddBloc(_tmpBytesOffsetBloc20, Type_Bloc.INDEX_NOMIDX);
                AddBloc(_tmpBytesOffsetBloc21, Type_Bloc.INDEX_BARIDX);
                AddBloc(_tmpBytesOffsetBloc22, Type_Bloc.HISTORY);
                AddBloc(_tmpBytesOffsetBloc23, Type_Bloc.INDEX_HISTORY);
            }
            else
            {
                AddBloc(_tmpBytesOffsetBloc21, Type_Bloc.INC_BARIDX);
            }

            if (pIncremente)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_BILLETS);
            }
        }

        #endregion Bloc_19

        #region Bloc_38

        /// <summary>
        /// Writes only histories that are stamped, erased, notified or unstamped.
        /// `GetTicketHistory` always sets the last two to false, so here only stamped or erased
        /// records are written. The block type is the increment one whatever the flag is.
        /// </summary>
        public void CreateBloc_38(bool pIncrement)
        {
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();
            foreach (ITickectHistory ticketHistory in tickethistories)
            {
                if (ticketHistory.Compostage
                    || ticketHistory.Supprimer
                    || ticketHistory.Notification
                    || ticketHistory.Decompostage)
                {
                    // The size excludes its own 2 bytes: 1 length byte + barcode + 2 info bytes, +
                    // 3 with a time. For example, a 10-character barcode with a time gives 16.
                    int taille = ticketHistory.CodeBarre.Length + 3;
                    taille += ticketHistory.Heure != null ? 3 : 0;

                    _tmpBytes.AddRange(DumpHelper.GetByte2((short)taille));
                    _tmpBytes.Add(DumpHelper.GetByte1((short)ticketHistory.CodeBarre.Length));
                    _tmpBytes.AddRange(DumpHelper.Tobytes(ticketHistory.CodeBarre));

                    // Info word: bit 15 offline, bit 14 time present, bits 4–13 agent index, low
                    // bits the action (8 stamped, 11 notified, 10 erased, 9 unstamped). For
                    // example, offline, timed, agent 5, stamped gives 32768 + 16384 + 80 + 8 =
                    // 49240.
                    int moreInfos = 0;

                    if (ticketHistory.IsOffline)
                    {
                        moreInfos = 16384 << 1;
                    }

                    if (ticketHistory.Heure != null)
                    {
                        moreInfos += 16384;
                    }

                    // The agent index is masked to 10 bits, so index 1024 would be written as 0.
                    int index = 1023 & ticketHistory.Agent.Index;
                    moreInfos += index << 4;
                    if (ticketHistory.Compostage)
                    {
                        moreInfos += 8;// 2^3
                    }
                    else if (ticketHistory.Notification)
                    {
                        moreInfos += 11;//2^3+2^1+2^0
                    }
                    else if (ticketHistory.Supprimer)
                    {
                        moreInfos += 10;//2^3+2^1
                    }
                    else if (ticketHistory.Decompostage)
                    {
                        moreInfos += 9;//2^3+2^0
                    }
                    _tmpBytes.AddRange(DumpHelper.GetByte2((short)moreInfos));

                    if (ticketHistory.Heure != null)
                    {
                        _tmpBytes.AddRange(ticketHistory.Heure.Date3);
                    }
                }
            }

            AddBloc(_tmpBytes, Type_Bloc.INC_MODIFICATIONS);
        }

        #endregion Bloc_38

        #region Bloc_41

        /// <summary>
        /// Six 3-byte totals. It runs last in `BuildBinary`, so it includes the online counts from
        /// block 19 and the offline counts from block 43. Offline stamped and erased tickets add to
        /// the ticket totals but not to the place totals.
        /// </summary>
        public void CreateBloc_41(bool pIncrement)
        {
            _tmpBytes.Clear();
            _tmpBytes.AddRange(DumpHelper.GetByte3(l_lnbTicketValides));
            _tmpBytes.AddRange(DumpHelper.GetByte3(l_lnbTicketCompostes));
            _tmpBytes.AddRange(DumpHelper.GetByte3(l_lnbTicketEffaces));
            _tmpBytes.AddRange(DumpHelper.GetByte3(l_lnbPalcesTicketValides));
            _tmpBytes.AddRange(DumpHelper.GetByte3(l_lnbPalcesTicketCompostes));
            _tmpBytes.AddRange(DumpHelper.GetByte3(l_lnbPalcesTicketEffaces));

            if (pIncrement)
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_COMPTE_BILLETS);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.COMPTE_BILLETS);
            }
        }

        #endregion Bloc_41

        #region Bloc_43

        /// <summary>
        /// Only version 1 takes the V1 layout; every other value uses V2.
        /// </summary>
        private void CreateBloc_43(bool pIncrement)
        {
            if (Version == 1)
            {
                CreateBloc_43_V1(pIncrement);
            }
            else
            {
                CreateBloc_43_V2(pIncrement);
            }
        }

        /// <summary>
        /// Gives each till its own byte file of segments, one segment per rep/till entry with
        /// tickets, and builds a 22-byte descriptor per entry. Each descriptor's segment offset is
        /// patched in after all segments exist.
        /// </summary>
        private void CreateBloc_43_V2(bool pIncrement)
        {
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();
            _tmpBytesTicketsFile.Clear();
            _tmpBytesTickets.Clear();

            int offset = 0;
            int index = -1;
            int fileId = 1;
            int caisseId = -1;
            Caisse caisse = null;
            foreach (IRepresentationCaisse idrepcaisse in representationsCaisses.Values)
            {
                if (idrepcaisse.Representation != null)
                {
                    lnbTicketDegradeEffaces = lnbTicketDegradeCompostes = l_lnbTicketDegradeValides = 0;
                    index++;

                    caisseId = Convert.ToInt32(idrepcaisse.IdRepCaisse.Substring(7, 5));
                    // The till always exists, because `BuildLists` created one for every key's
                    // till id.
                    caisse = caissesById[caisseId] as Caisse;

                    // A file id is assigned only to a till with tickets and without one yet,
                    // numbered 1 to 127 to fit the 7 bits in the till word. Tills beyond that keep
                    // 0, and no header is written for them.
                    if (caisse.FileId == 0 && caisse.Tickets.Count > 0 && fileId < 128)
                    {
                        caisse.FileId = fileId++;
                        caisse.Offset = -1;
                    }

                    if (idrepcaisse.Tickets.Count > 0)
                    {
                        // In full mode, each segment starts with the 3-byte start of the till's
                        // previous segment, -1 for the first. Increment mode instead writes a
                        // 2-byte running segment counter. `Offset` then points to the new segment.
                        int byteLen = caisse.File.Count;
                        if (!pIncrement)
                        {
                            caisse.File.AddRange(DumpHelper.GetByte3(caisse.Offset));
                        }
                        else
                        {
                            caisse.File.AddRange(DumpHelper.GetByte2((short)offset));
                            offset++;
                        }

                        caisse.Offset = byteLen;
                        // `Convert.ToInt16` throws `OverflowException` above 32767 tickets before
                        // the count is widened to 3 bytes.
                        caisse.File.AddRange(DumpHelper.GetByte3(Convert.ToInt16(idrepcaisse.Tickets.Count)));
                        foreach (TicketOffline ticket in idrepcaisse.Tickets)
                        {
                            int index1 = 0;
                            int nbPlaces = ticket.Increment;

                            if (ticket.Supprimer)
                            {
                                index1 += 4;    // (4) T

                                lnbTicketDegradeEffaces++;
                                l_lnbTicketEffaces++;

                                //ticket effacé
                            }
                            else if (ticket.Compostage)
                            {
                                index1 += 8;    // (8)  T
                                lnbTicketDegradeCompostes++;

                                //ticket compostés
                                l_lnbTicketCompostes++;
                            }
                            else
                            {
                                l_lnbTicketDegradeValides++;

                                //ticket valide
                                l_lnbTicketValides++;
                                l_lnbPalcesTicketValides++;
                            }

                            if (ticket.Duplicata)
                            {
                                index1 += 2;    // (2)  D
                            }
                            if (ticket.Compostagelocal)
                            {
                                index1 += 1;    // (1)  L
                            }

                            // The low 20 bits hold the places and bits 20–23 the flags (4 erased
                            // or 8 stamped, +2 duplicate, +1 local). For example, 2 places, erased
                            // and duplicate give 2 + (6 << 20) = 6291458.
                            nbPlaces += index1 << 20;

                            _tmpBytesTickets.Clear();

                            // Each ticket is 7 bytes: 3 bytes of places and flags, a
                            // remaining-stamp byte clamped to 255, and a 16777215 marker.
                            _tmpBytesTickets.AddRange(DumpHelper.GetByte3(nbPlaces));

                            //V2
                            if (ticket.NbCompostageRestant > 255)
                            {
                                _tmpBytesTickets.Add(DumpHelper.GetByte1(255));
                            }
                            else
                            {
                                _tmpBytesTickets.Add(DumpHelper.GetByte1((short)ticket.NbCompostageRestant));
                            }
                            _tmpBytesTickets.AddRange(DumpHelper.GetByte3(16777215));

                            caisse.File.AddRange((byte[])_tmpBytesTickets.ToArray(typeof(byte)));
                        }
                    }

                    // Descriptor layout: 6-byte compressed key, 2-byte representation index,
                    // 2-byte till index, a 3-byte -1 placeholder at byte 10, then the three 3-byte
                    // totals, 22 bytes in all.
                    byte[] idrepbytes = DumpHelper.CompressByQuartet(idrepcaisse.IdRepCaisse);
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte6(idrepbytes));
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte2((short)idrepcaisse.Representation.Index));
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte2((short)caisse.Index));
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte3(-1));
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte3(l_lnbTicketDegradeValides));
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte3(lnbTicketDegradeCompostes));
                    _tmpBytesOffset.AddRange(DumpHelper.GetByte3(lnbTicketDegradeEffaces));
                }
            }
            ArrayList tmpFile = new ArrayList();
            _tmpBytes.Clear();
            // Till files are concatenated in dictionary order. In full mode a till with a file id
            // gets a 3-byte length and a 1-byte id header. The till word is the id's low 17 bits
            // plus the file id shifted 17, e.g. till 45 in file 2 gives 262189.
            foreach (Caisse i in caissesById.Values)
            {
                if (!pIncrement && i.FileId != 0)
                {
                    _tmpBytes.AddRange(DumpHelper.GetByte3(i.File.Count));
                    _tmpBytes.Add(DumpHelper.GetByte1((short)i.FileId));
                }

                _tmpBytes.AddRange((byte[])i.File.ToArray(typeof(byte)));
                int idCaisse = i.Id & 131071;
                if (!pIncrement)
                {
                    idCaisse += (i.FileId & 127) << 17;
                }

                tmpFile.AddRange(DumpHelper.GetByte3(idCaisse)); //131071 (2^17)-1
            }

            //MAJ de l'offset du ticket dans les représentations_Caisse
            offset = 10;// offset du ticket dans la représentation

            // Descriptors are 22 bytes apart and the placeholder sits 10 bytes in. Each one
            // receives its till's final `Offset`, which is the start of that till's last segment,
            // and the segments chain back from there.
            foreach (IRepresentationCaisse idrepcaisse in representationsCaisses.Values)
            {
                if (idrepcaisse.Representation != null)
                {
                    _tmpBytesOffset.SetRange(offset, DumpHelper.GetByte3(caissesById[Convert.ToInt32(idrepcaisse.IdRepCaisse.Substring(7, 5))].Offset));
                    offset = offset + 22;
                }
            }

            // The block order differs by mode: full writes tickets, tills, then descriptors;
            // increment writes tills, descriptors, then tickets.
            if (!pIncrement)
            {
                AddBloc(_tmpBytes, Type_Bloc.BILLETS_MODE_DEGRADE);
                AddBloc(tmpFile, Type_Bloc.ID_CAISSE);
                AddBloc(_tmpBytesOffset, Type_Bloc.ID_REPRESENTATION_CAISSE);
            }
            else
            {
                AddBloc(tmpFile, Type_Bloc.INC_ID_CAISSE);
                AddBloc(_tmpBytesOffset, Type_Bloc.INC_ID_REPRESENTATION_CAISSE);
                AddBloc(_tmpBytes, Type_Bloc.INC_BILLETS_MODE_DEGRADE);
            }
        }

        /// <summary>
        /// Puts every segment into one shared file with file id 1. Full mode starts each segment
        /// with 16777215, while increment mode starts it with the 2-byte entry number. A 2-byte
        /// count follows, then 6-byte tickets that carry no duplicate flag.
        /// </summary>
        private void CreateBloc_43_V1(bool pIncrement)
        {
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();
            _tmpBytesTicketsFile.Clear();
            _tmpBytesTickets.Clear();

            int offset = 0;
            // Counts the entries that have a representation; increment mode writes this number as
            // the segment header.
            int index = -1;
            int fileId = 1;
            foreach (IRepresentationCaisse idrepcaisse in representationsCaisses.Values)
            {
                if (idrepcaisse.Representation != null)
                {
                    lnbTicketDegradeEffaces = lnbTicketDegradeCompostes = l_lnbTicketDegradeValides = 0;
                    index++;

                    if (idrepcaisse.Tickets.Count > 0)
                    {
                        offset = _tmpBytesTicketsFile.Count;
                        if (pIncrement)
                        {
                            _tmpBytesTicketsFile.AddRange(DumpHelper.GetByte2((short)index));
                        }
                        else
                        {
                            _tmpBytesTicketsFile.AddRange(DumpHelper.GetByte3(16777215));
                        }

                        _tmpBytesTicketsFile.AddRange(DumpHelper.GetByte2(Convert.ToInt16(idrepcaisse.Tickets.Count)));
                        foreach (TicketOffline ticket in idrepcaisse.Tickets)
                        {
                            int index1 = 0;
                            int index2 = ticket.Increment;
                            if (ticket.Supprimer)
                            {
                                index1 += 4;    // (4) T
                                lnbTicketDegradeEffaces++;

                                //ticket effacé
                                l_lnbTicketEffaces++;
                            }
                            else if (ticket.Compostage)
                            {
                                index1 += 8;    // (8)  T
                                lnbTicketDegradeCompostes++;
                                //ticket compostés
                                l_lnbTicketCompostes++;
                            }
                            else
                            {
                                l_lnbTicketDegradeValides++;

                                //ticket valide
                                l_lnbTicketValides++;
                                l_lnbPalcesTicketValides++;
                            }

                            if (ticket.Compostagelocal)
                            {
                                index1 += 1;    // (1)  L
                            }

                            index2 = index2 + (index1 << 20);

                            _tmpBytesTickets.Clear();
                            _tmpBytesTickets.AddRange(DumpHelper.GetByte3(index2));
                            _tmpBytesTickets.AddRange(DumpHelper.GetByte3(16777215));
                            _tmpBytesTicketsFile.AddRange((byte[])_tmpBytesTickets.ToArray(typeof(byte)));
                        }
                    }

                    // Descriptor: raw key text, 2-byte representation index, 3-byte segment
                    // offset, file id byte, then the three totals. In full mode an entry without
                    // tickets gets 16777215 as its offset.
                    if (!pIncrement)
                    {
                        _tmpBytesOffset.AddRange(DumpHelper.Tobytes(idrepcaisse.IdRepCaisse));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte2((short)idrepcaisse.Representation.Index));
                        if (idrepcaisse.Tickets.Count > 0)
                        {
                            _tmpBytesOffset.AddRange(DumpHelper.GetByte3(offset));
                        }
                        else
                        {
                            _tmpBytesOffset.AddRange(DumpHelper.GetByte3(16777215));
                        }
                        _tmpBytesOffset.Add(DumpHelper.GetByte1((short)fileId));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(l_lnbTicketDegradeValides));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(lnbTicketDegradeCompostes));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(lnbTicketDegradeEffaces));
                    }
                    else
                    {
                        _tmpBytesOffset.AddRange(DumpHelper.Tobytes(idrepcaisse.IdRepCaisse));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte2((short)idrepcaisse.Representation.Index));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(offset));
                        _tmpBytesOffset.Add(DumpHelper.GetByte1((short)fileId));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(l_lnbTicketDegradeValides));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(lnbTicketDegradeCompostes));
                        _tmpBytesOffset.AddRange(DumpHelper.GetByte3(lnbTicketDegradeEffaces));
                    }
                }
            }
            // The full block wraps the shared file in a 3-byte length and file id 1. In increment
            // mode the two blocks are written only when some segment exists.
            if (!pIncrement)
            {
                _tmpBytes.AddRange(DumpHelper.GetByte3(_tmpBytesTicketsFile.Count));
                _tmpBytes.Add(DumpHelper.GetByte1(1));
                _tmpBytes.AddRange(_tmpBytesTicketsFile);

                AddBloc(_tmpBytes, Type_Bloc.BILLETS_MODE_DEGRADE);
                AddBloc(_tmpBytesOffset, Type_Bloc.ID_REPRESENTATION_CAISSE);
            }
            else
            {
                if (_tmpBytesTicketsFile.Count > 0)
                {
                    _tmpBytes.AddRange(DumpHelper.GetByte3(_tmpBytesTicketsFile.Count));
                    _tmpBytes.Add(DumpHelper.GetByte1((short)fileId));
                    _tmpBytes.AddRange(_tmpBytesTicketsFile);

                    AddBloc(_tmpBytes, Type_Bloc.INC_BILLETS_MODE_DEGRADE);
                    AddBloc(_tmpBytesOffset, Type_Bloc.INC_ID_REPRESENTATION_CAISSE);
                }
            }
        }

        private void CreateBloc_47(bool pIncrement)
        {
            _tmpBytes.Clear();
            if (!pIncrement)
            {
                AddBloc(_tmpBytes, Type_Bloc.ID_CAISSE);
            }
            else
            {
                AddBloc(_tmpBytes, Type_Bloc.INC_ID_CAISSE);
            }
        }

        #endregion Bloc_43

        #endregion Binary

        #region LocalLog

        /// <summary>
        /// StartWatch
        /// </summary>
        private void StartWatch()
        {
            // `Start` after `Stop` resumes from the previous elapsed time; only `StopWatch`'s
            // `Reset` brings it back to zero.
            if (sw.IsRunning)
            {
                sw.Stop();
            }
            sw.Start();
        }

        /// <summary>
        /// StopWatch :
        /// </summary>
        /// <param name="pMethod">The p method.</param>
        private void StopWatch(string pMethod)
        {
            // Logs the total for the named phase and then resets the stopwatch, so the next phase
            // is timed from zero.
            sw.Stop();
            LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Configuration.Ip, pMethod, sw.Elapsed));
            sw.Reset();
        }

        /// <summary>
        /// Logs without stopping the stopwatch, so successive calls show cumulative times since
        /// `StartWatch`.
        /// </summary>
        private void LogWatch(string pMethod)
        {
            LoggerPerformances.Debug(string.Format("{0}-{1}:{2}", Configuration.Ip, pMethod, sw.Elapsed));
        }

        private void Log(string pMethod)
        {
            DumpFileLogger.Debug(string.Format("{0}:{1}", Configuration.Ip, pMethod, sw.Elapsed));
        }

        /// <summary>
        /// Field initializers run before any constructor, so the stopwatch exists before `Build`
        /// uses it.
        /// </summary>
        private Stopwatch sw = new Stopwatch();

        #endregion LocalLog

        /// <summary>
        /// Empties and then drops every buffer and collection, so any later member call or second
        /// `Dispose` dereferences a null field. `ListeIdRepIdCaisses` is only dropped, not cleared,
        /// so the list taken from the configuration keeps its entries.
        /// </summary>
        public void Dispose()
        {
            _allBytes.Clear();
            _tmpBytes.Clear();
            _tmpBytesOffset.Clear();
            _tmpBytesTicketsFile.Clear();
            _tmpBytesTickets.Clear();
            _tmpBytesOffsetBloc20.Clear();
            _tmpBytesOffsetBloc21.Clear();
            _tmpBytesOffsetBloc22.Clear();
            _tmpBytesOffsetBloc23.Clear();

            _allBytes = null;
            _tmpBytes = null;
            _tmpBytesOffset = null;
            _tmpBytesTicketsFile = null;
            _tmpBytesTickets = null;
            _tmpBytesOffsetBloc20 = null;
            _tmpBytesOffsetBloc21 = null;
            _tmpBytesOffsetBloc22 = null;
            _tmpBytesOffsetBloc23 = null;

            ListeIdReps.Clear();
            ListIdCaisses.Clear();
            ListeRepTarif.Clear();

            representations.Clear();
            representationsCaisses.Clear();
            horaires.Clear();
            ticketOnlines.Clear();
            ticketOfflines.Clear();
            tickethistories.Clear();
            tarifs.Clear();
            agents.Clear();
            editeurs.Clear();
            evenements.Clear();
            noms.Clear();
            prenoms.Clear();
            placements.Clear();
            telephones.Clear();
            caissesById.Clear();
            ticketsByName.Clear();

            ListeIdRepIdCaisses = null;
            ListeIdReps = null;
            ListeRepTarif = null;
            ListIdCaisses = null;
            representations = null;
            representationsCaisses = null;
            horaires = null;
            ticketOnlines = null;
            ticketOfflines = null;
            tickethistories = null;
            tarifs = null;
            agents = null;
            editeurs = null;
            evenements = null;
            noms = null;
            prenoms = null;
            placements = null;
            telephones = null;
            caissesById = null;
            ticketsByName = null;
            seances = null;
            billets = null;
            _CypherConfiguration = null;
            if (sw.IsRunning)
            {
                sw.Stop();
            }
            sw = null;
        }
    }

    #endregion BuildHelpers
}
