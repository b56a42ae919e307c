/*
 * Reads and writes payment-gateway records in Oracle through System.Data.OracleClient for the
 * IPaymentGatewayDA interface. Most members log their arguments with DataUtilities.WriteLog, build
 * a parameterised SQL string, and pass it with a list of OracleParameter objects to the Db helper
 * made in the constructor. Most of them catch their own exceptions, log them, and return a neutral
 * value such as -1, false, null, an empty string or an empty DataSet. CreateLogEntry first asks
 * ExistInPAY006 whether the same payment is already in PAY006, then inserts on a connection of its
 * own and reads the new key from the sequence on that connection. AddCustomerPaymentHistoryItem
 * lets SQLServer's profile builders choose between the private insert and update helpers, and the
 * split-payment members reach a second database through GetQueueDb.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Text;
using Advanced.Cryptography;
using Advanced.DataProvider.Db;

namespace Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA
{
    /// <summary>
    /// Oracle implementation of IPaymentGatewayDA, on the PA manager database; the split-payment
    /// data members (InsertPaymentData, GetPaymentData, ClearPaymentData) use the queue database.
    /// </summary>
    public class Oracle : IPaymentGatewayDA
    {
        #region Variables

        /// <summary>
        /// Locale that GetResponseCodes falls back to when the requested one finds no PAY004 rows.
        /// The comparison with it is case-sensitive, so "en" does not count as this value.
        /// </summary>
        public const string DEFAULT_CULTURE = "EN";
        /// <summary>
        /// Set once in the constructor and never replaced, so every query made through it on this
        /// instance goes to the same connection string.
        /// </summary>
        private Db db = null;
        private string schema = "";
        #endregion Variables

        // *******************************************************
        // *******************************************************
        #region DAFactor functions & support routines
        //  *******************************************************
        //  *******************************************************

        public Oracle(string connectionString, string schema)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("connectionString ({0})", DataUtilities.Abbreviate(connectionString));
            sb.AppendFormat(", schema ({0})", DataUtilities.Abbreviate(schema));            
            // The Db helper serves the PA manager queries. CreateLogEntry does not use it; it opens
            // its own connection.
            db = new Db("System.Data.OracleClient", connectionString);
            // ExistInPAY006 and the PAY006 reports pass the schema to DataUtilities.SQLParse. The
            // other queries are sent as written.
            this.schema = schema;
        }



        #endregion
        // *******************************************************
        // *******************************************************
        #region  Class Methods
        //  *******************************************************
        //  *******************************************************
        int IPaymentGatewayDA.CreateLogEntry(int PortalID,
            string Key,
            string CustomerNumber,
            string AccountNumber,
            string Type,
            string Code,
            string ThirdParty,
            string ResponseCode,
            string BrowserInfo,
            double dblAmount,
            int ParentTrans,
            string ExtReference,
            string ExtSource)
        {
            // -1 means no PAY006 row was reported. It stays -1 on a duplicate, on any exception,
            // and when the new key cannot be read back.
            int ipk = -1;

            // The key is logged only through DataUtilities.Abbreviate; the other arguments are
            // logged as given.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", CustomerNumber ({0})", CustomerNumber);
            sb.AppendFormat(", AccountNumber ({0})", AccountNumber);
            sb.AppendFormat(", Type ({0})", Type);
            sb.AppendFormat(", Code ({0})", Code);
            sb.AppendFormat(", ThirdParty ({0})", ThirdParty);
            sb.AppendFormat(", ResponseCode ({0})", ResponseCode);
            sb.AppendFormat(", BrowserInfo ({0})", BrowserInfo);
            sb.AppendFormat(", dblAmount ({0})", dblAmount);
            sb.AppendFormat(", ParentTrans ({0})", ParentTrans);
            sb.AppendFormat(", ExtReference ({0})", ExtReference);
            sb.AppendFormat(", ExtSource ({0})", ExtSource);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::CreateLogEntry parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Duplicate guard: the same customer, account and amount with the same non-blank
            // reference, or with no reference and a time inside the recent window, means the
            // payment is already stored. A call that repeats one from a moment ago therefore
            // inserts nothing and returns -1.
            if (!ExistInPAY006(CustomerNumber, AccountNumber, dblAmount, ExtReference))
            {
                // The adapter only runs the key query through Fill; the insert runs straight on
                // its command.
                DataSet ds = new DataSet();
                OracleDataAdapter adapter = new OracleDataAdapter();
                OracleCommand cmdSelect = new OracleCommand();
                OracleCommand cmdInsert = new OracleCommand();
                // A connection of its own, not the db helper, because CURRVAL below must run in
                // the same session as the insert that drew NEXTVAL.
                OracleConnection conn = new OracleConnection();
                try
                {
                    adapter.SelectCommand = cmdSelect;
                    // A missing "SqlConnectString" setting makes ToString throw inside the try, so
                    // the call logs the error and returns -1.
                    conn.ConnectionString = ConfigurationManager.AppSettings["SqlConnectString"].ToString();

                    conn.Open();
                    // The key comes from PAY006_ID_SEQ.NEXTVAL and T_DATETIME from SYSDATE, so the
                    // stored time is the database clock, while ExistInPAY006 builds its window
                    // from the web server clock.
                    StringBuilder insertSb = new StringBuilder();
                    insertSb.Append("INSERT INTO PAY006 ( ");
                    insertSb.Append("I_PAY006PK, I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_THIRDPARTY, C_CONTROLCODE, ");
                    insertSb.Append("Y_AMOUNT, C_EXTREFERENCE, I_PARENTTRANS, C_EXTSOURCE, C_BROWSERINFO) ");

                    insertSb.Append("VALUES ");
                    insertSb.Append("(PAY006_ID_SEQ.NEXTVAL, :thePortalID, :theCustomerNumber, :theAccountNumber, :theType, ");
                    insertSb.Append("SYSDATE, :theCallCode, :theThirdParty, :theControlCode, :theAmount, ");
                    insertSb.Append(":theExtReference, :theParentTrans, :theExtSource, :theBrowserInfo)");

                    //add params
                    OracleParameter param = new OracleParameter();
                    // OracleClient binds these by name, so each ParameterName must match a
                    // placeholder in the SQL text, colon included.
                    param.ParameterName = ":thePortalID";
                    param.OracleType = OracleType.Number;
                    param.Value = PortalID;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theCustomerNumber";
                    // Customer and account are bound as Char, the same type ExistInPAY006 uses to
                    // look them up.
                    param.OracleType = OracleType.Char;
                    param.Value = CustomerNumber;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theAccountNumber";
                    param.OracleType = OracleType.Char;
                    param.Value = AccountNumber;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theType";
                    param.OracleType = OracleType.Char;
                    param.Value = Type;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theCallCode";
                    param.OracleType = OracleType.Char;
                    param.Value = Code;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theThirdParty";
                    param.OracleType = OracleType.VarChar;
                    param.Value = ThirdParty;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theControlCode";
                    param.OracleType = OracleType.VarChar;
                    param.Value = ResponseCode;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theAmount";
                    param.OracleType = OracleType.Number;
                    // The amount is stored exactly as passed, and ExistInPAY006 searches for it so.
                    param.Value = dblAmount;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theExtReference";
                    param.OracleType = OracleType.VarChar;
                    param.Value = ExtReference;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theParentTrans";
                    param.OracleType = OracleType.Number;
                    param.Value = ParentTrans;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theExtSource";
                    param.OracleType = OracleType.Char;
                    param.Value = ExtSource;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theBrowserInfo";
                    // Browser info is the only value bound as NVarChar.
                    param.OracleType = OracleType.NVarChar;
                    param.Value = BrowserInfo;
                    cmdInsert.Parameters.Add(param);

                    cmdInsert.CommandText = insertSb.ToString();
                    cmdInsert.Connection = conn;

                    // Assigning to InsertCommand does not run it through the adapter;
                    // ExecuteNonQuery below performs the insert directly.
                    adapter.InsertCommand = cmdInsert;
                    adapter.InsertCommand.ExecuteNonQuery();

                    //retrieve ipk for returning: the key this session's insert drew
                    cmdSelect.CommandText = "SELECT PAY006_ID_SEQ.CURRVAL AS IPK FROM DUAL";
                    // Must stay on the same open connection as the insert: CURRVAL has a value
                    // only in a session that has already called NEXTVAL.
                    cmdSelect.Connection = conn;
                    ds.Clear();
                    // Fill runs the SELECT on the connection that is still open, so the value read
                    // is the one this insert drew.
                    adapter.Fill(ds);
                    conn.Close();
                    // The IPK column is read as text and parsed. A key beyond int range makes
                    // int.Parse throw, and the catch then returns -1 although the row was
                    // inserted.
                    ipk = int.Parse(ds.Tables[0].Rows[0]["IPK"].ToString());
                }
                catch (Exception err)
                {
                    // An error at any step, from opening the connection to parsing the key, ends
                    // in -1.
                    ipk = -1;
                    DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::CreateLogEntry - Error: " + err.Message, TraceEventType.Error, "Error");
                }
                finally
                {
                    // Runs on every path, so the connection is closed even when the insert or the
                    // key query throws.
                    conn.Close();
                }
            }
            else
            {
                // Same -1 as on failure, so callers cannot tell a refused duplicate from a
                // database error by the return value alone; only the log differs.
                ipk = -1;
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::CreateLogEntry - Error: no insert, same item ", TraceEventType.Error, "Error");
            }

            // A positive value is the new PAY006 primary key.
            return ipk;

        }

        /// <summary>
        /// Looks up the portal's organization id, stored encrypted in PAY002.C_ID2 and reached
        /// through the PAY003 row that links the portal to PAY002.
        /// </summary>
        int IPaymentGatewayDA.GetCSIOrganizationID(int PortalID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetCSIOrganizationID parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Holds first the encrypted column value, then its decrypted text.
            object scalar = null;
            int defaultOrgID = -1;
            // Every path that does not decode a value leaves -1.
            int orgID = -1;
            List<DbParameter> dbParams = new List<DbParameter>();
            StringBuilder qSb = new StringBuilder()
                .Append("SELECT p2.C_ID2 ")
                .Append("FROM PAY002 p2 INNER JOIN PAY003 p3 ")
                .Append("ON p2.I_PAY002PK = p3.I_PAY002FK ")
                .Append("WHERE I_PORTALID = :portalID");
            OracleParameter param = new OracleParameter();
            param.ParameterName = ":portalID";
            param.OracleType = System.Data.OracleClient.OracleType.Number;
            param.Value = PortalID;
            dbParams.Add(param);
            // Decrypts the C_ID2 value before it is turned into a number.
            Encryptor enc = new Encryptor();

            try
            {
                // Passes the query without DataUtilities.SQLParse, so the schema field does not
                // apply here.
                scalar = db.GetScalar(qSb.ToString(), dbParams);
                // No matching row gives the -1 default with no error logged.
                if (scalar == null)
                    orgID = defaultOrgID;
                else
                {
                    // The decrypted text must be plain integer text. Anything else makes
                    // Convert.ToInt32 throw, and the catch returns -1.
                    scalar = enc.DecryptValue(scalar.ToString());                    
                    orgID = Convert.ToInt32(scalar);
                }
            }
            catch (Exception err)
            {
                orgID = defaultOrgID;
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetCSIOrganizationID - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return orgID;
        }

        /// <summary>
        /// Check this DB row from PAY006 to see if its already there. 
        /// If its there then we dont want to re-enter the same payment, e.g. someone mouse clicking the submit multiple times
        /// </summary>
        /// <param name="customerNum"></param>
        /// <param name="accountNum"></param>
        /// <param name="amount"></param>
        /// <param name="extReference"></param>
        /// <returns></returns>
        private bool ExistInPAY006(string customerNum, string accountNum, double amount, string extReference)
        {
            // False unless the query runs and returns a row, so an error below counts as "not
            // there" and lets the insert go ahead.
            bool res = false;

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("customerNum ({0})", customerNum);
            sb.AppendFormat(", accountNum ({0})", accountNum);
            sb.AppendFormat(", amount ({0})", amount);
            sb.AppendFormat(", extReference ({0})", extReference);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::ExistInPAY006 parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try
            {
                // Base filter shared by both branches: same customer, account and exact amount.
                // Either the reference clause or the time clause is appended below.
                StringBuilder qSb = new StringBuilder();
                qSb.Append("SELECT Y_AMOUNT ");
                qSb.Append("FROM PAY006 ");
                qSb.Append("WHERE C_CUSTOMER = :customerNum AND C_ACCOUNT = :accountNum ");
                qSb.Append("AND Y_AMOUNT = :amount ");             

                // Filled in the same order as the placeholders are appended, although binding is
                // by name.
                List<DbParameter> dbParams = new List<DbParameter>();
                OracleParameter param = null;
                param = new OracleParameter();
                param.ParameterName = ":customerNum";
                param.OracleType = OracleType.Char;
                param.Value = customerNum;
                dbParams.Add(param);
                param = new OracleParameter();
                param.ParameterName = ":accountNum";
                param.OracleType = OracleType.Char;
                param.Value = accountNum;
                dbParams.Add(param);
                param = new OracleParameter();
                param.ParameterName = ":amount";
                param.OracleType = OracleType.Double;
                // Matches rows whose stored amount is the argument, as CreateLogEntry stores it.
                param.Value = amount;
                dbParams.Add(param);       
                                
                // A reference that is neither null nor blank selects the reference branch.
                if (extReference != null && extReference.Trim() != "")
                {
                    // With a reference there is no time limit: any earlier row with the same
                    // customer, account, amount and reference counts as a duplicate, however old.
                    qSb.Append("AND C_EXTREFERENCE = :extReference ");
                    param = new OracleParameter();
                    param.ParameterName = ":extReference";
                    param.OracleType = OracleType.Char;
                    param.Value = extReference;
                    dbParams.Add(param);
                }
                else
                {
                    // Without a reference, only rows stored without one are compared, and only
                    // inside the short time window below.
                    qSb.Append("AND C_EXTREFERENCE IS NULL ");
                    
                    // BETWEEN includes both ends of the window.
                    qSb.Append("AND T_DATETIME BETWEEN :MinDate AND :MaxDate ");
                    // The window runs from 10 minutes before to 5 minutes after the web server's
                    // clock. At 12:00 it is 11:50 to 12:05, matched against T_DATETIME. Any clock
                    // skew between the web server and the database shifts this window.
                    DateTime mindt = DateTime.Now.AddMinutes(-10);//10 minutes back
                    // The five minutes ahead also covers rows whose SYSDATE runs ahead of the web
                    // server clock.
                    DateTime maxdt = DateTime.Now.AddMinutes(5);//5 minutes ahead
                    param = new OracleParameter();
                    param.ParameterName = ":MinDate";
                    param.OracleType = OracleType.DateTime;
                    param.Value = mindt;
                    dbParams.Add(param);
                    param = new OracleParameter();
                    param.ParameterName = ":MaxDate";
                    param.OracleType = OracleType.DateTime;
                    param.Value = maxdt;
                    dbParams.Add(param);
                }
                // Unlike the insert in CreateLogEntry, this query goes through the db helper and
                // SQLParse with the schema field.
                ds = db.GetDataSet(DataUtilities.SQLParse(qSb.ToString(), schema), dbParams);

                // Only the row count matters; the selected Y_AMOUNT value itself is not read.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    res = true;
                }
            }
            catch (Exception err)
            {
                // The error is logged and res stays false, so CreateLogEntry still inserts.
                string strMsg = "ExistInPAY006 Error querying the database - " + err.Message;
                DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            }
            return res;

        }

        /// <summary>
        /// Builds a map from response code to description for a third party and locale, retrying
        /// once with DEFAULT_CULTURE when the locale finds nothing.
        /// </summary>
        Dictionary<string, string> IPaymentGatewayDA.GetResponseCodes(string ThirdParty, int PortalID, string locale)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ThirdParty ({0})", ThirdParty);
            sb.AppendFormat(", PortalID ({0})", PortalID);
            sb.AppendFormat(", locale ({0})", locale);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetResponseCodes parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Keys are added trimmed and upper-cased, so lookups against this map need the same
            // form.
            Dictionary<string, string> dict = new Dictionary<string, string>();

            StringBuilder qSb = new StringBuilder();
            List<DbParameter> dbParams = new List<DbParameter>();
            OracleParameter param;

            // With no third party, every PAY004 row of the locale is read, whichever third party
            // it belongs to.
            if (string.IsNullOrEmpty(ThirdParty)) //FOR CSI ONLY
            {
                qSb.Append("SELECT C_RESPONSECODE, C_DESCRIPTION FROM PAY004 WHERE C_LOCALE = :locale ");

                param = new OracleParameter();
                param.ParameterName = ":locale";
                param.OracleType = OracleType.VarChar;
                // A null locale throws here; this method has no try block, so the exception
                // reaches the caller.
                param.Value = locale.ToUpper();
                dbParams.Add(param);
            }
            else
            {
                qSb.Append("SELECT p4.C_RESPONSECODE, p4.C_DESCRIPTION ");
                qSb.Append("FROM PAY004 p4 INNER JOIN PAY002 p2 ");
                qSb.Append("ON p4.I_PAY002FK = p2.I_PAY002PK ");
                qSb.Append("WHERE  p2.C_THIRDPARTY = :thirdParty ");
                qSb.Append("AND p4.C_LOCALE = :locale ");

                param = new OracleParameter();
                param.ParameterName = ":thirdParty";
                param.OracleType = OracleType.VarChar;
                // Third party and locale are upper-cased, so the table values must be stored in
                // upper case to match.
                param.Value = ThirdParty.ToUpper();
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":locale";
                param.OracleType = OracleType.VarChar;
                param.Value = locale.ToUpper();
                dbParams.Add(param);
            }         

            // Runs without SQLParse, so the schema field does not apply. Errors from the query are
            // not caught here.
            DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
            // Example: locale "fr" with no rows gives a second call with "EN". That call does not
            // retry again even with no rows, because its locale equals DEFAULT_CULTURE, so the
            // recursion stops after one step. A locale of "en" also retries once, since "en" does
            // not equal "EN".
            if (dt.Rows.Count == 0 && !locale.Equals(DEFAULT_CULTURE))
                return ((IPaymentGatewayDA)this).GetResponseCodes(ThirdParty, PortalID, DEFAULT_CULTURE);
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    object responseCode = row["C_RESPONSECODE"];
                    object description = row["C_DESCRIPTION"];
                    // The row values are read through the indexer, so a database null arrives as
                    // DBNull and passes this check.
                    if (responseCode != null)
                    {
                        // First row wins: " 05" and "05" both become "05", and the later row is
                        // skipped.
                        if (!dict.ContainsKey(responseCode.ToString().Trim().ToUpper()))
                        {
                            dict.Add(responseCode.ToString().Trim().ToUpper(), description.ToString().Trim());
                        }
                    }
                }
                // Only reached on the path that builds the map; the fallback branch returns before
                // this.
                dt.Dispose();
                return dict;                
            }
        }

        /// <summary>
        /// Returns approved, non-fee PAY006 rows of one portal in a time range, joined to PAY003
        /// and PAY002 for the third-party name.
        /// </summary>
        DataSet IPaymentGatewayDA.GetPAY006Recs(int PortalID, DateTime MinDate, DateTime MaxDate)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", MinDate ({0})", MinDate);
            sb.AppendFormat(", MaxDate ({0})", MaxDate);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPAY006Recs parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                // T_DATETIME is returned as text in YYYY-MM-DD HH24:MI:SS form, not as a date.
                // Rows come back in primary-key order.
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT p6.C_CUSTOMER, p6.C_ACCOUNT, p6.C_TYPE, p6.C_CALLCODE, p2.C_THIRDPARTY, p6.C_CONTROLCODE, p6.Y_AMOUNT, p6.C_BROWSERINFO, p6.I_PAY006PK, p3.I_PORTALID, p6.C_EXTREFERENCE, TO_CHAR(p6.T_DATETIME, 'YYYY-MM-DD HH24:MI:SS') AS T_DATETIME ")
                    .Append("FROM PAY006 p6 INNER JOIN PAY003 p3 ON p6.I_PORTALID = p3.I_PORTALID ")
                    .Append("INNER JOIN PAY002 p2 ON p3.I_PAY002FK = p2.I_PAY002PK ")
                    .Append("WHERE p3.I_PORTALID = :PortalID AND p6.C_TYPE = :Type AND p6.C_CONTROLCODE = :ControlCode AND p6.C_CALLCODE != :Fee ")
                    .Append("AND p6.T_DATETIME BETWEEN :MinDate AND :MaxDate ")
                    .Append("ORDER BY I_PAY006PK");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":PortalID";
                param.OracleType = OracleType.Number;
                param.Value = PortalID;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":Type";
                param.OracleType = OracleType.VarChar;
                // Only rows of type "A" are returned.
                param.Value = "A";
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":ControlCode";
                param.OracleType = OracleType.VarChar;
                // Only control code "0" is kept here; the approval reports further down also
                // accept "-12".
                param.Value = "0";
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":Fee";
                param.OracleType = OracleType.VarChar;
                // Rows whose call code is exactly "FEE" are left out.
                param.Value = "FEE";
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":MinDate";
                param.OracleType = OracleType.DateTime;
                // MinDate and MaxDate are compared with BETWEEN, so both ends are included.
                param.Value = MinDate;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":MaxDate";
                param.OracleType = OracleType.DateTime;
                param.Value = MaxDate;
                dbParams.Add(param);

                // Goes through SQLParse with the schema field.
                ds = db.GetDataSet(DataUtilities.SQLParse(qSb.ToString(), schema), dbParams);
            }
            catch (Exception err)
            {
                // After an error the DataSet returned is the new one with no tables, so reading
                // Tables[0] from it throws.
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPAY006Recs - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Stores a payment method for a customer and account, or updates the matching stored one
        /// (same card class and type, or same e-check type, last name and routing number) when the
        /// new one runs later; the matching steps are those of SQLServer.
        /// </summary>
        bool IPaymentGatewayDA.AddCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item, string EncKey, int iteration, string salt, string vector)
        {
            // Only the key and the two tokens are shortened by Abbreviate before logging; Info is
            // logged in full.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", Customer ({0})", item.Customer);
            sb.AppendFormat(", Account ({0})", item.Account);
            sb.AppendFormat(", CCToken ({0})", DataUtilities.Abbreviate(item.CCToken));
            sb.AppendFormat(", ECToken ({0})", DataUtilities.Abbreviate(item.ECToken));
            sb.AppendFormat(", Info ({0})", item.Info);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::AddCustomerPaymentHistoryItem parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Stays false when the key is invalid or anything throws.
            bool status = false;
            try
            {
                // The portal key is checked before any table access; on an invalid key nothing is
                // read or written.
                if (DataUtilities.IsValidKey(PortalID, Key))
                {
                    List<DbParameter> dbParams = new List<DbParameter>();
                    // All stored methods of this customer and account are read, so the builders
                    // can look for a match among them.
                    StringBuilder qSb = new StringBuilder()
                        .Append("SELECT ID, CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN FROM PAYMENT_HISTORY ")
                        .Append("WHERE CUSTOMER = :customer AND ACCOUNT = :account");

                    OracleParameter param = new OracleParameter();
                    param.ParameterName = ":customer";
                    param.OracleType = OracleType.VarChar;
                    param.Value = item.Customer;
                    dbParams.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":account";
                    param.OracleType = OracleType.VarChar;
                    param.Value = item.Account;
                    dbParams.Add(param);

                    DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
                    // Nothing is stored yet for this customer and account, so the item is inserted
                    // as given.
                    if (dt.Rows.Count == 0)
                    {
                        status = InsertCustomerPaymentHistoryItem(item);
                    }
                    else
                    {
                        // Set by reference by the builder when the stored profile needs no change.
                        bool doNothing = false;
                        // An empty ECToken selects the card builder, a non-empty one the e-check
                        // builder. The EncKey, iteration, salt and vector arguments are passed
                        // through to them.
                        PaymentHistoryItem? updated = String.IsNullOrEmpty(item.ECToken)
                            ? SQLServer.BuildUpdatedCCProfile(item, dt, EncKey, iteration, salt, vector, ref doNothing)
                            : SQLServer.BuildUpdatedECProfile(item, dt, EncKey, iteration, salt, vector, ref doNothing);

                        // Three outcomes: nothing to change counts as success with no write; a
                        // built profile updates its stored row by ID; no matching profile inserts
                        // the new item as a further row.
                        if (doNothing)
                            status = true;
                        else if (updated.HasValue)
                            status = UpdateCustomerPaymentHistoryItem(updated.Value);
                        else
                            status = InsertCustomerPaymentHistoryItem(item);
                    }
                    // Not reached when a call above throws, since the catch skips it.
                    dt.Dispose();
                }
                else
                {
                    // An invalid key is logged and returns false.
                    DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::AddCustomerPaymentHistoryItem - Error: Invalid Key", TraceEventType.Error, "Error");
                }
            }
            catch (Exception err)
            {
                // Covers errors from the select and from the builders; the insert and update
                // helpers catch their own errors and return false.
                status = false;
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::AddCustomerPaymentHistoryItem - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return status;
        }

        /// <summary>
        /// Adds one PAYMENT_HISTORY row; returns false and logs if the insert throws.
        /// </summary>
        private bool InsertCustomerPaymentHistoryItem(PaymentHistoryItem item)
        {
            List<DbParameter> dbParams = new List<DbParameter>();
            // ID is not in the column list, so its value is left to the database.
            StringBuilder qSb = new StringBuilder()
                .Append("INSERT INTO PAYMENT_HISTORY ")
                .Append("(CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN) ")
                .Append("VALUES ")
                .Append("(:customer, :account, :info, :cc_token, :ck_token)");

            OracleParameter param = new OracleParameter();
            param.ParameterName = ":customer";
            param.OracleType = OracleType.VarChar;
            param.Value = item.Customer;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":account";
            param.OracleType = OracleType.VarChar;
            param.Value = item.Account;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":info";
            param.OracleType = OracleType.VarChar;
            param.Value = item.Info;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":cc_token";
            param.OracleType = OracleType.VarChar;
            param.Value = item.CCToken;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":ck_token";
            param.OracleType = OracleType.VarChar;
            param.Value = item.ECToken;
            dbParams.Add(param);

            // Starts true and only the catch clears it.
            bool success = true;
            try
            {
                // Runs without SQLParse, so the schema field does not apply.
                db.Insert(qSb.ToString(), dbParams);
            }
            catch (Exception err)
            {
                success = false;
                DataUtilities.WriteLog("Oracle : InsertCustomerPaymentHistoryItem - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return success;
        }

        /// <summary>
        /// Rewrites the info and both tokens of the row with the item's ID; customer and account
        /// are not changed.
        /// </summary>
        private bool UpdateCustomerPaymentHistoryItem(PaymentHistoryItem item)
        {
            List<DbParameter> dbParams = new List<DbParameter>();
            StringBuilder qSb = new StringBuilder()
                .Append("UPDATE PAYMENT_HISTORY ")
                .Append("SET INFO = :info, CC_TOKEN = :cc_token, CK_TOKEN = :ck_token ")
                .Append("WHERE ID = :id");

            // :id is added first although it comes last in the SQL; binding by name makes the
            // order irrelevant.
            OracleParameter param = new OracleParameter();
            param.ParameterName = ":id";
            param.OracleType = OracleType.Number;
            param.Value = item.ID;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":info";
            param.OracleType = OracleType.VarChar;
            param.Value = item.Info;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":cc_token";
            param.OracleType = OracleType.VarChar;
            param.Value = item.CCToken;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":ck_token";
            param.OracleType = OracleType.VarChar;
            param.Value = item.ECToken;
            dbParams.Add(param);

            bool success = true;
            try
            {
                // The affected-row count is not checked, so an ID that matches no row still
                // returns true.
                db.Update(qSb.ToString(), dbParams);
            }
            catch (Exception err)
            {
                success = false;
                DataUtilities.WriteLog("Oracle : UpdateCustomerPaymentHistoryItem - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return success;
        }

        /// <summary>
        /// Deletes the stored payment method with the item's ID, customer and account. True only
        /// when exactly one row went.
        /// </summary>
        bool IPaymentGatewayDA.DeleteCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item)
        {
            // The log includes the ID, the only value of the three that identifies a single row.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", Customer ({0})", item.Customer);
            sb.AppendFormat(", Account ({0})", item.Account);
            sb.AppendFormat(", ID ({0})", item.ID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::DeleteCustomerPaymentHistoryItem parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // False on an invalid key, a count other than one, or an exception.
            bool status = false;
            try
            {
                // An invalid key is not logged here; the method just returns false.
                if (DataUtilities.IsValidKey(PortalID, Key))
                {
                    List<DbParameter> dbParams = new List<DbParameter>();
                    // Customer and account must match as well as the ID, so an ID from another
                    // customer deletes nothing.
                    StringBuilder qSb = new StringBuilder()
                        .Append("DELETE FROM PAYMENT_HISTORY ")
                        .Append("WHERE (CUSTOMER = :customer AND ACCOUNT = :account AND ID = :myid)");

                    OracleParameter param = new OracleParameter();
                    param.ParameterName = ":customer";
                    param.OracleType = OracleType.VarChar;
                    param.Value = item.Customer;
                    dbParams.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":account";
                    param.OracleType = OracleType.VarChar;
                    param.Value = item.Account;
                    dbParams.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":myid";
                    param.OracleType = OracleType.Number;
                    param.Value = item.ID;
                    dbParams.Add(param);

                    // The DELETE runs through db.Update and its result is compared with 1. No
                    // match gives false, as would more than one row.
                    if (db.Update(qSb.ToString(), dbParams) == 1)
                        status = true;
                }
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::DeleteCustomerPaymentHistoryItem - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return status;
        }

        /// <summary>
        /// Returns the stored payment methods of a customer and account, each e-check token masked
        /// by SQLServer.MaskECToken, or null when there are none or the key is invalid.
        /// </summary>
        List<PaymentHistoryItem> IPaymentGatewayDA.RetrieveCustomerPaymentHistoryItems(int PortalID, string Key, string Customer, string Account, SYS001Info sys001Info)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", Customer ({0})", Customer);
            sb.AppendFormat(", Account ({0})", Account);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::RetrieveCustomerPaymentHistoryItems parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Null, not an empty list, when the key is invalid, no row matches, or the query
            // fails.
            List<PaymentHistoryItem> list = null;
            try
            {
                // With an invalid key nothing is queried and null is returned.
                if (DataUtilities.IsValidKey(PortalID, Key))
                {
                    List<DbParameter> dbParams = new List<DbParameter>();
                    StringBuilder qSb = new StringBuilder()
                        .Append("SELECT ID, CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN ")
                        .Append("FROM PAYMENT_HISTORY ")
                        .Append("WHERE (CUSTOMER = :customer AND ACCOUNT = :account)");

                    OracleParameter param = new OracleParameter();
                    param.ParameterName = ":customer";
                    param.OracleType = OracleType.VarChar;
                    param.Value = Customer;
                    dbParams.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":account";
                    param.OracleType = OracleType.VarChar;
                    param.Value = Account;
                    dbParams.Add(param);

                    DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
                    // Zero rows leave list null, so callers must test for null rather than for an
                    // empty list.
                    if (dt.Rows.Count > 0)
                    {
                        list = new List<PaymentHistoryItem>();
                        foreach (DataRow row in dt.Rows)
                        {
                            PaymentHistoryItem item = new PaymentHistoryItem();
                            // ID is read as text and parsed into a long.
                            item.ID = long.Parse(row["ID"].ToString());
                            item.Customer = row["CUSTOMER"].ToString();
                            item.Account = row["ACCOUNT"].ToString();
                            item.Info = row["INFO"].ToString();
                            // The card token is returned as stored; only the e-check token is
                            // masked.
                            item.CCToken = row["CC_TOKEN"].ToString();
                            // sys001Info supplies what MaskECToken needs to mask the stored
                            // e-check token.
                            item.ECToken = SQLServer.MaskECToken(row["CK_TOKEN"].ToString(), sys001Info);
                            list.Add(item);
                        }
                    }
                    dt.Dispose();
                }
            }
            catch (Exception err)
            {
                // An exception in the loop returns the items built so far, because the list was
                // created before the loop.
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::RetrieveCustomerPaymentHistoryItems - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return list;
        }

        /// <summary>
        /// Returns the stored e-check with the given ID, its bank account and routing number taken
        /// from the decrypted token |account|lastname|routing|mi|first|suffix|. IsFilled stays
        /// false when there is no such row.
        /// </summary>
        ECheckPaymentProfile IPaymentGatewayDA.RetrieveECheckProfile(long ProfileId, SYS001Info sys001Info)
        {
            // Only the id is logged; the decrypted token never is.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ProfileId ({0})", ProfileId);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::RetrieveECheckProfile parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // A new profile keeps IsFilled false until a row is found and parsed.
            ECheckPaymentProfile ecProfile = new ECheckPaymentProfile();
            try
            {
                // No portal key check here: the profile is chosen by id alone.
                List<DbParameter> dbParams = new List<DbParameter>();
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT ID, CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN ")
                    .Append("FROM PAYMENT_HISTORY ")
                    .Append("WHERE ID = :ProfileId");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":ProfileId";
                param.OracleType = OracleType.Number;
                param.Value = ProfileId;
                dbParams.Add(param);

                DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
                if (dt.Rows.Count > 0)
                {
                    // ID is the primary key, so at most one row is expected and the first is used.
                    DataRow row = dt.Rows[0];
                    ecProfile.ID = ProfileId;
                    ecProfile.Customer = row["CUSTOMER"].ToString();
                    ecProfile.Account = row["ACCOUNT"].ToString();

                    // Decrypted with AES using the key, salt, iteration count and vector from
                    // sys001Info, SHA1 and a 256-bit key size. A token encrypted with other
                    // settings fails here, and the catch leaves IsFilled false.
                    string decToken = AESEncryption.Decrypt(row["CK_TOKEN"].ToString(), sys001Info.EncKey,
                        sys001Info.Salt, HashAlgorithm.SHA1, sys001Info.Iteration, sys001Info.Vector, KeySize.KeySize256);
                    // Empty entries are kept, so [0] is the empty text before the first bar.
                    string[] eSegments = decToken.Trim().Split(new char[] { '|' });
                    // Example: "|111|Doe|222|A|Jo||" splits into "", "111", "Doe", "222", ..., so
                    // [1] is the account number "111" and [3] the routing number "222".
                    ecProfile.AccountNumber = eSegments[1];
                    // A token with fewer than four segments throws here. The catch then returns a
                    // profile whose Customer and Account are already set but whose IsFilled is
                    // still false.
                    ecProfile.RoutingNumber = eSegments[3];
                    // Set last, so true means both numbers were read.
                    ecProfile.IsFilled = true;
                }
                else
                {
                    // A missing row is logged as an error, but the empty profile is still
                    // returned.
                    DataUtilities.WriteLog("Oracle : RetrieveECheckProfile - ECheck profile not found", TraceEventType.Error, "Error");
                }
                dt.Dispose();
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::RetrieveECheckProfile - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return ecProfile;
        }

        /// <summary>
        /// Lists each calendar year that has PAY006 rows for the portal, newest first, as a single
        /// unnamed column.
        /// </summary>
        DataSet IPaymentGatewayDA.GetPayTransYears(int portalID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("portalID ({0})", portalID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPayTransYears parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT DISTINCT EXTRACT(YEAR FROM T_DATETIME) ")
                    .Append("FROM PAY006 ")
                    .Append("WHERE I_PORTALID = :portalID ")
                    .Append("ORDER BY EXTRACT(YEAR FROM T_DATETIME) DESC");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":portalID";
                param.OracleType = OracleType.Number;
                param.Value = portalID;
                dbParams.Add(param);

                // Goes through SQLParse with the schema field; on error the DataSet returned has
                // no tables.
                ds = db.GetDataSet(DataUtilities.SQLParse(qSb.ToString(), schema), dbParams);
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPayTransYears - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Report of approved payments of a portal in one month: a row count per customer, account,
        /// amount and T_DATETIME group, with the highest PAY006 key of each group.
        /// </summary>
        DataSet IPaymentGatewayDA.GetApprovalPayByYearMonth(int portalID, int year, int month)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("portalID ({0})", portalID);
            sb.AppendFormat(", year ({0})", year);
            sb.AppendFormat(", month ({0})", month);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetApprovalPayByYearMonth parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                // Control codes "0" and "-12" both count as approved here, and rows with call code
                // "FEE" are left out. The shown T_DATETIME is cut to the day by the TO_CHAR and
                // TO_DATE pair.
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT COUNT(*), C_CUSTOMER, C_ACCOUNT, Y_AMOUNT, ")
                    .Append("TO_DATE(TO_CHAR(T_DATETIME, 'YYYYMMDD'), 'YYYYMMDD') AS T_DATETIME, MAX(I_PAY006PK) ")
                    .Append("FROM PAY006 ")
                    .Append("WHERE C_TYPE = 'A' AND C_CALLCODE <> 'FEE' AND C_CONTROLCODE IN ('0', '-12') ")
                    .Append("AND I_PORTALID = :portalID ")
                    .Append("AND EXTRACT(YEAR FROM T_DATETIME) = :year ")
                    .Append("AND EXTRACT(MONTH FROM T_DATETIME) = :month ")
                    .Append("GROUP BY C_CUSTOMER, C_ACCOUNT, Y_AMOUNT, T_DATETIME ")
                    .Append("ORDER BY T_DATETIME, C_CUSTOMER, C_ACCOUNT, Y_AMOUNT");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":portalID";
                param.OracleType = OracleType.Number;
                param.Value = portalID;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":year";
                param.OracleType = OracleType.Number;
                // Year and month are compared with EXTRACT, so month runs 1 to 12; a value outside
                // that range matches nothing.
                param.Value = year;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":month";
                param.OracleType = OracleType.Number;
                param.Value = month;
                dbParams.Add(param);

                // On error the DataSet returned has no tables.
                ds = db.GetDataSet(DataUtilities.SQLParse(qSb.ToString(), schema), dbParams);
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetApprovalPayByYearMonth - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Returns the approved rows of one customer, account and amount on one day, in time order;
        /// the detail behind one line of the month report.
        /// </summary>
        DataSet IPaymentGatewayDA.GetApprovalPayByCustAcct(int portalID, string customer, string account, double amount, DateTime dateTime)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("portalID ({0})", portalID);
            sb.AppendFormat(", customer ({0})", customer);
            sb.AppendFormat(", account ({0})", account);
            sb.AppendFormat(", amount ({0})", amount);
            sb.AppendFormat(", dateTime ({0})", dateTime);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetApprovalPayByCustAcct parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                // Same approval filter as the month report: type "A", no "FEE" call code, control
                // code "0" or "-12".
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT C_CUSTOMER, C_ACCOUNT, Y_AMOUNT, C_CONTROLCODE, T_DATETIME, I_PAY006PK ")
                    .Append("FROM PAY006 ")
                    .Append("WHERE C_TYPE = 'A' AND C_CALLCODE <> 'FEE' AND C_CONTROLCODE IN ('0', '-12') ")
                    .Append("AND I_PORTALID = :portalID ")
                    .Append("AND C_CUSTOMER = :customer ")
                    .Append("AND C_ACCOUNT = :account ")
                    .Append("AND Y_AMOUNT = :amount ")
                    .Append("AND TO_DATE(TO_CHAR(T_DATETIME, 'YYYYMMDD'), 'YYYYMMDD') = :dateTime ")
                    .Append("ORDER BY T_DATETIME");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":portalID";
                param.OracleType = OracleType.Number;
                param.Value = portalID;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":customer";
                param.OracleType = OracleType.VarChar;
                param.Value = customer;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":account";
                param.OracleType = OracleType.VarChar;
                param.Value = account;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":amount";
                param.OracleType = OracleType.Number;
                // The amount is bound as a Number and compared for equality with Y_AMOUNT.
                param.Value = amount;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":dateTime";
                param.OracleType = OracleType.DateTime;
                // It is compared with T_DATETIME cut to midnight, so only a value whose time part
                // is 00:00:00 can match. A value of 14:30 on the right day returns no rows.
                param.Value = dateTime;
                dbParams.Add(param);

                // On error the DataSet returned has no tables.
                ds = db.GetDataSet(DataUtilities.SQLParse(qSb.ToString(), schema), dbParams);
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetApprovalPayByCustAcct - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Reads customer, account, time, amount and portal of one PAY006 row by primary key; the
        /// DataSet has an empty table when the key is not found.
        /// </summary>
        DataSet IPaymentGatewayDA.GetPaymentByPK(long pk)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("pk ({0})", pk);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPaymentByPK parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT C_CUSTOMER, C_ACCOUNT, T_DATETIME, Y_AMOUNT, I_PORTALID ")
                    .Append("FROM PAY006 ")
                    .Append("WHERE I_PAY006PK = :pk");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":pk";
                param.OracleType = OracleType.Number;
                param.Value = pk;
                dbParams.Add(param);

                // Goes through SQLParse with the schema field.
                ds = db.GetDataSet(DataUtilities.SQLParse(qSb.ToString(), schema), dbParams);
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPaymentByPK - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Returns the PAY004 description of a response code for the third party and portal, or an
        /// empty string when there is none.
        /// </summary>
        string IPaymentGatewayDA.GetResponseDesc(string thirdParty, int portalID, string locale, string responseCode)
        {
            // Arguments are logged before validation, so a null here still gets logged.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("thirdParty ({0})", thirdParty);
            sb.AppendFormat(", portalID ({0})", portalID);
            sb.AppendFormat(", locale ({0})", locale);
            sb.AppendFormat(", responseCode ({0})", responseCode);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetResponseDesc parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Returned unchanged when no row matches or anything throws.
            string desc = "";
            DataTable dt = null;
            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                // Unlike GetResponseCodes, this also joins PAY003 on the portal, so the
                // description is specific to the portal, and there is no fallback to
                // DEFAULT_CULTURE.
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT p4.C_DESCRIPTION ")
                    .Append("FROM PAY004 p4 ")
                    .Append("INNER JOIN PAY002 p2 ON p4.I_PAY002FK = p2.I_PAY002PK ")
                    .Append("INNER JOIN PAY003 p3 ON p4.I_PAY003FK = p3.I_PAY003PK ")
                    .Append("WHERE p2.C_THIRDPARTY = :thirdParty ")
                    .Append("AND p3.I_PORTALID = :portalID ")
                    .Append("AND p4.C_LOCALE = :locale ")
                    .Append("AND p4.C_RESPONSECODE = :responseCode");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":thirdParty";
                param.OracleType = OracleType.VarChar;
                // Every string argument is upper-cased; a null third party, locale or response
                // code throws here, and the catch returns "".
                param.Value = thirdParty.ToUpper();
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":portalID";
                param.OracleType = OracleType.Number;
                param.Value = portalID;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":locale";
                param.OracleType = OracleType.VarChar;
                param.Value = locale.ToUpper();
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":responseCode";
                param.OracleType = OracleType.VarChar;
                param.Value = responseCode.ToUpper();
                dbParams.Add(param);

                dt = db.GetDataTable(qSb.ToString(), dbParams);
                // With several matches the first row returned is used; the query has no ORDER BY.
                if (dt.Rows.Count > 0)
                    desc = dt.Rows[0]["C_DESCRIPTION"].ToString();
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetResponseDesc - Error: " + err.Message, TraceEventType.Error, "Error");
            }
            finally
            {
                // dt is still null when the query threw, so disposal is skipped then.
                if (dt != null)
                    dt.Dispose();
            }

            return desc;
        }

        /// <summary>
        /// Stores one unprocessed postback row. parameters holds customer, account, payment type,
        /// PAY006 parent record id, settle code and external source, in that order.
        /// </summary>
        bool IPaymentGatewayDA.StorePostbackParameters(int portalID, string[] parameters)
        {
            // The parameter list is built before the try, so a bad parameters array throws to the
            // caller instead of returning false.
            List<DbParameter> dbParams = new List<DbParameter>();
            StringBuilder qSb = new StringBuilder()
                .Append("INSERT INTO POSTBACK_DATA ")
                .Append("(PORTAL_ID, C_CUSTOMER, C_ACCOUNT, PAYMENT_TYPE, PAY006_PARENT_REC_ID, ")
                .Append("SETTLE_CODE, C_EXTSOURCE, L_PROCESSED) ")
                .Append("VALUES ")
                .Append("(:PORTAL_ID, :C_CUSTOMER, :C_ACCOUNT, :PAYMENT_TYPE, :PAY006_PARENT_REC_ID, ")
                .Append(":SETTLE_CODE, :C_EXTSOURCE, 0) ");

            OracleParameter param = new OracleParameter();
            param.ParameterName = ":PORTAL_ID";
            param.OracleType = OracleType.Number;
            param.Value = portalID;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":C_CUSTOMER";
            param.OracleType = OracleType.VarChar;
            // parameters must have at least six entries, or the indexing throws outside the try.
            param.Value = parameters[0];
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":C_ACCOUNT";
            param.OracleType = OracleType.VarChar;
            param.Value = parameters[1];
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":PAYMENT_TYPE";
            param.OracleType = OracleType.VarChar;
            param.Value = parameters[2];
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":PAY006_PARENT_REC_ID";
            param.OracleType = OracleType.Number;
            // The parent record id must be integer text; other text makes int.Parse throw to the
            // caller.
            param.Value = int.Parse(parameters[3]);
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":SETTLE_CODE";
            param.OracleType = OracleType.VarChar;
            param.Value = parameters[4];
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":C_EXTSOURCE";
            param.OracleType = OracleType.VarChar;
            param.Value = parameters[5];
            dbParams.Add(param);

            // True unless the insert throws.
            bool success = true;
            try
            {
                // Runs without SQLParse, so the schema field does not apply.
                db.Insert(qSb.ToString(), dbParams);
                DataUtilities.WriteLog("Oracle : StorePostbackParameters sucess.", TraceEventType.Information, "Information");
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : StorePostbackParameters error: " + err.Message, TraceEventType.Error, "Error");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns portal id, payment type and PAY006 parent record id of the newest unprocessed
        /// matching row, and marks every matching row processed. Returns null when none is left.
        /// </summary>
        string[] IPaymentGatewayDA.RetrievePostbackParameters(int PortalID, string Customer, string Account, string ExtSource, string SettleCode)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Customer ({0})", Customer);
            sb.AppendFormat(", Account ({0})", Account);
            sb.AppendFormat(", ExtSource ({0})", ExtSource);
            sb.AppendFormat(", SettleCode ({0})", SettleCode);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::RetrievePostbackParameters parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Slots: 0 portal id, 1 payment type, 2 PAY006 parent record id.
            string[] parsedParameters = new string[3];

            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                // PortalID is logged but is not part of the filter; the portal id returned comes
                // from the row. Newest first, so row 0 is the last one stored.
                StringBuilder qSb = new StringBuilder()
                    .Append("SELECT I_PK, PORTAL_ID, C_CUSTOMER, C_ACCOUNT, PAYMENT_TYPE, PAY006_PARENT_REC_ID ")
                    .Append("FROM POSTBACK_DATA ")
                    .Append("WHERE C_CUSTOMER = :C_CUSTOMER AND C_ACCOUNT = :C_ACCOUNT ")
                    .Append("AND C_EXTSOURCE = :C_EXTSOURCE AND SETTLE_CODE = :SETTLE_CODE AND L_PROCESSED = 0 ")
                    .Append("ORDER BY I_PK DESC");

                OracleParameter param = new OracleParameter();
                param.ParameterName = ":C_CUSTOMER";
                param.OracleType = OracleType.VarChar;
                param.Value = Customer;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":C_ACCOUNT";
                param.OracleType = OracleType.VarChar;
                param.Value = Account;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":C_EXTSOURCE";
                param.OracleType = OracleType.VarChar;
                param.Value = ExtSource;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":SETTLE_CODE";
                param.OracleType = OracleType.VarChar;
                param.Value = SettleCode;
                dbParams.Add(param);

                // Runs without SQLParse, so the schema field does not apply.
                DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
                if (dt.Rows.Count > 0)
                {
                    // A database null portal id becomes an empty string through Format.
                    parsedParameters[0] = string.Format("{0}", dt.Rows[0]["PORTAL_ID"]);
                    parsedParameters[1] = dt.Rows[0]["PAYMENT_TYPE"].ToString();
                    parsedParameters[2] = dt.Rows[0]["PAY006_PARENT_REC_ID"].ToString();

                    // Every matching row is marked processed, one UPDATE each, not only the one
                    // returned. Two stored rows thus give one answer, and the next call finds
                    // none.
                    foreach (DataRow row in dt.Rows)
                    {
                        dbParams = new List<DbParameter>();
                        param = new OracleParameter();
                        param.ParameterName = ":I_PK";
                        param.OracleType = OracleType.Number;
                        // Each update gets a fresh parameter list, so parameters from the select
                        // are not reused.
                        param.Value = int.Parse(row["I_PK"].ToString());
                        dbParams.Add(param);

                        db.Update("UPDATE POSTBACK_DATA SET L_PROCESSED = 1 WHERE I_PK = :I_PK", dbParams);
                    }
                }
                else
                {
                    // Null only when no unprocessed row matched.
                    parsedParameters = null;
                    DataUtilities.WriteLog("Oracle : RetrievePostbackParameters No data found", TraceEventType.Error, "Error");
                }
                dt.Dispose();
            }
            catch (Exception err)
            {
                // After an error the array is still returned. If the select threw, all three slots
                // are null; if an update threw, the slots are filled, but only some rows were
                // marked.
                DataUtilities.WriteLog("Oracle : RetrievePostbackParameters - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return parsedParameters;
        }

        /// <summary>
        /// Stores the split of a payment (customer, account, amount per item) under the transaction
        /// id and source. When one insert fails, the rows already stored are cleared again.
        /// </summary>
        bool IPaymentGatewayDA.InsertPaymentData(int PortalID,
            string Key,
            string ExternalSource,
            double UniqueID,
            List<CustomerAccountPayment> items)
        {
            // The item count is not logged, only the identifying values.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", ExternalSource ({0})", ExternalSource);
            sb.AppendFormat(", UniqueID ({0})", UniqueID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::InsertPaymentData parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Made outside any try, so a missing queue setting throws to the caller.
            Db dbQueue = GetQueueDb();
            // One row per item, all under the same transaction id and source.
            StringBuilder qSb = new StringBuilder()
                .Append("INSERT INTO CUSTOMERACCOUNTAMOUNT ")
                .Append("(I_TRANSACTIONID, C_SOURCE, C_CUSTOMER, C_ACCOUNT, N_AMOUNT) ")
                .Append("VALUES ")
                .Append("(:transactionId, :source, :customer, :account, :amount)");

            // An empty items list skips the loop and returns true with nothing stored.
            bool success = true;
            // Counts successful inserts, so the cleanup below runs only when something was
            // written.
            int inserted = 0;
            foreach (CustomerAccountPayment item in items)
            {
                List<DbParameter> dbParams = new List<DbParameter>();
                OracleParameter param = new OracleParameter();
                param.ParameterName = ":transactionId";
                param.OracleType = OracleType.Number;
                // UniqueID is a double bound as Number; GetPaymentData and ClearPaymentData must
                // be called with the same value to find these rows.
                param.Value = UniqueID;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":source";
                param.OracleType = OracleType.VarChar;
                param.Value = ExternalSource;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":customer";
                param.OracleType = OracleType.VarChar;
                param.Value = item.Customer;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":account";
                param.OracleType = OracleType.VarChar;
                param.Value = item.Account;
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":amount";
                param.OracleType = OracleType.Number;
                param.Value = item.Amount;
                dbParams.Add(param);

                try
                {
                    dbQueue.Insert(qSb.ToString(), dbParams);
                    inserted++;
                }
                catch (Exception err)
                {
                    success = false;
                    DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::InsertPaymentData - Error: " + err.Message, TraceEventType.Error, "Error");
                    // The first failure stops the loop; later items are not tried.
                    break;
                }
            }
            // Example: three items, the second fails, so inserted is 1 and ClearPaymentData
            // removes every row under this id and source, including any stored by an earlier call.
            // Its result is not checked, and false is returned either way.
            if (!success && inserted > 0)
                ClearPaymentData(ExternalSource, UniqueID);

            return success;
        }

        /// <summary>
        /// Returns the split of a payment stored under the transaction id and source; an empty list
        /// when there is none or the query fails.
        /// </summary>
        List<CustomerAccountPayment> IPaymentGatewayDA.GetPaymentData(int PortalID,
            string Key,
            string ExternalSource,
            double UniqueID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", ExternalSource ({0})", ExternalSource);
            sb.AppendFormat(", UniqueID ({0})", UniqueID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPaymentData parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Made outside the try, so a missing queue setting throws to the caller instead of
            // returning an empty list.
            Db dbQueue = GetQueueDb();
            List<CustomerAccountPayment> list = new List<CustomerAccountPayment>();
            List<DbParameter> dbParams = new List<DbParameter>();
            StringBuilder qSb = new StringBuilder()
                .Append("SELECT I_TRANSACTIONID, C_SOURCE, C_CUSTOMER, C_ACCOUNT, N_AMOUNT FROM CUSTOMERACCOUNTAMOUNT ")
                .Append("WHERE (I_TRANSACTIONID = :transactionId AND C_SOURCE = :source)");

            OracleParameter param = new OracleParameter();
            param.ParameterName = ":transactionId";
            param.OracleType = OracleType.Number;
            param.Value = UniqueID;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":source";
            param.OracleType = OracleType.VarChar;
            param.Value = ExternalSource;
            dbParams.Add(param);

            try
            {
                // Not limited by portal or key; only transaction id and source select the rows.
                DataTable dt = dbQueue.GetDataTable(qSb.ToString(), dbParams);
                foreach (DataRow row in dt.Rows)
                {
                    CustomerAccountPayment item = new CustomerAccountPayment();
                    item.Account = row["C_ACCOUNT"].ToString();
                    // N_AMOUNT is read as text and parsed; a database null there throws, and the
                    // catch returns the items read so far.
                    item.Amount = double.Parse(row["N_AMOUNT"].ToString());
                    item.Customer = row["C_CUSTOMER"].ToString();
                    list.Add(item);
                }
                // Skipped when a row throws, as the catch follows.
                dt.Dispose();
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPaymentData - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            // Never null: empty on no rows, partly filled if a row fails to parse.
            return list;
        }

        /// <summary>
        /// Public entry to the private ClearPaymentData. The key is logged but not checked, and
        /// PortalID does not limit the delete.
        /// </summary>
        bool IPaymentGatewayDA.ClearPaymentData(int PortalID,
            string Key,
            string ExternalSource,
            double UniqueID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key));
            sb.AppendFormat(", ExternalSource ({0})", ExternalSource);
            sb.AppendFormat(", UniqueID ({0})", UniqueID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::ClearPaymentData parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // The overload with source and id only is the one InsertPaymentData also calls for its
            // cleanup.
            return ClearPaymentData(ExternalSource, UniqueID);
        }

        /// <summary>
        /// Deletes the split of a payment stored under the transaction id and source. True unless
        /// the delete fails; no row to delete counts as success.
        /// </summary>
        private bool ClearPaymentData(string ExternalSource, double UniqueID)
        {
            // Made outside the try, so a missing queue setting throws to the caller.
            Db dbQueue = GetQueueDb();
            List<DbParameter> dbParams = new List<DbParameter>();
            // Removes every row under the transaction id and source, whichever call stored it.
            StringBuilder qSb = new StringBuilder()
                .Append("DELETE FROM CUSTOMERACCOUNTAMOUNT ")
                .Append("WHERE (I_TRANSACTIONID = :transactionId AND C_SOURCE = :source)");

            OracleParameter param = new OracleParameter();
            param.ParameterName = ":transactionId";
            param.OracleType = OracleType.Number;
            param.Value = UniqueID;
            dbParams.Add(param);

            param = new OracleParameter();
            param.ParameterName = ":source";
            param.OracleType = OracleType.VarChar;
            param.Value = ExternalSource;
            dbParams.Add(param);

            bool success = true;
            try
            {
                // The DELETE runs through Update and the affected count is ignored, so zero rows
                // also give true.
                dbQueue.Update(qSb.ToString(), dbParams);
            }
            catch (Exception err)
            {
                success = false;
                DataUtilities.WriteLog("Oracle : ClearPaymentData - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            // False only when the delete throws.
            return success;
        }

        /// <summary>
        /// The queue database, from the "AdvancedQueueConnectString" app setting less its OLE DB
        /// Provider key. A missing setting throws to the caller.
        /// </summary>
        private Db GetQueueDb()
        {
            // A missing "AdvancedQueueConnectString" setting makes ToString throw; none of the
            // callers catch that.
            string connStr = ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString();
            // Example: "Data Source=Q;Provider=P" has "Provider=" at index 14, so it becomes "Data
            // Source=Q;". A string that starts with "Provider=" gives index 0 and is kept whole,
            // and only the last occurrence and what follows it is cut.
            if (connStr.LastIndexOf("Provider=") > 0)
                connStr = connStr.Substring(0, connStr.LastIndexOf("Provider="));
            // A new Db is made on each call; nothing is cached between calls.
            return new Db("System.Data.OracleClient", connStr);
        }

        #endregion

    }
}
