/*
 * Implements IPaymentGatewayDA on SQL Server. It logs each gateway call to PAY006 behind a
 * duplicate guard, reads response-code text and report views of PAY006, keeps saved card and
 * e-check profiles in PAYMENT_HISTORY, and stages postback and per-account payment rows. Most
 * queries are parameterised and run through the shared db wrapper, some after
 * DataUtilities.SQLParse with the stored schema. CreateLogEntry's insert opens its own
 * SqlConnection from the SqlConnectString app setting, and the CUSTOMERACCOUNTAMOUNT methods build
 * a fresh wrapper from AdvancedQueueConnectString on every call. Almost every method logs its
 * inputs first and turns database errors into a logged sentinel: -1, false, null, an empty string
 * or an empty DataSet. Profile tokens are AES-encrypted pipe-delimited strings that the static
 * helpers decrypt, compare, rebuild and re-encrypt with key material the caller supplies.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Collections.Generic;
using System.Diagnostics;
using Advanced.DataProvider.Db;
using Advanced.Cryptography;

namespace Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA {
    /// <summary>
    /// This SQL server class provides our data access object to SQL Server.
    /// </summary>
    public class SQLServer : IPaymentGatewayDA {
        /// <summary>
        /// Fallback locale for GetResponseCodes: when a locale returns no PAY004 rows, the lookup
        /// runs once more with this value. The Equals test is ordinal and case-sensitive. The
        /// locale is upper-cased before binding, so a caller passing "en" gets a second query that
        /// is identical to the first.
        /// </summary>
        public const string DEFAULT_CULTURE = "EN";
        /// <summary>
        /// Wrapper for the main gateway database, built once in the constructor with the SqlClient
        /// provider. The PAY00x, PAYMENT_HISTORY and POSTBACK_DATA queries run through it.
        /// CreateLogEntry's insert and the CUSTOMERACCOUNTAMOUNT methods use other connections.
        /// </summary>
        private Advanced.DataProvider.Db.Db db = null;
        /// <summary>
        /// Schema name passed to DataUtilities.SQLParse. Only the duplicate check and the PAY006
        /// listing and report queries use it; the other queries are sent as built.
        /// </summary>
        private string schema = "";

        /// <summary>
        /// Initializes the SQLServer object with a given connection string and schema.
        /// </summary>
        /// <param name="connectionString">The string used to open the SQL Server [database].</param>
        /// <param name="schema">The schema to be used with the database</param>
        public SQLServer(
            string connectionString,
            string schema
        ) {
            StringBuilder sb = new StringBuilder()
                .AppendFormat("connectionString ({0})", DataUtilities.Abbreviate(connectionString))
                .AppendFormat(", schema ({0})", DataUtilities.Abbreviate(schema));

            // Drops everything from the last "Provider=" onward, because the string goes to the
            // SqlClient provider. For example, "Data Source=s;Provider=P" becomes "Data
            // Source=s;". A "Provider=" at index 0 is kept, because the test is > 0.
            if (connectionString.LastIndexOf("Provider=") > 0) {
                connectionString = connectionString.Substring(0, connectionString.LastIndexOf("Provider="));
            }

            db = new Advanced.DataProvider.Db.Db(
                "System.Data.SqlClient",
                connectionString
            );

            this.schema = schema;
        }

        /// <summary>
        /// Records one gateway call in PAY006 and returns the new identity key. It returns -1 when
        /// the duplicate check matches or when the insert fails. ExistInPAY006 runs first on the db
        /// wrapper, and the insert then uses a separate connection, so the check and the insert
        /// share no transaction. T_DATETIME is set by the server's GetDate(), not by the caller.
        /// </summary>
        int IPaymentGatewayDA.CreateLogEntry(int PortalID, string Key, string CustomerNumber, string AccountNumber, string Type,
            string Code, string ThirdParty, string ResponseCode, string BrowserInfo, double dblAmount,
            int ParentTrans, string ExtReference, string ExtSource) {

            // Starts at -1. Every path that does not reach the successful parse leaves or resets
            // it to -1.
            int iGlobalTransactionID = -1;

            StringBuilder sb = new StringBuilder()
                .AppendFormat("PortalID ({0})", PortalID)
                .AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key))
                .AppendFormat(", CustomerNumber ({0})", CustomerNumber)
                .AppendFormat(", AccountNumber ({0})", AccountNumber)
                .AppendFormat(", Type ({0})", Type)
                .AppendFormat(", Code ({0})", Code)
                .AppendFormat(", ThirdParty ({0})", ThirdParty)
                .AppendFormat(", ResponseCode ({0})", ResponseCode)
                .AppendFormat(", BrowserInfo ({0})", BrowserInfo)
                .AppendFormat(", dblAmount ({0})", dblAmount)
                .AppendFormat(", ParentTrans ({0})", ParentTrans)
                .AppendFormat(", ExtReference ({0})", ExtReference)
                .AppendFormat(", ExtSource ({0})", ExtSource);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::CreateLogEntry parameters: " + sb.ToString(), TraceEventType.Information, "Information");
            
            // A duplicate has the same customer, account and amount, plus one of two things: the
            // same non-blank ExtReference, or, when the reference is blank, a blank-reference row
            // logged inside the recent time window.
            bool isDuplicate = ExistInPAY006(CustomerNumber, AccountNumber, dblAmount, ExtReference);

            if (!isDuplicate) {
                // Adapter, command and connection are created before the try, so the finally can
                // close the connection even when opening it fails.
                DataSet ds = new DataSet();
                SqlDataAdapter sqlAdapter = new SqlDataAdapter();
                SqlCommand insCommand = new SqlCommand();
                SqlConnection sqlConnection = new SqlConnection();
                try {
                    // Reads SqlConnectString from app settings. If the key is missing, ToString on
                    // null throws a NullReferenceException, and the catch turns it into -1.
                    sqlConnection.ConnectionString = System.Configuration.ConfigurationManager.AppSettings["SqlConnectString"].ToString();
                    sqlConnection.Open();

                    // One statement text both inserts the row and selects SCOPE_IDENTITY() as IPK.
                    // Because they run in the same batch, the select sees this insert's key.
                    StringBuilder insertStatement = new StringBuilder()
                       .Append("INSERT INTO PAY006 ( ")
                       .Append("I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_THIRDPARTY, C_CONTROLCODE, ")
                       .Append("Y_AMOUNT, C_EXTREFERENCE, I_PARENTTRANS, C_EXTSOURCE, C_BROWSERINFO) ")
                       .Append("VALUES ")
                       .Append("(@portalID, @customerNumber, @accountNumber, @type, ")
                       .Append("GetDate(), @callCode, @thirdParty, @controlCode, @amount, ")
                       .Append("@extReference, @parentTrans, @extSource, @browserInfo); ")
                       .Append("SELECT SCOPE_IDENTITY() AS IPK");

                    SqlParameter param = new SqlParameter();
                    param.ParameterName = "@portalID";
                    param.SqlDbType = System.Data.SqlDbType.Int;
                    param.Value = PortalID;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@customerNumber";
                    param.SqlDbType = System.Data.SqlDbType.Char;
                    param.Value = CustomerNumber;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@accountNumber";
                    param.SqlDbType = System.Data.SqlDbType.Char;
                    param.Value = AccountNumber;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@type";
                    param.SqlDbType = System.Data.SqlDbType.Char;
                    param.Value = Type;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@callCode";
                    param.SqlDbType = System.Data.SqlDbType.Char;
                    param.Value = Code;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@thirdParty";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Value = ThirdParty;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@controlCode";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    param.Value = ResponseCode;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@amount";
                    param.SqlDbType = System.Data.SqlDbType.Money;
                    param.Value = dblAmount;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@extReference";
                    param.SqlDbType = System.Data.SqlDbType.VarChar;
                    // A null or empty ExtReference is stored as an empty string. ExistInPAY006's
                    // blank-reference branch matches that value, since it tests for NULL or ''.
                    if (String.IsNullOrEmpty(ExtReference)) ExtReference = "";
                    param.Value = ExtReference;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@parentTrans";
                    param.SqlDbType = System.Data.SqlDbType.Int;
                    param.Value = ParentTrans;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@extSource";
                    param.SqlDbType = System.Data.SqlDbType.Char;
                    param.Value = ExtSource;
                    insCommand.Parameters.Add(param);
                    param = new SqlParameter();
                    param.ParameterName = "@browserInfo";
                    param.SqlDbType = System.Data.SqlDbType.NText;
                    param.Value = BrowserInfo;
                    insCommand.Parameters.Add(param);
                    insCommand.CommandText = insertStatement.ToString();
                    insCommand.Connection = sqlConnection;
                    // InsertCommand is set only so it can be copied into SelectCommand. Fill
                    // executes only SelectCommand.
                    sqlAdapter.InsertCommand = insCommand;
                    // SCOPE_IDENTITY() answers only in the insert's own batch, so the insert gives the key.
                    sqlAdapter.SelectCommand = sqlAdapter.InsertCommand;
                    ds.Clear();
                    // Fill runs the whole batch. The INSERT produces no result set, so the single
                    // row from the SELECT becomes Tables[0].
                    sqlAdapter.Fill(ds);
                    // The connection is closed here and again in finally. Closing an already
                    // closed SqlConnection has no effect.
                    sqlConnection.Close();
                    // SCOPE_IDENTITY() returns a decimal, so the value goes through its string
                    // form: a key of 1234 reads as "1234" and parses to 1234. A key above
                    // Int32.MaxValue makes int.Parse throw, and the method then returns -1.
                    iGlobalTransactionID = int.Parse(ds.Tables[0].Rows[0]["IPK"].ToString());
                } catch (Exception ex) {
                    // Connection, insert and parse failures all land here and give -1. Only
                    // ex.Message is logged.
                    iGlobalTransactionID = -1;
                    DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::CreateLogEntry - Error: " + ex.Message, TraceEventType.Error, "Error");
                } finally {
                    sqlConnection.Close();
                }
            } else {
                // A detected duplicate is logged at Error level and also returns -1. Callers
                // cannot tell it apart from a database failure by the return value alone.
                iGlobalTransactionID = -1;
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::CreateLogEntry - Error: no insert, same item ", TraceEventType.Error, "Error");
            }

            return iGlobalTransactionID;
        }

        /// <summary>
        /// Verify is payment has been already processed, customer, account and amount
        /// </summary>
        /// <param name="customerNum">customer numebr</param>
        /// <param name="accountNum">account number</param>
        /// <param name="amount">amount</param>
        /// <param name="extReference">extended reference or id</param>
        /// <returns>true when payment has been processed already</returns>
        private bool ExistInPAY006(string customerNum, string accountNum, double amount, string extReference) {
            // Defaults to false. A query failure therefore reports "not a duplicate", and
            // CreateLogEntry goes on to insert.
            bool result = false;
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("customerNum ({0})", customerNum)
                                     .AppendFormat(", accountNum ({0})", accountNum)
                                     .AppendFormat(", amount ({0})", amount)
                                     .AppendFormat(", extReference ({0})", extReference);
            DataUtilities.WriteLog("SQLServer : ExternalAppDA::ExistInPAY006 parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT Y_AMOUNT ");
                sb.Append("FROM PAY006 ");
                sb.Append("WHERE C_CUSTOMER = @customerNum AND C_ACCOUNT = @accountNum ");
                // Amount is matched by equality, so a value must equal the stored Y_AMOUNT
                // exactly. For example, 10.5 matches a stored 10.50, but 10.499 does not.
                sb.Append("AND Y_AMOUNT = @amount ");

                List<DbParameter> parms = new List<DbParameter>();
                SqlParameter sqlParam = null;

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@customerNum";
                sqlParam.DbType = System.Data.DbType.String;
                sqlParam.Value = customerNum;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@accountNum";
                sqlParam.DbType = System.Data.DbType.String;
                sqlParam.Value = accountNum;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@amount";
                sqlParam.DbType = System.Data.DbType.Double;
                sqlParam.Value = amount;
                parms.Add(sqlParam);

                // A reference that is non-blank after Trim makes the check match on that reference
                // with no time limit. The same reference for the same customer, account and amount
                // is treated as a duplicate however long ago it was logged.
                if (extReference != null && extReference.Trim() != "") {
                    sb.Append("AND C_EXTREFERENCE = @extReference ");

                    sqlParam = new SqlParameter();
                    sqlParam.ParameterName = "@extReference";
                    sqlParam.DbType = System.Data.DbType.String;
                    sqlParam.Value = extReference;
                    parms.Add(sqlParam);
                } else {
                    // With no reference, only blank-reference rows inside the time window count.
                    // Two identical reference-less payments logged more than ten minutes apart are
                    // both inserted.
                    sb.Append("AND (C_EXTREFERENCE IS NULL OR C_EXTREFERENCE = '') ");
                    sb.Append("AND T_DATETIME BETWEEN @MinDate AND @MaxDate ");

                    // The window runs from local now minus 10 minutes to now plus 5 minutes, so a
                    // check at 12:00 covers 11:50 to 12:05. The bounds use this process's clock,
                    // while T_DATETIME was written by the server's GetDate().
                    DateTime minDate = DateTime.Now.AddMinutes(-10);
                    DateTime maxDate = DateTime.Now.AddMinutes(5);

                    sqlParam = new SqlParameter();
                    sqlParam.ParameterName = "@MinDate";
                    sqlParam.DbType = System.Data.DbType.DateTime;
                    sqlParam.Value = minDate;
                    parms.Add(sqlParam);

                    sqlParam = new SqlParameter();
                    sqlParam.ParameterName = "@MaxDate";
                    sqlParam.DbType = System.Data.DbType.DateTime;
                    sqlParam.Value = maxDate;
                    parms.Add(sqlParam);
                }

                // Any returned row means a duplicate. Only the row count is used; the selected
                // Y_AMOUNT is not read.
                ds = db.GetDataSet(DataUtilities.SQLParse(sb.ToString(), schema), parms);
                if (ds.Tables[0].Rows.Count > 0) {
                    result = true;
                }
            } catch (Exception ex) {
                string errorMessage = "ExistInpay006 Error querying the database - " + ex.Message;
                DataUtilities.WriteLog(errorMessage, TraceEventType.Error, "Error");
            }

            return result;
        }

        /// <summary>
        /// Reads the C_ID2 value of the PAY002 row joined through PAY003 to the portal, decrypts it
        /// with Encryptor and converts it to an int. It returns -1 when GetScalar returns null, and
        /// also when the query, decryption or conversion throws.
        /// </summary>
        int IPaymentGatewayDA.GetCSIOrganizationID(int PortalID) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("PortalID ({0})", PortalID);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetCSIOrganizationID parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            object scalar = null;
            // -1 serves both as the "no row" value and as the error value, so callers see the same
            // result for both.
            int defaultOrgID = -1;
            int CSIOrganizationID = -1;
            List<DbParameter> parms = new List<DbParameter>();
            StringBuilder sb = new StringBuilder()
                .Append("SELECT p2.C_ID2 ")
                .Append("FROM PAY002 p2 INNER JOIN PAY003 p3 ")
                .Append("ON p2.I_PAY002PK = p3.I_PAY002FK ")
                .Append("WHERE I_PORTALID = @portalID");

            SqlParameter param = new SqlParameter();
            param.ParameterName = "@portalID";
            param.SqlDbType = System.Data.SqlDbType.Int;
            param.Value = PortalID;
            parms.Add(param);

            Encryptor decryptor = new Encryptor();
            try {
                scalar = db.GetScalar(sb.ToString(), parms);
                if (scalar == null) CSIOrganizationID = defaultOrgID;
                else {
                    scalar = decryptor.DecryptValue(scalar.ToString());
                    // Convert.ToInt32 on the decrypted value: "42" gives 42. Non-numeric or
                    // out-of-range content throws and falls through to -1.
                    CSIOrganizationID = Convert.ToInt32(scalar);
                }
            } catch (Exception ex) {
                CSIOrganizationID = defaultOrgID;
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetCSIOrganizationID - Error: " + ex.Message, TraceEventType.Error, "Error");
            }

            return CSIOrganizationID;
        }

        /// <summary>
        /// Builds a dictionary from response code to description for a locale. With no third party
        /// it reads every PAY004 row for the locale. Otherwise it joins PAY002 and keeps only codes
        /// of that C_THIRDPARTY. There is no try/catch, so a database error, or a null locale
        /// hitting ToUpper, propagates to the caller.
        /// </summary>
        Dictionary<String, String> IPaymentGatewayDA.GetResponseCodes(string ThirdParty, int PortalID, string locale) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("ThirdParty ({0})", ThirdParty)
                                     .AppendFormat(", PortalID ({0})", PortalID)
                                     .AppendFormat(", locale ({0})", locale);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetResponseCodes parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            // Created empty before the query. A locale with no rows, even after the fallback,
            // yields this empty dictionary rather than null.
            Dictionary<String, String> dicResponseCodes = new Dictionary<String, String>();
            StringBuilder sb = new StringBuilder();

            List<DbParameter> parms = new List<DbParameter>();
            SqlParameter param;

            if (String.IsNullOrEmpty(ThirdParty)) {
                sb.Append("SELECT C_RESPONSECODE, C_DESCRIPTION FROM PAY004 WHERE C_LOCALE = @locale ");
                param = new SqlParameter();
                param.ParameterName = "@locale";
                param.DbType = System.Data.DbType.String;
                // Locale and third party are upper-cased before binding, so the caller's casing
                // does not change the parameter values sent.
                param.Value = locale.ToUpper();
                parms.Add(param);
            } else {
                sb.Append("SELECT p4.C_RESPONSECODE, p4.C_DESCRIPTION ");
                sb.Append("FROM PAY004 p4 INNER JOIN PAY002 p2 ");
                sb.Append("ON p4.I_PAY002FK = p2.I_PAY002PK ");
                sb.Append("WHERE  p2.C_THIRDPARTY = @thirdParty ");
                sb.Append("AND p4.C_LOCALE = @locale ");

                param = new SqlParameter();
                param.ParameterName = "@thirdParty";
                param.DbType = System.Data.DbType.String;
                param.Value = ThirdParty.ToUpper();
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@locale";
                param.DbType = System.Data.DbType.String;
                param.Value = locale.ToUpper();
                parms.Add(param);
            }

            // No SQLParse step here: the statement goes to the wrapper exactly as built.
            DataTable dt = db.GetDataTable(sb.ToString(), parms);

            // try default culture in case no values are found for the specified culture
            if (dt.Rows.Count == 0 && !locale.Equals(DEFAULT_CULTURE)) {
                // The method is implemented explicitly, so it is reached through the interface
                // rather than on this. The recursion stops after one level, because the second
                // call has locale equal to DEFAULT_CULTURE and returns whatever it finds, possibly
                // nothing.
                IPaymentGatewayDA me = this;
                return me.GetResponseCodes(ThirdParty, PortalID, DEFAULT_CULTURE);
            }

            foreach (DataRow row in dt.Rows) {
                Object responseCode = row["C_RESPONSECODE"];
                Object responseCodeDescription = row["C_DESCRIPTION"];
                // Keys are trimmed and upper-cased. When two rows give the same key, for example
                // "05" and "05 ", the first row's description is kept and later rows are skipped.
                if (!dicResponseCodes.ContainsKey(responseCode.ToString().Trim().ToUpper())) {
                    dicResponseCodes.Add(
                        responseCode.ToString().Trim().ToUpper(), responseCodeDescription.ToString().Trim()
                    );
                }
            }

            dt.Dispose();
            return dicResponseCodes;
        }

        /// <summary>
        /// Lists PAY006 rows for a portal between MinDate and MaxDate inclusive (BETWEEN), ordered
        /// by PAY006 key. The filters are fixed: C_TYPE 'A', C_CONTROLCODE '0', and any C_CALLCODE
        /// other than 'FEE'. T_DATETIME is returned as text in SQL Server style 121, yyyy-mm-dd
        /// hh:mi:ss.mmm.
        /// </summary>
        DataSet IPaymentGatewayDA.GetPAY006Recs(int PortalID, DateTime MinDate, DateTime MaxDate) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("PortalID ({0})", PortalID)
                                     .AppendFormat(", MinDate ({0})", MinDate)
                                     .AppendFormat(", MaxDate ({0})", MaxDate);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetPAY006Recs parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            // This empty DataSet is what the caller gets if the query throws.
            DataSet ds = new DataSet();
            
            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT p6.C_CUSTOMER, p6.C_ACCOUNT, p6.C_TYPE, p6.C_CALLCODE, p2.C_THIRDPARTY, p6.C_CONTROLCODE, p6.Y_AMOUNT, p6.C_BROWSERINFO, p6.I_PAY006PK, p3.I_PORTALID, p6.C_EXTREFERENCE, CONVERT(VARCHAR, p6.T_DATETIME, 121) as T_DATETIME ");
                // Both joins are inner joins. A portal with no PAY003 row, or whose PAY003 row has
                // no matching PAY002 row, returns no transactions even if PAY006 holds some.
                sb.Append("FROM PAY006 p6 INNER JOIN PAY003 p3 ON p6.I_PORTALID = p3.I_PORTALID ");
                sb.Append("INNER JOIN PAY002 p2 ON p3.I_PAY002FK = p2.I_PAY002PK ");
                sb.Append("WHERE p3.I_PORTALID = @PortalID AND p6.C_TYPE = @Type AND p6.C_CONTROLCODE = @ControlCode AND p6.C_CALLCODE != @Fee ");
                sb.Append("AND p6.T_DATETIME BETWEEN @MinDate AND @MaxDate ");
                sb.Append("ORDER BY I_PAY006PK ");

                List<DbParameter> parms = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@PortalID";
                param.DbType = System.Data.DbType.Int32;
                param.Value = PortalID;
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@Type";
                param.DbType = System.Data.DbType.String;
                param.Value = "A";
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@ControlCode";
                param.DbType = System.Data.DbType.String;
                param.Value = "0";
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@Fee";
                param.DbType = System.Data.DbType.String;
                param.Value = "FEE";
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@MinDate";
                param.DbType = System.Data.DbType.DateTime;
                param.Value = MinDate;
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@MaxDate";
                param.DbType = System.Data.DbType.DateTime;
                param.Value = MaxDate;
                parms.Add(param);

                ds = db.GetDataSet(DataUtilities.SQLParse(sb.ToString(), schema), parms);
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetPAY006Recs - Error: " + ex.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Saves a card or e-check profile for a customer and account after a portal key check.
        /// With no existing rows for the pair, it inserts. Otherwise the CC or EC builder decides
        /// among three outcomes: keep the existing row and return true, update a matched row, or
        /// insert a new one. Errors from the lookup, decryption or INFO parsing are logged and
        /// return false.
        /// </summary>
        bool IPaymentGatewayDA.AddCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem newItem, string EncKey, int iteration, string salt, string vector) {
            StringBuilder sbParams = new StringBuilder();
            sbParams.Append(String.Format("({0},", PortalID));
            sbParams.Append(DataUtilities.Abbreviate(Key) + ",");
            sbParams.Append(newItem.Customer + ",");
            sbParams.Append(newItem.Account + ",");
            sbParams.Append(newItem.CCToken + ",");
            sbParams.Append(newItem.ECToken + ",");
            sbParams.Append(newItem.Info + ")");
            DataUtilities.WriteLog("Inside AddCustomerPaymentHistoryItem: " + sbParams.ToString(), TraceEventType.Information, "Information");

            // Stays false on every exception path. The successful paths return from inside the
            // try.
            bool returnStatus = false;
            try {
                // IsValidKey gates the whole operation. An invalid key logs and returns false
                // before any query runs.
                if (DataUtilities.IsValidKey(PortalID, Key)) {
                    try {
                        List<DbParameter> parms = new List<DbParameter>();

                        StringBuilder sb = new StringBuilder()
                            .Append("SELECT ID, CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN FROM PAYMENT_HISTORY ")
                            .Append("WHERE CUSTOMER = @customer AND ACCOUNT =  @account");

                        SqlParameter param = new SqlParameter();
                        param.ParameterName = "@customer";
                        param.DbType = System.Data.DbType.String;
                        param.Value = newItem.Customer;
                        parms.Add(param);
                        param = new SqlParameter();
                        param.ParameterName = "@account";
                        param.DbType = System.Data.DbType.String;
                        param.Value = newItem.Account;
                        parms.Add(param);

                        DataTable dt = db.GetDataTable(sb.ToString(), parms);

                        // A null table and an empty one are treated alike: the pair has no profile
                        // yet, so the item is inserted as given.
                        if (dt == null || dt.Rows.Count == 0) {     // new entry
                            return InsertCustomerPaymentHistoryItem(newItem);
                        }
                        else {
                            // new entry for existing customer/account
                            PaymentHistoryItem? item = null;
                            // An empty or null ECToken selects the card path. Any non-empty
                            // ECToken selects the e-check path, whatever CCToken holds.
                            bool doNothing = false;
                            if (String.IsNullOrEmpty(newItem.ECToken)) {
                                item = BuildUpdatedCCProfile(newItem, dt, EncKey, iteration, salt, vector, ref doNothing);
                            } else {
                                item = BuildUpdatedECProfile(newItem, dt, EncKey, iteration, salt, vector, ref doNothing);
                            }

                            // doNothing is tested before item because the builders return null in
                            // two cases. "Match found, keep it" sets doNothing true; "no match,
                            // insert" leaves it false.
                            if (doNothing) {
                                return true;
                            } else if (item.HasValue) {
                                return UpdateCustomerPaymentHistoryItem(item.Value);
                            } else {
                                return InsertCustomerPaymentHistoryItem(newItem);
                            }
                        }
                        
                    } catch (Exception ex) {
                        returnStatus = false;
                        DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::AddCustomerPaymentHistoryItem - Error1: " + ex.Message, TraceEventType.Error, "Error");
                    } finally {
                    }
                } else {
                    DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::AddCustomerPaymentHistoryItem - Error: Invalid Key", TraceEventType.Error, "Error");
                    return false;
                }
            } catch (Exception ex) {
                // Covers failures outside the inner try, such as IsValidKey throwing. The method
                // then returns false.
                DataUtilities.WriteLog(String.Format("AddCustomerPaymentHistoryItem() Exception2 {0}", ex.ToString()), TraceEventType.Error, "Error");
            }
            return returnStatus;
        }

        /// <summary>
        /// Decides what to do with a new card profile given the existing rows for the same customer
        /// and account. Rows without a CC_TOKEN are skipped. A row matches when its INFO segment 0
        /// equals the new segment 0 and its segment 3 equals the new segment 3. The first match
        /// decides: if its segment 1 date is earlier than the new segment 1 date, an item carrying
        /// that row's ID with the new token and INFO is returned. Otherwise doNothing is set and
        /// null is returned.
        /// </summary>
        internal static PaymentHistoryItem? BuildUpdatedCCProfile(PaymentHistoryItem newItem, DataTable dtExisting, string EncKey, int iteration, string salt, string vector, ref bool doNothing) {
            PaymentHistoryItem updatedItem = new PaymentHistoryItem();
            bool noMatch = true;
            // noMatch and updateExisting record the loop's outcome. Both stay at these values when
            // no row matches, which leads to an insert.
            bool updateExisting = false;

            // Decrypted with the caller's key, salt, iteration count and vector, then re-encrypted
            // with the same settings for the updated item. A token that fails to decrypt throws
            // out to AddCustomerPaymentHistoryItem.
            string newCCToken = AESEncryption.Decrypt(newItem.CCToken, EncKey, salt, HashAlgorithm.SHA1, iteration, vector, KeySize.KeySize256);
            // RemoveEmptyEntries drops the pipes at both ends, so "|a|b|c|d|" splits to [a, b, c,
            // d] and index 0 is the first field. At least four fields are needed. Segment 1 must
            // parse as a DateTime and segment 2 as a double, or the exception propagates.
            string[] newInfo = newItem.Info.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            // extract the info segments
            string cType = newInfo[0];
            DateTime cExpDate = DateTime.Parse(newInfo[1]);
            double cExpAmt = double.Parse(newInfo[2]);
            string eType = newInfo[3];

            // extract the pmt prof segments
            string[] eSegments = null;
            string cClass = "";
            // Initial values only. Each qualifying row overwrites them before any comparison.
            DateTime eCreated = DateTime.MaxValue;
            string eAccount = "";
            string existingCCToken = "";

            foreach (DataRow row in dtExisting.Rows) {
                // Only rows with a non-blank CC_TOKEN take part, so e-check rows for the same pair
                // never match on this path.
                if (!(row["CC_TOKEN"] == null || String.IsNullOrEmpty(row["CC_TOKEN"].ToString().Trim()))) {
                    existingCCToken = AESEncryption.Decrypt(row["CC_TOKEN"].ToString().Trim(), EncKey, salt, HashAlgorithm.SHA1, iteration, vector, KeySize.KeySize256);

                    // extract the info
                    eSegments = row["INFO"].ToString().Trim().Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                    // Existing INFO needs the same shape as the new INFO: at least four non-empty
                    // fields, with a parsable date in segment 1.
                    cClass = eSegments[0];
                    eCreated = DateTime.Parse(eSegments[1]);
                    eAccount = eSegments[3];

                    // found a match
                    if (cClass.Equals(cType) && eAccount.Equals(eType)) {
                        // Both branches break, so only the first matching row matters. An existing
                        // row dated before the new segment 1 date is updated in place. A row dated
                        // on or after it is kept, and the call succeeds without writing.
                        if (eCreated < cExpDate) {
                            // update new item with the id from the existing one
                            updatedItem = new PaymentHistoryItem();
                            // The update reuses the existing row's ID, so
                            // UpdateCustomerPaymentHistoryItem rewrites that row instead of adding
                            // one.
                            updatedItem.ID = Convert.ToInt32(row["ID"]);
                            updatedItem.Account = newItem.Account;
                            updatedItem.Customer = newItem.Customer;

                            updatedItem.ECToken = "";
                            // ECToken is emptied, so an updated card row carries no e-check token.
                            updatedItem.CCToken = AESEncryption.Encrypt(newCCToken, EncKey, salt, HashAlgorithm.SHA1, iteration, vector, KeySize.KeySize256);
                            // INFO is rebuilt with pipes at both ends from the first four new
                            // segments. Any fifth segment in the new INFO is not carried over.
                            updatedItem.Info = String.Format("|{0}|{1}|{2}|{3}|", newInfo[0], newInfo[1], newInfo[2], newInfo[3]);

                            updateExisting = true;
                            noMatch = false;
                            break;
                        } else if (eCreated >= cExpDate) {
                            updateExisting = false;
                            noMatch = false;
                            break;
                        }
                    }
                }
            }

            // A kept match sets doNothing and returns null. No match returns null with doNothing
            // false, so the caller inserts. A match to update returns the built item with
            // doNothing false.
            if (!(noMatch || updateExisting)) {
                doNothing = true;
                return null;
            }

            if (noMatch && !updateExisting) {
                doNothing = false;
                return null;
            }

            if (noMatch == false && updateExisting == true) {
                doNothing = false;
                return updatedItem;
            }

            doNothing = true;
            return null;
        }

        /// <summary>
        /// Makes the same three-way decision as BuildUpdatedCCProfile, for e-check profiles. Only
        /// rows with a non-blank CK_TOKEN are compared. A row matches when its INFO segment 0
        /// equals the new segment 0 and its decrypted token's fields 2 and 3 (eLName, eRNum) equal
        /// the new token's. The other token fields are not compared.
        /// </summary>
        internal static PaymentHistoryItem? BuildUpdatedECProfile(PaymentHistoryItem newItem, DataTable dtExisting, string EncKey, int iteration, string salt, string vector, ref bool doNothing) {
            PaymentHistoryItem updatedItem = new PaymentHistoryItem();
            bool noMatch = true;
            bool updateExisting = false;

            string newECToken = AESEncryption.Decrypt(newItem.ECToken, EncKey, salt, HashAlgorithm.SHA1, iteration, vector, KeySize.KeySize256);
            // This Split keeps empty entries, so "|n|l|r|m|f|s|" gives ["", n, l, r, m, f, s, ""]
            // and the fields sit at indexes 1 to 6. A token with fewer than six fields throws
            // IndexOutOfRangeException.
            string[] newCKSegments = newECToken.Split(new char[] { '|' });
            // INFO is split with RemoveEmptyEntries as on the card path. Only its first three
            // segments are read here.
            string[] newInfo = newItem.Info.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            // extract the info segments
            string cType = newInfo[0];
            DateTime cExpDate = DateTime.Parse(newInfo[1]);
            double cExpAmt = double.Parse(newInfo[2]);

            // extract the pmt prof segments
            string cAcctNum = newCKSegments[1];
            string cLastName = newCKSegments[2];
            string cRtgNum = newCKSegments[3];
            string cMidInit = newCKSegments[4];
            string cFirstName = newCKSegments[5];
            string cSuffix = newCKSegments[6];
            string[] eSegments = null;
            string[] existingCKSegments = null;
            string existingECToken = "";
            string eType = "";
            DateTime eCreated = DateTime.MaxValue;
            string eAcctNum = "";
            string eLName = "";
            string eRNum = "";
            string eMInit = "";
            string eFName = "";
            string eSfx = "";

            foreach (DataRow row in dtExisting.Rows) {
                // Card rows for the same customer and account have no CK_TOKEN and are passed
                // over.
                if (!(row["CK_TOKEN"] == null || String.IsNullOrEmpty(row["CK_TOKEN"].ToString().Trim()))) {
                    existingECToken = AESEncryption.Decrypt(row["CK_TOKEN"].ToString().Trim(), EncKey, salt, HashAlgorithm.SHA1, iteration, vector, KeySize.KeySize256);
                    // Each existing token must decrypt to the same seven-field layout as the new
                    // one; otherwise indexing throws and the save fails with false.
                    existingCKSegments = existingECToken.Split(new char[] { '|' });
                    eSegments = row["INFO"].ToString().Trim().Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                    eType = eSegments[0];
                    eCreated = DateTime.Parse(eSegments[1]);

                    eAcctNum = existingCKSegments[1];
                    eLName = existingCKSegments[2];
                    eRNum = existingCKSegments[3];
                    eMInit = existingCKSegments[4];
                    eFName = existingCKSegments[5];
                    eSfx = existingCKSegments[6];
                    
                    // found a match
                    if (eType.Equals(cType)) {
                        if (eLName.Equals(cLastName)) {
                            if (eRNum.Equals(cRtgNum)) {
                                // Same date rule as the card path: an older existing row is
                                // updated, and an equal or newer one is kept unchanged.
                                if (eCreated < cExpDate) {
                                    // update new item with the id from the existing one
                                    updatedItem = new PaymentHistoryItem();
                                    // The existing row's ID is carried over, so the update targets
                                    // the matched row.
                                    updatedItem.ID = Convert.ToInt32(row["ID"]);
                                    updatedItem.Account = newItem.Account;
                                    updatedItem.Customer = newItem.Customer;
                                    // The rebuilt token takes every field from the new token and
                                    // keeps the pipe at each end, so it splits into the same eight
                                    // entries as its input.
                                    string updatedECToken = String.Format("|{0}|{1}|{2}|{3}|{4}|{5}|",
                                        cAcctNum, cLastName, cRtgNum, cMidInit, cFirstName, cSuffix);

                                    updatedItem.ECToken = AESEncryption.Encrypt(updatedECToken, EncKey, salt, HashAlgorithm.SHA1, iteration, vector, KeySize.KeySize256);
                                    // CCToken is emptied, so an updated e-check row carries no
                                    // card token.
                                    updatedItem.CCToken = "";
                                    // E-check INFO is rebuilt from three segments, where the card
                                    // path uses four.
                                    updatedItem.Info = String.Format("|{0}|{1}|{2}|", newInfo[0], newInfo[1], newInfo[2]);

                                    updateExisting = true;
                                    noMatch = false;
                                    break;
                                } else if (eCreated >= cExpDate) {
                                    updateExisting = false;
                                    noMatch = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Maps the loop outcome to doNothing and the return value exactly as
            // BuildUpdatedCCProfile does.
            if (!(noMatch || updateExisting)) {
                doNothing = true;
                return null;
            }

            if (noMatch && !updateExisting) {
                doNothing = false;
                return null;
            }

            if (noMatch == false && updateExisting == true) {
                doNothing = false;
                return updatedItem;
            }

            doNothing = true;
            return null;
        }

        /// <summary>
        /// Inserts one PAYMENT_HISTORY row from the item's customer, account, INFO and both tokens,
        /// exactly as held. ID is not supplied. Returns false and logs when the insert throws.
        /// </summary>
        private bool InsertCustomerPaymentHistoryItem(PaymentHistoryItem item) {
            bool returnStatus = true;
            StringBuilder sb = new StringBuilder()
                .Append("INSERT INTO PAYMENT_HISTORY ")
                .Append("( CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN ) ")
                .Append("VALUES ")
                .Append("(@customer, @account, @info, @cc_token, @ck_token ) ");

            List<DbParameter> parms = new List<DbParameter>();
            SqlParameter param = new SqlParameter();

            param.ParameterName = "@customer";
            param.DbType = System.Data.DbType.String;
            param.Value = item.Customer;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@account";
            param.DbType = System.Data.DbType.String;
            param.Value = item.Account;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@info";
            param.DbType = System.Data.DbType.String;
            param.Value = item.Info;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@cc_token";
            param.DbType = System.Data.DbType.String;
            // The tokens are stored as held by the item. When the item comes from
            // AddCustomerPaymentHistoryItem they are the caller's encrypted strings, and the token
            // of the other kind may be empty.
            param.Value = item.CCToken;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@ck_token";
            param.DbType = System.Data.DbType.String;
            param.Value = item.ECToken;
            parms.Add(param);

            try {
                db.Insert(sb.ToString(), parms);
                returnStatus = true;
            } catch (Exception ex) {
                returnStatus = false;
                DataUtilities.WriteLog("SQLServer : InsertCustomerPaymentHistoryItem - Error: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
            }

            return returnStatus;
        }

        /// <summary>
        /// Overwrites INFO and both tokens of the row whose ID matches item.ID; customer and
        /// account stay as they are. The affected-row count is not read, so an ID that matches
        /// nothing still returns true.
        /// </summary>
        private bool UpdateCustomerPaymentHistoryItem(PaymentHistoryItem item) {
            bool returnStatus = true;
            StringBuilder sb = new StringBuilder()
                .Append("UPDATE PAYMENT_HISTORY ")
                .Append("SET INFO=@info, CC_TOKEN=@cc_token, CK_TOKEN=@ck_token ")
                .Append("WHERE ID=@id ");

            List<DbParameter> parms = new List<DbParameter>();
            SqlParameter param = new SqlParameter();

            param.ParameterName = "@id";
            param.SqlDbType = System.Data.SqlDbType.Int;
            param.Value = item.ID;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@info";
            param.DbType = System.Data.DbType.String;
            param.Value = item.Info;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@cc_token";
            param.DbType = System.Data.DbType.String;
            param.Value = item.CCToken;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@ck_token";
            param.DbType = System.Data.DbType.String;
            param.Value = item.ECToken;
            parms.Add(param);

            try {
                db.Update(sb.ToString(), parms);
                returnStatus = true;
            } catch (Exception ex) {
                returnStatus = false;
                DataUtilities.WriteLog("SQLServer : UpdateCustomerPaymentHistoryItem - Error: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
            }

            return returnStatus;
        }

        /// <summary>
        /// Deletes one profile when customer, account and ID all match, after a valid key. Returns
        /// true only when exactly one row was removed, so a wrong ID or a customer and account that
        /// do not own that ID give false. An invalid key returns false without an error log.
        /// </summary>
        bool IPaymentGatewayDA.DeleteCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item) {
            StringBuilder sbParams = new StringBuilder();
            sbParams.Append(String.Format("({0},", PortalID));
            sbParams.Append(DataUtilities.Abbreviate(Key) + ",");
            sbParams.Append(item.Customer + ",");
            sbParams.Append(item.Account + ",");
            sbParams.Append(item.ID + ")");
            DataUtilities.WriteLog("Inside DeleteCustomerPaymentHistoryItem: " + sbParams.ToString(), TraceEventType.Information, "Information");

            bool status = false;
            try {
                if (DataUtilities.IsValidKey(PortalID, Key)) {
                    List<DbParameter> parms = new List<DbParameter>();

                    StringBuilder sb = new StringBuilder()
                        .Append("DELETE ")
                        .Append("FROM PAYMENT_HISTORY ")
                        .Append("WHERE ( CUSTOMER = @customer AND ACCOUNT = @account AND ID = @myid )");

                    DataUtilities.WriteLog("DeleteCustomerPaymentHistoryItem - Query22: " + sb.ToString(), TraceEventType.Information, "Information");

                    SqlParameter param = new SqlParameter();
                    param.ParameterName = "@customer";
                    param.DbType = System.Data.DbType.String;
                    param.Value = item.Customer;
                    parms.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@account";
                    param.DbType = System.Data.DbType.String;
                    param.Value = item.Account;
                    parms.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@myid";
                    param.SqlDbType = System.Data.SqlDbType.BigInt;
                    param.Value = item.ID;
                    parms.Add(param);

                    try {
                        // db.Update runs the DELETE statement and returns the affected-row count
                        // that the check below relies on.
                        int recordsUpdated = db.Update(sb.ToString(), parms);
                        if (recordsUpdated == 1) {
                            status = true;
                        }
                    } catch (Exception ex) {
                        DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::DeleteCustomerPaymentHistoryItem - Error1: " + ex.Message, TraceEventType.Error, "Error");
                    }
                }
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::DeleteCustomerPaymentHistoryItem - Error2: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
            }

            return status;
        }

        /// <summary>
        /// Returns the saved profiles for a customer and account after a key check. CC tokens are
        /// returned as stored; EC tokens are replaced by MaskECToken's masked, re-encrypted form.
        /// Returns null, not an empty list, when the key is invalid or no rows exist. If one row
        /// fails to convert or mask, the inner catch logs it and the items built before that row
        /// are still returned.
        /// </summary>
        List<PaymentHistoryItem> IPaymentGatewayDA.RetrieveCustomerPaymentHistoryItems(int PortalID, string Key, string Customer, string Account, SYS001Info sys001Info) {
            StringBuilder sbParams = new StringBuilder();
            sbParams.Append(String.Format("({0},", PortalID));
            sbParams.Append(DataUtilities.Abbreviate(Key) + ",");
            sbParams.Append(Customer + ",");
            sbParams.Append(Account + ",");
            DataUtilities.WriteLog("Inside RetrieveCustomerPaymentHistoryItems: " + sbParams.ToString(), TraceEventType.Information, "Information");

            // Starts as an empty table, so the finally has something to dispose when the key check
            // fails and no query runs.
            DataTable dt = new DataTable();
            List<PaymentHistoryItem> list = null;

            try {
                if (DataUtilities.IsValidKey(PortalID, Key)) {
                    List<DbParameter> parms = new List<DbParameter>();

                    StringBuilder sb = new StringBuilder()
                        .Append("SELECT ID, CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN ")
                        .Append("FROM PAYMENT_HISTORY ")
                        .Append("WHERE ( CUSTOMER = @customer AND ACCOUNT = @account) ");

                    SqlParameter param = new SqlParameter();
                    param.ParameterName = "@customer";
                    param.DbType = System.Data.DbType.String;
                    param.Value = Customer;
                    parms.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@account";
                    param.DbType = System.Data.DbType.String;
                    param.Value = Account;
                    parms.Add(param);

                    try {
                        dt = db.GetDataTable(sb.ToString(), parms);
                        if (dt != null && dt.Rows.Count > 0) {
                            list = new List<PaymentHistoryItem>();
                            foreach (DataRow row in dt.Rows) {
                                PaymentHistoryItem item = new PaymentHistoryItem();

                                // ID is parsed from its text form into a long. A row whose ID does
                                // not parse ends the loop through the inner catch.
                                item.ID = long.Parse(row["ID"].ToString());
                                item.Customer = row["CUSTOMER"].ToString();
                                item.Account = row["ACCOUNT"].ToString();
                                item.Info = row["INFO"].ToString();
                                item.CCToken = row["CC_TOKEN"].ToString();
                                // Only the e-check token is masked. The card token leaves this
                                // method unchanged.
                                item.ECToken = MaskECToken(row["CK_TOKEN"].ToString(), sys001Info);

                                DataUtilities.WriteLog("SQLServer : item (" + item.ID.ToString() + ")", TraceEventType.Information, "Information");
                                list.Add(item);
                            }

                        }
                    } catch (Exception ex) {
                        DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::RetrieveCustomerPaymentHistoryItems - Error1: " + ex.Message, TraceEventType.Error, "Error");
                    }
                }
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::RetrieveCustomerPaymentHistoryItems - Error2: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
                dt.Dispose();
            }

            return list;
        }

        /// <summary>
        /// Returns a re-encrypted copy of an e-check token with field 3 emptied and field 2 passed
        /// through DataUtilities.Abbreviate, with every lowercase 'x' then replaced by '*'. Fields
        /// 1, 4, 5 and 6 are kept. A blank token returns an empty string, and a null token throws
        /// from Trim.
        /// </summary>
        internal static string MaskECToken(string ecToken, SYS001Info sys001Info) {
            string res = "";
            if (!String.IsNullOrEmpty(ecToken.Trim())) {
                string newECToken = AESEncryption.Decrypt(ecToken.Trim(), sys001Info.EncKey,
                    sys001Info.Salt, HashAlgorithm.SHA1, sys001Info.Iteration, sys001Info.Vector, KeySize.KeySize256);

                // Keeps empty entries, so field indexes match those used by BuildUpdatedECProfile
                // and RetrieveECheckProfile.
                string[] ecSegments = newECToken.Split(new char[] { '|' });
                string newAcctNum = ecSegments[1];
                string newLName = ecSegments[2];
                string newRNum = ecSegments[3];
                string newMI = ecSegments[4];
                string newFName = ecSegments[5];
                string newSuffix = ecSegments[6];
                newRNum = "";
                newLName = DataUtilities.Abbreviate(newLName).Replace("x", "*");

                // The rebuilt token still has six fields between pipes, so it splits like an
                // unmasked one, with field 3 empty.
                string strDecToken = String.Format("|{0}|{1}|{2}|{3}|{4}|{5}|", newAcctNum, newLName, newRNum, newMI, newFName, newSuffix);
                res = AESEncryption.Encrypt(strDecToken, sys001Info.EncKey, sys001Info.Salt, HashAlgorithm.SHA1, sys001Info.Iteration, sys001Info.Vector, KeySize.KeySize256);
            }
            return res;
        }

        /// <summary>
        /// Queues one postback record with L_PROCESSED set to 0, for RetrievePostbackParameters to
        /// pick up. The parameters array needs at least six entries in this order: customer,
        /// account, payment type, PAY006 parent id, settle code, external source. Returns false
        /// only when the insert itself throws.
        /// </summary>
        bool IPaymentGatewayDA.StorePostbackParameters(int portalID, string[] parameters) {
            List<DbParameter> parms = new List<DbParameter>();
            StringBuilder sb = new StringBuilder()
                .Append("INSERT INTO POSTBACK_DATA ")
                .Append("(PORTAL_ID, C_CUSTOMER, C_ACCOUNT, PAYMENT_TYPE, PAY006_PARENT_REC_ID, ")
                .Append("SETTLE_CODE, C_EXTSOURCE, L_PROCESSED) ")
                .Append("VALUES ")
                .Append("(@PORTAL_ID, @C_CUSTOMER, @C_ACCOUNT, @PAYMENT_TYPE, @PAY006_PARENT_REC_ID, ")
                .Append("@SETTLE_CODE, @C_EXTSOURCE, 0) ");

            SqlParameter param = new SqlParameter();

            param.ParameterName = "@PORTAL_ID";
            param.SqlDbType = System.Data.SqlDbType.Int;
            param.Value = portalID;
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_CUSTOMER";
            param.DbType = System.Data.DbType.String;
            param.Value = parameters[0];
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_ACCOUNT";
            param.DbType = System.Data.DbType.String;
            param.Value = parameters[1];
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@PAYMENT_TYPE";
            param.DbType = System.Data.DbType.String;
            param.Value = parameters[2];
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@PAY006_PARENT_REC_ID";
            param.SqlDbType = System.Data.SqlDbType.Int;
            // The array reads and this int.Parse run before the try. A short array or a
            // non-numeric parent id throws to the caller instead of returning false.
            param.Value = int.Parse(parameters[3]);
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@SETTLE_CODE";
            param.DbType = System.Data.DbType.String;
            param.Value = parameters[4];
            parms.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_EXTSOURCE";
            param.DbType = System.Data.DbType.String;
            param.Value = parameters[5];
            parms.Add(param);

            bool success = true;
            try {
                db.Insert(sb.ToString(), parms);
                DataUtilities.WriteLog("SQLServer : StorePostbackParameters sucess.", TraceEventType.Information, "Information");
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : StorePostbackParameters error: " + ex.Message, TraceEventType.Error, "Error");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Finds unprocessed postback rows for customer, account, external source and settle code.
        /// It returns the portal id, payment type and parent PAY006 id from the newest row, the one
        /// with the highest I_PK. It then marks every matched row as processed, so a later call
        /// with the same values finds nothing. Returns null when no row matches.
        /// </summary>
        string[] IPaymentGatewayDA.RetrievePostbackParameters(int PortalID, string Customer, string Account, string ExtSource, string SettleCode) {
            StringBuilder sbParams = new StringBuilder();
            sbParams.Append(String.Format("({0},", PortalID));
            sbParams.Append(Customer + ",");
            sbParams.Append(Account + ",");
            sbParams.Append(ExtSource + ",");
            sbParams.Append(SettleCode + ",");
            DataUtilities.WriteLog("Inside RetrievePostbackParameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataTable dt = new DataTable();
            // Preallocated with three null slots. If the query throws, this array is returned as
            // it stands rather than null, so the caller sees null entries.
            string[] parsedParameters = new string[3];

            try {
                List<DbParameter> parms = new List<DbParameter>();

                StringBuilder sb = new StringBuilder()
                    .Append("SELECT I_PK, PORTAL_ID, C_CUSTOMER, C_ACCOUNT, PAYMENT_TYPE, PAY006_PARENT_REC_ID ")
                    .Append("FROM POSTBACK_DATA ")
                    .Append("WHERE  C_CUSTOMER = @C_CUSTOMER AND C_ACCOUNT = @C_ACCOUNT ")
                    .Append("AND C_EXTSOURCE=@C_EXTSOURCE AND SETTLE_CODE = @SETTLE_CODE AND L_PROCESSED = 0 ")
                    .Append("ORDER BY I_PK DESC");

                SqlParameter param = new SqlParameter();
                param.ParameterName = "@C_CUSTOMER";
                param.DbType = System.Data.DbType.String;
                param.Value = Customer;
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@C_ACCOUNT";
                param.DbType = System.Data.DbType.String;
                param.Value = Account;
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@C_EXTSOURCE";
                param.DbType = System.Data.DbType.String;
                param.Value = ExtSource;
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@SETTLE_CODE";
                param.DbType = System.Data.DbType.String;
                param.Value = SettleCode;
                parms.Add(param);

                dt = db.GetDataTable(sb.ToString(), parms);
                if (dt.Rows.Count > 0) {
                    // Row 0 is the newest match because of ORDER BY I_PK DESC. PORTAL_ID is
                    // formatted to text and the other two values are converted with ToString.
                    parsedParameters[0] = string.Format("{0}", dt.Rows[0]["PORTAL_ID"]);
                    parsedParameters[1] = dt.Rows[0]["PAYMENT_TYPE"].ToString();
                    parsedParameters[2] = dt.Rows[0]["PAY006_PARENT_REC_ID"].ToString();

                    sb = new StringBuilder();
                    sb.Append("UPDATE POSTBACK_DATA SET L_PROCESSED=1 WHERE I_PK=@I_PK");

                    int primaryKey = -1;

                    int index = 0;
                    // Every matched row, not just the newest, is set to L_PROCESSED=1 with its own
                    // UPDATE. If one update throws, earlier rows stay flagged, later rows stay
                    // unprocessed, and the filled array is still returned.
                    while (index < dt.Rows.Count) {
                        primaryKey = int.Parse(dt.Rows[index]["I_PK"].ToString());

                        parms = new List<DbParameter>();
                        param = new SqlParameter();
                        param.ParameterName = "@I_PK";
                        param.SqlDbType = System.Data.SqlDbType.Int;
                        param.Value = primaryKey;
                        parms.Add(param);

                        db.Update(sb.ToString(), parms);

                        index++;
                    }
                } else {
                    parsedParameters = null;
                    DataUtilities.WriteLog("SQLServer : RetrievePostbackParameters No data found", TraceEventType.Error, "Error");
                }
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : RetrievePostbackParameters - Error: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
            }
            
            return parsedParameters;
        }

        /// <summary>
        /// Loads one PAYMENT_HISTORY row by ID and decrypts its CK_TOKEN into an account number
        /// (field 1) and a routing number (field 3). IsFilled is set only when a row is found and
        /// decoded. Otherwise the freshly created profile comes back with IsFilled left at its
        /// initial value.
        /// </summary>
        ECheckPaymentProfile IPaymentGatewayDA.RetrieveECheckProfile(long ProfileId, SYS001Info sys001Info) {
            ECheckPaymentProfile ecProfile = new ECheckPaymentProfile();

            StringBuilder sbParams = new StringBuilder();
            sbParams.Append(String.Format("(ProfileId = {0}", ProfileId));
            DataUtilities.WriteLog("Inside RetrieveECheckProfile: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataTable dt = new DataTable();

            try {
                List<DbParameter> parms = new List<DbParameter>();

                StringBuilder sb = new StringBuilder()
                    .Append("SELECT ID, CUSTOMER, ACCOUNT, INFO, CC_TOKEN, CK_TOKEN ")
                    .Append("FROM PAYMENT_HISTORY ")
                    .Append("WHERE ID = @ProfileId ");

                SqlParameter param = new SqlParameter();
                param.ParameterName = "@ProfileId";
                param.SqlDbType = System.Data.SqlDbType.Int;
                param.Value = ProfileId;
                parms.Add(param);

                dt = db.GetDataTable(sb.ToString(), parms);

                if(dt.Rows.Count > 0) {
                    DataUtilities.WriteLog("SQLServer : ECheck profile found", TraceEventType.Information, "Information");
                    DataRow row = dt.Rows[0];

                    // ID is copied from the argument rather than read from the row.
                    ecProfile.ID = ProfileId;
                    ecProfile.Customer = row["CUSTOMER"].ToString();
                    ecProfile.Account = row["ACCOUNT"].ToString();

                    string cipherText = row["CK_TOKEN"].ToString();
                    string decToken = AESEncryption.Decrypt(cipherText, sys001Info.EncKey,
                        sys001Info.Salt, HashAlgorithm.SHA1, sys001Info.Iteration, sys001Info.Vector, KeySize.KeySize256);

                    // The decrypted token is trimmed and split keeping empty entries. With
                    // "|a|l|r|m|f|s|", the account is at index 1 and the routing number at index
                    // 3. A CK_TOKEN that does not decrypt to enough fields throws, is logged, and
                    // leaves IsFilled unset.
                    string[] eSegments = decToken.Trim().Split(new char[] { '|' });
                    ecProfile.AccountNumber = eSegments[1];
                    ecProfile.RoutingNumber = eSegments[3];
                    // IsFilled is set only after both numbers are read.
                    ecProfile.IsFilled = true;
                } else {
                    DataUtilities.WriteLog("SQLServer : ECheck profile not found", TraceEventType.Error, "Error");
                }
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::RetrieveCustomerPaymentHistoryItems - Error2: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
                dt.Dispose();
            }

            return ecProfile;
        }

        /// <summary>
        /// Returns the distinct calendar years of PAY006 rows for a portal, newest first, as a
        /// single unnamed column. Returns an empty DataSet on error.
        /// </summary>
        DataSet IPaymentGatewayDA.GetPayTransYears(int portalID) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("portalID ({0})", portalID);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetPayTransYears parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();

            try {
                StringBuilder sb = new StringBuilder()
                    .Append("SELECT DISTINCT YEAR(T_DATETIME) ")
                    .Append("FROM PAY006 ")
                    .Append("WHERE I_PORTALID = @portalID ")
                    .Append("ORDER BY YEAR(T_DATETIME) DESC ");

                List<DbParameter> parms = new List<DbParameter>();
                SqlParameter sqlParam = null;

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@portalID";
                sqlParam.DbType = System.Data.DbType.Int32;
                sqlParam.Value = portalID;
                parms.Add(sqlParam);

                ds = db.GetDataSet(DataUtilities.SQLParse(sb.ToString(), schema), parms);
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetPayTransYears - Error: " + ex.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Reports PAY006 rows of one portal and calendar month that have C_TYPE 'A', control code
        /// '0' or '-12', and a call code other than 'FEE'. Each output row carries a count,
        /// customer, account, amount, the day with its time removed, and the highest PAY006 key in
        /// its group. Returns an empty DataSet on error.
        /// </summary>
        DataSet IPaymentGatewayDA.GetApprovalPayByYearMonth(int portalID, int year, int month) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("portalID ({0})", portalID)
                                     .AppendFormat(", year ({0})", year)
                                     .AppendFormat(", month ({0})", month);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetApprovalPayByYearMonth parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();

            try {
                // Month and year are compared with YEAR() and MONTH() on the stored timestamp.
                // month is expected in 1 to 12; a value outside that range matches nothing.
                StringBuilder sb = new StringBuilder()
                    .Append("SELECT COUNT(*), C_CUSTOMER, C_ACCOUNT, Y_AMOUNT, ")
                    .Append("CONVERT(DATETIME, (CONVERT(VARCHAR(8), T_DATETIME, 112)), 112) as T_DATETIME, MAX(I_PAY006PK) ")
                    .Append("FROM PAY006 ")
                    .Append("WHERE C_TYPE = 'A' AND C_CALLCODE <> 'FEE' AND C_CONTROLCODE IN ('0', '-12') ")
                    .Append("AND I_PORTALID = @portalID ")
                    .Append("AND YEAR(T_DATETIME) = @year ")
                    .Append("AND MONTH(T_DATETIME) = @month ")
                    .Append("GROUP BY C_CUSTOMER, C_ACCOUNT, Y_AMOUNT, T_DATETIME ")
                    .Append("ORDER BY T_DATETIME, C_CUSTOMER, C_ACCOUNT, Y_AMOUNT ");

                List<DbParameter> parms = new List<DbParameter>();
                SqlParameter sqlParam = null;

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@portalID";
                sqlParam.DbType = System.Data.DbType.Int32;
                sqlParam.Value = portalID;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@year";
                sqlParam.DbType = System.Data.DbType.Int32;
                sqlParam.Value = year;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@month";
                sqlParam.DbType = System.Data.DbType.Int32;
                sqlParam.Value = month;
                parms.Add(sqlParam);

                ds = db.GetDataSet(DataUtilities.SQLParse(sb.ToString(), schema), parms);
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetApprovalPayByYearMonth - Error: " + ex.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Returns PAY006 rows for one portal, customer, account and amount on the day of dateTime,
        /// earliest first. It applies the same type, control-code and call-code filters as
        /// GetApprovalPayByYearMonth.
        /// </summary>
        DataSet IPaymentGatewayDA.GetApprovalPayByCustAcct(int portalID, string customer, string account, double amount, DateTime dateTime) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("portalID ({0})", portalID)
                                     .AppendFormat(", customer ({0})", customer)
                                     .AppendFormat(", account ({0})", account)
                                     .AppendFormat(", amount ({0})", amount)
                                     .AppendFormat(", dateTime ({0})", dateTime);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetApprovalPayByCustAcct parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();

            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT C_CUSTOMER, C_ACCOUNT, Y_AMOUNT, C_CONTROLCODE, T_DATETIME, I_PAY006PK ");
                sb.Append("FROM PAY006 ");
                sb.Append("WHERE C_TYPE = 'A' AND C_CALLCODE <> 'FEE' AND C_CONTROLCODE IN ('0', '-12') ");
                sb.Append("AND I_PORTALID = @portalID ");
                sb.Append("AND C_CUSTOMER = @customer ");
                sb.Append("AND C_ACCOUNT = @account ");
                sb.Append("AND Y_AMOUNT = @amount ");
                // The stored time is cut to midnight before the comparison. Only a dateTime whose
                // time part is 00:00:00.000 can match; the same day at 09:15 matches nothing.
                sb.Append("AND CONVERT(DATETIME, (CONVERT(VARCHAR(8), T_DATETIME, 112)), 112) = @dateTime ");
                sb.Append("ORDER BY T_DATETIME ");

                List<DbParameter> parms = new List<DbParameter>();
                SqlParameter sqlParam = null;

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@portalID";
                sqlParam.DbType = System.Data.DbType.Int32;
                sqlParam.Value = portalID;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@customer";
                sqlParam.DbType = System.Data.DbType.String;
                sqlParam.Value = customer;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@account";
                sqlParam.DbType = System.Data.DbType.String;
                sqlParam.Value = account;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@amount";
                // The double amount is bound as Decimal for the equality test against Y_AMOUNT.
                sqlParam.DbType = System.Data.DbType.Decimal;
                sqlParam.Value = amount;
                parms.Add(sqlParam);

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@dateTime";
                sqlParam.DbType = System.Data.DbType.String;
                // dateTime is sent as text in yyyy/MM/dd HH:mm:ss.fff format, and SQL Server
                // converts it for the comparison.
                sqlParam.Value = dateTime.ToString("yyyy/MM/dd HH:mm:ss.fff");
                parms.Add(sqlParam);

                ds = db.GetDataSet(DataUtilities.SQLParse(sb.ToString(), schema), parms);
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetApprovalPayByCustAcct - Error: " + ex.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Returns customer, account, time, amount and portal of one PAY006 row by key, or an empty
        /// DataSet on error.
        /// </summary>
        DataSet IPaymentGatewayDA.GetPaymentByPK(long pk) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("pk ({0})", pk);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetPaymentByPK parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            DataSet ds = new DataSet();

            try {
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT C_CUSTOMER, C_ACCOUNT, T_DATETIME, Y_AMOUNT, I_PORTALID ");
                sb.Append("FROM PAY006 ");
                sb.Append("WHERE I_PAY006PK = @pk ");

                List<DbParameter> parms = new List<DbParameter>();
                SqlParameter sqlParam = null;

                sqlParam = new SqlParameter();
                sqlParam.ParameterName = "@pk";
                sqlParam.DbType = System.Data.DbType.Int64;
                sqlParam.Value = pk;
                parms.Add(sqlParam);

                ds = db.GetDataSet(DataUtilities.SQLParse(sb.ToString(), schema), parms);
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetPaymentByPK - Error: " + ex.Message, TraceEventType.Error, "Error");
            }

            return ds;
        }

        /// <summary>
        /// Returns the description of one response code for a third party, portal and locale,
        /// matching all four after upper-casing the string inputs. Unlike GetResponseCodes, it
        /// requires a PAY003 link for the portal and has no default-locale fallback. Returns an
        /// empty string when nothing matches or on any error, including a null string argument
        /// reaching ToUpper inside the try.
        /// </summary>
        string IPaymentGatewayDA.GetResponseDesc(string thirdParty, int portalID, string locale, string responseCode) {
            StringBuilder sbParams = new StringBuilder()
                                     .AppendFormat("thirdParty ({0})", thirdParty)
                                     .AppendFormat(", portalID ({0})", portalID)
                                     .AppendFormat(", locale ({0})", locale)
                                     .AppendFormat(", responseCode ({0})", responseCode);
            DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetResponseDesc parameters: " + sbParams.ToString(), TraceEventType.Information, "Information");

            string desc = "";
            DataTable dt = null;

            StringBuilder sb = new StringBuilder();
            List<DbParameter> parms = new List<DbParameter>();

            try {
                sb.Append("SELECT p4.C_DESCRIPTION ");
                sb.Append("FROM PAY004 p4 ");
                sb.Append("INNER JOIN PAY002 p2 ON p4.I_PAY002FK = p2.I_PAY002PK ");
                sb.Append("INNER JOIN PAY003 p3 ON p4.I_PAY003FK = p3.I_PAY003PK ");
                sb.Append("WHERE  p2.C_THIRDPARTY = @thirdParty ");
                sb.Append("AND p3.I_PORTALID = @portalID ");
                sb.Append("AND p4.C_LOCALE = @locale ");
                sb.Append("AND p4.C_RESPONSECODE = @responseCode ");

                SqlParameter param = new SqlParameter();
                param.ParameterName = "@thirdParty";
                param.DbType = System.Data.DbType.String;
                param.Value = thirdParty.ToUpper();
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@portalID";
                param.DbType = System.Data.DbType.Int32;
                param.Value = portalID;
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@locale";
                param.DbType = System.Data.DbType.String;
                param.Value = locale.ToUpper();
                parms.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@responseCode";
                param.DbType = System.Data.DbType.String;
                param.Value = responseCode.ToUpper();
                parms.Add(param);

                dt = db.GetDataTable(sb.ToString(), parms);
                // Only the first row is used when several match.
                if (dt.Rows.Count > 0) desc = dt.Rows[0]["C_DESCRIPTION"].ToString();
            } catch (Exception ex) {
                DataUtilities.WriteLog("SQLServer : IPaymentGatewayDA::GetResponseDesc - Error: " + ex.Message, TraceEventType.Error, "Error");
            } finally {
                // dt stays null when the query throws before assignment, hence the null test.
                if (dt != null) dt.Dispose();
            }

            return desc;
        }

        /// <summary>
        /// Writes one CUSTOMERACCOUNTAMOUNT row per item into the database named by
        /// AdvancedQueueConnectString; all rows share UniqueId and ExternalSource. The inserts run
        /// one by one without a transaction. At the first failure the loop stops, and if any rows
        /// went in, ClearPaymentData deletes every row for that source and id. An empty list writes
        /// nothing and returns true.
        /// </summary>
        bool IPaymentGatewayDA.InsertPaymentData(int PortalID, string Key, string ExternalSource, double UniqueId, List<CustomerAccountPayment> items) {
            // The literal ";Provider=SQLOLEDB.1;" is removed first. Then anything from a remaining
            // "Provider=" onward is cut, as in the constructor. GetPaymentData and
            // ClearPaymentData repeat the same two steps.
            string connStr = System.Configuration.ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString().Replace(";Provider=SQLOLEDB.1;", "");

            if (connStr.LastIndexOf("Provider=") > 0) {
                connStr = connStr.Substring(0, connStr.LastIndexOf("Provider="));
            }

            Advanced.DataProvider.Db.Db dbQueue = new Advanced.DataProvider.Db.Db(
                "System.Data.SqlClient",
                connStr
            );

            StringBuilder insertStatement = new StringBuilder()
                .Append("INSERT INTO CUSTOMERACCOUNTAMOUNT ")
                .Append("( I_TRANSACTIONID, C_SOURCE, C_CUSTOMER, C_ACCOUNT, N_AMOUNT ) ")
                .Append("VALUES ")
                .Append("( @transactionId, @source, @customer, @account, @amount ) ");

            bool success = true;
            // Counts successful inserts, so the rollback runs only when the batch is partly
            // written.
            int inserted = 0;
            
            foreach (CustomerAccountPayment item in items) {
                List<DbParameter> parms = new List<DbParameter>();

                SqlParameter parameter = new SqlParameter();
                parameter.ParameterName = "@transactionId";
                parameter.DbType = System.Data.DbType.Double;
                // UniqueId is bound as DbType.Double here and in GetPaymentData and
                // ClearPaymentData, so all three address the same rows.
                parameter.Value = UniqueId;
                parms.Add(parameter);

                parameter = new SqlParameter();
                parameter.ParameterName = "@source";
                parameter.DbType = System.Data.DbType.String;
                parameter.Value = ExternalSource;
                parms.Add(parameter);

                parameter = new SqlParameter();
                parameter.ParameterName = "@customer";
                parameter.DbType = System.Data.DbType.String;
                parameter.Value = item.Customer;
                parms.Add(parameter);

                parameter = new SqlParameter();
                parameter.ParameterName = "@account";
                parameter.DbType = System.Data.DbType.String;
                parameter.Value = item.Account;
                parms.Add(parameter);

                parameter = new SqlParameter();
                parameter.ParameterName = "@amount";
                parameter.DbType = System.Data.DbType.String;
                // The amount is bound as a string parameter; GetPaymentData reads N_AMOUNT back
                // through double.Parse.
                parameter.Value = item.Amount;
                parms.Add(parameter);

                try {
                    dbQueue.Insert(insertStatement.ToString(), parms);
                    inserted++;
                } catch (Exception ex) {
                    success = false;
                    DataUtilities.WriteLog("SQLServer : InsertPaymentData - Error: " + ex.Message, TraceEventType.Error, "Error");
                    break;
                }
            }
            // A failure on the first item leaves nothing to clear. The delete keys on source and
            // id only, so it also removes rows stored earlier under the same pair. Its own result
            // is ignored, and the method returns false either way.
            if(!success && inserted>0)
                this.ClearPaymentData(ExternalSource, UniqueId);

            return success;
        }

        /// <summary>
        /// Reads back the staged rows for ExternalSource and UniqueId as CustomerAccountPayment
        /// items, in the order the query returns them. Query and parse exceptions are swallowed
        /// without logging. A failure mid-way returns the items read so far, and a query failure
        /// returns an empty list, never null.
        /// </summary>
        List<CustomerAccountPayment> IPaymentGatewayDA.GetPaymentData(int PortalID, string Key, string ExternalSource, double UniqueId) {
            string connStr = System.Configuration.ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString().Replace(";Provider=SQLOLEDB.1;", "");

            if (connStr.LastIndexOf("Provider=") > 0) {
                connStr = connStr.Substring(0, connStr.LastIndexOf("Provider="));
            }

            Advanced.DataProvider.Db.Db dbQueue = new Advanced.DataProvider.Db.Db(
                "System.Data.SqlClient",
                connStr
            );

            StringBuilder query = new StringBuilder()
                .Append("SELECT I_TRANSACTIONID, C_SOURCE, C_CUSTOMER, C_ACCOUNT, N_AMOUNT FROM CUSTOMERACCOUNTAMOUNT ")
                .Append("WHERE ( I_TRANSACTIONID = @transactionId AND C_SOURCE = @source )");


            List<CustomerAccountPayment> list = new List<CustomerAccountPayment>();
            List<DbParameter> parms = new List<DbParameter>();

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@transactionId";
            parameter.DbType = System.Data.DbType.Double;
            parameter.Value = UniqueId;
            parms.Add(parameter);

            parameter = new SqlParameter();
            parameter.ParameterName = "@source";
            parameter.DbType = System.Data.DbType.String;
            parameter.Value = ExternalSource;
            parms.Add(parameter);

            try {
                DataTable dt = dbQueue.GetDataTable(query.ToString(), parms);
                foreach (DataRow row in dt.Rows) {
                    CustomerAccountPayment item = new CustomerAccountPayment();
                    item.Account = row["C_ACCOUNT"].ToString();
                    // N_AMOUNT goes through its string form into double.Parse. A value that does
                    // not parse stops the loop, and the earlier items are kept.
                    item.Amount = double.Parse(row["N_AMOUNT"].ToString());
                    item.Customer = row["C_CUSTOMER"].ToString();
                    list.Add(item);
                }
            } catch (Exception) {
            }

            return list;
        }

        /// <summary>
        /// Delegates to the private overload, the same one InsertPaymentData uses for its rollback.
        /// </summary>
        bool IPaymentGatewayDA.ClearPaymentData(int PortalID, string Key, string ExternalSource, double UniqueID) {
            bool success = this.ClearPaymentData(ExternalSource, UniqueID);
            return success;
        }

        /// <summary>
        /// Deletes all staged rows for the source and id. Returns true whenever the DELETE runs
        /// without throwing, including when it removes no rows, and false on any exception, which
        /// is not logged.
        /// </summary>
        private bool ClearPaymentData(string ExternalSource, double UniqueId) {
            string connStr = System.Configuration.ConfigurationManager.AppSettings["AdvancedQueueConnectString"].ToString().Replace(";Provider=SQLOLEDB.1;", "");

            if (connStr.LastIndexOf("Provider=") > 0) connStr = connStr.Substring(0, connStr.LastIndexOf("Provider="));
            Advanced.DataProvider.Db.Db dbQueue = new Advanced.DataProvider.Db.Db("System.Data.SqlClient", connStr);

            bool dataDeleted = false;

            List<DbParameter> parms = new List<DbParameter>();

            StringBuilder query = new StringBuilder()
                .Append("DELETE ")
                .Append("FROM CUSTOMERACCOUNTAMOUNT ")
                .Append("WHERE ( I_TRANSACTIONID = @transactionId AND C_SOURCE = @source )");
            // The statement text is logged, not the parameter values.
            DataUtilities.WriteLog("ClearPaymentData - query: " + query.ToString(), TraceEventType.Information, "Information");

            SqlParameter parameter = new SqlParameter();
            parameter.ParameterName = "@transactionId";
            parameter.DbType = System.Data.DbType.Double;
            parameter.Value = UniqueId;
            parms.Add(parameter);

            parameter = new SqlParameter();
            parameter.ParameterName = "@source";
            parameter.DbType = System.Data.DbType.String;
            parameter.Value = ExternalSource;
            parms.Add(parameter);

            try {
                int rowsDeleted = dbQueue.Update(query.ToString(), parms);
                dataDeleted = true;
            } catch {
                dataDeleted = false;
            }

            return dataDeleted;
        }

    }
}
