/*
 * Static data-access helpers for a payment gateway web service. Most database methods open a fresh
 * OLE DB connection from an appSettings connection string, run one parameterized query and close
 * it in a finally block. Portal lookups join PAY003 on I_PORTALID to reach PAY001, PAY002, PAY004
 * and PAY005 rows, while the PARAMETER table and the counter procedure use a separate queue
 * connection string. Several public entry points first call IsValidKey, which reads the portal's
 * stored secrets through GetPasswordAndKey and uses Encryptor to re-derive the expected key.
 * Errors are mostly caught and passed to WriteLog, and the method then returns a default such as
 * an empty string, an empty list, an unfilled object or a null table. The only state shared
 * between calls is the static logger and the error-log flag read once at type initialization.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Configuration;
using Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Holds no per-call state: every query method builds its own connection, command and adapter
    /// and drops them when it finishes, so nothing must be called in a set order except that
    /// key-checked methods run IsValidKey before touching data.
    /// </summary>
    public static class DataUtilities
    {
        /// <summary>
        /// Named NLog logger that only WriteLog uses, and only for Error-category messages while
        /// the file flag below is on.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetLogger("PaymentGateway");

        /// <summary>
        /// Read once when the type initializes, so WriteLog does not reread it; a missing key
        /// leaves it null, which WriteLog treats as off, and only a case-insensitive "true" counts
        /// as on.
        /// </summary>
        private static string useErrorLogInFile = ConfigurationManager.AppSettings["useErrorLogInFile"];

        // Function to determine if Portal and Key are valid
        public static bool IsValidKey(int portalID, string lcInKey)
        {
            // The key is logged only through Abbreviate, so at most its last four characters reach
            // the log, and only when the check fails.
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", portalID);
            parameters.AppendFormat(", lcInKey ({0})", Abbreviate(lcInKey));

            //base on portalId passsed in, look to the database for the password hash and key

            bool lbReturn = false;
            // GetPasswordAndKey fills this with three strings in query column order: C_ID2,
            // C_ENC_SERVERKEY, C_ENC_CLIENTKEY; only the first two are used here.
            List<string> lcPassKeys = new List<string>();
            Encryptor encryptor;
            string decryptEncryptionKey;
            string decryptPasswordHash;
            string encryptorPasswordHash;

            // No PAY002 row for the portal, or any database error, gives false before Encryptor is
            // created; GetPasswordAndKey has already logged the reason.
            if (!GetPasswordAndKey(portalID, lcPassKeys))
            {
                return lbReturn;
            }

            //instantiate encryptor class
            encryptor = new Encryptor();

            //decrypt values from database
            decryptPasswordHash = encryptor.DecryptValue(lcPassKeys[0]);
            // Both stored values are encrypted; the decrypted server key then acts as the key for
            // re-encrypting the decrypted password, and the caller must present that re-encrypted
            // form.
            decryptEncryptionKey = encryptor.DecryptValue(lcPassKeys[1]);

            //encrypt hash
            encryptorPasswordHash = encryptor.EncryptValue(decryptPasswordHash, decryptEncryptionKey);

            // Plain string equality is ordinal and case-sensitive, so a key differing only in
            // letter case fails, and a null key fails unless EncryptValue itself returns null.
            lbReturn = (lcInKey == encryptorPasswordHash);

            // Error logging
            if (!lbReturn)
                WriteLog("IsValidKey Return: " + lbReturn.ToString() + "; Parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Error, "Error");

            return lbReturn;
        }


        // Retrieve the password and key for the specified portal
        public static bool GetPasswordAndKey(int portalID, List<string> passAndKey)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", portalID);
            parameters.AppendFormat(", passAndKey ({0})", passAndKey);

            bool ret = false;
            // Clearing first keeps stale entries out of the result; a null list throws here,
            // before the try, so that exception reaches the caller instead of becoming false.
            passAndKey.Clear(); //clear list to be returned just in case it contains values

            //initiate database objects
            OleDbConnection webConn = new OleDbConnection();
            OleDbCommand webComm = webConn.CreateCommand();
            OleDbDataReader webReader = null;

            try
            {
                // A missing OleDbConnectString key makes ToString throw NullReferenceException
                // inside the try, which the catch below logs and turns into false.
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT p2.C_ID2, p3.C_ENC_SERVERKEY, p3.C_ENC_CLIENTKEY ");
                sb.Append("FROM PAY002 p2 INNER JOIN PAY003 p3 ");
                sb.Append("ON p2.I_PAY002PK = p3.I_PAY002FK ");
                sb.Append("WHERE p3.I_PORTALID = ? ");
                webComm.CommandText = sb.ToString();

                // OLE DB binds ? placeholders by position and ignores ParameterName, so across
                // this class the order of Parameters.Add calls must match the order of the ? marks
                // in the SQL text.
                OleDbParameter aParm = new OleDbParameter();
                // The int portal ID is bound as Double, as every I_PORTALID parameter in this
                // class is.
                aParm.OleDbType = OleDbType.Double;
                aParm.ParameterName = "portalID";
                aParm.Value = portalID;
                webComm.Parameters.Add(aParm);

                webReader = webComm.ExecuteReader();

                //assign field values if records exist
                if (webReader.HasRows)
                {
                    // Only the first row is read; the query has no ORDER BY, so if one portal
                    // matched several PAY002 rows, which row comes first is up to the database.
                    webReader.Read();
                    // GetString throws on a NULL column; the catch then returns false, and the
                    // list may already hold one or two values added before the failure.
                    passAndKey.Add(webReader.GetString(0));
                    passAndKey.Add(webReader.GetString(1));
                    passAndKey.Add(webReader.GetString(2));
                    ret = true;
                }
                else
                {
                    // A missing portal is written with Error severity but in the Trace category,
                    // so WriteLog does not forward it to NLog; ret stays false.
                    WriteLog(string.Format("No records found for Portal ID = {0}", portalID), System.Diagnostics.TraceEventType.Error, "Trace");
                }
            }

            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("GetPasswordAndKey Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
                ret = false;
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                // Cleanup failures are swallowed by the empty catch so the computed ret is still
                // returned.
                try
                {
                    // Close all OleDB objects
                    webComm.Dispose();
                    webConn.Dispose();
                    webComm = null;
                    webConn = null;
                }
                catch (Exception)
                {
                }
            }
            #endregion
            return ret;
        }


        // Replace the generic PAY schema with the external app schema
        public static string SQLParse(string lcSql, string lcSchema)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("lcSql ({0})", lcSql);
            parameters.AppendFormat(", lcSchema ({0})", lcSchema);

            ////replace generic schema name to what is located in the for the specific external application
            lcSql = lcSql.Replace("CISDATA!", lcSchema.Trim() + ".");
            return lcSql;
        }


        // Retrieve the correct payment gateway transaction code for a specific card type for the given portal
        // Called from PAPaymentAuthorize()
        public static string GetPaymentCode(string CardType, int PortalID)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("CardType ({0})", CardType);
            parameters.AppendFormat("PortalID ({0})", PortalID);
            // Card type and portal are logged at Information level on every call, so these lookups
            // show in the log even when they succeed.
            WriteLog("DataUtilities::GetPaymentCode parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            string retString = "";

            OleDbDataAdapter dataAdap = new OleDbDataAdapter();
            OleDbCommand webComm = new OleDbCommand();
            OleDbConnection webConn = new OleDbConnection();
            DataSet payCodes = new DataSet();

            try
            {
                // tie the command and adapter to the conn
                dataAdap.SelectCommand = webComm;
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT p5.C_TRANSACTIONCODE, p3.I_PORTALID ");
                sb.Append("FROM PAY005 p5 LEFT JOIN PAY003 p3 ");
                sb.Append("ON (p5.I_PAY003FK = p3.I_PAY003PK) ");
                // The LEFT JOIN keeps PAY005 rows whose I_PAY003FK finds no PAY003 row; their
                // I_PORTALID is NULL, and the OR lets such generic rows match any portal alongside
                // portal-specific ones.
                sb.Append("WHERE  p5.C_CARDTYPE=? AND (p3.I_PORTALID=? OR p3.I_PORTALID IS NULL) ");
                // Sorting on whether the portal ID is NULL puts the portal-specific row ahead of
                // the generic NULL row on every back end, and only row 0 is read.
                sb.Append("ORDER BY CASE WHEN p3.I_PORTALID IS NULL THEN 1 ELSE 0 END ");

                // Parameters follow the ? order in the WHERE clause: card type first, then portal
                // ID.
                OleDbParameter cParm = new OleDbParameter();
                cParm.ParameterName = "CardType";
                cParm.DbType = DbType.String;
                cParm.Value = CardType;
                webComm.Parameters.Add(cParm);

                cParm = new OleDbParameter();
                cParm.ParameterName = "portalID";
                cParm.OleDbType = OleDbType.Double;
                cParm.Value = PortalID;
                webComm.Parameters.Add(cParm);

                webComm.CommandText = sb.ToString();
                webComm.Connection = webConn;

                dataAdap.Fill(payCodes);
                // Closed straight after Fill; the finally closes it again, which does nothing on
                // an already closed OleDbConnection.
                webConn.Close();

                // assign field values if a matching record is found. First look for code matching the portal.
                // If not found, portalId is null and this is the card type generic code used by all other portals.
                if (payCodes.Tables[0].Rows.Count > 0)
                {
                    // Example: card type VIS for portal 7 matches a portal-7 row with code "A1"
                    // and a generic row with "B2"; the ORDER BY puts "A1" first, so "A1" is
                    // returned, and with only the generic row present "B2" is returned. Trimming
                    // strips fixed-width padding.
                    retString = payCodes.Tables[0].Rows[0]["C_TRANSACTIONCODE"].ToString().Trim();
                    WriteLog("GetPaymentCode Found Code: " + retString, System.Diagnostics.TraceEventType.Information, "Information");
                }
                else
                {
                    WriteLog("GetPaymentCode - No records found in PAY007 for this CardType", System.Diagnostics.TraceEventType.Warning, "Trace");
                }
            }
            catch (Exception er)
            {
                // retString stays empty here, so callers get "" both when no code is configured
                // and when the query fails.
                WriteLog("GetPaymentCode - Exception: " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConn.Close();
                dataAdap.Dispose();
                webComm = null;
                webConn = null;
                dataAdap = null;
            }

            return retString;
        }

        /**
         * Retrieve the correct payment gateway transaction code for a specific card type for the given portal.
         * This is used by ProcessAdvancedPayment.
         * @param 	string		CardType	[transaction code from the external website]
         * @param 	int			PortalID	[portal from the external website]
         * @param 	string		extSource   [source code from the external website]
         * @return	string		retString	[fusion transaction code]
         */
        public static string GetPaymentCode2(string CardType, int PortalID, string extSource)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("CardType ({0})", CardType);
            parameters.AppendFormat("PortalID ({0})", PortalID);
            parameters.AppendFormat("extSource ({0})", extSource);
            WriteLog("DataUtilities::GetPaymentCode2 parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            // Same lookup as GetPaymentCode with one more filter, so even the generic NULL-portal
            // rows must carry a C_EXTERNALSOURCE equal to extSource to be returned.
            string retString = "";

            OleDbDataAdapter dataAdap = new OleDbDataAdapter();
            OleDbCommand webComm = new OleDbCommand();
            OleDbConnection webConn = new OleDbConnection();
            DataSet payCodes = new DataSet();

            try
            {
                // tie the command and adapter to the conn
                dataAdap.SelectCommand = webComm;
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT p5.C_TRANSACTIONCODE, p3.I_PORTALID ");
                sb.Append("FROM PAY005 p5 LEFT JOIN PAY003 p3 ");
                sb.Append("ON (p5.I_PAY003FK = p3.I_PAY003PK) ");
                sb.Append("WHERE  p5.C_CARDTYPE=? AND (p3.I_PORTALID=? OR p3.I_PORTALID IS NULL) ");
                sb.Append("AND p5.C_EXTERNALSOURCE=? ");
                sb.Append("ORDER BY CASE WHEN p3.I_PORTALID IS NULL THEN 1 ELSE 0 END ");

                OleDbParameter cParm = new OleDbParameter();
                cParm.ParameterName = "CardType";
                cParm.DbType = DbType.String;
                cParm.Value = CardType;
                webComm.Parameters.Add(cParm);

                cParm = new OleDbParameter();
                cParm.ParameterName = "portalID";
                cParm.OleDbType = OleDbType.Double;
                cParm.Value = PortalID;
                webComm.Parameters.Add(cParm);

                // The source's ? comes after the portal's in the SQL text, so its parameter must
                // be added third.
                cParm = new OleDbParameter();
                cParm.ParameterName = "extSource";
                cParm.DbType = DbType.String;
                cParm.Value = extSource;
                webComm.Parameters.Add(cParm);

                webComm.CommandText = sb.ToString();
                webComm.Connection = webConn;

                dataAdap.Fill(payCodes);
                webConn.Close();

                // assign field values if a matching record is found. First look for code matching the portal.
                // If not found, portalId is null and this is the card type generic code used by all other portals.
                if (payCodes.Tables[0].Rows.Count > 0)
                {
                    // Trimmed, so a padded value such as "A1  " comes back as "A1"; row 0 is the
                    // portal-specific code when one exists, thanks to the ORDER BY.
                    retString = payCodes.Tables[0].Rows[0]["C_TRANSACTIONCODE"].ToString().Trim();
                    WriteLog("GetPaymentCode2 Found Code: " + retString, System.Diagnostics.TraceEventType.Information, "Information");
                }
                else
                {
                    WriteLog("GetPaymentCode2 - No records found in PAY007 for this CardType", System.Diagnostics.TraceEventType.Warning, "Trace");
                }
            }
            catch (Exception er)
            {
                WriteLog("GetPaymentCode2 - Exception: " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConn.Close();
                dataAdap.Dispose();
                webComm = null;
                webConn = null;
                dataAdap = null;
            }

            // Empty string when no row matches card type, portal and source together, or when the
            // query fails.
            return retString;
        }


        // Get the payment provider for the website
        // This is called ProcessAdvancedPayment()
        public static string GetPaymentProvider(int PortalID)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID);
            WriteLog("DataUtilities::GetPaymentProvider parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            DataSet thirdPartyData = new DataSet();

            OleDbDataAdapter dataAdap = new OleDbDataAdapter();
            OleDbCommand webComm = new OleDbCommand();
            OleDbConnection webConn = new OleDbConnection();

            string retString = "";

            try
            {
                // tie the command and adapter to the conn
                dataAdap.SelectCommand = webComm;
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT p2.C_THIRDPARTY ");
                sb.Append("FROM PAY002 p2 INNER JOIN PAY003 p3 ");
                sb.Append("ON p3.I_PAY002FK = p2.I_PAY002PK ");
                sb.Append("WHERE p3.I_PORTALID = ?");

                OleDbParameter cParm = new OleDbParameter();
                cParm.ParameterName = "portalID";
                cParm.OleDbType = OleDbType.Double;
                cParm.Value = PortalID;
                webComm.Parameters.Add(cParm);

                webComm.CommandText = sb.ToString();
                webComm.Connection = webConn;

                // Fill adds one table under the adapter's default name; only Tables[0] is read
                // below.
                dataAdap.Fill(thirdPartyData);
                webConn.Close();

                // assign field values if a record is found
                if (thirdPartyData.Tables[0].Rows.Count > 0)
                {
                    // Unlike the payment-code lookups this value is not trimmed, so any padding
                    // stored in C_THIRDPARTY is kept; with several matching rows and no ORDER BY,
                    // which row is first is up to the database.
                    retString = thirdPartyData.Tables[0].Rows[0]["C_THIRDPARTY"].ToString();
                    WriteLog("GetPaymentProvider - ThirdParty: " + retString, System.Diagnostics.TraceEventType.Information, "Information");
                }
                else
                {
                    WriteLog("GetPaymentProvider: No records found in PAY001 for this portal", System.Diagnostics.TraceEventType.Warning, "Trace");
                }
            }
            catch (Exception er)
            {
                WriteLog("GetPaymentProvider Exception - " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConn.Close();
                dataAdap.Dispose();
                webComm = null;
                webConn = null;
                dataAdap = null;
            }

            // Empty string when the portal has no row or the query fails.
            return retString;
        }


        // Get the connection to the external application from the PayAuth database
        public static ExternalConnectionInfo GetExternalConnectionInfo(int PortalID)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID);

            DataSet cisConn = new DataSet();

            OleDbDataAdapter aAdap = new OleDbDataAdapter();
            OleDbConnection webConn = new OleDbConnection();
            OleDbCommand webComm = new OleDbCommand();

            // Every field starts as an empty string, so a failed lookup still returns an object
            // whose fields are "" rather than null, which InsertUTL045_External then treats as a
            // non-Oracle back end.
            ExternalConnectionInfo extConnInfo = new ExternalConnectionInfo();
            extConnInfo.AppVersion = "";
            extConnInfo.AppPath = "";
            extConnInfo.BackEndType = "";
            extConnInfo.ConnectionString = "";
            extConnInfo.Schema = "";

            // Create the SQL command to select external application connection information
            StringBuilder sb = new StringBuilder();
            // All five columns are stored encrypted and are decrypted one at a time below.
            sb.Append("SELECT p1.C_CIS_VERSION, p1.C_CIS_PATH, p1.C_BACKEND_TYPE, p1.C_CIS_CONNECTION_STRING, p1.C_CIS_SCHEMA ");
            sb.Append("FROM PAY001 p1 INNER JOIN PAY003 p3 ");
            sb.Append("ON p3.I_PAY001FK = p1.I_PAY001PK ");
            sb.Append("WHERE p3.I_PORTALID=?");

            //fill database command string
            OleDbParameter aParm = new OleDbParameter();
            aParm.ParameterName = "portalID";
            aParm.OleDbType = OleDbType.Double;
            aParm.Value = PortalID;
            webComm.Parameters.Add(aParm);

            webComm.CommandText = sb.ToString();
            // Command text, parameter and adapter are prepared outside the try; only opening the
            // connection, filling and decrypting are guarded.
            aAdap.SelectCommand = webComm;

            try
            {
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                webComm.Connection = webConn;
                aAdap.Fill(cisConn);

                // Decrypt the retrieved values
                Encryptor enc = new Encryptor();

                // Rows[0] is read without checking the row count: a portal with no PAY001 link
                // raises an exception that the catch logs, leaving every field empty. If a later
                // decrypt fails, fields set before it keep their decrypted values.
                extConnInfo.AppVersion = enc.DecryptValue(cisConn.Tables[0].Rows[0]["C_CIS_VERSION"].ToString());
                extConnInfo.AppPath = enc.DecryptValue(cisConn.Tables[0].Rows[0]["C_CIS_PATH"].ToString());
                extConnInfo.BackEndType = enc.DecryptValue(cisConn.Tables[0].Rows[0]["C_BACKEND_TYPE"].ToString());
                extConnInfo.ConnectionString = enc.DecryptValue(cisConn.Tables[0].Rows[0]["C_CIS_CONNECTION_STRING"].ToString());
                extConnInfo.Schema = enc.DecryptValue(cisConn.Tables[0].Rows[0]["C_CIS_SCHEMA"].ToString());
            }

            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("GetExternalConnectionInfo Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (close DB and cleanup)
            finally
            {
                webConn.Close();
                aAdap.Dispose();
                webComm = null;
                webConn = null;
                aAdap = null;
            }
            #endregion

            return extConnInfo;
        }

        // Write log messages
        public static void WriteLog(string MessageText, System.Diagnostics.TraceEventType SeverityLevel, string CategoryName)
        {
            // Evaluated on each call from the cached static string; ToLower makes "True" and
            // "TRUE" count as on.
            bool useErrorLog = !string.IsNullOrEmpty(useErrorLogInFile) && useErrorLogInFile.ToLower() == "true";

            if (useErrorLog)
            {
                // The NLog choice depends only on the category: the GetPasswordAndKey message
                // logged with Error severity but category "Trace" is not sent to NLog, while any
                // "Error" category message is.
                if (CategoryName == "Error")
                    logger.Error(MessageText);
            }

            try
            {
                // Initialize a new LogEntry object for enterprise library logging
                Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry logEntry = new Microsoft.Practices.EnterpriseLibrary.Logging.LogEntry();
                // Trim throws on a null MessageText; that exception is inside the try and is
                // rethrown like any other.
                logEntry.Message = MessageText.Trim();
                logEntry.Categories.Add(CategoryName);  // Correspondingly defined in .config file
                logEntry.Severity = SeverityLevel;

                // Write entry to log file
                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(logEntry);
            }
            catch (Exception ex)
            {
                // Rethrowing lets a logging failure escape to the caller; because the other
                // methods call WriteLog inside their catch blocks, such a failure makes them exit
                // by exception instead of returning their default value.
                throw ex;
            }
        }

        // Search for missing PAY006 Approval records
        public static DataSet FindMissingApprovalRecords(DateTime StartDate, DateTime EndDate)
        {
            StringBuilder paramLog = new StringBuilder();
            paramLog.AppendFormat("StartDate ({0})", StartDate);
            paramLog.AppendFormat(", EndDate ({0})", EndDate);
            WriteLog("DataUtilities::FindMissingApprovalRecords parameters: " + paramLog.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            DataSet retSet = new DataSet();

            OleDbDataAdapter aAdap = new OleDbDataAdapter();
            OleDbCommand webComm = new OleDbCommand();
            OleDbConnection webConn = new OleDbConnection();

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT C_CUSTOMER, C_ACCOUNT, T_DATETIME, C_CALLCODE, C_THIRDPARTY, Y_AMOUNT, I_PAY006PK, I_PORTALID ");
                sb.Append("FROM PAY006 ");
                // Selects top-level type 'S' rows (I_PARENTTRANS = 0) whose key is not the
                // I_PARENTTRANS of any type 'A' row, i.e. sales that no approval row points back
                // to.
                sb.Append("WHERE C_TYPE = 'S' and I_PARENTTRANS = 0 ");
                sb.Append("AND I_PAY006PK NOT IN ");
                sb.Append("(SELECT I_PARENTTRANS ");
                sb.Append("FROM PAY006 WHERE C_TYPE = 'A') ");
                // BETWEEN includes both ends, so rows stamped exactly at StartDate or at EndDate
                // are returned.
                sb.Append("AND T_DATETIME BETWEEN ? AND ? ");
                sb.Append("ORDER BY I_PAY006PK ");

                OleDbParameter dParm = new OleDbParameter();
                dParm.ParameterName = "StartDate";
                // DBTimeStamp carries the full date and time, so an EndDate at midnight excludes
                // every later time on that day.
                dParm.OleDbType = OleDbType.DBTimeStamp;
                dParm.Value = StartDate;
                webComm.Parameters.Add(dParm);

                dParm = new OleDbParameter();
                dParm.ParameterName = "EndDate";
                dParm.OleDbType = OleDbType.DBTimeStamp;
                dParm.Value = EndDate;
                webComm.Parameters.Add(dParm);

                aAdap.SelectCommand = webComm;
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                webComm.CommandText = sb.ToString();
                webComm.Connection = webConn;
                // The result table keeps the default name from Fill; after a failure the DataSet
                // may hold no tables, so callers must check Tables.Count before reading Tables[0].
                aAdap.Fill(retSet);
            }

            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("FindMissingApprovalRecords Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                webConn.Close();
                aAdap.Dispose();
                webComm = null;
                webConn = null;
                aAdap = null;
            }
            #endregion

            return retSet;
        }

        // Get payment gateway connection information
        public static PaymentGatewayConnectionInfo GetPaymentGatewayConnectionInfo(int portalID)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("portalID ({0})", portalID);

            OleDbCommand webComm = new OleDbCommand();
            OleDbConnection webConn = new OleDbConnection();
            PaymentGatewayConnectionInfo connectInfo = new PaymentGatewayConnectionInfo();
            // Stays false unless a row is read and every field is set, so callers can tell a
            // missing portal or a failure from a filled record.
            connectInfo.IsFilled = false;

            try
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("SELECT p2.C_DESCRIPTION, p2.C_THIRDPARTY, ");
                sb.Append("p2.C_URL1, p2.C_URL2, p2.C_URL3, p2.C_URL4, p2.C_URL5, ");
                sb.Append("p2.C_ID1, p2.C_ID2, p2.C_ID3, p2.C_ID4, p2.C_ID5, p2.I_PAY002PK ");
                sb.Append("FROM PAY002 p2 INNER JOIN PAY003 p3 ");
                sb.Append("ON p3.I_PAY002FK = p2.I_PAY002PK ");
                sb.Append("WHERE p3.I_PORTALID = ? ");
                // Ascending PAY002 key order means the lowest-keyed gateway is used when a portal
                // links to several.
                sb.Append("ORDER BY p2.I_PAY002PK ASC ");

                OleDbParameter aParm = new OleDbParameter();
                aParm.ParameterName = "portalID";
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = portalID;
                webComm.Parameters.Add(aParm);

                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();
                webComm.CommandText = sb.ToString();
                webComm.Connection = webConn;

                Encryptor encryptor = new Encryptor();
                // CloseConnection ties the connection to the reader's lifetime; the finally also
                // closes the connection directly.
                OleDbDataReader webReader = webComm.ExecuteReader(CommandBehavior.CloseConnection);
                string tmpStr;

                //assign values if a record is found
                if (webReader.HasRows)
                {
                    webReader.Read();

                    connectInfo.PortalID = portalID;
                    // Each text column maps NULL to an empty string and otherwise trims the value.
                    connectInfo.Description = webReader.IsDBNull(webReader.GetOrdinal("C_DESCRIPTION")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_DESCRIPTION")).Trim();
                    connectInfo.ThirdParty = webReader.IsDBNull(webReader.GetOrdinal("C_THIRDPARTY")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_THIRDPARTY")).Trim();
                    connectInfo.Url1 = webReader.IsDBNull(webReader.GetOrdinal("C_URL1")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_URL1")).Trim();
                    connectInfo.Url2 = webReader.IsDBNull(webReader.GetOrdinal("C_URL2")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_URL2")).Trim();
                    connectInfo.Url3 = webReader.IsDBNull(webReader.GetOrdinal("C_URL3")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_URL3")).Trim();
                    connectInfo.Url4 = webReader.IsDBNull(webReader.GetOrdinal("C_URL4")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_URL4")).Trim();
                    connectInfo.Url5 = webReader.IsDBNull(webReader.GetOrdinal("C_URL5")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_URL5")).Trim();

                    // ID columns are stored encrypted; a NULL or empty value stays "" and is not
                    // passed to DecryptValue. The same steps repeat for C_ID2 to C_ID5.
                    tmpStr = webReader.IsDBNull(webReader.GetOrdinal("C_ID1")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_ID1")).Trim();
                    if (!String.IsNullOrEmpty(tmpStr))
                    {
                        tmpStr = encryptor.DecryptValue(tmpStr);
                    }
                    connectInfo.Id1 = tmpStr;

                    tmpStr = webReader.IsDBNull(webReader.GetOrdinal("C_ID2")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_ID2")).Trim();
                    if (!String.IsNullOrEmpty(tmpStr))
                    {
                        tmpStr = encryptor.DecryptValue(tmpStr);
                    }
                    connectInfo.Id2 = tmpStr;

                    tmpStr = webReader.IsDBNull(webReader.GetOrdinal("C_ID3")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_ID3")).Trim();
                    if (!String.IsNullOrEmpty(tmpStr))
                    {
                        tmpStr = encryptor.DecryptValue(tmpStr);
                    }
                    connectInfo.Id3 = tmpStr;

                    tmpStr = webReader.IsDBNull(webReader.GetOrdinal("C_ID4")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_ID4")).Trim();
                    if (!String.IsNullOrEmpty(tmpStr))
                    {
                        tmpStr = encryptor.DecryptValue(tmpStr);
                    }
                    connectInfo.Id4 = tmpStr;

                    tmpStr = webReader.IsDBNull(webReader.GetOrdinal("C_ID5")) ? string.Empty : webReader.GetString(webReader.GetOrdinal("C_ID5")).Trim();
                    if (!String.IsNullOrEmpty(tmpStr))
                    {
                        tmpStr = encryptor.DecryptValue(tmpStr);
                    }
                    connectInfo.Id5 = tmpStr;

                    // This lookup sets ModuleCode to -1 in every case.
                    connectInfo.ModuleCode = -1;

                    // The key's numeric type depends on the database, so DbNumber2Int reads it
                    // according to the DB appSetting; an unknown setting throws there, the catch
                    // logs it, and IsFilled stays false with the earlier fields already set.
                    connectInfo.PK = DbNumber2Int(webReader, webReader.GetOrdinal("I_PAY002PK"));

                    connectInfo.IsFilled = true;
                }
            }

            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("GetPaymentGatewayConnectionInfo Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                webConn.Close();
            }
            #endregion
            // Returned even after a failure; check IsFilled before trusting the other fields.
            return connectInfo;
        }

        /// <summary>
        /// Convert a database number into a integer.
        /// </summary>
        /// <param name="dr">The data row</param>
        /// <param name="ordinal">The ordinal of the named field</param>
        /// <returns>The integer</returns>
        public static int DbNumber2Int(IDataReader dr, int ordinal)
        {
            // -1 is only a starting value; every branch below either assigns or throws.
            int value = -1;
            // Read on every call; a missing DB key throws NullReferenceException from ToString
            // before the switch.
            string db = System.Configuration.ConfigurationManager.AppSettings["DB"].ToString();
            switch (db)
            {
                case "ORACLE":
                    // Oracle numbers arrive as doubles; Convert.ToInt32 rounds to the nearest
                    // integer with ties to even, e.g. 42.0 gives 42 and 2.5 gives 2, and a value
                    // beyond Int32 range throws OverflowException.
                    value = Convert.ToInt32(dr.GetDouble(ordinal));
                    break;
                case "SQLSERVER":
                    // SQL Server int columns are read directly; GetInt32 throws if the column
                    // holds another type.
                    value = dr.GetInt32(ordinal);
                    break;
                default:
                    // The match is exact and case-sensitive, so "Oracle" or an empty setting ends
                    // up here.
                    throw new InvalidOperationException("DbNumber2Int error: Unknown DB setting = " + db);
            }

            return value;
        }

        /// <summary>
        /// Abbreviate the specified string, as used for logging
        /// </summary>
        /// <param name="input">The string to abbreviate</param>
        /// <returns>The result</returns>
        public static string Abbreviate(string input)
        {

            // Null and empty both give an empty string, so an absent value never shows as "xxxx".
            if (String.IsNullOrEmpty(input))
            {
                return String.Empty;
            }

            // Short values are fully masked and their length is hidden: "abc" and "abcd" both give
            // "xxxx".
            if (input.Length <= 4)
            {
                return "xxxx";
            }

            // Keeps the last four characters and pads on the left with x back to the original
            // length, e.g. "1234567890" becomes "xxxxxx7890".
            return input.Substring(input.Length - 4).PadLeft(input.Length, 'x');
        }

        /// <summary>
        /// The external reference as the UTL045 inserts store it: a CSI reference as a number
        /// ("0042" as "42"), any other as given.
        /// </summary>
        internal static string StoredExtReference(string ExtReference, string ExtSource)
        {
            int csiReference;
            // Only a trimmed ExtSource of exactly "CSI" converts, and only when ExtReference
            // parses as Int32: "0042" gives "42", while "A42" or a number beyond Int32 range comes
            // back unchanged. int.TryParse also accepts surrounding whitespace and a sign, so " -7
            // " gives "-7". A null ExtSource throws on Trim.
            return ExtSource.Trim() == "CSI" && int.TryParse(ExtReference, out csiReference) ? csiReference.ToString() : ExtReference;
        }


        // This function is called from the advanced website to retrieve the latest approved
        // transaction for the specified PortalID, Customer, and Account.
        // Notice that the transaction date and time matter.  In this also requires that the transaction
        // be a final approval ("A"), not just an authorization ("S")
        public static DataSet GetLastPayment(int PortalID, string Customer, string Account)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID.ToString());
            parameters.AppendFormat("Customer ({0})", Customer);
            parameters.AppendFormat("Account ({0})", Account);

            OleDbDataAdapter dataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();
            DataSet pay006Recs = new DataSet();

            try
            {
                dataAdapter.SelectCommand = webCommand;
                webConnection.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConnection.Open();

                //build query
                StringBuilder query = new StringBuilder();

                OleDbParameter aParm;

                // SQL Server requires SELECT TOP x while Access and Oracle require SELECT * FROM ( SELECT ....) WHERE ROWNUM <= x
                if (ConfigurationManager.AppSettings["DB"] == "SQLSERVER")
                {
                    query.Append("SELECT TOP 1 I_PAY006PK, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_CONTROLCODE, Y_AMOUNT, C_EXTREFERENCE, I_PARENTTRANS, C_EXTSOURCE, C_BROWSERINFO, C_THIRDPARTY, I_PORTALID ");
                    query.Append("FROM PAY006 ");
                    query.Append("WHERE I_PORTALID=? AND C_CUSTOMER =? AND C_ACCOUNT=? ");
                    // Only type 'A' rows with call code TRC or TRQ and control code '0' qualify,
                    // and the newest T_DATETIME is placed first.
                    query.Append("AND C_TYPE = 'A' AND (C_CALLCODE='TRC' OR C_CALLCODE='TRQ') ");
                    query.Append("AND C_CONTROLCODE='0' ");
                    query.Append("ORDER BY T_DATETIME DESC ");
                }
                else
                {
                    query.Append("SELECT * FROM ( SELECT I_PAY006PK, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_CONTROLCODE, Y_AMOUNT, C_EXTREFERENCE, I_PARENTTRANS, C_EXTSOURCE, C_BROWSERINFO, C_THIRDPARTY, I_PORTALID ");
                    query.Append("FROM PAY006 ");
                    query.Append("WHERE I_PORTALID=? AND C_CUSTOMER =? AND C_ACCOUNT=? ");
                    query.Append("AND C_TYPE = 'A' AND (C_CALLCODE='TRC' OR C_CALLCODE='TRQ') ");
                    query.Append("AND C_CONTROLCODE='0' ");
                    // The ordering happens in the inner query and ROWNUM is applied outside it, so
                    // the single row kept is the newest; a ROWNUM filter inside the inner query
                    // would be applied before sorting.
                    query.Append("ORDER BY T_DATETIME DESC ) ");
                    query.Append("WHERE ROWNUM <= 1 ");
                }

                aParm = new OleDbParameter();
                aParm.ParameterName = "PortalID";
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = PortalID;
                webCommand.Parameters.Add(aParm);

                aParm = new OleDbParameter();
                aParm.ParameterName = "Customer";
                // Customer and account bind as Char, in the same order as their ? marks after the
                // portal ID, and both SQL forms keep that order.
                aParm.OleDbType = OleDbType.Char;
                aParm.Value = Customer;
                webCommand.Parameters.Add(aParm);

                aParm = new OleDbParameter();
                aParm.ParameterName = "Account";
                aParm.OleDbType = OleDbType.Char;
                aParm.Value = Account;
                webCommand.Parameters.Add(aParm);

                // The logged text holds only the SQL with ? marks, not the customer or account
                // values.
                WriteLog("DataUtilities::GetLastPayment Query: [" + query.ToString() + "]", System.Diagnostics.TraceEventType.Information, "Information");

                webCommand.CommandText = query.ToString();
                webCommand.Connection = webConnection;
                dataAdapter.Fill(pay006Recs);
                webConnection.Close();

                // assign field values if a record is found
                if (pay006Recs.Tables[0].Rows.Count > 0)
                {
                    // Renamed only when a row exists; an empty result keeps the default name from
                    // Fill, so a caller looking up Tables["PAY006"] finds no table when nothing
                    // matched.
                    pay006Recs.Tables[0].TableName = "PAY006";
                }
            }
            catch (Exception er)
            {
                WriteLog("GetLastPayment in PAY006 - Exception: " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConnection.Close();
                dataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                dataAdapter = null;
            }

            // After an exception the DataSet may contain no tables.
            return pay006Recs;
        }

        // This function is called from GetNewPaymentRecs() in the Wrapper to retrieve PAY006 records inserted after PAY006PK
        public static DataSet GetNewPAY006Recs(int PortalID, int PAY006PK)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID.ToString());
            parameters.AppendFormat("PAY006PK ({0})", PAY006PK.ToString());
            WriteLog("DataUtilities::GetNewPAY006Recs parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            OleDbDataAdapter dataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();
            DataSet pay006Recs = new DataSet();

            try
            {
                dataAdapter.SelectCommand = webCommand;
                webConnection.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConnection.Open();
                StringBuilder query = new StringBuilder();

                query.Append("SELECT I_PAY006PK, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_CONTROLCODE, Y_AMOUNT, C_EXTREFERENCE, I_PARENTTRANS, C_EXTSOURCE, C_BROWSERINFO, C_THIRDPARTY, I_PORTALID ");
                query.Append("FROM PAY006 ");
                // Strictly greater than, so passing the last key already seen returns only later
                // rows: PAY006PK 100 gives 101 and up in key order, and 0 gives the portal's whole
                // history.
                query.Append("WHERE I_PORTALID=? AND I_PAY006PK > ? ");
                query.Append("ORDER BY I_PAY006PK ASC ");

                OleDbParameter aParm;
                aParm = new OleDbParameter();
                aParm.ParameterName = "PortalID";
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = PortalID;
                webCommand.Parameters.Add(aParm);

                aParm = new OleDbParameter();
                aParm.ParameterName = "PAY006PK";
                // The row key is bound as Double, like the portal ID, and comes after it to match
                // the ? order.
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = PAY006PK;
                webCommand.Parameters.Add(aParm);

                WriteLog("DataUtilities::GetNewPAY006Recs Query: [" + query.ToString() + "]", System.Diagnostics.TraceEventType.Information, "Information");

                webCommand.CommandText = query.ToString();
                webCommand.Connection = webConnection;
                dataAdapter.Fill(pay006Recs);
                webConnection.Close();

                // assign field values if a record is found
                if (pay006Recs.Tables[0].Rows.Count > 0)
                {
                    pay006Recs.Tables[0].TableName = "PAY006";
                    WriteLog("GetNewPAY006Recs Found Records: " + pay006Recs.Tables[0].Rows.Count.ToString(), System.Diagnostics.TraceEventType.Information, "Information");
                }
                else
                {
                    WriteLog("GetNewPAY006Recs - No records found", System.Diagnostics.TraceEventType.Warning, "Trace");
                }
            }
            catch (Exception er)
            {
                WriteLog("GetNewPAY006Recs - Exception: " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConnection.Close();
                dataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                dataAdapter = null;
            }

            // On any failure the DataSet may hold no tables, and the empty-result case keeps the
            // default table name.
            return pay006Recs;
        }



        // This function is called new advanced website to retrieve pament selections list
        public static DataSet GetNewPaymentSelections(int PortalID)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID.ToString());

            OleDbDataAdapter dataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();
            DataSet payCodes = new DataSet();

            try
            {
                dataAdapter.SelectCommand = webCommand;
                webConnection.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConnection.Open();

                //build query
                StringBuilder query = new StringBuilder();

                // C_CARDTYPE is returned under the alias C_TRANCODE, so callers read it by that
                // name.
                query.Append("SELECT PAY005.C_CARDTYPE AS C_TRANCODE,PAY005.C_DESCRIPTION,PAY005.C_TRANSACTIONCODE ");
                // The INNER JOIN drops PAY005 rows with no matching PAY003 row, so the generic
                // NULL-portal codes that GetPaymentCode falls back to are not listed here.
                query.Append("FROM PAY005 INNER JOIN PAY003 ON PAY005.I_PAY003FK=PAY003.I_PAY003PK ");
                query.Append("WHERE PAY003.I_PORTALID=?  ");
                // Rows come back in PAY005 key order.
                query.Append("ORDER BY PAY005.I_PAY005PK ");

                OleDbParameter aParm;
                aParm = new OleDbParameter();
                aParm.ParameterName = "PortalID";
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = PortalID;
                webCommand.Parameters.Add(aParm);

                WriteLog("DataUtilities::GetNewPaymentSelections Query: [" + query.ToString() + "]", System.Diagnostics.TraceEventType.Information, "Information");

                webCommand.CommandText = query.ToString();
                webCommand.Connection = webConnection;
                dataAdapter.Fill(payCodes);
                webConnection.Close();

                // assign field values if a record is found
                if (payCodes.Tables[0].Rows.Count > 0)
                {
                    payCodes.Tables[0].TableName = "PAY005";
                    WriteLog("GetNewPaymentSelections Found Records: " + payCodes.Tables[0].Rows.Count.ToString(), System.Diagnostics.TraceEventType.Information, "Information");
                }
                else
                {
                    WriteLog("GetNewPaymentSelections - No records found", System.Diagnostics.TraceEventType.Warning, "Trace");
                }
            }
            catch (Exception er)
            {
                WriteLog("GetNewPaymentSelections - Exception: " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConnection.Close();
                dataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                dataAdapter = null;
            }

            return payCodes;
        }

        /**
         * This function is called new advanced website to retrieve pament selections list
         * @param   int     portalID
         * @param   string  extSource
         */
        public static DataSet GetNewPaymentSelections2(int portalID, string extSource)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", portalID.ToString());
            parameters.AppendFormat("extSource ({0})", extSource);
            WriteLog("DataUtilities::GetNewPaymentSelections2 parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            OleDbDataAdapter aAdap = new OleDbDataAdapter();
            OleDbCommand webComm = new OleDbCommand();
            OleDbConnection webConn = new OleDbConnection();
            DataSet payCodes = new DataSet();

            try
            {
                aAdap.SelectCommand = webComm;
                webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
                webConn.Open();

                //build query
                StringBuilder sb = new StringBuilder();

                sb.Append("SELECT PAY005.C_CARDTYPE AS C_TRANCODE,PAY005.C_DESCRIPTION,PAY005.C_TRANSACTIONCODE ");
                sb.Append("FROM PAY005 INNER JOIN PAY003 ON PAY005.I_PAY003FK=PAY003.I_PAY003PK ");
                // Adds an exact match on C_EXTERNALSOURCE, bound second after the portal ID.
                sb.Append("WHERE PAY003.I_PORTALID=? AND PAY005.C_EXTERNALSOURCE =? ");
                sb.Append("ORDER BY PAY005.I_PAY005PK ");

                OleDbParameter aParm;
                aParm = new OleDbParameter();
                aParm.ParameterName = "PortalID";
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = portalID;
                webComm.Parameters.Add(aParm);

                aParm = new OleDbParameter();
                aParm.ParameterName = "ExternalSource";
                // Bound as VarChar here, while GetPaymentCode2 binds its source through
                // DbType.String.
                aParm.OleDbType = OleDbType.VarChar;
                aParm.Value = extSource;
                webComm.Parameters.Add(aParm);

                WriteLog("DataUtilities::GetNewPaymentSelections2 Query: [" + sb.ToString() + "]", System.Diagnostics.TraceEventType.Information, "Information");

                webComm.CommandText = sb.ToString();
                webComm.Connection = webConn;
                aAdap.Fill(payCodes);
                webConn.Close();

                // assign field values if a record is found
                if (payCodes.Tables[0].Rows.Count > 0)
                {
                    // Named only when rows exist; unlike GetNewPaymentSelections, no row count is
                    // logged.
                    payCodes.Tables[0].TableName = "PAY005";
                }
            }
            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("GetNewPaymentSelections2 - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                webConn.Close();
                aAdap.Dispose();
                webComm = null;
                webConn = null;
                aAdap = null;
            }
            #endregion
            return payCodes;
        }

        // This function inserts a UTL045 record into the external application for the specified PortalID
        public static string InsertUTL045_External(int PortalID, string Key, string CustomerNumber,
                                                string AccountNumber, string TransCode, double Amount, string ExtReference,
                                                string Token, string ExtSource, int PaymentGatewayID, DateTime PaymentDate)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("portalID ({0})", PortalID);
            // Key and token are logged only through Abbreviate.
            parameters.AppendFormat("key ({0})", Abbreviate(Key));
            parameters.AppendFormat("CustomerNumber ({0})", CustomerNumber);
            parameters.AppendFormat("AccountNumber ({0})", AccountNumber);
            parameters.AppendFormat("TransCode ({0})", TransCode);
            parameters.AppendFormat("Amount ({0})", Amount.ToString());
            parameters.AppendFormat("ExtReference ({0})", ExtReference);
            parameters.AppendFormat("Token ({0})", Abbreviate(Token));
            parameters.AppendFormat("ExtSource ({0})", ExtSource);
            parameters.AppendFormat("PaymentGatwayID ({0})", PaymentGatewayID.ToString());
            parameters.AppendFormat("PaymentDate ({0})", PaymentDate.ToString());
            WriteLog("PaymentAuthorization::InsertUTL045_External parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            // Retrieve the applicable external connection information
            ExternalConnectionInfo extConnInfo = DataUtilities.GetExternalConnectionInfo(PortalID);

            string backEnd = extConnInfo.BackEndType;
            string connStr = extConnInfo.ConnectionString;
            string connSchema = extConnInfo.Schema;

            bool validSetting = false;
            string retStr = "";

            IExternalAppDA dataAccObj;
            // Only the exact decrypted value "ORACLE" selects the Oracle class; any other value,
            // including "" or "SqlServer", uses the SQL Server class.
            switch (backEnd)
            {
                // Connect to Oracle
                case "ORACLE":
                    dataAccObj = new Oracle(connStr, connSchema);
                    validSetting = true;
                    break;
                default:
                    dataAccObj = new SQLServer(connStr, connSchema);
                    validSetting = true;
                    break;
            }

            if (validSetting)
            {
                // The result of InsertUTL045 is returned unchanged; after a failed connection
                // lookup it still runs, with an empty connection string and schema.
                retStr = dataAccObj.InsertUTL045(PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatewayID, PaymentDate);
            }
            return retStr;
        }




        // This function is used by ExecutePrePayment, ExecutePayment, ExecuteLastPayment, and PaymentConfirm in the Wrapper
        // to retrieve the parameters for continuation.
        public static List<PaymentParameterList> RetrieveParameters(int PortalID, string Key, string ExternalSource, double Identifier)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("ExternalSource ({0})", ExternalSource);
            parameters.AppendFormat("Identifier ({0})", Identifier.ToString());
            WriteLog("DataUtilities::RetrieveParameters parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            OleDbDataAdapter webDataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();
            DataSet paramDataSet = new DataSet();
            List<PaymentParameterList> paramList = new List<PaymentParameterList>();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("RetrieveParameters - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    // PARAMETER rows live in the queue database, not the one used for portal
                    // lookups.
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString();

                    StringBuilder sb = new StringBuilder();
                    // Rows are keyed by transaction identifier plus source, so one identifier
                    // under two sources gives two separate sets.
                    sb.Append("SELECT C_NAME, C_VALUE FROM PARAMETER WHERE I_TRANSACTIONID = ? AND C_SOURCE = ? ");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "Identifier";
                    aParm.OleDbType = OleDbType.Double;
                    aParm.Value = Identifier;
                    webCommand.Parameters.Add(aParm);

                    aParm = new OleDbParameter();
                    aParm.ParameterName = "ExternalSource";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = ExternalSource;
                    webCommand.Parameters.Add(aParm);

                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.Text;
                    webDataAdapter.SelectCommand = webCommand;

                    webConnection.Open();
                    webDataAdapter.Fill(paramDataSet);

                    // assign field values if a record is found
                    if (paramDataSet.Tables[0].Rows.Count > 0)
                    {
                        paramDataSet.Tables[0].TableName = "PARAMETER"; // doesn't have a name by default
                        WriteLog("RetrieveParameters Found Records: " + paramDataSet.Tables[0].Rows.Count.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

                        PaymentParameterList param = new PaymentParameterList();
                        // assign parameters to list to be returned
                        foreach (DataRow dr in paramDataSet.Tables[0].Rows)
                        {
                            // Names and values are trimmed before being added to the list.
                            param.Key = dr["C_NAME"].ToString().Trim();
                            param.Value = dr["C_VALUE"].ToString().Trim();
                            paramList.Add(param);
                        }
                    }
                    else
                    {
                        WriteLog("RetrieveParameters - No records found", System.Diagnostics.TraceEventType.Warning, "Trace");
                    }
                }
            }
            catch (Exception er)
            {
                WriteLog("RetrieveParameters - Exception: " + er.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webConnection.Close();
                webDataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                webDataAdapter = null;
            }

            // Empty on invalid key, no rows or any error.
            return paramList;
        }


        // This function is used to store external source parameters for continuation.
        public static bool AddParameter(int PortalID, string Key, string ExternalSource, double Identifier, string Name, string Value)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("ExternalSource ({0})", ExternalSource);
            parameters.AppendFormat("Identifier ({0})", Identifier.ToString());
            parameters.AppendFormat("Name ({0})", Name);
            parameters.AppendFormat("Value ({0})", Value);
            WriteLog("DataUtilities::AddParameter parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            bool addSuccess = false;

            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::AddParameter - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString();

                    StringBuilder sb = new StringBuilder();
                    // Column order matches the four ? marks: identifier, source, name, value.
                    // DATEENTERED, which DeleteOldParameters filters on, is not set here, so any
                    // value it holds comes from the database.
                    sb.Append("INSERT INTO PARAMETER (I_TRANSACTIONID, C_SOURCE, C_NAME, C_VALUE) ");
                    sb.Append("VALUES (");
                    sb.Append("?, ?, ?, ?)");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "Identifier";
                    aParm.OleDbType = OleDbType.Double;
                    aParm.Value = Identifier;
                    webCommand.Parameters.Add(aParm);

                    aParm = new OleDbParameter();
                    aParm.ParameterName = "ExternalSource";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = ExternalSource;
                    webCommand.Parameters.Add(aParm);

                    aParm = new OleDbParameter();
                    aParm.ParameterName = "NAME";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = Name;
                    webCommand.Parameters.Add(aParm);

                    aParm = new OleDbParameter();
                    aParm.ParameterName = "Value";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = Value;
                    webCommand.Parameters.Add(aParm);

                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.Text;

                    webConnection.Open();
                    int result = webCommand.ExecuteNonQuery();

                    // Success means exactly one row inserted; any other count gives false.
                    if (result == 1)
                    {
                        addSuccess = true;
                    }
                }
            }
            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("DataUtilities::Add Parameters - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                webConnection.Close();
                webCommand = null;
                webConnection = null;
            }
            #endregion

            return addSuccess;
        }


        // This function is called from the Wrapper to retrieve card type and description for the specified PortalID
        public static DataTable GetCardTypes(int PortalID, string Key)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID);
            WriteLog("DataUtilities::GetCardTypes parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");
            // Three outcomes: an unnamed empty table when the key is invalid, a table named
            // "CardTypes" on success (possibly with no rows), and null after an exception.
            DataTable retDataTable = new DataTable();

            DataSet cardTypes = new DataSet();
            OleDbDataAdapter webDataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::GetCardTypes - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    // The INNER JOIN limits results to the portal's own codes, and the ORDER BY
                    // sorts them by description.
                    sb.Append(" SELECT PAY005.C_CARDTYPE, PAY005.C_DESCRIPTION, PAY005.C_TRANSACTIONCODE ");
                    sb.Append(" FROM PAY005 ");
                    sb.Append(" INNER JOIN PAY003 ON PAY005.I_PAY003FK=PAY003.I_PAY003PK ");
                    sb.Append(" WHERE PAY003.I_PORTALID=? ");
                    sb.Append(" ORDER BY PAY005.C_DESCRIPTION ");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "PortalID";
                    aParm.OleDbType = OleDbType.Double;
                    aParm.Value = PortalID;
                    webCommand.Parameters.Add(aParm);

                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.Text;
                    webDataAdapter.SelectCommand = webCommand;
                    // The connection string only has to be set before Open, which follows.
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();

                    webConnection.Open();
                    webDataAdapter.Fill(cardTypes);
                    retDataTable = cardTypes.Tables[0];
                    retDataTable.TableName = "CardTypes";
                }
            }
            #region Exception Trappinng
            catch (Exception ex)
            {
                // Null, not an empty table, signals an exception, so callers must check for null
                // before reading rows.
                retDataTable = null;
                WriteLog("GetCardTypes Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally Close DB and clean up
            finally
            {
                webConnection.Close();
                webDataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                webDataAdapter = null;
            }
            #endregion
            return retDataTable;
        }


        /**
        * This function is called from the Wrapper to retrieve card type and description for the specified PortalID
        * @param   int     PortalID
        * @param   string  Key
        * @param   string  extSource
        */
        public static DataTable GetCardTypes2(int PortalID, string Key, string extSource)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID);
            parameters.AppendFormat("extSource ({0})", extSource);
            WriteLog("DataUtilities::GetCardTypes2 parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");
            DataTable retDataTable = new DataTable();

            DataSet cardTypes = new DataSet();
            OleDbDataAdapter webDataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::GetCardTypes2 - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(" SELECT PAY005.C_CARDTYPE, PAY005.C_DESCRIPTION, PAY005.C_TRANSACTIONCODE ");
                    sb.Append(" FROM PAY005 ");
                    sb.Append(" INNER JOIN PAY003 ON PAY005.I_PAY003FK=PAY003.I_PAY003PK ");
                    // Same as GetCardTypes with an extra exact match on the external source, whose
                    // parameter is bound second.
                    sb.Append(" WHERE PAY003.I_PORTALID=? AND PAY005.C_EXTERNALSOURCE=? ");
                    sb.Append(" ORDER BY PAY005.C_DESCRIPTION ");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "PortalID";
                    aParm.OleDbType = OleDbType.Double;
                    aParm.Value = PortalID;
                    webCommand.Parameters.Add(aParm);

                    aParm = new OleDbParameter();
                    aParm.ParameterName = "extSource";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = extSource;
                    webCommand.Parameters.Add(aParm);

                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.Text;
                    webDataAdapter.SelectCommand = webCommand;
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();

                    webConnection.Open();
                    webDataAdapter.Fill(cardTypes);

                    retDataTable = cardTypes.Tables[0];
                    retDataTable.TableName = "CardTypes";
                }
            }
            #region Exception Trappinng
            catch (Exception ex)
            {
                // As in GetCardTypes, null means an exception while an empty unnamed table means
                // the key check failed.
                retDataTable = null;
                WriteLog("GetCardTypes2 Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally Close DB and clean up
            finally
            {
                webConnection.Close();
                webDataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                webDataAdapter = null;
            }
            #endregion
            return retDataTable;
        }

        // This function is used to delete parameters from PARAMETERS based on the identifer and external source.
        public static bool DeleteParameters(int PortalID, string Key, string ExternalSource, double Identifier)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("ExternalSource ({0})", ExternalSource);
            parameters.AppendFormat("Identifier ({0})", Identifier.ToString());
            WriteLog("DataUtilities::DeleteParameters parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            bool deleteSuccess = false;

            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::DeleteParameters - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString();

                    StringBuilder sb = new StringBuilder();
                    // Removes every PARAMETER row for the identifier and source pair, the same
                    // rows RetrieveParameters reads for that pair.
                    sb.Append("DELETE FROM PARAMETER WHERE I_TRANSACTIONID = ? AND C_SOURCE = ?");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "Identifier";
                    aParm.OleDbType = OleDbType.Double;
                    aParm.Value = Identifier;
                    webCommand.Parameters.Add(aParm);

                    aParm = new OleDbParameter();
                    aParm.ParameterName = "ExternalSource";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = ExternalSource;
                    webCommand.Parameters.Add(aParm);

                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.Text;

                    webConnection.Open();
                    int result = webCommand.ExecuteNonQuery();

                    // ExecuteNonQuery returns the affected count, so deleting nothing (0) still
                    // counts as success; only a failed key check or an exception gives false.
                    if (result >= 0)
                    {
                        deleteSuccess = true;
                    }
                }
            }
            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("DeleteParameters - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                webConnection.Close();
                webCommand = null;
                webConnection = null;
            }
            #endregion

            return deleteSuccess;
        }

        // This function is used to delete parameters from PARAMETERS older than 1- day
        //parameters more than 1 day old are deleted based upon the biztalk retry
        //plan which last's 16 hours and 30 minutes. Configured 1 day (maintain).
        public static bool DeleteOldParameters(int PortalID, string Key)
        {
            // Local time minus 24 hours; a run at 10:00 removes rows entered before 10:00 on the
            // previous day.
            DateTime deleteDate = DateTime.Now.AddDays(-1);
            WriteLog(String.Format("DataUtilities::DeleteOldParameters parameters {0}", deleteDate),
                System.Diagnostics.TraceEventType.Information, "Information");

            bool deleteSuccess = false;

            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::DeleteOldParameters - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString();

                    StringBuilder sb = new StringBuilder();
                    // Strictly earlier, so a row entered exactly at the cutoff stays. Rows of
                    // every source and identifier are affected; PortalID is used only for the key
                    // check.
                    sb.Append("DELETE FROM PARAMETER WHERE DATEENTERED < ?");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    // The parameter name is ignored under positional binding; only the single ?
                    // matters.
                    aParm.ParameterName = "Identifier";
                    aParm.OleDbType = OleDbType.DBTimeStamp;
                    aParm.Value = deleteDate;
                    webCommand.Parameters.Add(aParm);

                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.Text;

                    webConnection.Open();
                    int result = webCommand.ExecuteNonQuery();

                    if (result >= 0)
                    {
                        deleteSuccess = true;
                    }
                }
            }
            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("DeleteOldParameters - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (Close DB and clean up)
            finally
            {
                webConnection.Close();
                webCommand = null;
                webConnection = null;
            }
            #endregion
            // Logged after cleanup, whether the delete ran, was refused or failed.
            WriteLog("DataUtilities::DeleteOldParameters - finished",
                System.Diagnostics.TraceEventType.Information, "Information");
            return deleteSuccess;
        }

        /**
        * This function is called from the Wrapper to retrieve default values for the specified PortalID to be displayed to users for external source
        * @param   int     PortalID
        * @param   string  Key
        * @param   string  Source (external source)
        */
        public static DataTable GetPADefaults(int PortalID, string Key, string Source)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("PortalID ({0})", PortalID);
            parameters.AppendFormat("Source ({0})", Source);
            WriteLog("DataUtilities::GetPADefaults parameters: " + parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");
            DataTable retDataTable = new DataTable();

            DataSet padefaults = new DataSet();
            OleDbDataAdapter webDataAdapter = new OleDbDataAdapter();
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::GetPADefaults - Invalid Key", System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    // Rows are filtered by external source only; PortalID serves just the key
                    // check, so every portal calling with the same source gets the same defaults.
                    StringBuilder sb = new StringBuilder();
                    // pabType, pabPortalId and pabCounter are not returned as they are obsolete
                    sb.Append("SELECT EXTSOURCE, USEFEEPOPUP, CHARGEFEE, MAKEPAYMENT, NAMEREQUIRED, ADDRESSREQUIRED, COUNTRYREQUIRED, ");
                    sb.Append("CREDITCARDREQUIRED, EMAILREQUIRED, EXPIRYREQUIRED, PHONEREQUIRED, STATEREQUIRED, ZIPCODEREQUIRED, ");
                    // SALT, ENCKEY, ITERATION and VECTOR are returned to the caller exactly as
                    // stored.
                    sb.Append("CVVREQUIRED, CITYREQUIRED, USEAVS, SALT, ENCKEY, ITERATION, VECTOR, DISABLESWIPE, DEFAULTSWIPE, ");
                    sb.Append("HIDENONMANDATORY, DEFAULTCOUNTRY, DEFAULTSTATE, INSERTUTL045, TIMEOUT, TRANSCODE, CLOSEBROWSER, ");
                    sb.Append("CARDTYPEREQUIRED, DESCRIPTIONREQUIRED, HIDETHANKYOU, ALLOWCOMREADER ");
                    sb.Append("FROM APPDEFAULT ");
                    sb.Append("WHERE EXTSOURCE = ? ");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "Source";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = Source;
                    webCommand.Parameters.Add(aParm);

                    webDataAdapter.SelectCommand = webCommand;
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();

                    webConnection.Open();
                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webDataAdapter.Fill(padefaults);
                    retDataTable = padefaults.Tables[0];
                    // As with GetCardTypes: named table on success, empty unnamed table on a
                    // failed key check, null after an exception.
                    retDataTable.TableName = "PADefaults";
                }
            }
            #region Exception Trappinng
            catch (Exception ex)
            {
                retDataTable = null;
                WriteLog("GetPADefaults Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally Close DB and clean up
            finally
            {
                webConnection.Close();
                webDataAdapter.Dispose();
                webCommand = null;
                webConnection = null;
                webDataAdapter = null;
            }
            #endregion
            return retDataTable;
        }

        /**
         * Gets value of next identifier from counter
         */
        public static double GetCounter(int PortalID, string Key, string ExternalSource)
        {
            StringBuilder parameters = new StringBuilder();
            parameters.AppendFormat("ExternalSource ({0})", ExternalSource);
            WriteLog("DataUtilities::GetCounter parameters: " +
                parameters.ToString(), System.Diagnostics.TraceEventType.Information, "Information");

            double idCounter = 0;
            OleDbCommand webCommand = new OleDbCommand();
            OleDbConnection webConnection = new OleDbConnection();

            try
            {
                // Verify the portal and key first
                if (!IsValidKey(PortalID, Key))
                {
                    WriteLog("DataUtilities::GetCounter - Invalid Key",
                        System.Diagnostics.TraceEventType.Error, "Error");
                }
                else
                {
                    webConnection.ConnectionString = ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString();

                    StringBuilder sb = new StringBuilder();
                    // With CommandType.StoredProcedure the text is the procedure name; parameters
                    // pass by position, so the counter code input must stay ahead of the output
                    // value.
                    sb.Append("GetCounter");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "@counter_code";
                    aParm.OleDbType = OleDbType.VarChar;
                    aParm.Value = ExternalSource;
                    webCommand.Parameters.Add(aParm);

                    OleDbParameter aParm2;
                    aParm2 = new OleDbParameter();
                    aParm2.ParameterName = "@counter_value";
                    // A decimal output of precision 15; the result is read from this parameter's
                    // Value after execution, not from ExecuteScalar's return.
                    aParm2.DbType = DbType.Decimal;
                    aParm2.Direction = ParameterDirection.Output;
                    aParm2.Size = 9;
                    aParm2.Precision = 15;
                    aParm2.Value = 0;

                    webCommand.Parameters.Add(aParm2);
                    webCommand.CommandText = sb.ToString();
                    webCommand.Connection = webConnection;
                    webCommand.CommandType = CommandType.StoredProcedure;

                    try
                    {
                        webConnection.Open();
                        webCommand.ExecuteScalar();
                        // Parsed through its string form in the current culture; a DBNull output
                        // gives "", Parse throws, and the outer catch logs it, leaving 0.
                        idCounter = Double.Parse(aParm2.Value.ToString());
                    }
                    finally
                    {
                        // This inner finally closes the connection even when Parse fails, before
                        // the outer catch logs the error.
                        if (webConnection != null && webConnection.State == ConnectionState.Open)
                        {
                            webConnection.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("DataUtilities::GetCounter - Exception: " + ex.Message.ToString(),
                    System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                webCommand = null;
                webConnection = null;
            }

            // 0 covers an invalid key and any failure, so a counter value of 0 cannot be told
            // apart from them.
            return idCounter;
        }

        /**
         * The C_EXTERNALSOURCE field in PAY005 has been added as part of the 3.3.0.1 release.
         * However, the C_EXTERNALSOURCE field is not required to be in existing PA Manager databases.
         * DB conversion should be handled and error checking should be done. Thus these added functions.
         * These two functions check for the existence of the field and the value for the given portalId.
         *
         * @param int portalId
         * @return bool true/false
         */
        public static bool IsPAY005ExtSourceUsed(int portalId)
        {
            int foundRecs = 0;
            bool isUsed = false;
            //initiate database objects
            OleDbConnection webConn = new OleDbConnection();
            webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
            // Opened outside the try, so a failure to connect reaches the caller as an exception
            // rather than a false result.
            webConn.Open();
            OleDbCommand webCmd = new OleDbCommand();
            webCmd.Connection = webConn;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT COUNT(*) ");
            // SYSOBJECTS and SYSCOLUMNS are SQL Server system tables; this first count checks
            // whether PAY005 has a C_EXTERNALSOURCE column at all. On a database without them the
            // query fails, the catch logs it, and the result is false.
            sb.Append("FROM SYSOBJECTS ");
            sb.Append("INNER JOIN SYSCOLUMNS ON SYSOBJECTS.ID = SYSCOLUMNS.ID ");
            sb.Append("WHERE SYSOBJECTS.NAME = 'PAY005' AND SYSCOLUMNS.NAME = 'C_EXTERNALSOURCE'");
            webCmd.CommandText = sb.ToString();

            try
            {
                foundRecs = Convert.ToInt32(webCmd.ExecuteScalar());
                // Without the column the second query never runs and the result is false, so
                // databases lacking the column never receive SQL that names it.
                if (foundRecs > 0)
                {
                    sb = new StringBuilder();
                    sb.Append(" SELECT COUNT(*) ");
                    sb.Append(" FROM PAY005 p5 ");
                    // The WHERE condition on p3.I_PORTALID rejects rows with no PAY003 match, so
                    // this LEFT JOIN acts like an inner join.
                    sb.Append(" LEFT JOIN PAY003 p3 ON (p5.I_PAY003FK = p3.I_PAY003PK) ");
                    sb.Append(" WHERE p3.I_PORTALID=? ");
                    // Trimming makes all-blank sources count as unset, and NULL sources fail the
                    // <> test, so only rows with real text are counted.
                    sb.Append(" AND LTRIM(RTRIM(p5.C_EXTERNALSOURCE)) <> '' ");

                    OleDbParameter aParm;
                    aParm = new OleDbParameter();
                    aParm.ParameterName = "portalID";
                    aParm.OleDbType = OleDbType.Double;
                    aParm.Value = portalId;
                    // The same command is reused; the first query had no ? marks, so this one
                    // parameter serves the second query.
                    webCmd.Parameters.Add(aParm);

                    webCmd.CommandText = sb.ToString();
                    foundRecs = Convert.ToInt32(webCmd.ExecuteScalar());
                    if (foundRecs > 0) isUsed = true;
                }

            }
            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("IsPAY005ExtSourceAvailable - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (close DB and cleanup)
            finally
            {
                webConn.Close();
                webCmd = null;
                webConn = null;
            }
            #endregion
            // Logged after cleanup, on both success and failure; isUsed is still false if anything
            // failed.
            WriteLog("DataUtilities::IsPAY005ExtSourceAvailable parameters: portalid - " +
                portalId + "; Result - " + isUsed.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");
            return isUsed;
        }

        /**
        * Check if the connection string for the PAManager database is accessible (can open the connection)
        * This function was created to make sure the DBs are created appropriate after installation of the 3.3.0.2 package
        */
        public static bool PAManagerDbAccessible()
        {
            bool isAccessible = false;
            try
            {
                // The using block disposes the connection even when Open throws, and true is set
                // only after Open succeeds; a missing appSettings key also throws inside the try
                // and gives false.
                using (OleDbConnection webConn = new OleDbConnection(ConfigurationManager.AppSettings["OleDbConnectString"].ToString()))
                {
                    webConn.Open();
                    isAccessible = true;
                    webConn.Close();
                }
            }
            catch (Exception ex)
            {
                WriteLog("PAManagerDbAccessible - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }

            return isAccessible;
        }

        /**
        * Check if the connection string for the PAManagerQueue database is accessible (can open the connection)
        * This function was created to make sure the DBs are created appropriate after installation of the 3.3.0.2 package
        */
        public static bool PaymentQueueDbAccessible()
        {
            bool isAccessible = false;
            try
            {
                // Same check as PAManagerDbAccessible, against the queue database's connection
                // string.
                using (OleDbConnection webConn = new OleDbConnection(ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString()))
                {
                    webConn.Open();
                    isAccessible = true;
                    webConn.Close();
                }
            }
            catch (Exception ex)
            {
                WriteLog("PaymentQueueDbAccessible - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }

            return isAccessible;
        }

        /**
        * This function is used to return the credit card type (MC, VIS, AMEX, or BONUS) based on the
        * third party transaction code (cardTypeCode) and portalId. The credit config form in PA Manager allows
        * different card type codes to be included as transaction codes for each of these four credit card types.
        * This function queries the table PAY004 to return the first character of the description field which
        * contains the credit card type.
        *
        * @param int portalId
        * @param string cardTypeCode (i.e. 2 for VIS, 10 for AMEX, 4 for Bonus/Discover, 1 for MasterCard)
        * @return string creditCardType that represents the credit card type
        */
        public static string GetCreditCardType(int portalId, string cardTypeCode)
        {
            // "VIS" is the fallback whenever the lookup fails to run or finds nothing.
            string creditType = "VIS";

            //initiate database objects
            OleDbConnection webConn = new OleDbConnection();
            webConn.ConnectionString = ConfigurationManager.AppSettings["OleDbConnectString"].ToString();
            // Opened outside the try, so a connection failure reaches the caller as an exception
            // instead of giving "VIS".
            webConn.Open();
            OleDbCommand webCmd = new OleDbCommand();
            webCmd.Connection = webConn;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT PAY004.C_DESCRIPTION ");
                sb.Append("FROM PAY004 ");
                // The WHERE condition on PAY003.I_PORTALID rejects unmatched rows, so this LEFT
                // JOIN acts like an inner join.
                sb.Append("LEFT JOIN PAY003 ON (PAY004.I_PAY003FK = PAY003.I_PAY003PK) ");
                sb.Append("WHERE PAY003.I_PORTALID = ? ");
                sb.Append("AND PAY004.C_RESPONSECODE = ? ");

                OleDbParameter aParm;
                aParm = new OleDbParameter();
                aParm.ParameterName = "PortalID";
                aParm.OleDbType = OleDbType.Double;
                aParm.Value = portalId;
                webCmd.Parameters.Add(aParm);

                aParm = new OleDbParameter();
                aParm.ParameterName = "ResponseCode";
                aParm.OleDbType = OleDbType.VarChar;
                // The response code is the card type code with a "CT" prefix: "2" looks up "CT2".
                aParm.Value = "CT" + cardTypeCode;
                webCmd.Parameters.Add(aParm);

                webCmd.CommandText = sb.ToString();
                // ExecuteScalar gives the first column of the first row, or null when nothing
                // matches; ToString on null throws, the catch logs it, and creditType keeps "VIS".
                // A NULL description gives "".
                creditType = webCmd.ExecuteScalar().ToString();
            }
            #region Exception Trapping
            catch (Exception ex)
            {
                WriteLog("GetCardType - Exception: " + ex.Message.ToString(), System.Diagnostics.TraceEventType.Error, "Error");
            }
            #endregion
            #region Finally (close DB and cleanup)
            finally
            {
                webConn.Close();
                webCmd = null;
                webConn = null;
            }
            #endregion

            // get text to left of colon
            if (creditType.IndexOf(":") >= 0) creditType = creditType.Substring(0, creditType.IndexOf(":"));

            // The returned value keeps only the text before the first colon, e.g. a description
            // "AMEX: American Express" becomes "AMEX"; without a colon the whole description is
            // returned untrimmed.
            return creditType;
        }
    }
}
