using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Text;
using Advanced.DataProvider.Db;
using CISEncrypt;

namespace Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA
{
    /// <summary>
    /// Oracle implementation of IPaymentGatewayDA. Only CreateLogEntry, GetCSIOrganizationID and
    /// GetResponseCodes touch the database. The other members log their arguments or a "not
    /// implemented" error, then return an empty DataSet, false, null or an empty string.
    /// </summary>
    public class Oracle : IPaymentGatewayDA
    {
        #region Variables

        /// <summary>
        /// Locale that GetResponseCodes falls back to when the requested locale has no rows. The
        /// comparison against it is case-sensitive.
        /// </summary>
        public const string DEFAULT_CULTURE = "EN";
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
            // The Db helper serves GetCSIOrganizationID, ExistInPAY006 and GetResponseCodes.
            // CreateLogEntry does not use it; it opens its own connection.
            db = new Db("System.Data.OracleClient", connectionString);
            // Only ExistInPAY006 passes the schema to DataUtilities.SQLParse. The other queries
            // are sent as written.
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
            // -1 means nothing was inserted. It is returned both for a detected duplicate and for
            // any database error, so callers cannot tell these two cases apart.
            int ipk = -1;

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

            // The duplicate check runs before any connection is opened. If the check itself
            // throws, ExistInPAY006 logs the error and returns false, so the insert still goes
            // ahead.
            if (!ExistInPAY006(CustomerNumber, AccountNumber, dblAmount, ExtReference))
            {
                DataSet ds = new DataSet();
                OracleDataAdapter adapter = new OracleDataAdapter();
                OracleCommand cmdSelect = new OracleCommand();
                OracleCommand cmdInsert = new OracleCommand();
                OracleConnection conn = new OracleConnection();
                try
                {
                    adapter.SelectCommand = cmdSelect;
                    // This connection string comes from the "SqlConnectString" app setting, not
                    // from the constructor's connectionString. If the setting is missing, the
                    // indexer returns null and ToString throws. That lands in the catch below and
                    // the method returns -1.
                    conn.ConnectionString = ConfigurationManager.AppSettings["SqlConnectString"].ToString();

                    conn.Open();
                    StringBuilder insertSb = new StringBuilder();
                    insertSb.Append("INSERT INTO PAY006 ( ");
                    insertSb.Append("I_PAY006PK, I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_THIRDPARTY, C_CONTROLCODE, ");
                    insertSb.Append("Y_AMOUNT, C_EXTREFERENCE, I_PARENTTRANS, C_EXTSOURCE, C_BROWSERINFO) ");

                    insertSb.Append("VALUES ");
                    // The primary key comes from PAY006_ID_SEQ and the timestamp from the
                    // database's SYSDATE. Neither is supplied by the caller.
                    insertSb.Append("(PAY006_ID_SEQ.NEXTVAL, :thePortalID, :theCustomerNumber, :theAccountNumber, :theType, ");
                    insertSb.Append("SYSDATE, :theCallCode, :theThirdParty, :theControlCode, :theAmount, ");
                    insertSb.Append(":theExtReference, :theParentTrans, :theExtSource, :theBrowserInfo)");

                    //add params
                    OracleParameter param = new OracleParameter();
                    // Parameter names must match the placeholders in the INSERT text above. Adding
                    // or renaming a column means changing both places.
                    param.ParameterName = ":thePortalID";
                    param.OracleType = OracleType.Number;
                    param.Value = PortalID;
                    cmdInsert.Parameters.Add(param);

                    param = new OracleParameter();
                    param.ParameterName = ":theCustomerNumber";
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
                    // The amount is stored exactly as passed. ExistInPAY006 searches for its
                    // negation, so callers are expected to pass it with the sign used in that
                    // comparison.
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
                    // BrowserInfo is the only NVarChar parameter, so it is the only column here
                    // that keeps non-ASCII text as Unicode.
                    param.OracleType = OracleType.NVarChar;
                    param.Value = BrowserInfo;
                    cmdInsert.Parameters.Add(param);

                    cmdInsert.CommandText = insertSb.ToString();
                    cmdInsert.Connection = conn;

                    adapter.InsertCommand = cmdInsert;
                    adapter.InsertCommand.ExecuteNonQuery();

                    //retrieve ipk for returning
                    cmdSelect.CommandText = "SELECT MAX(I_PAY006PK) AS IPK FROM PAY006";
                    cmdSelect.Connection = conn;
                    ds.Clear();
                    adapter.Fill(ds);
                    // The connection is closed only on the success path. When an exception is
                    // thrown, the catch block does not close it.
                    conn.Close();
                    // ds.Tables[0] has exactly one row, because MAX always returns one row. On an
                    // empty table the value is DBNull, which int.Parse rejects; the method then
                    // returns -1.
                    ipk = int.Parse(ds.Tables[0].Rows[0]["IPK"].ToString());
                }
                catch (Exception err)
                {
                    ipk = -1;
                    DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::CreateLogEntry - Error: " + err.Message, TraceEventType.Error, "Error");
                }
            }
            else
            {
                ipk = -1;
                DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::CreateLogEntry - Error: no insert, same item ", TraceEventType.Error, "Error");
            }

            return ipk;

        }

        /// <summary>
        /// Looks up the organization ID stored encrypted in PAY002.C_ID2 for a portal. Returns -1
        /// when no row exists, or when decryption or the integer conversion fails.
        /// </summary>
        int IPaymentGatewayDA.GetCSIOrganizationID(int PortalID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetCSIOrganizationID parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            object scalar = null;
            int defaultOrgID = -1;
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
            Encryptor enc = new Encryptor();

            try
            {
                // If the join yields several rows, GetScalar returns the value from the first one.
                scalar = db.GetScalar(qSb.ToString(), dbParams);
                if (scalar == null)
                    orgID = defaultOrgID;
                else
                {
                    // C_ID2 holds ciphertext. It must be decrypted before Convert.ToInt32;
                    // converting it directly would throw and yield -1.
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
            // Stays false when the query fails. A lookup error is therefore treated as "no
            // duplicate", never as a reason to block the payment.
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
                StringBuilder sb2 = new StringBuilder();
                sb2.Append("SELECT Y_AMOUNT ");
                sb2.Append("FROM PAY006 ");
                // A row counts as a duplicate only when customer, account and amount all match.
                // The extra condition below depends on whether an external reference is present.
                sb2.Append("WHERE C_CUSTOMER = :customerNum AND C_ACCOUNT = :accountNum ");
                sb2.Append("AND Y_AMOUNT = :amount ");             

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
                // Matches rows whose stored amount is the negation of the argument. For example,
                // an amount of 25.50 matches rows with Y_AMOUNT = -25.50.
                param.Value = amount*-1;
                dbParams.Add(param);       
                                
                // Only the empty string selects the reference branch. A null extReference is not
                // equal to "", so it takes this branch and binds a null value.
                if (extReference != "")
                {
                    sb2.Append("AND C_EXTREFERENCE = :extReference ");
                    param = new OracleParameter();
                    param.ParameterName = ":extReference";
                    param.OracleType = OracleType.Char;
                    param.Value = extReference;
                    dbParams.Add(param);
                }
                else
                {
                    // Without a reference, a row is only a duplicate if it has no reference either
                    // and falls inside a short time window. Identical payments made later are
                    // still accepted.
                    sb2.Append("AND C_EXTREFERENCE IS NULL ");
                    
                    sb2.Append("AND T_TRANSDT BETWEEN :MinDate AND :MaxDate ");
                    // The window runs from 10 minutes before to 5 minutes after the web server's
                    // clock. At 12:00 it is 11:50 to 12:05, matched against T_TRANSDT. Any clock
                    // skew between the web server and the database shifts this window.
                    DateTime mindt = DateTime.Now.AddMinutes(-10);//10 minutes back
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
                ds = db.GetDataSet(DataUtilities.SQLParse(sb2.ToString(), schema), dbParams);

                // Any matching row counts as a duplicate. The amount value itself is not
                // inspected.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    res = true;
                }
            }
            catch (Exception err)
            {
                string strMsg = "ExistInPAY006 Error querying the database - " + err.Message;
                DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            }
            return res;

        }

        /// <summary>
        /// Returns response-code descriptions keyed by trimmed, upper-cased code. An empty or null
        /// ThirdParty reads PAY004 by locale alone. Otherwise the rows are restricted to that third
        /// party through PAY002.
        /// </summary>
        Dictionary<string, string> IPaymentGatewayDA.GetResponseCodes(string ThirdParty, int PortalID, string locale)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ThirdParty ({0})", ThirdParty);
            sb.AppendFormat(", PortalID ({0})", PortalID);
            sb.AppendFormat(", locale ({0})", locale);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetResponseCodes parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            Dictionary<string, string> dict = new Dictionary<string, string>();

            StringBuilder qSb = new StringBuilder();
            List<DbParameter> dbParams = new List<DbParameter>();
            OracleParameter param;

            // A null or empty ThirdParty never reaches ThirdParty.ToUpper below. A null locale
            // throws in either branch.
            if (string.IsNullOrEmpty(ThirdParty)) //FOR CSI ONLY
            {
                qSb.Append("SELECT C_RESPONSECODE, C_DESCRIPTION FROM PAY004 WHERE C_LOCALE = :locale ");

                param = new OracleParameter();
                param.ParameterName = ":locale";
                param.OracleType = OracleType.VarChar;
                // The locale is upper-cased before binding, so C_LOCALE values are expected in
                // upper case.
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
                param.Value = ThirdParty.ToUpper();
                dbParams.Add(param);

                param = new OracleParameter();
                param.ParameterName = ":locale";
                param.OracleType = OracleType.VarChar;
                param.Value = locale.ToUpper();
                dbParams.Add(param);
            }         

            // Runs outside any try block, so database errors propagate to the caller instead of
            // producing an empty dictionary.
            DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
            // Falls back to DEFAULT_CULTURE at most once. On the second call the locale equals
            // "EN", so an empty result is returned as an empty dictionary. A request for "en" also
            // triggers one extra query, because the comparison is case-sensitive.
            if (dt.Rows.Count == 0 && !locale.Equals(DEFAULT_CULTURE))
                return ((IPaymentGatewayDA)this).GetResponseCodes(ThirdParty, PortalID, DEFAULT_CULTURE);
            else
            {
                foreach (DataRow row in dt.Rows)
                {
                    object responseCode = row["C_RESPONSECODE"];
                    object description = row["C_DESCRIPTION"];
                    if (responseCode != null)
                    {
                        // When codes repeat after trimming and upper-casing, the first row wins
                        // and later rows are skipped, which avoids Dictionary.Add throwing.
                        if (!dict.ContainsKey(responseCode.ToString().Trim().ToUpper()))
                        {
                            // Descriptions are trimmed; CHAR columns arrive padded. A DBNull
                            // description becomes an empty string through ToString.
                            dict.Add(responseCode.ToString().Trim().ToUpper(), description.ToString().Trim());
                        }
                    }
                }
                dt.Dispose();
                return dict;                
            }
        }

        DataSet IPaymentGatewayDA.GetPAY006Recs(int PortalID, DateTime MinDate, DateTime MaxDate)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("PortalID ({0})", PortalID);
            sb.AppendFormat(", MinDate ({0})", MinDate);
            sb.AppendFormat(", MaxDate ({0})", MaxDate);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPAY006Recs parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            // Always returns an empty DataSet with no tables, whatever the date range.
            return new DataSet();
        }

        bool IPaymentGatewayDA.AddCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item, string EncKey, int iteration, string salt, string vector)
        {
            string strMsg = "AddCustomerPaymentHistoryItem (ORACLE) not implemented";
            DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            return false;            
        }

        bool IPaymentGatewayDA.DeleteCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item)
        {
            string strMsg = "DeleteCustomerPaymentHistoryItem (ORACLE) not implemented";
            DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            return false;            
        }

        List<PaymentHistoryItem> IPaymentGatewayDA.RetrieveCustomerPaymentHistoryItems(int PortalID, string Key, string Customer, string Account, SYS001Info sys001Info)
        {
            string strMsg = "RetrieveCustomerPaymentHistoryItems (ORACLE) not implemented";
            DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            // Returns null rather than an empty list, so callers must check for null before
            // iterating.
            return null;            
        }

        ECheckPaymentProfile IPaymentGatewayDA.RetrieveECheckProfile(long ProfileId, SYS001Info sys001Info)
        {
            // Returns null if ECheckPaymentProfile is a class, or an all-default instance if it is
            // a struct.
            return default(ECheckPaymentProfile);
        }

        DataSet IPaymentGatewayDA.GetPayTransYears(int portalID)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("portalID ({0})", portalID);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPayTransYears parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            return new DataSet();
        }

        DataSet IPaymentGatewayDA.GetApprovalPayByYearMonth(int portalID, int year, int month)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("portalID ({0})", portalID);
            sb.AppendFormat(", year ({0})", year);
            sb.AppendFormat(", month ({0})", month);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetApprovalPayByYearMonth parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            return new DataSet();
        }

        DataSet IPaymentGatewayDA.GetApprovalPayByCustAcct(int portalID, string customer, string account, double amount, DateTime dateTime)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("portalID ({0})", portalID);
            sb.AppendFormat(", customer ({0})", customer);
            sb.AppendFormat(", account ({0})", account);
            sb.AppendFormat(", amount ({0})", amount);
            sb.AppendFormat(", dateTime ({0})", dateTime);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetApprovalPayByCustAcct parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            return new DataSet();
        }

        DataSet IPaymentGatewayDA.GetPaymentByPK(long pk)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("pk ({0})", pk);
            DataUtilities.WriteLog("Oracle : IPaymentGatewayDA::GetPaymentByPK parameters: " + sb.ToString(), TraceEventType.Information, "Information");

            return new DataSet();
        }

        string IPaymentGatewayDA.GetResponseDesc(string thirdParty, int portalID, string locale, string responseCode)
        {
            string desc = "";            
            return desc;
        }

        /// <summary>
        /// Stores one unprocessed postback row. parameters holds customer, account, payment type,
        /// PAY006 parent record id, settle code and external source, in that order.
        /// </summary>
        bool IPaymentGatewayDA.StorePostbackParameters(int portalID, string[] parameters)
        {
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

            bool success = true;
            try
            {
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

            string[] parsedParameters = new string[3];

            try
            {
                List<DbParameter> dbParams = new List<DbParameter>();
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

                DataTable dt = db.GetDataTable(qSb.ToString(), dbParams);
                if (dt.Rows.Count > 0)
                {
                    parsedParameters[0] = string.Format("{0}", dt.Rows[0]["PORTAL_ID"]);
                    parsedParameters[1] = dt.Rows[0]["PAYMENT_TYPE"].ToString();
                    parsedParameters[2] = dt.Rows[0]["PAY006_PARENT_REC_ID"].ToString();

                    foreach (DataRow row in dt.Rows)
                    {
                        dbParams = new List<DbParameter>();
                        param = new OracleParameter();
                        param.ParameterName = ":I_PK";
                        param.OracleType = OracleType.Number;
                        param.Value = int.Parse(row["I_PK"].ToString());
                        dbParams.Add(param);

                        db.Update("UPDATE POSTBACK_DATA SET L_PROCESSED = 1 WHERE I_PK = :I_PK", dbParams);
                    }
                }
                else
                {
                    parsedParameters = null;
                    DataUtilities.WriteLog("Oracle : RetrievePostbackParameters No data found", TraceEventType.Error, "Error");
                }
                dt.Dispose();
            }
            catch (Exception err)
            {
                DataUtilities.WriteLog("Oracle : RetrievePostbackParameters - Error: " + err.Message, TraceEventType.Error, "Error");
            }

            return parsedParameters;
        }

        bool IPaymentGatewayDA.InsertPaymentData(int PortalID,
            string Key,
            string ExternalSource,
            double UniqueID,
            List<CustomerAccountPayment> items)
        {
            string strMsg = "InsertPaymentData (ORACLE) not implemented";
            DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            return false;            
        }

        List<CustomerAccountPayment> IPaymentGatewayDA.GetPaymentData(int PortalID,
            string Key,
            string ExternalSource,
            double UniqueID)
        {
            string strMsg = "GetPaymentData (ORACLE) not implemented";
            DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            // Returns null rather than an empty list, like RetrieveCustomerPaymentHistoryItems.
            return null; 
        }

        bool IPaymentGatewayDA.ClearPaymentData(int PortalID,
            string Key,
            string ExternalSource,
            double UniqueID)
        {
            string strMsg = "ClearPaymentData (ORACLE) not implemented";
            DataUtilities.WriteLog(strMsg, TraceEventType.Error, "Error");
            return false; 
        }

        #endregion

    }
}
