/*
 * Reads people counts for one control point from a SQL Server counting database and records them
 * as entries and exits. ProcessNewEntries looks up the control point by IP, then parses its Data
 * string, "siteKey;lastTime;entries;exits;connection string", to get the site key, the start of
 * the time window and the connection. ReadDataBase queries the counts for that window. Each
 * positive count is passed to CreateAcces inside a transaction, and Data is then rewritten with
 * the new window start. The fields lastProcessGetEntries and dTimestampTo carry the window between
 * the two methods. The nested SqlConnectionString extracts and rebuilds the connection parameters
 * with regular expressions.
 */
#region Using

using System.Text;
using System.Text.RegularExpressions;
using System;
using System.Data;
using System.Data.SqlClient;

#endregion

namespace Norvatro.Acces.Managers.Managers
{
    internal class DilaxManager : PointControleManagerBase
    {
        #region Members
        /// <summary>
        /// This is replaced only when Data is non-empty. Otherwise it keeps its previous value or
        /// stays null, and ReadDataBase then logs and returns an empty table.
        /// </summary>
        private SqlConnectionString connStr;
        private System.Data.DataRowView datas;
        /// <summary>
        /// This is the start of the query window. Each call sets it from the second field of Data,
        /// or to DateTime.Now when that field cannot be read.
        /// </summary>
        private System.DateTime lastProcessGetEntries;
        /// <summary>
        /// This is the end of the query window. ReadDataBase sets it to the current time before
        /// querying. ProcessNewEntries copies it into lastProcessGetEntries once a row has counts,
        /// so the next window starts where this one ended.
        /// </summary>
        private System.DateTime dTimestampTo;
        #endregion

        #region Singleton Pattern
        private static DilaxManager manager;
        /// <summary>
        /// Each call builds a new instance and overwrites the static field, so no state carries
        /// over from an earlier instance.
        /// </summary>
        public static DilaxManager InstanceManager(System.Data.DataRowView drv)
        {
            manager = new DilaxManager(drv);
            return manager;
        }
        #endregion
        #region DataCompt

        /// <summary>
        /// Both are reset at the start of each call and overwritten for each row. After the loop
        /// they hold the last row's counts, or 0 when no row came back, and those are the values
        /// written into Data.
        /// </summary>
        private int nbEntree;
        private int nbSortie;
        #endregion
        #region Database Connnection
        /// <summary>
        /// The value 2 holds only until the first field of Data is parsed.
        /// </summary>
        private int iSiteKey = 2;
        private char cSeparator = ';';
        #endregion


        #region Constructors

        public DilaxManager(System.Data.DataRowView drv)
        {
            this.datas = drv;
            lastProcessGetEntries = DateTime.Now;
        }

        public override void ProcessNewEntries()
        {
            string ip = datas["AdresseIp"].ToString();
            nbEntree = 0;
            nbSortie = 0;
            // The finder must already be set on the factory. A null result ends the call before
            // any transaction starts.
            IPointControleInfos pointControleInfos = PointControleManagerFactory.PointControleInfosFinder.Find(ip, "");
            if (pointControleInfos == null)
            {
                LoggerAccesManagerDilax.Current.LogDebug("Infos sur le point de controle introuvables (IP: " + ip + ")");
                return;
            }
            string Data = pointControleInfos.Data;
            // The whole Data string goes to the parser, and the regular expressions find Server=,
            // Database= and similar keys wherever they appear. A connection string stored in the
            // fifth field is therefore picked up even though other fields precede it.
            if (!string.IsNullOrEmpty(Data))
                connStr = new SqlConnectionString(Data);

            try
            {
                // The stored connection string itself contains ';', so Split returns more than
                // five pieces. Only the first two are read.
                string[] donnees = Data.Split(cSeparator);

                // Split always returns at least one element, so this always runs. A non-numeric
                // first field throws and is logged by the catch below, leaving Data unchanged.
                if (donnees.Length > 0)
                    iSiteKey = int.Parse(donnees[0]);

                // If Data has no ';', indexing element 1 throws before the length checks below.
                // The outer catch logs it and nothing is recorded.
                string DataBaseDateConsultation = donnees[1].Trim();

                // This is the layout this method writes back, yyyyMMdd HH:mm:ss, which is 17
                // characters. The year is at 0, month at 4, day at 6, hour at 9, minute at 12 and
                // second at 15.
                if (donnees.Length > 1 && DataBaseDateConsultation.Length == 17)
                {
                    try
                    {
                        lastProcessGetEntries = new System.DateTime(
                            Convert.ToInt32(DataBaseDateConsultation.Substring(0, 4))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(4, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(6, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(9, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(12, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(15, 2))
                            );
                    }
                    catch (Exception) { lastProcessGetEntries = DateTime.Now; }
                }
                else if (donnees.Length > 1 && DataBaseDateConsultation.Contains("/"))
                {
                    try
                    {
                        // This is the day-first layout dd/MM/yyyy HH:mm:ss. The day is at 0, month
                        // at 3, year at 6, hour at 11, minute at 14 and second at 17. Any parse
                        // failure falls back to DateTime.Now, which makes the window empty.
                        lastProcessGetEntries = new System.DateTime(
                            Convert.ToInt32(DataBaseDateConsultation.Substring(6, 4))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(3, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(0, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(11, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(14, 2))
                            , Convert.ToInt32(DataBaseDateConsultation.Substring(17, 2))
                            );
                    }
                    catch (Exception) { lastProcessGetEntries = DateTime.Now; }
                }
                else
                    lastProcessGetEntries = DateTime.Now;

                // This runs before TransactionStart. It uses connStr, iSiteKey and
                // lastProcessGetEntries as set above, and it sets dTimestampTo.
                DataTable dt = ReadDataBase(ip);

                pointControleInfos.TransactionStart();
                if (dt.Rows != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Columns 0, 1 and 2 follow the SELECT order: iInRaw, iOutRaw and
                        // dTimestampTo. The third is cast directly to DateTime.
                        nbEntree = Convert.ToInt32(dr[0].ToString());
                        nbSortie = Convert.ToInt32(dr[1].ToString());

                        if (nbEntree > 0)
                        {
                            // The window start advances only for rows with a count. If every row
                            // is zero, the next call queries again from the same start.
                            lastProcessGetEntries = dTimestampTo;
                            // The input layout is two empty strings, then true for an entry or
                            // false for an exit, then the count, then the row's end time. The
                            // outputs are not read.
                            object[] inputs_in = new object[] { string.Empty, string.Empty, true, nbEntree, (DateTime)dr[2] };
                            object[] outputs;
                            pointControleInfos.CreateAcces(inputs_in, out outputs);
                        }
                        if (nbSortie > 0)
                        {
                            lastProcessGetEntries = dTimestampTo;
                            object[] inputs_out = new object[] { string.Empty, string.Empty, false, nbSortie, (DateTime)dr[2] };
                            object[] outputs;
                            pointControleInfos.CreateAcces(inputs_out, out outputs);
                        }
                        LoggerAccesManagerDilax.Current.LogDebug("Resultats 'DILAX' :  nbEntrees = " + nbEntree + " nbSorties = " + nbSortie);
                    }
                }
                // The result keeps the layout parsed above, for example "2;yyyyMMdd
                // HH:mm:ss;12;7;Server=S1;Database=D1;Integrated Security=SSPI;". The next call
                // therefore gets back both the new window start and the connection.
                pointControleInfos.Data = string.Format("{0}" + cSeparator + "{1}" + cSeparator + "{2}" + cSeparator + "{3}" + cSeparator + "{4}", iSiteKey, lastProcessGetEntries.ToString("yyyyMMdd HH:mm:ss"), nbEntree, nbSortie, connStr.ConnectionString);
                pointControleInfos.TransactionCommit();
            }
            catch (Exception ex)
            {
                LoggerAccesManagerDilax.Current.Log(ex);
            }
            finally
            {
                // This runs on every path after the null check, including after TransactionCommit
                // and when TransactionStart was never reached. What it does then is up to the
                // IPointControleInfos implementation.
                pointControleInfos.TransactionRollback();
            }
        }

        /// <summary>
        /// Returns the counting rows for the control point's IP in the current window. It always
        /// returns a table, which is empty when no connection string is available or when the query
        /// fails, because every exception is logged rather than rethrown.
        /// </summary>
        private DataTable ReadDataBase(string ip)
        {
            DataTable res = new DataTable();

            if (connStr == null || string.IsNullOrEmpty(connStr.ConnectionString))
            {
                LoggerAccesManagerDilax.Current.Log("Chaine de connection au serveur SQL DILAX non disponible !!!", "Exception");
                return res;
            }

            try
            {
                using (SqlConnection oConn = new SqlConnection(connStr.ConnectionString))
                {
                    DateTime dFrom;

                    dFrom = lastProcessGetEntries;
                    // This is set before the query runs, so it moves forward even when the query
                    // fails.
                    dTimestampTo = DateTime.Now;

                    // A row is taken when its interval lies inside [from, to], or when it starts
                    // at or before from and ends inside the window. For a 08:00–08:10 window, a
                    // 08:02–08:07 row matches the first branch and a 07:55–08:05 row the second. A
                    // 08:05–08:15 row matches neither, and it is taken on a later call once the
                    // window reaches 08:15.
                    string requete = " SELECT iInRaw, iOutRaw, dTimestampTo " +
                                        "  FROM DS_CNT_DOOR" +
                                        "  Inner Join DS_TSL_DOOR on DS_TSL_DOOR.Id = DS_CNT_DOOR.ITslDoorKey" +
                                        "  Inner Join DS_TSL_CMM on DS_TSL_CMM.Id = DS_TSL_DOOR.IDoorId" +
                                        "  WHERE iSiteKey=" + iSiteKey +
                                        "  AND DS_TSL_CMM.sIpAddress = @ipPointControl" +
                                        "  AND (( dTimestampFrom >= @dateFrom" +
                                        "          AND dTimestampTo <= @dateTo )" +
                                        "  OR( dTimestampFrom <= @dateFrom" +
                                        "       AND dTimestampTo >= @dateFrom" +
                                        "       AND dTimestampTo <= @dateTo ))" +
                                        " group by DS_CNT_DOOR.ITslDoorKey, iInRaw, iOutRaw, dTimestampTo " +
                                        "  ";

                    using (SqlDataAdapter oDa = new SqlDataAdapter())
                    {
                        SqlCommand oCmd = new SqlCommand(requete, oConn);
                        oCmd.Parameters.Add("dateFrom", SqlDbType.DateTime);
                        oCmd.Parameters["dateFrom"].Value = dFrom;
                        oCmd.Parameters.Add("dateTo", SqlDbType.DateTime);
                        oCmd.Parameters["dateTo"].Value = dTimestampTo;
                        oCmd.Parameters.Add("ipPointControl", SqlDbType.VarChar);
                        oCmd.Parameters["ipPointControl"].Value = ip;
                        try
                        {
                            // A failure here is logged and leaves res with whatever rows were
                            // filled, possibly none.
                            oConn.Open();
                            oDa.SelectCommand = oCmd;
                            oDa.Fill(res);
                        }
                        catch (Exception ex)
                        {
                            LoggerAccesManagerDilax.Current.Log(ex);
                        }
                        finally
                        {
                            // This closes the connection and disposes the command whether or not
                            // Fill succeeded.
                            oConn.Close();
                            oCmd.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerAccesManagerDilax.Current.Log(ex);
            }
            return res;
        }

        #endregion

        /// <summary>
        /// Holds the server, database, user, password and integrated-security parts of a connection
        /// string. Setting ConnectionString extracts them, and reading it rebuilds a string from
        /// them. Keys other than these five are dropped.
        /// </summary>
        public class SqlConnectionString : System.ICloneable
        {
            #region Fields

            // Connection String Regular Expressions
            private static Regex parseServer = new Regex(@"(?i:((Data\sSource)|(Server)|(Address)|(Addr)|(Network Address))=(?<server>[^;]+))", RegexOptions.Compiled);
            private static Regex parseAuth = new Regex(@"(?i:((Integrated\sSecurity)|(Trusted_Connection))=(?<auth>(true)|(yes)|(sspi)))", RegexOptions.Compiled);
            private static Regex parseDatabase = new Regex(@"(?i:((Initial\sCatalog)|(Database))=(?<database>[^;]+))", RegexOptions.Compiled);
            private static Regex parsePassword = new Regex(@"(?i:((Password)|(Pwd))=(?<password>[^;]+))", RegexOptions.Compiled);
            private static Regex parseUser = new Regex(@"(?i:(User\sID=(?<user>[^;]+)))", RegexOptions.Compiled);

            private string server = "";
            private string database = "";
            private string user = "";
            private string password = "";
            /// <summary>
            /// Authentication defaults to true, so a new instance requests integrated security
            /// until a parsed string sets it otherwise.
            /// </summary>
            private bool auth = true;

            #endregion

            #region Constructors

            public SqlConnectionString()
                : this("")
            {
            }

            public SqlConnectionString(string text)
            {
                this.ConnectionString = text;
            }

            #endregion

            #region Properties

            public string ConnectionString
            {
                get
                {
                    // Without a server or a database the result is "", even if a user or password
                    // is set, and ReadDataBase then treats the connection as unavailable.
                    if (this.server.Length == 0 && this.database.Length == 0)
                        return "";
                    StringBuilder stringBuilder = new StringBuilder();
                    if (this.server.Length > 0)
                        stringBuilder.Append("Server=").Append(this.server).Append(";");
                    if (this.database.Length > 0)
                        stringBuilder.Append("Database=").Append(this.database).Append(";");
                    if (this.auth)
                        stringBuilder.Append("Integrated Security=SSPI;");
                    if (this.user.Length > 0)
                        stringBuilder.Append("User ID=").Append(this.user).Append(";");
                    if (this.password.Length > 0)
                        stringBuilder.Append("Pwd=").Append(this.password).Append(";");
                    return stringBuilder.ToString();
                }
                set
                {
                    // A key that is missing yields a failed match whose group value is "", so the
                    // part becomes empty rather than null.
                    this.server = parseServer.Match(value).Groups["server"].Value;
                    this.database = parseDatabase.Match(value).Groups["database"].Value;
                    // Integrated security is set when no database was found or when an
                    // integrated-security key says true, yes or sspi. For example, "Data
                    // Source=S1;Initial Catalog=D1;Integrated Security=true" reads back as
                    // "Server=S1;Database=D1;Integrated Security=SSPI;".
                    this.auth = this.database.Length == 0 || parseAuth.Match(value).Groups["auth"].Value.Length > 0;
                    this.user = parseUser.Match(value).Groups["user"].Value;
                    this.password = parsePassword.Match(value).Groups["password"].Value;
                }
            }

            // Server component of the connection string.

            public string Server
            {
                get { return this.server; }
                set { this.server = value; }
            }

            // Database component of the connection string.

            public string Database
            {
                get { return this.database; }
                set { this.database = value; }
            }

            // User ID component of the connection string.

            public string UserID
            {
                get { return this.user; }
                set { this.user = value; }
            }

            // Password component of the connection string.

            public string Password
            {
                get { return this.password; }
                set { this.password = value; }
            }

            // Whether or not to use integrated security.

            public bool Authentication
            {
                get { return this.auth; }
                set { this.auth = value; }
            }

            #endregion

            #region ICloneable Members

            /// <summary>
            /// The copy goes through the empty constructor and then copies all five fields
            /// directly, so no regular expression runs.
            /// </summary>
            public object Clone()
            {
                SqlConnectionString val = new SqlConnectionString();
                val.auth = this.auth;
                val.database = this.database;
                val.password = this.password;
                val.server = this.server;
                val.user = this.user;
                return val;
            }

            #endregion
        }
    }
}
