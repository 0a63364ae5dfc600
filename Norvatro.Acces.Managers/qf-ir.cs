/*
 * Declares state holders for AX500 turnstiles and barcode scans, and a manager that reads infrared
 * people counters through a native FTP library. QuantaflowIRManager.ProcessNewEntries opens a link
 * by IP address and finds the control point. It then parses Data,
 * "utid:numero[:total:entries:exits]", and calls Compt for the device's cumulative counts. On
 * success it stores the new counts in Data and passes the differences to UpdateCounters inside a
 * transaction. The link is closed in a finally block once it has been opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Data.SqlClient;
using System.Threading;

namespace Norvatro.Acces.Managers
{
    /// <summary>
    /// Holds per-turnstile state for group passage: the single-opening flag, opening time per
    /// person, a timer and thread, the closing time and the openings remaining. Every member is a
    /// plain get/set with no checks.
    /// </summary>
    public class AX500Instance
    {
        bool isOuvertureUnique;

        public bool IsOuvertureUnique
        {
            get { return isOuvertureUnique; }
            set { isOuvertureUnique = value; }
        }
        int tempsOuvertureParPersonne;

        public int TempsOuvertureParPersonne
        {
            get { return tempsOuvertureParPersonne; }
            set { tempsOuvertureParPersonne = value; }
        }
        Timer timerPassageGroupe;

        public Timer TimerPassageGroupe
        {
            get { return timerPassageGroupe; }
            set { timerPassageGroupe = value; }
        }
        Thread threadPassageGroupe;

        public Thread ThreadPassageGroupe
        {
            get { return threadPassageGroupe; }
            set { threadPassageGroupe = value; }
        }

        /// <summary>
        /// This starts at DateTime.MinValue until a closing time is assigned.
        /// </summary>
        DateTime dateFermetureTouniquet = DateTime.MinValue;

        public DateTime DateFermetureTouniquet
        {
            get { return dateFermetureTouniquet; }
            set { dateFermetureTouniquet = value; }
        }

        /// <summary>
        /// nombre d'ouvertures restantes (mode groupe)
        /// </summary>
        int nbOpenRestant;

        public int NbOpenRestant
        {
            get { return nbOpenRestant; }
            set { nbOpenRestant = value; }
        }
    }

    /// <summary>
    /// Holds one barcode read with its reader, entry, IP address and batch id. ScanDt is set to the
    /// construction time, and Pvs starts as an empty, non-null list.
    /// </summary>
    public class ScanAx500
    {
        string _sBatchId = string.Empty;
        string _sIp = string.Empty;
        string _sReader = string.Empty;
        string _sCodeBarre = string.Empty;
        string _sEntry = string.Empty;
        DateTime _dtScan = DateTime.Now;

        public ScanAx500(string sEntry, string sReader, string sIp, string sBatchId, string sBarCode)
        {
            _sCodeBarre = sBarCode;
            _sReader = sReader;
            _sEntry = sEntry;
            _sIp = sIp;
            _dtScan = DateTime.Now;
            _sBatchId = sBatchId;
        }

        public string BatchId
        {
            get { return _sBatchId; }
            set { _sBatchId = value; }
        }

        public string Ip
        {
            get { return _sIp; }
            set { _sIp = value; }
        }
        public string Reader
        {
            get { return _sReader; }
            set { _sReader = value; }
        }
        public string BarCode
        {
            get { return _sCodeBarre; }
            set { _sCodeBarre = value; }
        }
        public string Entry
        {
            get { return _sEntry; }
            set { _sEntry = value; }
        }
        public DateTime ScanDt
        {
            get { return _dtScan; }
            set { _dtScan = value; }
        }
        List<string> _lstPvs = new List<string>();
        public List<string> Pvs
        {
            get { return _lstPvs; }
            set { _lstPvs = value; }
        }
    }

    public class QuantaflowIRManager : PointControleManagerBase
    {
        private const string PROP_ADRESSE_IP = "AdresseIp";

        #region Datas
        private System.Data.DataRowView Datas;
        #endregion

        /// <summary>
        /// ProcessNewEntries treats a return above 0 from InitFtp as an open link id, passed to
        /// Compt and CloseCom, and any other return as a failure to connect.
        /// </summary>
        [DllImport("QfLComFTP.dll", EntryPoint = "Init_FTP_VC")]
        public static extern int InitFtp([MarshalAs(UnmanagedType.LPStr)]string ip, int passive);

        [DllImport("QfLComFTP.dll", EntryPoint = "Close_Com_VC")]
        public static extern int CloseCom(int comId, bool force);

        /// <summary>
        /// The three counts are filled through ref parameters. ProcessNewEntries acts only when the
        /// return value is 0.
        /// </summary>
        [DllImport("QfLComFTP.dll", EntryPoint = "Compt_VC")]
        public static extern int Compt(int comId, int UTId, string client, ref int nbEntrees, ref int nbSorties, ref int nbIndeterm);

        [DllImport("QfLComFTP.dll", EntryPoint = "RapatrierRes_VC")]
        public static extern int RapatrierRes(int comId, int UTId, string client, string date,
                                                      string path, string retName, ref int progress, ref long taille);

        [DllImport("QfLComFTP.dll", EntryPoint = "ConvertASCII_VC")]
        public static extern int ConvertAscii(string source, string dest);

        [DllImport("QfLComFTP.dll", EntryPoint = "GetTimeType")]
        public static extern int GetTimeType(int jour, int mois, int annee, ref int decalage, ref int chmntHeure);

        /// <summary>
        /// The private constructor makes callers supply the control point row.
        /// </summary>
        private QuantaflowIRManager()
        { }

        public QuantaflowIRManager(System.Data.DataRowView datas)
        {
            this.Datas = datas;
        }

        public override void ProcessNewEntries()
        {
            base.ProcessNewEntries();
            IPointControleInfos pointControleInfos = null;
            string ip = this.Datas[PROP_ADRESSE_IP].ToString();
            // When this returns 0 or less the method does nothing: no lookup, no transaction and
            // no CloseCom.
            int comId = InitFtp(ip, 0);
            if (comId > 0)
            {
                try
                {
                    LoggerAccesManagerQuantaflowIR.Current.LogDebug("Process Quantaflow " + ip);
                    pointControleInfos = PointControleManagerFactory.PointControleInfosFinder.Find(ip, "");
                    if (pointControleInfos == null)
                    {
                        LoggerAccesManagerQuantaflowIR.Current.LogDebug("Infos sur le point de controle introuvables (IP: " + ip + ")");
                        return;
                    }
                    string Data = pointControleInfos.Data;
                    // Returning here still runs the finally block, which closes the link and rolls
                    // back, because pointControleInfos is set.
                    if (string.IsNullOrEmpty(Data))
                        return;
                    try
                    {
                        // For example "3:ABC:0:120:95" gives utid 3, numero "ABC", total 0, and
                        // 120 entries and 95 exits as previous counts. With only two fields the
                        // previous counts are 0, so the first poll reports the device's full
                        // totals.
                        string[] donnees = Data.Split(':');
                        int utid = Int32.Parse(donnees[0]);
                        string numero = donnees[1];
                        int totalEntree = 0;
                        int entreesPrecedentes = 0;
                        int sortiesPrecedentes = 0;
                        // With three or four fields the missing indexes throw. The catch below
                        // logs it and Data stays unchanged.
                        if (donnees.Length > 2)
                        {
                            totalEntree = Int32.Parse(donnees[2]);
                            entreesPrecedentes = Int32.Parse(donnees[3]);
                            sortiesPrecedentes = Int32.Parse(donnees[4]);
                        }
                        int entrees = 0;
                        int sorties = 0;
                        int nbIndet = 0;

                        int result = Compt(comId, utid, numero, ref entrees, ref sorties, ref nbIndet);
                        LoggerAccesManagerQuantaflowIR.Current.LogDebug("Resultats 'compt' :  result = " + result
                                                                        + " entrees = " + entrees
                                                                        + " sorties = " + sorties
                                                                        + " nbIndet = " + nbIndet);
                        switch (result)
                        {
                            case 0:
                                // A device count below the stored one is treated as a reset: the
                                // previous value drops to the current one, so the difference is 0.
                                // For example, stored 120 and device 5 gives no entries, and 5 is
                                // stored for the next poll.
                                if (entrees < entreesPrecedentes)
                                    entreesPrecedentes = entrees;
                                if (sorties < sortiesPrecedentes)
                                    sortiesPrecedentes = sorties;

                                pointControleInfos.TransactionStart();
                                // Only the counts change, and total is written back as read.
                                // Stored 120/95 with device 130/97 gives UpdateCounters(10, 2) and
                                // Data "3:ABC:0:130:97".
                                pointControleInfos.Data = string.Format("{0}:{1}:{2}:{3}:{4}", utid, numero, totalEntree, entrees, sorties);
                                pointControleInfos.UpdateCounters(entrees - entreesPrecedentes, sorties - sortiesPrecedentes);
                                pointControleInfos.TransactionCommit();

                                break;
                            // Results -2, -1 and 1, like any other non-zero value, change nothing.
                            // Data keeps its old counts, so the next successful poll counts from
                            // them.
                            case -2:
                                break;
                            case -1:
                                break;
                            case 1:
                                break;
                        }

                    }
                    catch (Exception ex)
                    {
                        LoggerAccesManagerQuantaflowIR.Current.Log(ex);
                    }
                }
                finally
                {
                    // This runs on every path once the link is open, including after
                    // TransactionCommit. Rollback is skipped only when no control point was found.
                    CloseCom(comId, true);
                    if (pointControleInfos != null)
                        pointControleInfos.TransactionRollback();
                }
            }
        }
    }
}
