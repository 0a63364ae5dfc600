/*
 * Connects this program to an access-control server over TCP and drives turnstile readers through
 * it. A singleton connects to the configured server, or to loopback when the setting is missing or
 * unparsable. A reader thread cuts the incoming byte stream into frames on bytes 2 and 3 and
 * queues them, and a worker thread parses each frame into key/value pairs and dispatches it by
 * mode and event type. A ticket read is checked through a control-point lookup, kept as a pending
 * scan for its reader and entry, and turned into access records when that turnstile's passage
 * event arrives. Replies are key/value collections for display text, lights, sound and open/close
 * commands, written back with a fixed four-byte trailer. Work for one device IP runs under a
 * per-IP lock; after a refusal the welcome screen returns after a configurable delay unless
 * another event comes first, and a timer retries the connection every 10 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using Norvatro.Collections;
using Norvatro.Acces.Managers.Configuration;

namespace Norvatro.Acces.Managers
{
    /// <summary>
    /// Only one instance is ever built, through the Manager property; IDisposable lets
    /// DisposeManager stop the reconnect timer, both threads and the socket.
    /// </summary>
    public class AX500Manager : PointControleManagerBase,IDisposable
    {
        #region variables

        /// <summary>
        /// AppSettings keys for how many milliseconds the red, yellow and green states last before
        /// the display is reset; the DureeDiode properties read each key once and fall back to
        /// 1000.
        /// </summary>
        public const string KEY_CONFIG_TEMPS_DIODE_RED = "Ax500TimeRed";
        public const string KEY_CONFIG_TEMPS_DIODE_YELLOW = "Ax500TimeYellow";
        public const string KEY_CONFIG_TEMPS_DIODE_GREEN = "Ax500TimeGreen";

        /// <summary>
        /// Thread running ReadTrame; ensureConnect replaces it with a new thread whenever it is not
        /// alive, because a Thread that has finished cannot be started again.
        /// </summary>
        private Thread ReaderThread;
        /// <summary>
        /// Thread running ProcessTrame, replaced the same way as ReaderThread.
        /// </summary>
        private Thread workerThread;
        /// <summary>
        /// Index 0 is set when ReadTrame exits and index 1 when ProcessTrame exits; disconnect
        /// waits on both, and ensureConnect resets them before starting new threads.
        /// </summary>
        private ManualResetEvent[] manuelEvents = new ManualResetEvent[] { new ManualResetEvent(false), new ManualResetEvent(false) };
        /// <summary>
        /// Wakes ProcessTrame: set on each enqueue, on disconnect and when the server closes the
        /// link. An auto-reset event holds at most one pending signal, which is why the worker
        /// empties the whole queue on each wake-up.
        /// </summary>
        private AutoResetEvent dequeueAuthorized = new AutoResetEvent(false);
        /// <summary>
        /// Loop flag checked by both threads; clearing it makes each loop end after its current
        /// pass.
        /// </summary>
        protected static bool isRunning;
        /// <summary>
        /// Times each SendData call for the debug log.
        /// </summary>
        Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Socket to the access-control server; ensureConnect closes it and creates a new one on
        /// every connection attempt.
        /// </summary>
        Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        /// <summary>
        /// Frames passed from the reader thread to the worker thread; its OnEnqueue event sets
        /// dequeueAuthorized.
        /// </summary>
        protected static QueueManager<string> FileTrame = new QueueManager<string>();
        /// <summary>
        /// State per device, keyed by IP, created on first lookup by GetInstanceFromIp and never
        /// removed.
        /// </summary>
        private Dictionary<string, AX500Instance> instancesAX500;
        private static AX500Manager manager = null;

        /// <summary>
        /// Calls ensureConnect every 10 seconds.
        /// </summary>
        private Timer timerConnect;
        /// <summary>
        /// True from a successful Connect until disconnect runs or the server closes the link;
        /// while it is set, ensureConnect returns at once.
        /// </summary>
        private bool connected = false;
        /// <summary>
        /// One lock object per device IP, with the key GCM shared by every null or empty IP, so
        /// frames and delayed resets for one device are handled one at a time.
        /// </summary>
        private static Dictionary<string, object> _lstLockers = new Dictionary<string, object>();
        /// <summary>
        /// Pending ticket scans keyed by reader;entry; each list is also the lock that guards its
        /// own contents.
        /// </summary>
        private static Dictionary<string, List<ScanAx500>> _lstScan = new Dictionary<string, List<ScanAx500>>();

        /// <summary>
        /// For each IP, true while a delayed return to the welcome screen is pending; any event
        /// frame for that IP clears it, so the reset is dropped.
        /// </summary>
        private Dictionary<string, bool> _reinitMessagesState = new Dictionary<string, bool>();

        /// <summary>
        /// Cached display durations in milliseconds; null until first read.
        /// </summary>
        private static int? _nDureeDiodeRed = null;
        private static int? _nDureeDiodeYellow = null;
        private static int? _nDureeDiodeGreen = null;

        #endregion variables

        #region constructeur

        /// <summary>
        /// Constructeur privé pour Singleton
        /// </summary>
        private AX500Manager()
        {
            instancesAX500 = new Dictionary<string, AX500Instance>();
            // Due time and period are both 10000 ms, so the first retry comes 10 seconds after
            // construction; Initialize connects at once instead of waiting for it.
            timerConnect = new Timer(timerCheckConnect, null, 10000, 10000);

            // Created here without being started; ensureConnect starts replacement threads
            // whenever these are not alive.
            ReaderThread = new Thread(this.ReadTrame);
            workerThread = new Thread(this.ProcessTrame);

            // abonnement pour savoir si on peut récupérer une nouvelle trame
            FileTrame.OnEnqueue += new EnqueueHandler(FileTrame_OnEnqueue);
        }

        /// <summary>
        /// Evenement lors de l'ajout d'une trame en queue
        /// </summary>
        private void FileTrame_OnEnqueue(object sender)
        {
            // Signals the worker that at least one frame is waiting.
            this.dequeueAuthorized.Set();
        }

        /// <summary>
        /// Reading Manager builds the singleton on first use, then connects right away instead of
        /// waiting for the first timer tick.
        /// </summary>
        public static void Initialize()
        {
            // Start to run AX500 Service by connecting
            Manager.ensureConnect();
        }

        /// <summary>
        /// Sends the welcome screen to every gate the wrapper queued as newly connected, emptying
        /// that queue; ensureConnect calls it after each successful connection. The collection
        /// built here has no szIPAdr, so the reply carries an empty szIPAdr value and the default
        /// side L.
        /// </summary>
        private void InitAllGates()
        {
            if (AGCWrapper.Wrapper != null)
            while (AGCWrapper.Wrapper.NewlyConnectedGates.Count > 0)
            {
                AGCWrapper.gate g = (AGCWrapper.gate)AGCWrapper.Wrapper.NewlyConnectedGates.Dequeue();
                NameValueCollection nvc = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
                nvc["nEntry"] = g.gateNb.ToString();
                nvc["nReader"] = g.reader.ToString();
                Send(nvc, AxStates.Welcome);
            }
        }

        ~AX500Manager()
        {
        }

        /// <summary>
        /// Disposes the singleton, building it first if it was never accessed.
        /// </summary>
        public static void DisposeManager()
        {
            Manager.Dispose();
        }

        /// <summary>
        /// Steps run in order: unsubscribe from the queue, stop the reconnect timer, stop the
        /// threads and close the socket, and only then close the event that the worker waits on.
        /// </summary>
        public void Dispose()
        {
            // A new delegate for the same target and method compares equal to the one added in the
            // constructor, so this removes that subscription.
            FileTrame.OnEnqueue -= new EnqueueHandler(FileTrame_OnEnqueue);
            // plus de reconnexion une fois libéré
            timerConnect.Dispose();
            disconnect();
            this.dequeueAuthorized.Close();
        }

        /// <summary>
        /// Returns the stored state for a device IP, creating and storing it on the first request;
        /// a null or empty IP returns null. The lock keeps two threads from both adding the same
        /// key.
        /// </summary>
        public AX500Instance GetInstanceFromIp(string ip)
        {
            AX500Instance instance = null;
            if (!string.IsNullOrEmpty(ip)) 
            { 
                lock (instancesAX500)
                {
                    if (instancesAX500.ContainsKey(ip))
                    {
                        instance = instancesAX500[ip];
                    }
                    else
                    {
                        instance = new AX500Instance();
                        instancesAX500.Add(ip, instance);
                    }
                }
            }
            return instance;
        }
        

        /// <summary>
        /// Instance de Singleton
        /// </summary>
        public static AX500Manager Manager
        {
            get
            {
                // Builds the single instance on first access and returns that same object
                // afterwards.
                if (manager == null)
                {
                    manager = new AX500Manager();
                }
                return manager;
            }
        }

        #endregion constructeur

        #region méthodes privées

        /// <summary>
        /// Returns the lock object for an IP, creating it once; a null or empty IP maps to the key
        /// GCM. Two calls with the same IP get the same object, so locking on it serializes their
        /// work.
        /// </summary>
        private object GetLocker(string sIp)
        {
            lock (_lstLockers)
            {
                if (string.IsNullOrEmpty(sIp))
                {
                    sIp = "GCM";
                }
                if (!_lstLockers.ContainsKey(sIp)) _lstLockers.Add(sIp, new object());
                return _lstLockers[sIp];
            }
        }

        /// <summary>
        /// Records a ticket read as pending for its reader and entry. A scan with the same barcode
        /// at the same point is not added again; the incoming object instead takes the scan date of
        /// the scan already stored.
        /// </summary>
        public void AddScan(ScanAx500 oScan)
        {
            if (oScan == null) return;
            List<ScanAx500> lstScan = GetScans(oScan.Entry, oScan.Reader);
            lock (lstScan)
            {
                foreach (ScanAx500 oTestScan in lstScan)
                {
                    if(oScan.BarCode == oTestScan.BarCode)
                    {
                        oScan.ScanDt = oTestScan.ScanDt;
                        return;
                    }
                }
                lstScan.Add(oScan);
            }
        }

        /// <summary>
        /// Removes a pending scan by reference; a scan that is not in its list is only logged.
        /// Callers may already hold the list's lock, and Monitor lets the same thread take it
        /// again.
        /// </summary>
        private void RemoveScan(ScanAx500 oScan)
        {
            if (oScan == null) return;
            List<ScanAx500> lstScan = GetScans(oScan.Entry, oScan.Reader);
            lock (lstScan)
            {
                if (lstScan.Contains(oScan))
                {
                    lstScan.Remove(oScan);
                }
                else
                {
                    LoggerAccesManagerAX500.Current.Log("Remove Scan introuvable", "Exception_" + oScan.Ip);
                }
            }
        }

        /// <summary>
        /// Key for a control point, reader first and then entry: reader 2 and entry 1 give 2;1.
        /// </summary>
        private string GetIdPtControle(string sEntry, string sReader)
        {
            return sReader + ';' + sEntry;
        }

        private List<ScanAx500> GetScans(string sEntry, string sReader)
        {
            return GetScans(GetIdPtControle(sEntry, sReader));
        }

        /// <summary>
        /// Returns the pending list for a key, creating and storing an empty one if none exists, so
        /// callers always get a list they can lock.
        /// </summary>
        private List<ScanAx500> GetScans(string sIdPtControle)
        {
            lock (_lstScan)
            {
                if (_lstScan.ContainsKey(sIdPtControle)) return _lstScan[sIdPtControle];
                List<ScanAx500> lstScan = new List<ScanAx500>();
                _lstScan[sIdPtControle] = lstScan;
                return lstScan;
            }
        }

        /// <summary>
        /// Returns the single pending scan for a point and removes it when bDelete is true. No
        /// pending scan, or several, is an error: it is logged and null is returned, so createAcces
        /// records nothing.
        /// </summary>
        public ScanAx500 GetScan(string sEntry, string sReader, string sIp, bool bDelete)
        {
            List<ScanAx500> lstScan = GetScans(sEntry, sReader);
            lock (lstScan)
            {
                if (lstScan.Count != 1)
                {
                    LoggerAccesManagerAX500.Current.Log("Problème lstScan != 1", "Exception_" + sIp);
                    return null;
                }
                ScanAx500 oScan = lstScan[0];
                if (bDelete) RemoveScan(oScan);
                return oScan;
            }
        }

        /// <summary>
        /// Timer callback; it runs on a thread-pool thread every 10 seconds.
        /// </summary>
        private void timerCheckConnect(object state)
        {
            this.ensureConnect();
        }

        public void EnsureConnect()
        {
            this.ensureConnect();
        }

        //ensure that we are connected to the calling service
        private void ensureConnect()
        {
            // Already connected: nothing to do, so most timer ticks return here.
            if (connected)
                return;
            LoggerAccesManagerAX500.Current.Log("CONNEXION AU SERVEUR GCM...", "Information");
            try
            {
                IPAddress hostIP;
                string sConfigIp = AccesConfigurationManager.ServeurGCM;
                // A missing or unparsable ServeurGCM setting falls back to the local loopback
                // address; the port comes from AxProtocole.port.
                if (string.IsNullOrEmpty(sConfigIp) || !IPAddress.TryParse(sConfigIp, out hostIP))
                {
                    hostIP = IPAddress.Loopback;
                }
                // socket neuf : celui d'une connexion fermée ou manquée ne se reconnecte pas
                client.Close();
                client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                client.Connect(hostIP, AxProtocole.port);
                // Set only after Connect succeeds; if Connect throws, the catch leaves it false
                // and the next tick tries again.
                this.connected = true;
                LoggerAccesManagerAX500.Current.Log("CONNECTION OK ! IP DU SERVEUR : " + hostIP, "Information");
                // The welcome screens go out before the threads start, written directly through
                // SendData.
                this.InitAllGates();
                // Threads start only while the loop flag is down: on the first connection, or
                // after a disconnect or a server close has stopped them.
                if (isRunning == false)
                {
                    isRunning = true;
                    // On indique aux events de redémarrer
                    this.manuelEvents[0].Reset();
                    if (!this.ReaderThread.IsAlive)
                        (this.ReaderThread = new Thread(this.ReadTrame)).Start();

                    this.manuelEvents[1].Reset();
                    if (!this.workerThread.IsAlive)
                        (this.workerThread = new Thread(this.ProcessTrame)).Start();
                }
            }
            catch (Exception ex)
            {
                // Any connection failure, including a refused connect, is logged and leaves
                // connected false.
                LoggerAccesManagerAX500.Current.Log(string.Format("ERREUR A LA CONNEXION : {0}", ex), "Exception");
                // Pour tout fermer proprement
                this.disconnect();
            }
        }

        //close proper way
        private void disconnect()
        {
            // Acts only when both the flag and the socket report a connection, so after a server
            // close that ReadTrame already handled, the threads finish on their own. Otherwise it
            // clears the loop flag, wakes the worker, waits up to 15 seconds for both threads to
            // set their exit events, and aborts any thread that is still alive.
            try
            {
                LoggerAccesManagerAX500.Current.Log("DECONNEXION DU SERVEUR GCM...", "Information");
                if (this.connected && client.Connected)
                {
                    // On indique aux events de s'arrêter
                    isRunning = false;
                    dequeueAuthorized.Set(); // dans le cas où FileTrame est vide

                    // On attend que les events se terminent
                    if (!WaitHandle.WaitAll(this.manuelEvents, 15000, false))
                    {
                        // Les threads ne sont pas terminés, on coupe net.
                        if (this.ReaderThread.IsAlive)
                            this.ReaderThread.Abort();

                        if (this.workerThread.IsAlive)
                            this.workerThread.Abort();
                    }

                    // The socket is closed only after the threads have stopped or been aborted.
                    client.Close();
                    this.connected = false;
                    LoggerAccesManagerAX500.Current.Log("DECONNEXION OK.", "Information");
                }

            }
            catch (Exception ex)
            {
                LoggerAccesManagerAX500.Current.Log(string.Format("ERREUR A LA DECONNEXION : {0}", ex), "Exception");
            }
        }

        /// <summary>
        /// Méthode de lecture des trames du serveur de contrôle d'accés
        /// </summary>
        private void ReadTrame()
        {
            // Collects the bytes of the current frame.
            StringBuilder Result = new StringBuilder();
            try
            {
                 // ownsSocket is false, so disposing these streams leaves the socket open; the
                 // buffered stream serves the one-byte reads below from larger reads on the
                 // network stream.
                 using (Stream writing = new NetworkStream(client, false))
                using (Stream buffer = new BufferedStream(writing))
                {
                    byte[] buff = new byte[1];
                    // Each pass reads one byte, and Read blocks until a byte arrives or the server
                    // closes the link.
                    while (isRunning)
                    {
                        try
                        {
                            if (client.Connected)
                            {

                                //lecture d'un caractère ; 0 : connexion fermée par le serveur GCM, arrêt pour que ensureConnect reconnecte
                                if (buffer.Read(buff, 0, buff.Length) == 0)
                                {
                                    // Clearing isRunning ends ProcessTrame too; the Set wakes the
                                    // worker in case it is waiting on an empty queue.
                                    isRunning = false;
                                    this.connected = false;
                                    dequeueAuthorized.Set();
                                    break;
                                }
                                byte b = buff[0];

                                // Byte 2 throws away whatever was collected and starts a new
                                // frame, byte 3 ends the frame and queues its text, bytes 10, 13
                                // and 27 are dropped, and every other byte is appended as a char.
                                // Example: bytes 2, 'a', '=', '1', 27, 3, 13, 10 queue the frame
                                // a=1, which matches the trailer SendData writes.
                                switch (b)
                                {
                                    case 2:
                                        Result = new StringBuilder();
                                        break;
                                    case 3:
                                        LoggerAccesManagerAX500.Current.Log(string.Format("lecture trame : {0} ", Result), "Debug");
                                        string str = Result.ToString();
                                        // An empty frame, byte 3 with nothing collected, is
                                        // neither queued nor recorded.
                                        if (!string.IsNullOrEmpty(str))
                                        {
                                            FileTrame.AddItem(str);

                                            //record
                                            recordTrame(str);
                                        }
                                        break;
                                    case 10:
                                    case 13:
                                    case 27:
                                        break;
                                    default:
                                        //ajoute un caractère à la chaine
                                        Result.AppendFormat("{0}", (char)b);
                                        break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure in one pass is logged, and the loop goes on while
                            // isRunning stays true.
                            LoggerAccesManagerAX500.Current.Log(string.Format("Exception : {0}", ex), "Exception");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerAccesManagerAX500.Current.Log(string.Format("Exception : {0}", ex), "Exception");
            }
            finally
            {
                // Tells disconnect that the reader has exited, whatever the reason.
                this.manuelEvents[0].Set();
            }
        }


        /// <summary>
        /// Enregistre une trame dans un fichier
        /// </summary>
        /// <param name="trame">la trame à enregistrer</param>
        private void recordTrame(string trame)
        {
            // si l'enregistrement des trames est activé
            if (AccesConfigurationManager.RecordTrameActif)
            {
                // Appends to a file in the working directory named tramesGCM_ followed by the
                // current day as yyyyMMdd, one line per frame prefixed by a millisecond timestamp.
                using (System.IO.StreamWriter fw = new System.IO.StreamWriter(string.Format("tramesGCM_{0:yyyyMMdd}.txt", DateTime.Now), true))
                {
                    fw.WriteLine(string.Format("{0:dd/MM/yyyy HH:mm:ss.fff}|{1}", DateTime.Now, trame));
                    fw.Flush();
                }
            }
        }

        /// <summary>
        /// Méthode de traitement des trames.
        /// </summary>
        private void ProcessTrame()
        {
            // Worker loop: it sleeps on dequeueAuthorized, then empties the queue, parsing and
            // dispatching each frame on this one thread.
            try
            {
                string sIp = string.Empty;
                while (isRunning)
                {
                    try
                    {
                        this.dequeueAuthorized.WaitOne();
                        string item;
                        // The inner loop takes frames until GetItem yields null or empty, which
                        // ends the pass; a single wake-up can therefore handle several queued
                        // frames.
                        do
                        {
                            item = FileTrame.GetItem();
                            // Only frames that contain dwBatchID are handled; all others are taken
                            // off the queue and dropped.
                            if (!string.IsNullOrEmpty(item) && item.Contains("dwBatchID"))
                            {
                                LoggerAccesManagerAX500.Current.LogDebug("DONNEES RECUES DU SERVEUR GCM : " + item);
                                // Splits the frame into key=value pairs on ';'. A piece without
                                // '=' is skipped, a repeated key keeps its last value, and a value
                                // that contains '=' keeps only the part before the next '='.
                                // Example: cMode=E;junk;a=b=c gives cMode=E and a=b. Keys are
                                // case-insensitive.
                                string[] allKeys = item.Split(';');
                                NameValueCollection nvc = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
                                foreach (string key in allKeys)
                                {
                                    if (key.IndexOf('=') >= 0)
                                    {
                                        string[] data = key.Split('=');
                                        nvc[data[0]] = data[1];
                                    }
                                }

                                try
                                {
                                    sIp = nvc["szIPAdr"];
                                }
                                catch(Exception e)
                                {
                                    LoggerAccesManagerAX500.Current.Log(string.Format("Echec identification Ip : {0}", e), "Exception");
                                }

                                LoggerAccesManagerAX500.Current.Log("DONNEES RECUES DU SERVEUR GCM : " + item, "Debug_" + sIp);

                                // On effectue le traitement
                                processDatas(nvc);
                            }
                        }
                        while (!string.IsNullOrEmpty(item));
                    }
                    catch (Exception ex)
                    {
                        // A frame that fails is logged and the worker goes back to waiting, so
                        // later frames are still handled.
                        LoggerAccesManagerAX500.Current.Log(string.Format("Exception : {0}", ex), "Exception");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerAccesManagerAX500.Current.Log(string.Format("Exception : {0}", ex), "Exception");
            }
            finally
            {
                // Tells disconnect that the worker has exited.
                this.manuelEvents[1].Set();
            }
        }
        
        /// <summary>
        /// Traitement asynchrone pour identification des différents type de messages
        /// </summary>
        /// <param name="datas">les données à traiter</param>
        protected virtual void processDatas(NameValueCollection datas)
        {
            // Everything for one device IP runs under that IP's lock from GetLocker, so a delayed
            // reset or another frame for the same device cannot interleave. Frames with mode A are
            // acknowledgements; every other mode is handled as an event.
            string trameType = datas["cMode"]; //C: command, A: Ack, E: Evenement
            string sIp = datas["szIPAdr"];
            object oLocker = GetLocker(sIp);
            lock (oLocker)
            {
                AX500Instance instance = GetInstanceFromIp(sIp);

                // Trame acknowledge
                if ("A" == trameType)
                {
                    try
                    {
                        string sEvent = datas["nEventType"];
                        // Among acknowledgements only the offline event is handled: it is
                        // acknowledged back, then every pending scan at this reader and entry with
                        // the same batch id is dropped. Any other acknowledgement frame is
                        // ignored.
                        if (sEvent == AxProtocole.EVT_DONNEES_OFFLINE)
                        {
                            LoggerAccesManagerAX500.Current.Log("EVT 101 : OFFLINE (" + sIp + ")", "Exception_" + sIp);
                            SendAck(datas);
                            string sBatchId = datas["dwBatchID"];
                            if (!string.IsNullOrEmpty(sBatchId))
                            {
                                // Loops over a copy because RemoveScan changes the stored list.
                                List<ScanAx500> lstScans = new List<ScanAx500>(GetScans(datas["nEntry"], datas["nReader"]));
                                foreach (ScanAx500 oScan in lstScans)
                                {
                                    if (oScan.BatchId == sBatchId)
                                    {
                                        RemoveScan(oScan);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LoggerAccesManagerAX500.Current.Log(ex, "Exception_" + sIp);
                    }
                    return;
                }

                // Event frames first cancel any pending return to the welcome screen for this IP,
                // so a reset scheduled after a refusal cannot overwrite the newer state; the event
                // type then selects the handling.
                try
                {
                    // Trame événementielle
                    string sEvent = datas["nEventType"];

                    //Ordre des évènements : >lecture>acces>franchissement Tourni

                    StopReinitMessage(sIp);

                    switch (sEvent)
                    {
                        // Ticket read: any group opening window for this device ends first, its
                        // timer disposed and its thread aborted. If a scan is still pending at
                        // this point, the read is only logged and ignored, so each ticket is
                        // handled until a passage uses it up.
                        case AxProtocole.EVT_TICKET_LU:
                            {
                                #region lecture code barre
                                //Lecture du code barre
                                if (instance.TimerPassageGroupe != null)
                                    instance.TimerPassageGroupe.Dispose();
                                if (instance.ThreadPassageGroupe != null)
                                    instance.ThreadPassageGroupe.Abort();


                                LoggerAccesManagerAX500.Current.Log("EVT 1 : LECTURE TICKET", "Debug_" + sIp);
                                string sReader = datas["nReader"];
                                string sEntry = datas["nEntry"];
                                List<ScanAx500> lstScan = GetScans(GetIdPtControle(sEntry, sReader));
                                lock (lstScan)
                                {
                                    if (lstScan.Count > 0)
                                    {
                                        LoggerAccesManagerAX500.Current.Log("EVT 1 : TILT LECTURE TICKET", "Debug_" + sIp);
                                        return;
                                    }
                                }


                                processTicket(datas, sIp);
                                #endregion lecture code barre
                                break;
                            }
                        // Forced entry and forced exit are only logged and acknowledged.
                        case AxProtocole.EVT_ENTREE_FORCEE:
                            #region entree forcée
                            LoggerAccesManagerAX500.Current.Log("EVT 9 : ENTREE FORCEE", "Debug_" + sIp);
                            SendAck(datas);
                            #endregion entree forcée
                            break;
                        case AxProtocole.EVT_SORTIE_FORCEE:
                            #region sorte forcée
                            LoggerAccesManagerAX500.Current.Log("EVT 10 : SORTIE FORCEE", "Debug_" + sIp);
                            SendAck(datas);
                            #endregion sortie forcée
                            break;
                        // Passage done: access is recorded with true as the entry flag from the
                        // pending scan, then the group logic may answer. When gestionPassageGroupe
                        // returns true it has already sent the next state, so the usual ack and
                        // welcome are skipped.
                        case AxProtocole.EVT_FRANCHISSEMENT_TOURNIQUET:
                        case AxProtocole.EVT_SORTIE_LIBRE:
                            #region franchissement OK
                            if (sEvent == AxProtocole.EVT_FRANCHISSEMENT_TOURNIQUET)
                            {
                                LoggerAccesManagerAX500.Current.Log("EVT 40 : FRANCHISSEMENT DU TOURNIQUET OK", "Debug_" + sIp);
                            }
                            else
                            {
                                if (sEvent == AxProtocole.EVT_SORTIE_LIBRE)
                                {
                                    LoggerAccesManagerAX500.Current.Log("EVT 30 : SORTIE LIBRE", "Debug_" + sIp);
                                }
                            }
                            int nb = createAcces(datas, true, sIp);
                            LoggerAccesManagerAX500.Current.Log("Count Create Acces=" + nb.ToString(), "Debug_" + sIp);

                            //j'identifie deux caractéristiques du tourniquet : le numéro du tourniquet et l'entrée ou la sortie
                            //le numéro du tourniquet
                            string sNumeroTourniquet = datas["nSide"];
                            //l'id du point de controle
                            string sPtControle = PointControleManagerFactory.PointControleInfosFinder.GetPointControleId(sIp, sNumeroTourniquet);

                            if (gestionPassageGroupe(datas, sIp, sPtControle))
                            {
                                return;
                            }
                            SendAck(datas);
                            Send(datas, AxStates.Welcome);
                            #endregion franchissement OK
                            break;
                        // Controlled exit and the second free-exit event: access is recorded with
                        // false as the entry flag, then acknowledged and the welcome screen
                        // restored, with no group logic.
                        case AxProtocole.EVT_SORTIE_CONTROLEE:
                        case AxProtocole.EVT_SORTIE_LIBRE_31:
                            #region franchissement dépassé
                            if (sEvent == AxProtocole.EVT_SORTIE_CONTROLEE)
                            {
                                LoggerAccesManagerAX500.Current.Log("EVT 41 : SORTIE CONTROLEE", "Debug_" + sIp);
                            }
                            if (sEvent == AxProtocole.EVT_SORTIE_LIBRE_31)
                            {
                                LoggerAccesManagerAX500.Current.Log("EVT 31 : SORTIE LIBRE 31", "Debug_" + sIp);
                            }
                            int nbDepassement = createAcces(datas, false, sIp);
                            SendAck(datas);
                            Send(datas, AxStates.Welcome);
                            LoggerAccesManagerAX500.Current.Log("Nb acces créé = " + nbDepassement.ToString(), "Debug_" + sIp);
                            #endregion franchissement dépassé
                            break;
                        // Offline data arriving as an event is only logged; the scan cleanup
                        // happens in the acknowledgement branch above.
                        case AxProtocole.EVT_DONNEES_OFFLINE:
                            LoggerAccesManagerAX500.Current.Log("EVT 101 : OFFLINE", "Debug_" + sIp);
                            break;
                        // An unknown event type is logged and gets no reply.
                        default:
                            LoggerAccesManagerAX500.Current.Log("Erreur identification evenement : " + sEvent, "Exception_" + sIp);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LoggerAccesManagerAX500.Current.Log(ex, "Exception_" + sIp);
                    try
                    {
                        // An exception while handling an event becomes a refusal with the generic
                        // Exception code; the nested try stops a failing send from escaping
                        // processDatas.
                        Send(datas, AxStates.Refused, AccesCodesErreur.Exception);
                    }
                    catch (Exception e)
                    {
                        LoggerAccesManagerAX500.Current.Log(e, "Exception_" + sIp);
                    }
                }
            }
        }
        

        /// <summary >
        /// Traitement de la lecture code barre du billet
        /// </summary>
        /// <param name="datas"></param>
        private void processTicket(NameValueCollection datas, string ip)
        {
            // Checks a ticket read and, when access is granted, stores it as a pending scan and
            // opens the gate. Refusals come in this order: empty barcode, null IP, unknown control
            // point, then the access check; each one sends one refusal and stops. The subcontext
            // made here goes to CanAccess as its second argument.
            ObjectContext context = ObjectContext.CreateSubcontext(
                "ProcessTicket"
                , CloneMode.UseParentValues
            );

            try
            {
                // The yellow checking state goes out before any lookup, so the reader shows it
                // while the later steps run.
                Send(datas, AxStates.Checking);

                string sBarcode = datas["szOEMData"];
                if (string.IsNullOrEmpty(sBarcode))
                {
                    Send(datas, AxStates.Refused, AccesCodesErreur.InvalidBarCode);
                    return;
                }

                if (ip == null)
                {
                    Send(datas, AxStates.Refused, AccesCodesErreur.UnknownIp);
                    return;
                }

                AX500Instance instance = GetInstanceFromIp(ip); 

                //j'identifie deux caractéristiques du tourniquet : le numéro du tourniquet et l'entrée ou la sortie
                //le numéro du tourniquet
                string sNumeroTourniquet = datas["nSide"];

                //j'instancie un point de controle avec l'ip et le numéro du tourniquet, pour l'entrée et la sortie
                IPointControleInfos pointControleInfo = PointControleManagerFactory.PointControleInfosFinder.Find(ip, sNumeroTourniquet);

                if (pointControleInfo == null)
                {
                    Send(datas, AxStates.Refused, AccesCodesErreur.UnknownControlPoint);
                    return;
                }

                // A point that is neither an entry nor an exit is a free turnstile: nothing is
                // checked or stored, and no further frame is sent.
                if (!pointControleInfo.IsPointEntree
                    && !pointControleInfo.IsPointSortie)
                {
                    LoggerAccesManagerAX500.Current.LogDebug("Passage autorisé (Tourniquet libre)");
                    return;
                }
                

                //
                //A ce stade, je connais le sens en entré/sortie du tourniquet
                //

                object[] arguments = new object[] { sBarcode,  context };

                object[] results;
                // On refusal results[0] holds the error code; if it is missing or not an int, the
                // cast throws inside the empty catch and the generic Exception code is sent.
                if (!pointControleInfo.CanAccess(arguments, out results))
                {
                    AccesCodesErreur error = AccesCodesErreur.Exception;
                    try
                    {
                        error = (AccesCodesErreur)(int)results[0];
                    }
                    catch 
                    {
                    }

                    Send(datas, AxStates.Refused, error);
                    return;
                }

                //Récupération de l'affectation du nombre de personnes pour le ticket en lecture
                //si j'ai plus qu'une personne à l'affectation, j'ignore le message d'erreur "Ticket déjà utilisé"
                //pour autoriser à nouveau le passage
                int placesRestantes = (int)results[1];
                // Result layout used below: [1] remaining places, [2] the items that become the
                // scan's Pvs, [3] whether a group opens once, [4] seconds allowed per person.
                // Single-opening mode is taken from [3] only when more than one place remains;
                // otherwise it is cleared.
                ICollection pvs = results[2] as ICollection;

                // [Ticket groupe] est-ce que dans l'AX se trouve un billet groupe déjà passé ?
                if (placesRestantes > 1)
                    instance.IsOuvertureUnique = (bool)results[3];
                else                 
                    instance.IsOuvertureUnique = false;

                // Seconds per person; initPassageGroupe uses them to size the opening window.
                instance.TempsOuvertureParPersonne = (int)results[4];

                //si le point de controle est un point en entrée
                if (pointControleInfo.IsPointEntree)
                {
                    LoggerAccesManagerAX500.Current.LogDebug("Traitements en entree.");
                    
               }
                else
                {
                    LoggerAccesManagerAX500.Current.LogDebug("Traitements en sortie.");
                    
                }

                string reader = datas["nReader"];
                string entry = datas["nEntry"];
                // The scan holds entry, reader, IP, batch id and barcode, plus one string per item
                // in pvs; createAcces uses these items up one at a time.
                ScanAx500 oScan = new ScanAx500(entry, reader, ip, datas["dwBatchID"], sBarcode);
                foreach (object pv in pvs)
                    oScan.Pvs.Add(pv.ToString());
                
                // [Ticket groupe] Initialisation du passage groupe
                if (pvs != null && pvs.Count > 1)
                {
                    // More than one item marks a group ticket; its size sets either the opening
                    // window or the number of openings left.
                    string idPtControle = PointControleManagerFactory.PointControleInfosFinder.GetPointControleId(ip, sNumeroTourniquet);
                    initPassageGroupe(pvs.Count, idPtControle, datas);
                }
                // The scan is stored before Granted goes out, so the passage event that follows
                // finds it.
                AddScan(oScan);

                Send(datas, AxStates.Granted);
            }
            finally
            {
                // Il faut utiliser RollbackTransaction car RollbackObjectContext, comme il est appelé dans le using ** NE marche PAS ** !
                ObjectContext.RollBackTransaction();
            }
        }

        /// <summary>
        /// Créé un accés dans la base en fonction des données du message
        /// </summary>
        /// <param name="datas">les données du message</param>
        /// <param name="isEntree">true si c'est une entrée</param>
        /// <returns>le nb de place validé</returns>
        private int createAcces(NameValueCollection datas, bool isEntree, string ip)
        {
            // Records access for the pending scan of this reader and entry and returns the number
            // of places the point reported as valid. Normally each call uses one item; in
            // single-opening mode the loop uses up every remaining item in one call, so the first
            // passage records the whole group.
            int nbValide = 0;
            //j'identifie deux caractéristiques du tourniquet : le numéro du tourniquet et l'entrée ou la sortie
            //le numéro du tourniquet
            string sNumeroTourniquet = datas["nSide"];

            //j'instancie un point de controle avec l'ip et le numéro du tourniquet, pour l'entrée et la sortie
            IPointControleInfos pointControleInfo = PointControleManagerFactory.PointControleInfosFinder.Find(ip, sNumeroTourniquet);

            if (pointControleInfo == null)
            {
                LoggerAccesManagerAX500.Current.Log("Point de controle Introuvable! : " + ip, "Exception_" + ip);
                return nbValide;
            }

            string sReader = datas["nReader"];
            string sEntry = datas["nEntry"];

            AX500Instance instance = GetInstanceFromIp(ip); 
            // The scan leaves the pending list on the last opening: always in single-opening mode,
            // otherwise when at most one opening remains. Example with three items and no single
            // opening: NbOpenRestant reads 3, then 2, then 1 over the three passages, because
            // gestionPassageGroupe lowers it after each call, so only the third call removes the
            // scan.
            bool bDelete = instance.IsOuvertureUnique || instance.NbOpenRestant <= 1;
            ScanAx500 oScan = GetScan(sEntry, sReader, ip, bDelete);
            if (oScan == null)
            {
                LoggerAccesManagerAX500.Current.Log("Erreur creation acces: Pas de transaction", "Exception_" + ip);
                return nbValide;
            }
            // A scan with no items left records nothing.
            if (oScan.Pvs.Count == 0)
            {
                LoggerAccesManagerAX500.Current.Log("Erreur creation acces: Pas de Pv", "Exception_" + ip);
                return nbValide;
            }
            string sBarcode = oScan.BarCode;
            // [Ticket groupe] ouverture unique : le premier passage enregistre toutes les places du groupe
            do
            {
                // Items are taken from the front, so each passage records the next one.
                string sPv = oScan.Pvs[0]; 
                oScan.Pvs.RemoveAt(0);
                object[] args = new object[] { sBarcode, sPv, isEntree };
                object[] results;
           
                pointControleInfo.CreateAcces(args, out results);
                // results[0] is a return code, 0 meaning success, in which case results[1] is
                // added to the count; a non-zero code is only logged, and the next item, if any,
                // is still tried.
                int nCodeRetour = (int)results[0];
                if (nCodeRetour == 0)
                {
                    nbValide += (int)results[1];
                    LoggerAccesManagerAX500.Current.Log("Creation acces réussie count=" + nbValide.ToString(), "Debug_" + ip);
                }
                else
                {
                    LoggerAccesManagerAX500.Current.Log("Erreur creation acces: " + nCodeRetour.ToString(), "Exception_" + ip);
                }
            }
            while (instance.IsOuvertureUnique && oScan.Pvs.Count > 0);
            return nbValide;
        }

        /// <summary>
        /// Initialisation du passage groupe
        /// </summary>
        /// <param name="nbPlacesRestantes"></param>
        /// <param name="identifiantTourniquet"></param>
        /// <param name="datas"></param>
        private void initPassageGroupe(int nbPlacesRestantes, string identifiantTourniquet, NameValueCollection datas)
        {
            // Sets up the passage of a ticket with several items. In single-opening mode the gate
            // stays open for places times seconds per person: 4 places at 5 seconds set a closing
            // time 20 seconds ahead, a timer that fires once after 20000 ms, and a thread that
            // sends Granted every second until then. Otherwise the place count becomes the number
            // of openings left for later passages.
            string ip = datas["szIPAdr"];
            AX500Instance instance = GetInstanceFromIp(ip);
            
            // Ticket groupe
            // on ouvre le tourniquet une seule fois pendant la période et on le referme à la fin
            if (instance.IsOuvertureUnique)
            {
                instance.DateFermetureTouniquet = DateTime.Now.AddSeconds(nbPlacesRestantes * instance.TempsOuvertureParPersonne);
                
                LoggerAccesManagerAX500.Current.Log("BILLET GROUPE DETECTE | Mode ouverture unique accès autoriser jusqu'à : " + instance.DateFermetureTouniquet.ToShortTimeString(), "Debug_" + ip);

                // On fixe une date de fermeture du tourniquet
                instance.TimerPassageGroupe = new Timer(closeAfterOuvertureGroupe, datas, nbPlacesRestantes * instance.TempsOuvertureParPersonne * 1000, Timeout.Infinite);
                instance.ThreadPassageGroupe = new Thread(ouvertureGroupe);
                instance.ThreadPassageGroupe.Start(datas);
            }
                
            // Ticket groupe
            // on ouvre le tourniquet avant la prochaine lecture evenment 1 en alternançant LightOff et LightOn 
            else
            {
                if(nbPlacesRestantes > 1)
                {
                    instance.NbOpenRestant = nbPlacesRestantes;
                    LoggerAccesManagerAX500.Current.Log("BILLET GROUPE DETECTE | Tourniquet " + identifiantTourniquet + " nbOpenRestants = " + instance.NbOpenRestant, "Debug_" + ip);

                }
            }
        }

        /// <summary>
        /// Ferme la barrière instance.TimerPassageGroupe secondes après l'ouverture 
        /// </summary>
        /// <param name="datas">Liste des datas</param>
        private void closeAfterOuvertureGroupe(object datas)
        {
            // Timer callback that ends a single-opening window: it stops the resend thread, clears
            // the closing time and the mode, shows the time-elapsed refusal and disposes its own
            // timer.
            NameValueCollection result = datas as NameValueCollection;
            if (result == null)
            {
                return;
            }
            string ip = result["szIPAdr"];
            AX500Instance instance = GetInstanceFromIp(ip);

            instance.ThreadPassageGroupe.Abort();
            instance.DateFermetureTouniquet = DateTime.MinValue;
            instance.IsOuvertureUnique = false;
            Send(result, AxStates.Refused, AccesCodesErreur.TempsPassageEcoule);
            instance.TimerPassageGroupe.Dispose();
        }

        /// <summary>
        /// Ouverture de la barrière pendant tout le passage groupe
        /// </summary>
        /// <param name="datas">Liste des datas</param>
        private void ouvertureGroupe(object datas)
        {
            // Keeps the gate open by sending Granted once a second while the closing time lies in
            // the future; it ends when that time passes or the thread is aborted.
            NameValueCollection result = datas as NameValueCollection;
            if (result == null)
            {
                return;
            }
            string ip = result["szIPAdr"];
            AX500Instance instance = GetInstanceFromIp(ip);

            while (instance.DateFermetureTouniquet > DateTime.Now)
            {
                Send(result, AxStates.Granted);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Gere le passage groupe
        /// </summary>
        /// <param name="datas"></param>
        /// <param name="ip"></param>
        /// <param name="identifiantTourniquet"></param>
        /// <returns></returns>
        private bool gestionPassageGroupe(NameValueCollection datas, string ip, string identifiantTourniquet)
        {
            // Decides after a passage whether the group logic replies instead of the normal
            // welcome, returning true when it has already sent something. During a single-opening
            // window it sends Granted; after the window, the time-elapsed refusal; in counting
            // mode, Granted while openings remain after the decrement. Example: 2 openings left
            // become 1 and Granted is sent; 1 becomes 0 and false is returned, so the caller
            // acknowledges and shows the welcome screen.
            AX500Instance instance = GetInstanceFromIp(ip);

            // Ticket groupe
            // on ouvre le tourniquet une seule fois pendant la période et on le referme à la fin
            if( string.IsNullOrEmpty(identifiantTourniquet))
            {
                LoggerAccesManagerAX500.Current.Log("Warning, identifiant de tourniquet null (gestionPassageGroupe)", "Debug_" + ip);
                return false;
            }
            if (instance.IsOuvertureUnique)
            {
                // ouverture autorisée pendant la période
                if (instance.DateFermetureTouniquet >= DateTime.Now)
                {
                    LoggerAccesManagerAX500.Current.Log("Ouverture unique pour billet groupe", "Debug_" + ip);
                    Send(datas, AxStates.Granted);
                    return true;
                }
                // ouverture reformée
                else
                {
                    LoggerAccesManagerAX500.Current.Log("Temps de passage écoulé", "Debug_" + ip);
                    Send(datas, AxStates.Refused, AccesCodesErreur.TempsPassageEcoule);
                    return true;
                }
            }
            // Ticket groupe
            // on ouvre le tourniquet avant la prochaine lecture evenment 1 en alternançant LightOff et LightOn 
            else
            {
                int nbOpenRestants = instance.NbOpenRestant;
                if(nbOpenRestants > 0)
                {
                    nbOpenRestants -= 1;
                    instance.NbOpenRestant = nbOpenRestants;
                    if(nbOpenRestants > 0)
                    {
                        LoggerAccesManagerAX500.Current.Log("Tourniquet " + identifiantTourniquet + " nbOpenRestants = " + instance.NbOpenRestant, "Debug_" + ip);
                        LoggerAccesManagerAX500.Current.Log("  => REOUVERTURE DU TOURNIQUET", "Debug_" + ip);
                        Send(datas, AxStates.Granted);
                        return true;
                    }
                }
            }
            return false;
        }

        private void Send(NameValueCollection nvc, AxStates eState)
        {
            Send(nvc, eState, null);
        }

        /// <summary>
        /// Builds one reply from the identifying fields of the incoming frame and sends it. Welcome
        /// restarts the message counter at 1 and the other states add one to it. Refused also
        /// acknowledges the incoming frame and schedules a delayed return to the welcome screen.
        /// </summary>
        private void Send(NameValueCollection nvc, AxStates eState, AccesCodesErreur? eError)
        {
            string sIp = nvc["szIPAdr"];
            if (eError != null)
            {
                LoggerAccesManagerAX500.Current.Log("** Send " + eState.ToString() + " " + eError.ToString(), "Debug_" + sIp);
            }
            else
            {
                LoggerAccesManagerAX500.Current.Log("** Send " + eState.ToString(), "Debug_" + sIp);
            }
            NameValueCollection result = CreateAnswer(nvc);

            switch (eState)
            {
                case AxStates.Welcome:
                    {
                        AppendRestartCptMessage(result);
                        AppendCommande(result, AxCommandes.Afficher);
                        AppendMessage(result, AccesCodesMessage.Bienvenue);
                        // Welcome turns off the green and red lights and leaves yellow as it is.
                        AppendLightOff(result);
                        AppendSoundOff(result); //ne pas activer pour le service windows start
                         SendData(result);
                        break;
                    }
                case AxStates.Checking:
                    {
                        AppendIncrementCptMessage(result);
                        AppendCommande(result, AxCommandes.Afficher);
                        AppendMessage(result, AccesCodesMessage.EnVerification);
                        AppendLight(result, AxCouleursDiodes.Jaune, AxDiodesClignotement.Fixe);
                        AppendSoundOff(result);
                        SendData(result);
                        break;
                    }
                case AxStates.Refused:
                    {
                        AppendIncrementCptMessage(result);
                        AppendCommande(result, AxCommandes.Fermer);

                        // Without a specific error the generic Exception text is shown.
                        if (eError != null)
                            AppendError(result, eError.Value);
                        else
                            AppendError(result, AccesCodesErreur.Exception);

                        AppendLight(result, AxCouleursDiodes.Rouge, AxDiodesClignotement.Fixe);
                        AppendSound(result, AxTypeSons.Invalide);
                        SendData(result);

                        // The acknowledgement is built from the incoming frame, not from the
                        // reply, so it carries the counter value as received.
                        SendAck(nvc);
                        // Passes the reply itself, which becomes the template for the delayed
                        // Welcome frame.
                        SendResetMessage(result, AxCouleursDiodes.Rouge);
                        break;
                    }
                case AxStates.Granted:
                    {
                        AppendIncrementCptMessage(result);
                        AppendCommande(result, AxCommandes.Ouvrir);
                        AppendMessage(result, AccesCodesMessage.PassageAutorise);
                        AppendLight(result, AxCouleursDiodes.Verte, AxDiodesClignotement.Fixe);
                        AppendSound(result, AxTypeSons.Valide);
                        SendData(result);
                        break;
                    }

                default: break;
            }
        }
        
        /// <summary>
        /// An acknowledgement carries only the copied identifying fields plus cMode A and nAck.
        /// </summary>
        private void SendAck(NameValueCollection datas)
        {
            NameValueCollection result = CreateAnswer(datas);
            AppendCommande(result, AxCommandes.Ack);
            SendData(result);
        }

        /// <summary>
        /// Writes the pairs as key=value joined by ';' in the collection's key order; a null value
        /// is written as empty, so an incoming frame with no IP gives szIPAdr=.
        /// </summary>
        private void SendData(NameValueCollection nvc)
        {
            string[] lData = new string[nvc.Count];
            int cpt = 0;
            foreach (string cle in nvc.AllKeys)
            {
                string val = nvc[cle] ?? string.Empty;
                lData[cpt++] = cle + "=" + val;
            }
            string result = string.Join(';'.ToString(), lData);
            SendData(result);
        }

        /// <summary>
        /// Ends the text with the trailer bytes 27, 3, 13, 10, which ReadTrame either drops or
        /// treats as the end of a frame. Each char is cast to a byte, keeping its low 8 bits, so
        /// the frame is the text length plus 4. When the socket is null or not connected nothing is
        /// written, but the debug line is still logged.
        /// </summary>
        public void SendData(string result)
        {
            watch.Reset();
            watch.Start();
            byte[] msg = new byte[result.Length + 4];
            for (int i = 0; i < result.Length; i++) msg[i] = (byte)result[i];
            msg[msg.Length - 4] = 27;
            msg[msg.Length - 3] = 3;
            msg[msg.Length - 2] = 13;
            msg[msg.Length - 1] = 10;
            if (client != null && client.Connected)
            {
                // Each send opens a new stream that does not own the socket; disposing the
                // buffered stream flushes the bytes to the network.
                using (Stream writing = new NetworkStream(client, false))
                using (Stream buffer = new BufferedStream(writing))
                {
                    buffer.Write(msg, 0, msg.Length);
                }
            }
            watch.Stop();
          LoggerAccesManagerAX500.Current.LogDebug(string.Format("ENVOI DE DONNEES AU SERVEUR GCM : {0} en {1}", result, watch.Elapsed));
        }

        /// <summary>
        /// Copies the fields that identify the device and the message into a new case-insensitive
        /// collection; a field missing from the input is present with a null value. An empty side
        /// defaults to L, and null input returns null.
        /// </summary>
        private NameValueCollection CreateAnswer(NameValueCollection datas)
        {
            if (datas == null) return null;
            NameValueCollection result = new NameValueCollection(StringComparer.InvariantCultureIgnoreCase);
            result["szIPAdr"] = datas["szIPAdr"];
            result["nEntry"] = datas["nEntry"];
            result["nReader"] = datas["nReader"];


            string nSide = datas["nSide"];
            if (string.IsNullOrEmpty(nSide))
                nSide = "L";
            result["nSide"] = nSide;  //Left
            result["dwBatchID"] = datas["dwBatchID"];
            result["nMsgCnt"] = datas["nMsgCnt"];
            result["wDataNumb"] = datas["wDataNumb"];
            result["wCounter"] = datas["wCounter"];
            return result;
        }

        private void AppendIncrementCptMessage(NameValueCollection datas)
        {
            long msgCnt = 0;
            // Adds one to nMsgCnt when it parses as a long, so 7 becomes 8; a missing or
            // non-numeric value is left as it is.
            if (long.TryParse(datas["nMsgCnt"], out msgCnt))
            {
                msgCnt++;
                datas["nMsgCnt"] = msgCnt.ToString();
            }
        }

        private void AppendRestartCptMessage(NameValueCollection datas)
        {
            // Welcome always restarts the counter at 1.
            datas["nMsgCnt"] = "1";
        }

        private void AppendSoundOff(NameValueCollection datas)
        {
            AppendSound(datas, AxTypeSons.Aucun);
        }
        /// <summary>
        /// Sets ucSound from the protocol constants; any value not listed maps to sound off.
        /// </summary>
        private void AppendSound(NameValueCollection datas, AxTypeSons eType)
        {
            if (datas == null) return;
            string sType = string.Empty;
            switch (eType)
            {
                case AxTypeSons.Aucun:
                    sType = AxProtocole.SOUND_OFF;
                    break;
                case AxTypeSons.Valide:
                    sType = AxProtocole.SOUND_VALIDE;
                    break;
                case AxTypeSons.Invalide:
                    sType = AxProtocole.SOUND_NON_VALIDE;
                    break;
                case AxTypeSons.Alarme:
                    sType = AxProtocole.SOUND_ALARME;
                    break;
                default:
                    sType = AxProtocole.SOUND_OFF;
                    break;
            }

            datas["ucSound"] = sType;
        }

        private void AppendLightOff(NameValueCollection datas)
        {
            AppendLight(datas, AxCouleursDiodes.Verte, AxDiodesClignotement.Off);
            AppendLight(datas, AxCouleursDiodes.Rouge, AxDiodesClignotement.Off);
        }

        /// <summary>
        /// Sets one light field, ucLightRed, ucLightGreen or ucLightYellow, to the protocol
        /// constant for off, fixed or slow blink; an unknown colour falls back to red and an
        /// unknown mode to off. A second call for the same colour overwrites the first.
        /// </summary>
        private void AppendLight(NameValueCollection datas, AxCouleursDiodes eCouleur, AxDiodesClignotement eTypeClignottement)
        {
            if (datas == null) return;
            string sCouleur = string.Empty;
            switch (eCouleur)
            {
                case AxCouleursDiodes.Rouge:
                    sCouleur = "ucLightRed";
                    break;
                case AxCouleursDiodes.Verte:
                    sCouleur = "ucLightGreen";
                    break;
                case AxCouleursDiodes.Jaune:
                    sCouleur = "ucLightYellow";
                    break;
                default:
                    sCouleur = "ucLightRed";
                    break;
            }

            string sClignotement = string.Empty;
            switch (eTypeClignottement)
            {
                case AxDiodesClignotement.Off:
                    sClignotement = AxProtocole.CST_TEMOIN_OFF;
                    break;
                case AxDiodesClignotement.Fixe:
                    sClignotement = AxProtocole.CST_TEMOIN_ON;
                    break;
                case AxDiodesClignotement.ClignotementLent:
                    sClignotement = AxProtocole.CST_CLIGNOTEMENT_LENT;
                    break;
                default:
                    sClignotement = AxProtocole.CST_TEMOIN_OFF;
                    break;
            }
            datas[sCouleur] = sClignotement;
            
        }

        private void AppendMessage(NameValueCollection datas, AccesCodesMessage eMess)
        {
            // The text comes from the configured translation for the message code.
            AppendTextMessage(datas, AccesConfigurationManager.GetTraductionCodeMessage(eMess));
        }

        private void AppendError(NameValueCollection datas, AccesCodesErreur eErr)
        {
            AppendTextMessage(datas, AccesConfigurationManager.GetTraductionCodeErreur(eErr));
        }

        private void AppendTextMessage(NameValueCollection datas, string sText)
        {
            if (string.IsNullOrEmpty(sText) || datas == null) return;
            ArrayList lstTexts = new ArrayList(sText.Split(new char[] { '\r', '\n' }, 3, StringSplitOptions.RemoveEmptyEntries));
            datas["szDisplayTxt2"] = (lstTexts.Count > 0 ? (string)lstTexts[0] : string.Empty);
            datas["szDisplayTxt3"] = (lstTexts.Count > 1 ? (string)lstTexts[1] : string.Empty);
            datas["szDisplayTxt1"] = (lstTexts.Count > 2 ? (string)lstTexts[2] : string.Empty);
        }

        /// <summary>
        /// Sets the operation and mode C for commands, or mode A and nAck for the acknowledgement;
        /// a command not listed leaves the collection unchanged.
        /// </summary>
        private void AppendCommande(NameValueCollection datas, AxCommandes eCmd)
        {
            switch (eCmd)
            {
                case AxCommandes.Afficher:
                    {
                        datas["nTSOperation"] = AxProtocole.CMD_DISPlAY;
                        datas["cMode"] = "C";
                        break;
                    }
                case AxCommandes.Ack:
                    {
                        datas["cMode"] = "A";
                        datas["nAck"] = AxProtocole.CST_ACKNOWLEDGED;
                        break;
                    }
                case AxCommandes.Fermer:
                    {
                        datas["nTSOperation"] = AxProtocole.CMD_KEEPCLOSED;
                        datas["cMode"] = "C";
                        break;
                    }

                case AxCommandes.Ouvrir:
                    {
                        datas["nTSOperation"] = AxProtocole.CMD_OPEN;
                        datas["cMode"] = "C";
                        break;
                    }
            }
        }

        /// <summary>
        /// Called for every event frame while the IP's lock is held; clearing the flag makes any
        /// reset still sleeping in ResetAffichageAsync give up. A null or empty IP is ignored.
        /// </summary>
        private void StopReinitMessage(string sIp)
        {
            LoggerAccesManagers.Current.Log("StopReinitMessage", "Debug_" + sIp);
            if (string.IsNullOrEmpty(sIp)) return;

            lock (_reinitMessagesState)
            {
                _reinitMessagesState[sIp] = false;
            }
        }

        /// <summary>
        /// Envoyer un message de réinitialisation
        /// </summary>
        /// <param name="result">collec</param>
        /// <param name="lastState">Etat</param>
        private void SendResetMessage(NameValueCollection result, AxCouleursDiodes lastState)
        {
            // Marks a reset as pending for the IP and runs ResetAffichageAsync through the
            // delegate's BeginInvoke with the red colour, so Send returns without waiting. Nothing
            // is scheduled for a null or empty IP.
            lock (_reinitMessagesState)
            {
                string sIp = result["szIPAdr"];
                LoggerAccesManagers.Current.Log("SendResetMessage", "Debug_" + sIp);
                if (string.IsNullOrEmpty(sIp)) return;

                _reinitMessagesState[sIp] = true;
                new DResetAffichage(ResetAffichageAsync).BeginInvoke(result, AxCouleursDiodes.Rouge, null, null);
            }
        }

        /// <summary>
        /// Signature used to run ResetAffichageAsync through BeginInvoke.
        /// </summary>
        public delegate void DResetAffichage(NameValueCollection oCollec, AxCouleursDiodes oCouleur);

        /// <summary>
        /// Reads Ax500TimeRed from AppSettings on first use and caches it; a missing value, an
        /// unparsable value or a failing read caches 1000. Example: 2500 gives 2500 ms, abc gives
        /// 1000. Later changes to the setting are not picked up.
        /// </summary>
        private static int DureeDiodeRed
        {
            get
            {
                if (!_nDureeDiodeRed.HasValue)
                {
                    try
                    {
                        int nDuree = 1000;
                        object oValue = ConfigurationManager.AppSettings[AX500Manager.KEY_CONFIG_TEMPS_DIODE_RED];
                        if(oValue != null && int.TryParse(oValue.ToString(), out nDuree))
                        {
                            _nDureeDiodeRed = nDuree;
                        }
                    }
                    catch
                    {
                    }
                }
                if (!_nDureeDiodeRed.HasValue) _nDureeDiodeRed = 1000;
                return _nDureeDiodeRed.Value;
            }
        }

        /// <summary>
        /// Same one-time read and 1000 ms fallback, for Ax500TimeYellow.
        /// </summary>
        private static int DureeDiodeYellow
        {
            get
            {
                if (!_nDureeDiodeYellow.HasValue)
                {
                    try
                    {
                        int nDuree = 1000;
                        object oValue = ConfigurationManager.AppSettings[AX500Manager.KEY_CONFIG_TEMPS_DIODE_YELLOW];
                        if (oValue != null && int.TryParse(oValue.ToString(), out nDuree))
                        {
                            _nDureeDiodeYellow = nDuree;
                        }
                    }
                    catch
                    {
                    }
                }
                if (!_nDureeDiodeYellow.HasValue) _nDureeDiodeYellow = 1000;
                return _nDureeDiodeYellow.Value;
            }
        }

        /// <summary>
        /// Same one-time read and 1000 ms fallback, for Ax500TimeGreen; also used for any colour
        /// other than red or yellow.
        /// </summary>
        private static int DureeDiodeGreen
        {
            get
            {
                if (!_nDureeDiodeGreen.HasValue)
                {
                    try
                    {
                        int nDuree = 1000;
                        object oValue = ConfigurationManager.AppSettings[AX500Manager.KEY_CONFIG_TEMPS_DIODE_GREEN];
                        if (oValue != null && int.TryParse(oValue.ToString(), out nDuree))
                        {
                            _nDureeDiodeGreen = nDuree;
                        }
                    }
                    catch
                    {
                    }
                }
                if (!_nDureeDiodeGreen.HasValue) _nDureeDiodeGreen = 1000;
                return _nDureeDiodeGreen.Value;
            }
        }

        /// <summary>
        /// Runs away from the worker thread: it sleeps for the colour's duration, then takes the IP
        /// lock and, only if the pending flag is still set, clears it and sends Welcome. If an
        /// event frame came in meanwhile, StopReinitMessage has cleared the flag and the reset is
        /// dropped. The IP lock is taken before the flag dictionary, the same order processDatas
        /// follows when it calls StopReinitMessage.
        /// </summary>
        private void ResetAffichageAsync(NameValueCollection oCollec, AxCouleursDiodes oCouleur)
        {
            int nDelayMs = 1000;
            switch(oCouleur)
            {
                case AxCouleursDiodes.Rouge : nDelayMs = AX500Manager.DureeDiodeRed;
                    break;
                case AxCouleursDiodes.Jaune : nDelayMs = AX500Manager.DureeDiodeYellow;
                    break;
                case AxCouleursDiodes.Verte : 
                default: nDelayMs = AX500Manager.DureeDiodeGreen;
                    break;
            }
            Thread.Sleep(nDelayMs);
            string sIp = oCollec["szIPAdr"];
            if (oCollec == null)
            {
                LoggerAccesManagerAX500.Current.Log("Impossible de récupérer la ValueCollection", "Exception_" + sIp);
                return;
            }
            object oLocker = GetLocker(sIp);
            lock (oLocker)
            {
                lock (_reinitMessagesState)
                {
                    if (!_reinitMessagesState.ContainsKey(sIp) || !_reinitMessagesState[sIp])
                    {
                        LoggerAccesManagerAX500.Current.Log("Abandon réinitialisation", "Debug_" + sIp);
                        return;
                    }
                    _reinitMessagesState[sIp] = false;
                    Send(oCollec, AxStates.Welcome);
                }
            }
        }

        /// <summary>
        /// Adds one to dwBatchID when it parses as a long; any other value is left as it is.
        /// </summary>
        private void IncrementBatchId(NameValueCollection oColl)
        {
            long batchId = 0;
            if (long.TryParse(oColl["dwBatchID"], out batchId))
            {
                batchId++;
                oColl["dwBatchID"] = batchId.ToString();
            }
        }

        #endregion méthodes privées
    }
}
