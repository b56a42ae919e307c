/*
 * Writes payment-gateway payments into an external application's SQL Server integration table
 * UTL045, with ACH bank details in UTL145, and serves lookups of recent payments, batch totals,
 * counters, fees, transaction codes and encryption settings. The PaymentGatewayDA, ExternalSource
 * and ParameterId properties feed the version 3 and 4 insert paths. Those paths read staged
 * splits, spread the gateway amount over them, insert each split with retries and a read-back
 * check, then clear the staged rows. The version from DataUtilities.GetExternalConnectionInfo
 * picks tables and columns, and ExistInUTL045 guards most inserts against duplicates. Amounts are
 * stored negated, and query texts with CISDATA! prefixes pass through DataUtilities.SQLParse with
 * the constructor's schema.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA;
using System.Net.Mail;
using System.Configuration;

namespace Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA
{
    /// <summary>
    /// Implements IExternalAppDA with explicit interface members, so the public operations are
    /// reachable only through an IExternalAppDA reference. The private helpers below are shared by
    /// several of those operations.
    /// </summary>
    public class SQLServer : IExternalAppDA
    {
        /// <summary>
        /// Staged-payment source read by InsertUTL045_v3 and _v4. While it is null, those paths
        /// skip GetPaymentData and insert a single row built from the call's own customer, account
        /// and amount.
        /// </summary>
        private IPaymentGatewayDA _paymentGatewayDA = null;
        /// <summary>
        /// Key for the staged rows, passed to GetPaymentData and ClearPaymentData. The clearing
        /// step after the v3 and v4 inserts runs only when this is above zero.
        /// </summary>
        private double _parameterId = 0;
        /// <summary>
        /// External source name passed to the staging calls. It must be non-null, together with
        /// _paymentGatewayDA, or the staged rows are not read.
        /// </summary>
        private string _externalSource = null;

        /// <summary>
        /// Wrapper for the connection string given to the constructor, used by the insert, query
        /// and stored-procedure helpers here. The spGetCounter calls in InsertUTL045_v3_2 and
        /// InsertUTL045_V3_NoPayAuthorizer, and the PaymentAction procedure, run instead on
        /// separate connections opened from the portal's ExternalConnectionInfo.ConnectionString.
        /// </summary>
        private Advanced.DataProvider.Db.Db db = null;
        /// <summary>
        /// Handed to DataUtilities.SQLParse with each query text that carries CISDATA! table
        /// prefixes. UpdateUTL045 sends its text without that step.
        /// </summary>
        private string schema = "";

        /// <summary>
        /// Builds the data wrapper for the SQL Server provider. The three staging properties start
        /// empty and must be assigned separately through the interface before an insert can use
        /// staged rows.
        /// </summary>
        public SQLServer(string connectionString, string schema)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("connectionString ({0})", DataUtilities.Abbreviate(connectionString))
                .AppendFormat(", schema ({0})", DataUtilities.Abbreviate(schema));

            // The provider invariant name "System.Data.SqlClient" selects the ADO.NET provider
            // behind every db call in this class.
            db = new Advanced.DataProvider.Db.Db("System.Data.SqlClient", connectionString);
            this.schema = schema;
        }

        /// <summary>
        /// Collaborator that supplies and clears staged payment splits for the v3 and v4 insert
        /// paths.
        /// </summary>
        IPaymentGatewayDA IExternalAppDA.PaymentGatewayDA
        {
            get
            {
                return _paymentGatewayDA;
            }
            set
            {
                _paymentGatewayDA = value;
            }
        }

        /// <summary>
        /// Identifier of the staged split set. Zero or less leaves the staged rows uncleared after
        /// an insert.
        /// </summary>
        double IExternalAppDA.ParameterId
        {
            get
            {
                return _parameterId;
            }
            set
            {
                _parameterId = value;
            }
        }

        /// <summary>
        /// Source name used when reading and clearing staged rows. A null value means the staged
        /// rows are not read at all.
        /// </summary>
        string IExternalAppDA.ExternalSource
        {
            get
            {
                return _externalSource;
            }
            set
            {
                _externalSource = value;
            }
        }

        /// <summary>
        /// Entry point for posting one gateway payment. It logs the arguments, with Key abbreviated
        /// and Token left out, and skips the work when ExistInUTL045 already finds the same
        /// payment; otherwise it dispatches on AppVersion. Returns an empty string on success or on
        /// a duplicate, the exception message when any step throws, and a descriptive text for an
        /// unknown version.
        /// </summary>
        string IExternalAppDA.InsertUTL045(int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("PortalID ({0})", PortalID)
                .AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key))
                .AppendFormat(", CustomerNumber ({0})", CustomerNumber)
                .AppendFormat(", AccountNumber ({0})", AccountNumber)
                .AppendFormat(", TransCode ({0})", TransCode)
                .AppendFormat(", Amount ({0})", Amount)
                .AppendFormat(", ExtReference ({0})", ExtReference)
                .AppendFormat(", ExtSource ({0})", ExtSource)
                .AppendFormat(", PaymentGatwayID ({0})", PaymentGatwayID)
                .AppendFormat(", PaymentDate ({0})", PaymentDate);

            // Information-level trace written before any database access, so failed calls still
            // show their arguments.
            DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            // Stays empty on every path except a caught exception, so callers treat an empty
            // result as success.
            string sResult = string.Empty;
            try
            {
                // The reference is normalized by DataUtilities.StoredExtReference before matching,
                // so the check compares against the stored form. The private ExistInUTL045
                // rethrows query errors, and the catch below turns them into the returned message.
                if (ExistInUTL045(CustomerNumber, AccountNumber, TransCode, Amount, DataUtilities.StoredExtReference(ExtReference, ExtSource)) == false)
                {
                    // Connection details for the portal. Its AppVersion string chooses the table
                    // layout and insert routine.
                    var extInfo = DataUtilities.GetExternalConnectionInfo(PortalID);
                    // Versions are compared as exact strings, so "3" matches but "3.0" or " 3"
                    // falls to the default branch.
                    switch (extInfo.AppVersion)
                    {
                        case "2":
                            // Version 2 has no token column, so Token is not passed on.
                            this.InsertUTL045_v2(extInfo, PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount, ExtReference, ExtSource, PaymentGatwayID, PaymentDate);
                            break;
                        case "3":
                            // Version 3 splits the amount over staged rows and draws I_UTL045PK
                            // from spGetCounter for every insert attempt.
                            this.InsertUTL045_v3(extInfo, PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatwayID, PaymentDate);
                            break;
                        case "4":
                            // Version 4 splits like version 3 but leaves I_UTL045PK out of the
                            // insert.
                            this.InsertUTL045_v4(extInfo, PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatwayID, PaymentDate);
                            break;
                        default:
                            // Returns without inserting. This message bypasses the catch, so no
                            // error-level log is written for it.
                            return string.Format("Invalid AppVersion number: {0}", extInfo.AppVersion);
                    }
                }
                else
                {
                    // A matching row already exists, so nothing is written and an empty string is
                    // returned, the same as for a success.
                    DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045: Same item found. No insert. ", TraceEventType.Information, "Information");
                }
            }
            catch (System.Exception exc)
            {
                // The v3 and v4 paths rethrow after their own logging and alerts, so their
                // failures also end up here as the returned text.
                sResult = exc.Message;
                DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045 - Error: " + exc.Message, TraceEventType.Error, "Error");
            }

            return sResult;
        }

        /// <summary>
        /// Version 2 insert: takes the primary key from the Legacy counter "UTL045_PK" under the
        /// configured application path. It writes one row for the full amount, with no token or
        /// gateway id columns. Exceptions are not caught here and reach InsertUTL045.
        /// </summary>
        private void InsertUTL045_v2(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference, string ExtSource, int PaymentGatwayID, DateTime PaymentDate)
        {
            StringBuilder query = new StringBuilder();
            int PK = 0;
            string sFieldList = string.Empty;
            string sValueList = string.Empty;

            Advanced.DataLibrary.Legacy legacy;

            // The counter is read through the Legacy library with its home directory set to the
            // portal's AppPath, not through spGetCounter as in the later versions.
            legacy = new Advanced.DataLibrary.Legacy();
            legacy.mHomeDirectory = CISConfig.AppPath;
            PK = legacy.GetCounter("UTL045_PK");
            // Released as soon as the key is obtained; nothing later in the method uses it.
            legacy = null;

            // The version 2 column names are C_TRANCODE and N_AMOUNT, whereas the later layouts
            // use C_TRANSCODE and Y_AMOUNT.
            sFieldList = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANCODE, N_AMOUNT, C_EXTREFERENCE, C_EXTSOURCE, I_UTL045PK) ";
            sValueList = " (@L_PROCESSED, @T_TRANSDT, @T_DATETIME, @C_CUSTOMER, @C_ACCOUNT, @C_TRANCODE, @N_AMOUNT, @C_EXTREFERENCE, @C_EXTSOURCE, @I_UTL045PK) ";
            string extRef = ""; // PBI 9993

            // For the "CSI" source the reference is reparsed as an integer, so "000123" is stored
            // as "123". A non-numeric reference throws FormatException and aborts the insert.
            // ExtSource is trimmed only for this comparison and is stored unchanged.
            if (ExtSource.Trim() == "CSI")
            {
                extRef = int.Parse(ExtReference).ToString();
            }
            else
            {
                extRef = ExtReference;
            }

            // The CISDATA! prefix is resolved by DataUtilities.SQLParse with the schema before
            // execution.
            query.Append("INSERT INTO CISDATA!UTL045 ");
            query.Append(sFieldList);
            query.Append(" VALUES ");
            query.Append(sValueList);

            List<DbParameter> parameters = new List<DbParameter>();
            SqlParameter param = null;

            param = new SqlParameter();
            param.ParameterName = "@L_PROCESSED";
            param.DbType = System.Data.DbType.Boolean;
            // New rows start with L_PROCESSED false. UpdateUTL045 is the call in this class that
            // later changes it.
            param.Value = false;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@T_TRANSDT";
            param.DbType = System.Data.DbType.DateTime;
            // T_TRANSDT and T_DATETIME both receive the payment date, not the time of insertion.
            param.Value = PaymentDate;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@T_DATETIME";
            param.DbType = System.Data.DbType.DateTime;
            param.Value = PaymentDate;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_CUSTOMER";
            param.DbType = System.Data.DbType.String;
            param.Value = CustomerNumber;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_ACCOUNT";
            param.DbType = System.Data.DbType.String;
            param.Value = AccountNumber;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_TRANCODE";
            param.DbType = System.Data.DbType.String;
            param.Value = TransCode;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@N_AMOUNT";
            param.DbType = System.Data.DbType.Double;
            // Stored negated: a 50.00 payment becomes -50.00. ExistInUTL045 negates its amount the
            // same way so it can find the row.
            param.Value = Amount * -1;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_EXTREFERENCE";
            param.DbType = System.Data.DbType.String;
            param.Value = extRef;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_EXTSOURCE";
            param.DbType = System.Data.DbType.String;
            param.Value = ExtSource;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@I_UTL045PK";
            param.DbType = System.Data.DbType.Int32;
            // Int32 key taken from the Legacy counter.
            param.Value = PK;
            parameters.Add(param);

            // Executed once, with no retry or read-back check, unlike versions 3 and 4.
            db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);
        }

        /// <summary>
        /// Version 3 insert: reads staged splits and spreads Amount over them. For each split with
        /// a positive amount, it tries up to the configured number of times to insert a row with a
        /// fresh spGetCounter key, checking after each try that the row can be read back. An
        /// optional PaymentAction follows a successful insert, alert emails go out only when the
        /// isSendEmail setting is TRUE, and any error reaching the outer catch is logged, alerted
        /// and rethrown.
        /// </summary>
        private void InsertUTL045_v3(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate)
        {
            #region Variables and parameters

            // Jira 8413: send an email if process to insert in UTL045 fail
            bool isSendEmail = false;
            // Read once per call. A missing key, or any value other than a case-insensitive
            // "TRUE", keeps alerts off for the whole call.
            if (ConfigurationManager.AppSettings["isSendEmail"] != null && ConfigurationManager.AppSettings["isSendEmail"].ToUpper() == "TRUE") isSendEmail = true;
            #endregion
            // Covers everything, including the retry loop, so the exception from a final failed
            // attempt is logged here before being rethrown.
            try
            {
                #region Get PaymentData from CUSTOMERACCOUNTAMOUNT 

                // Number of attempts to insert each payment into the integration table (UTL045)
                int NumberOfAttemptsToUTL045 = 2;

                // The number of attempts can be changed in the configuration
                if (ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"] != null)
                    NumberOfAttemptsToUTL045 = Convert.ToInt32(ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"].ToString());


                // Starts empty. It stays empty when the staging collaborator or the source name is
                // missing, which leads to the single-row fallback below.
                List<CustomerAccountPayment> lstPaymentData = new List<CustomerAccountPayment>();

                // Get total payment data from the CUSTOMERACCOUNTAMOUNT table
                // PBI 13768 Check if there are payments in the CUSTOMERACCOUNTAMOUNT table
                try
                {
                    // Both the collaborator and the source name must be set; otherwise no staged
                    // rows are read and the method behaves as a plain single-payment insert.
                    if (this._paymentGatewayDA != null && this._externalSource != null)
                        lstPaymentData = this._paymentGatewayDA.GetPaymentData(PortalID, Key, this._externalSource, this._parameterId);

                    //There is no item in CUSTOMERACCOUNTAMOUNT
                    if (lstPaymentData.Count == 0)
                    {
                        // Fallback split carrying the call's own customer, account and full
                        // amount, so the loop below has an item to post when staging returned
                        // nothing.
                        var tempCusAccAmt = new CustomerAccountPayment();
                        tempCusAccAmt.Account = AccountNumber;
                        tempCusAccAmt.Customer = CustomerNumber;
                        tempCusAccAmt.Amount = Amount;
                        lstPaymentData.Add(tempCusAccAmt);
                    }
                }
                catch (Exception exception)
                {
                    //Fail to get data from the CUSTOMERACCOUNTAMOUNT table
                    string message = "ExternalAppDASQL::InsertUTL045_v3:Failed retrieving data from CUSTOMERACCOUNTAMOUNT table. Exception -" + exception.ToString();
                    // A failed staging read is logged, and alerted when enabled, but not rethrown,
                    // so the method continues with whatever the list holds.
                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");

                    // Jira 8413: send an email if process to insert in UTL045 fail
                    if (isSendEmail) SendAlertEmail(message);
                }

                // calculate the sum of the payment amount
                double totalPaymentAmount = 0.0;
                // Sum of all split amounts, compared with the gateway Amount below to decide how
                // to adjust the splits.
                foreach (CustomerAccountPayment data in lstPaymentData)
                {
                    totalPaymentAmount += data.Amount;
                }
                // Only the total is rounded, to two decimals, so floating-point noise such as
                // 99.99999999 does not make otherwise equal totals differ; Amount itself is not
                // rounded.
                totalPaymentAmount = Math.Round(totalPaymentAmount, 2);

                //there is more payment amount in the CUSTOMERACCOUNTSMOUNT
                bool IsMore = false;
                //there is less payment amount in the CUSTOMERACCOUNTSMOUNT
                bool isLess = false;
                // At most one of the two flags is set, and neither when the totals match after
                // rounding. Example: Amount 100 with splits 30 and 50 gives a total of 80,
                // diffPaymentAmount 20 and IsMore. Splits 60 and 70 give a total of 130 and
                // isLess.
                double diffPaymentAmount = 0.0;
                if (totalPaymentAmount < Amount)
                {
                    diffPaymentAmount = Amount - totalPaymentAmount;
                    IsMore = true;
                }
                // A total above the gateway amount gets no difference value; instead, the loop
                // counts Amount down through the splits.
                if (totalPaymentAmount > Amount)
                    isLess = true;

                // Add extra amount into the first item 
                bool extraAmountAdd = true;

                // Get Amount 
                double newAmount = Amount;

                #endregion

                // Loop payment data array
                foreach (CustomerAccountPayment payData in lstPaymentData)
                {
                    #region Calculate new amount depending on the difference and the extra amount to add

                    //There is more amount
                    double sumAmount = payData.Amount;
                    // Only the first split receives the shortfall, because extraAmountAdd is
                    // cleared after the first pass. With splits 30 and 50 against an Amount of
                    // 100, the inserts are 50 and 50.
                    if (IsMore && extraAmountAdd)
                        sumAmount = sumAmount + diffPaymentAmount;
                    // There is less amount
                    if (isLess)
                    {
                        // newAmount is the part of Amount not yet assigned to a split. Once it
                        // reaches zero, every later split is set to zero and then skipped by the
                        // sumAmount > 0 test.
                        if (newAmount == 0)
                            sumAmount = 0;
                        else
                        {
                            // Subtracts this split from the remainder. Trace for Amount 100 with
                            // splits 60 and 70: the first split leaves 40 and is inserted whole at
                            // 60.
                            if (newAmount > 0)
                                newAmount -= sumAmount;

                            // An overshoot trims this split to what remained. For the second
                            // split, 40 - 70 = -30, so sumAmount becomes 70 - 30 = 40 and
                            // newAmount becomes 0, making the inserts 60 and 40, which add up to
                            // 100.
                            if (newAmount < 0)
                            {
                                // Cal = sumAmount + newAmount
                                sumAmount = sumAmount + newAmount;
                                // Now the new amount become 0
                                newAmount = 0;
                            }
                        }
                    }

                    // Cleared after the first split, whether or not a difference was added.
                    extraAmountAdd = false;

                    #endregion

                    // Attempts loop
                    for (int i = 0; i < NumberOfAttemptsToUTL045; i++)
                    {
                        // Splits of zero or less are never inserted. The attempts loop still runs
                        // its full count of iterations, doing nothing.
                        if (sumAmount > 0)
                        {
                            // Get the external reference
                            string extRef = ExtReference;

                            #region Make query to insert into the integration table (UTL045)

                            // Try to insert payment into the UTL045 integration table
                            try
                            {
                                #region Initialization

                                StringBuilder query = new StringBuilder();

                                String sFieldList = "";
                                String sValueList = "";
                                List<DbParameter> parameters;
                                #endregion

                                //Request next number to be used for the inserts
                                #region Get SPGetCounter to get UTL045PK from the CISCounter

                                parameters = new List<DbParameter>();
                                SqlParameter param = null;

                                param = new SqlParameter();
                                param.ParameterName = "@counter_code";
                                param.DbType = System.Data.DbType.String;
                                param.Direction = System.Data.ParameterDirection.Input;
                                param.Size = 9;
                                // Counter code for the UTL045 key; its nine characters fit Size 9.
                                param.Value = "UTL045_PK";
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@counter_value";
                                param.DbType = System.Data.DbType.Decimal;
                                // Output parameter that spGetCounter fills with the next key.
                                // Precision 15 allows up to 15 digits.
                                param.Direction = System.Data.ParameterDirection.Output;
                                param.Size = 9;
                                param.Precision = 15;
                                param.Value = 0;
                                parameters.Add(param);

                                try
                                {
                                    // Runs on the db wrapper's connection, once per attempt, so
                                    // each retry uses a new key.
                                    db.ExecuteStoredProcedure("spGetCounter", parameters);
                                }
                                catch (Exception exception)
                                {
                                    // A counter failure is logged, and alerted when enabled, but
                                    // not rethrown here. The key read below then takes whatever
                                    // value the output parameter holds.
                                    string message = "ExternalAppDASQL::InsertUTL045_v3:Failed Executing spGetCounter stored procedure in PaymentQue database. Exception -" + exception.ToString();
                                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");

                                    // Jira 8413: send an email if process to insert in UTL045 fail
                                    if (isSendEmail) SendAlertEmail(message);
                                }


                                // param still refers to the @counter_value output parameter, the
                                // last one assigned above, so this reads the key produced by
                                // spGetCounter.
                                decimal PK = (decimal)param.Value;

                                #endregion

                                #region Build the query to insert data into the UTL045 integration table. (difference between EPAY or CSI)

                                // The version 3 layout adds M_TOKEN and I_PAYMENTGATEWAYID to the
                                // version 2 columns, under the names C_TRANSCODE and Y_AMOUNT.
                                sFieldList = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, M_TOKEN, C_EXTSOURCE, I_UTL045PK, I_PAYMENTGATEWAYID)";
                                sValueList = " (@L_PROCESSED, @T_TRANSDT, @T_DATETIME, @C_CUSTOMER, @C_ACCOUNT, @C_TRANSCODE, @Y_AMOUNT, @C_EXTREFERENCE, @M_TOKEN, @C_EXTSOURCE, @I_UTL045PK, @I_PAYMENTGATEWAYID) ";

                                // PBI 9993
                                if (ExtSource.Trim() == "CSI")
                                {
                                    // Same "CSI" normalization as version 2. extRef is reset to
                                    // ExtReference at the top of each attempt, so the parse runs
                                    // again on every try, and a FormatException is caught
                                    // separately for each attempt.
                                    extRef = int.Parse(ExtReference).ToString();
                                }


                                query.Append("INSERT INTO CISDATA!UTL045 ");
                                query.Append(sFieldList);
                                query.Append(" VALUES ");
                                query.Append(sValueList);

                                // A new list, so the counter parameters are not sent with the
                                // insert.
                                parameters = new List<DbParameter>();
                                param = null;

                                param = new SqlParameter();
                                param.ParameterName = "@L_PROCESSED";
                                param.DbType = System.Data.DbType.Boolean;
                                param.Value = false;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@T_TRANSDT";
                                param.DbType = System.Data.DbType.DateTime;
                                param.Value = PaymentDate;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@T_DATETIME";
                                param.DbType = System.Data.DbType.DateTime;
                                param.Value = PaymentDate;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_CUSTOMER";
                                param.DbType = System.Data.DbType.String;
                                // Customer and account come from the split, not from the call's
                                // arguments, so one gateway payment can post against several
                                // accounts.
                                param.Value = payData.Customer;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_ACCOUNT";
                                param.DbType = System.Data.DbType.String;
                                param.Value = payData.Account;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_TRANSCODE";
                                param.DbType = System.Data.DbType.String;
                                param.Value = TransCode;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@Y_AMOUNT";
                                param.DbType = System.Data.DbType.Double;
                                // Negated split amount, which matches the sign ExistInUTL045
                                // searches for.
                                param.Value = sumAmount * -1;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_EXTREFERENCE";
                                param.DbType = System.Data.DbType.String;
                                param.Value = extRef;
                                parameters.Add(param);

                                // PBI 13768: If there is no StoredID then added it into payment gateway table
                                param = new SqlParameter();
                                param.ParameterName = "@M_TOKEN";
                                param.DbType = System.Data.DbType.String;
                                param.Value = Token;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_EXTSOURCE";
                                param.DbType = System.Data.DbType.String;
                                param.Value = ExtSource;
                                parameters.Add(param);

                                // PBI 13768: added into the integration table
                                param = new SqlParameter();
                                param.ParameterName = "@I_UTL045PK";
                                param.DbType = System.Data.DbType.Decimal;
                                // Decimal key from spGetCounter; a different key is drawn on each
                                // attempt.
                                param.Value = PK;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@I_PAYMENTGATEWAYID";
                                param.DbType = System.Data.DbType.Int32;
                                param.Value = PaymentGatwayID;
                                parameters.Add(param);

                                // Add payment into UTL045
                                bool isAddedIntoUTL045 = false;
                                // Tracks only this insert. PaymentAction below depends on this
                                // flag.
                                try
                                {
                                    // Exceptions from the insert wrapper are caught locally, so
                                    // the read-back check still runs.
                                    db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);
                                    isAddedIntoUTL045 = true;
                                }
                                catch (Exception exception)
                                {
                                    string message = "ExternalAppDASQL::InsertUTL045_v3:Failed inserting record into UTL045. (Inside the attempts loop) Exception -" + exception.ToString();
                                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                                    // The flag stays false and PaymentAction is skipped. Whether
                                    // to retry is decided by the read-back check, not by this
                                    // flag.
                                    isAddedIntoUTL045 = false;

                                    // Jira 8413: send an email if process to insert in UTL045 fail
                                    if (isSendEmail) SendAlertEmail(message);
                                }
                                finally
                                {
                                }

                                // PBI 9113 Run AdvPaymentAction Once the payment has been added in the integration table.
                                if (isAddedIntoUTL045)
                                {
                                    // PaymentAction runs only after a successful insert and only
                                    // when isPaymentAction is a case-insensitive TRUE. It receives
                                    // the split's customer, account and positive amount. Its own
                                    // procedure errors are logged inside it and not thrown.
                                    if (ConfigurationManager.AppSettings["isPaymentAction"] != null && ConfigurationManager.AppSettings["isPaymentAction"].ToUpper() == "TRUE")
                                        this.PaymentAction(PortalID, Key, payData.Customer, payData.Account, TransCode, sumAmount);
                                }


                                #endregion
                            }
                            catch (Exception exception)
                            {
                                // Catches errors while building the row, such as a non-numeric
                                // "CSI" reference. The attempt then goes on to the read-back
                                // check.
                                string message = "ExternalAppDA::InsertUTL045_v3: Failed converting data to proper type:DataType Exception (Inside the attempts loop) Exception -" + exception.ToString();
                                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");

                                // Jira 8413: send an email if process to insert in UTL045 fail
                                if (isSendEmail) SendAlertEmail(message);
                            }
                            finally
                            {
                            }

                            // test if our integration insertion works fine.
                            bool haveBeenSuccessfullyInserted = ExistInUTL045(payData.Customer, payData.Account, TransCode, sumAmount, extRef);
                            // The read-back check with the split's values decides success: a found
                            // row breaks out of the attempts loop, and a missing one is logged and
                            // retried. Because the private ExistInUTL045 rethrows query errors, a
                            // failing check leaves the loop at once for the outer catch.
                            if (!haveBeenSuccessfullyInserted)
                            {
                                StringBuilder sbParameters = new StringBuilder()
                                        .AppendFormat("Customer ({0})", payData.Customer)
                                        .AppendFormat(", Account ({0})", payData.Account)
                                        .AppendFormat(", TransCode ({0})", TransCode)
                                        .AppendFormat(", Amount ({0})", sumAmount)
                                        .AppendFormat(", ExtReference ({0})", extRef);
                                // The attempt number is one-based, so the first failure logs
                                // "Tried: 1".
                                DataUtilities.WriteLog("ExternalAppDASQL::Failed inserting record into UTL045. Parameters: " + sbParameters.ToString() + " (Tried: " + (i + 1) + ")", TraceEventType.Error, "Error");
                                // Used as the alert body and, on the last attempt, as the thrown
                                // exception's message, which InsertUTL045 returns to its caller.
                                string message = "Failed inserting record into UTL045. Parameters: " + sbParameters.ToString() + " (Tried: " + (i + 1) + ")";

                                // The last attempt failed too: the payment is not posted, and the outer catch reports it
                                if (i + 1 == NumberOfAttemptsToUTL045) throw new Exception(message);

                                // Jira 8413: send an email if process to insert in UTL045 fail
                                if (isSendEmail) SendAlertEmail(message);

                            }
                            else
                                break;
                            #endregion
                        }
                    }
                }

                // PBI 13768
                // Once we have completed reading the CUSTOMERACCOUNTAMOUNT table we will clear it.
                #region clear data from the CUSTOMERACCOUNTAMOUNT
                if (this._parameterId > 0)
                    this._paymentGatewayDA.ClearPaymentData(PortalID, Key, this._externalSource, this._parameterId);
                #endregion
            }
            catch (Exception exception)
            {
                // Reached by the final-attempt exception, by a non-numeric attempts setting and by
                // a failing ClearPaymentData. When an insert failure lands here, the clearing step
                // was skipped, so the staged rows remain.
                string message = "ExternalAppDASQL::InsertUTL045_v3 Exception -" + exception.ToString();
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");

                // Jira 8413: send an email if process to insert in UTL045 fail
                if (isSendEmail) SendAlertEmail(message);
                // Rethrows with the original stack, so InsertUTL045 records the message and
                // returns it.
                throw;
            }
        }

        /// <summary>
        /// Version 4 insert: uses the same staging, split arithmetic, retry loop and read-back
        /// check as version 3. The row carries no I_UTL045PK, no spGetCounter call is made and no
        /// PaymentAction follows. Alert emails here do not consult the isSendEmail setting: they go
        /// out after each failed read-back before the last one, and from the outer catch.
        /// </summary>
        private void InsertUTL045_v4(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate)
        {
            // Wraps the whole flow, so any error is logged, alerted and rethrown to InsertUTL045.
            try
            {
                #region Get PaymentData from CUSTOMERACCOUNTAMOUNT 

                // Number of attempts to insert each payment into the integration table (UTL045)
                int NumberOfAttemptsToUTL045 = 2;

                // The number of attempts can be changed in the configuration
                if (ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"] != null)
                    NumberOfAttemptsToUTL045 = Convert.ToInt32(ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"].ToString());

                // Empty until filled from staging. There is no separate catch here, so a staging
                // read error goes straight to the outer catch and nothing is inserted.
                List<CustomerAccountPayment> lstPaymentData = new List<CustomerAccountPayment>();

                // Get total payment data from the CUSTOMERACCOUNTAMOUNT table
                if (this._paymentGatewayDA != null && this._externalSource != null)
                    lstPaymentData = this._paymentGatewayDA.GetPaymentData(PortalID, Key, this._externalSource, this._parameterId);

                //There is no item in CUSTOMERACCOUNTAMOUNT
                if (lstPaymentData.Count == 0)
                {
                    // Single fallback split using the call's own values when no staged rows exist.
                    var tempCusAccAmt = new CustomerAccountPayment();
                    tempCusAccAmt.Account = AccountNumber;
                    tempCusAccAmt.Customer = CustomerNumber;
                    tempCusAccAmt.Amount = Amount;
                    lstPaymentData.Add(tempCusAccAmt);
                }

                // calculate the sum of the payment amount
                double totalPaymentAmount = 0.0;
                // Sums the splits for comparison with Amount.
                foreach (CustomerAccountPayment data in lstPaymentData)
                {
                    totalPaymentAmount += data.Amount;
                }
                // Only the total is rounded to two decimals, as in version 3.
                totalPaymentAmount = Math.Round(totalPaymentAmount, 2);

                //there is more payment amount in the CUSTOMERACCOUNTSMOUNT
                bool IsMore = false;
                //there is less payment amount in the CUSTOMERACCOUNTSMOUNT
                bool isLess = false;
                // Example: Amount 80 with splits 50 and 50 gives a total of 100, so isLess is set
                // and the loop assigns 50, then 30.
                double diffPaymentAmount = 0.0;
                if (totalPaymentAmount < Amount)
                {
                    diffPaymentAmount = Amount - totalPaymentAmount;
                    IsMore = true;
                }
                // When the total exceeds Amount, no difference is computed; the loop caps the
                // splits instead.
                if (totalPaymentAmount > Amount)
                    isLess = true;

                // Add extra amount into the first item 
                bool extraAmountAdd = true;

                // Get Amount 
                double newAmount = Amount;

                #endregion

                // Loop payment data array
                foreach (CustomerAccountPayment payData in lstPaymentData)
                {
                    #region Calculate new amount depending on the difference and the extra amount to add

                    //There is more amount
                    double sumAmount = payData.Amount;
                    // The shortfall is added to the first split only.
                    if (IsMore && extraAmountAdd)
                        sumAmount = sumAmount + diffPaymentAmount;
                    // There is less amount
                    if (isLess)
                    {
                        // After the remainder reaches zero, each remaining split becomes zero and
                        // is skipped.
                        if (newAmount == 0)
                            sumAmount = 0;
                        else
                        {
                            // The remainder is reduced only while it is positive.
                            if (newAmount > 0)
                                newAmount -= sumAmount;

                            // An overshoot trims the current split to the remainder and sets the
                            // remainder to zero.
                            if (newAmount < 0)
                            {
                                // Cal = sumAmount + newAmount
                                sumAmount = sumAmount + newAmount;
                                // Now the new amount become 0
                                newAmount = 0;
                            }
                        }
                    }

                    // From here on, no split receives the shortfall.
                    extraAmountAdd = false;

                    #endregion

                    // Attempts loop
                    for (int i = 0; i < NumberOfAttemptsToUTL045; i++)
                    {
                        // Zero or negative splits are skipped on every iteration of the attempts
                        // loop.
                        if (sumAmount > 0)
                        {
                            // Get the external reference
                            string extRef = ExtReference;

                            #region Make query to insert into the integration table (UTL045)

                            // Try to insert payment into the UTL045 integration table
                            try
                            {
                                #region Initialization

                                StringBuilder query = new StringBuilder();
                                String sFieldList = "";
                                String sValueList = "";
                                List<DbParameter> parameters;
                                #endregion

                                #region Build the query to insert data into the UTL045 integration table. (difference between EPAY or CSI)

                                // No I_UTL045PK column, so no counter is drawn and the insert
                                // supplies no key value.
                                sFieldList = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, M_TOKEN, C_EXTSOURCE, I_PAYMENTGATEWAYID)";
                                sValueList = " (@L_PROCESSED, @T_TRANSDT, @T_DATETIME, @C_CUSTOMER, @C_ACCOUNT, @C_TRANSCODE, @Y_AMOUNT, @C_EXTREFERENCE, @M_TOKEN, @C_EXTSOURCE, @I_PAYMENTGATEWAYID) ";

                                // PBI 9993
                                if (ExtSource.Trim() == "CSI")
                                {
                                    // "CSI" references are reparsed as integers, once per attempt.
                                    extRef = int.Parse(ExtReference).ToString();
                                }

                                query.Append("INSERT INTO CISDATA!UTL045 ");
                                query.Append(sFieldList);
                                query.Append(" VALUES ");
                                query.Append(sValueList);

                                // A fresh parameter list on every attempt.
                                parameters = new List<DbParameter>();
                                SqlParameter param = null;

                                param = new SqlParameter();
                                param.ParameterName = "@L_PROCESSED";
                                param.DbType = System.Data.DbType.Boolean;
                                param.Value = false;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@T_TRANSDT";
                                param.DbType = System.Data.DbType.DateTime;
                                param.Value = PaymentDate;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@T_DATETIME";
                                param.DbType = System.Data.DbType.DateTime;
                                param.Value = PaymentDate;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_CUSTOMER";
                                param.DbType = System.Data.DbType.String;
                                // The split's customer is used, not the call's CustomerNumber.
                                param.Value = payData.Customer;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_ACCOUNT";
                                param.DbType = System.Data.DbType.String;
                                param.Value = payData.Account;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_TRANSCODE";
                                param.DbType = System.Data.DbType.String;
                                param.Value = TransCode;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@Y_AMOUNT";
                                param.DbType = System.Data.DbType.Double;
                                // Stored negated, the sign the read-back check searches for.
                                param.Value = sumAmount * -1;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_EXTREFERENCE";
                                param.DbType = System.Data.DbType.String;
                                param.Value = extRef;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@M_TOKEN";
                                param.DbType = System.Data.DbType.String;
                                // Token is written to M_TOKEN unchanged.
                                param.Value = Token;
                                parameters.Add(param);

                                param = new SqlParameter();
                                param.ParameterName = "@C_EXTSOURCE";
                                param.DbType = System.Data.DbType.String;
                                param.Value = ExtSource;
                                parameters.Add(param);

                                // PBI 13768: added into the integration table
                                param = new SqlParameter();
                                param.ParameterName = "@I_PAYMENTGATEWAYID";
                                param.DbType = System.Data.DbType.Int32;
                                // The gateway id is recorded on each split row.
                                param.Value = PaymentGatwayID;
                                parameters.Add(param);

                                // No success flag is kept; the read-back check below alone decides
                                // whether to retry.
                                db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);

                                #endregion
                            }
                            catch (Exception exception)
                            {
                                // Insert and build errors are only logged here, with no alert; the
                                // check below reports the failure.
                                string message = "InsertUTL045_v4 (Inside the attempts loop) Exception -" + exception.ToString();
                                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                            }
                            finally
                            {
                            }

                            // test if our integration insertion works fine.
                            bool haveBeenSuccessfullyInserted = ExistInUTL045(payData.Customer, payData.Account, TransCode, sumAmount, extRef);
                            // A found row ends the attempts loop. A missing one is logged, then
                            // either throws on the last attempt or sends an alert and retries.
                            if (!haveBeenSuccessfullyInserted)
                            {
                                StringBuilder sbParameters = new StringBuilder()
                                        .AppendFormat("Customer ({0})", payData.Customer)
                                        .AppendFormat(", Account ({0})", payData.Account)
                                        .AppendFormat(", TransCode ({0})", TransCode)
                                        .AppendFormat(", Amount ({0})", sumAmount)
                                        .AppendFormat(", ExtReference ({0})", extRef);
                                // The log text carries a one-based attempt count.
                                DataUtilities.WriteLog("SQLServer : ExternalAppDA::Failed inserting record into UTL045. Parameters: " + sbParameters.ToString() + " (Tried: " + (i + 1) + ")", TraceEventType.Error, "Error");
                                string message = "Failed inserting record into UTL045. Parameters: " + sbParameters.ToString() + " (Tried: " + (i + 1) + ")";

                                // The last attempt failed too: the payment is not posted, and the outer catch reports it
                                if (i + 1 == NumberOfAttemptsToUTL045) throw new Exception(message);
                                // Sent after every failed attempt except the last, with no
                                // isSendEmail test.
                                SendAlertEmail(message);
                            }
                            else
                                break;


                            #endregion
                        }
                    }
                }

                // PBI 13768
                // Once we have completed reading the CUSTOMERACCOUNTAMOUNT table we will clear it.
                #region clear data from the CUSTOMERACCOUNTAMOUNT
                if (this._parameterId > 0)
                    this._paymentGatewayDA.ClearPaymentData(PortalID, Key, this._externalSource, this._parameterId);
                #endregion
            }
            catch (Exception exception)
            {
                // Covers staging read errors, a non-numeric attempts setting, the final-attempt
                // exception and clearing errors.
                string message = "InsertUTL045_v4 Exception -" + exception.ToString();
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");

                // The alert is sent regardless of isSendEmail. SendAlertEmail itself returns
                // without sending when the mail settings are incomplete.
                SendAlertEmail(message);
                // Rethrown so InsertUTL045 returns the message.
                throw;
            }
        }

        /// <summary>
        /// Sets the processed flag of one UTL045 row, keyed by I_UTL045PK, and stores a response
        /// text in M_Response. Returns true when db.Update reports zero or more rows. Exceptions
        /// from the update are not caught and reach the caller.
        /// </summary>
        bool IExternalAppDA.UpdateUTL045(int pk, bool processed, string description)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("pk ({0})", pk)
                .AppendFormat(", processed ({0})", processed)
                .AppendFormat(", description ({0})", description);

            // Logs the arguments before the update runs.
            DataUtilities.WriteLog("SQLServer : IExternalAppDA::UpdateUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            StringBuilder query = new StringBuilder();

            // Unlike the other queries here, this text names UTL045 without the CISDATA! prefix
            // and is sent without DataUtilities.SQLParse, so the schema setting does not apply to
            // it.
            query.Append("UPDATE UTL045 ");
            query.Append("SET L_PROCESSED = @Processed, ");
            query.Append("M_Response = @Description ");
            query.Append("WHERE I_UTL045PK = @PK ");

            List<DbParameter> parameters = new List<DbParameter>();
            SqlParameter param = null;

            param = new SqlParameter();
            param.ParameterName = "@PK";
            param.DbType = System.Data.DbType.Int32;
            // The key is sent as Int32, so keys above Int32.MaxValue cannot be addressed here.
            param.Value = pk;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@Processed";
            param.DbType = System.Data.DbType.Boolean;
            param.Value = processed;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@Description";
            param.DbType = System.Data.DbType.String;
            param.Value = description;
            parameters.Add(param);

            int numRows = db.Update(query.ToString(), parameters);

            // Only a negative count reports failure, so an update that matched no row still
            // returns true whenever the wrapper gives 0.
            return numRows > -1;
        }

        /// <summary>
        /// Reads UTL045 rows whose T_TRANSDT lies between MinDate and MaxDate, ordered by key, with
        /// both date columns returned as text. Query errors are logged and an empty DataSet is
        /// returned.
        /// </summary>
        DataSet IExternalAppDA.GetUTL045Recs(DateTime MinDate, DateTime MaxDate)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("MinDate ({0})", MinDate)
                .AppendFormat(", MaxDate ({0})", MaxDate);

            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetUTL045Recs parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");


            // Returned unchanged when the query fails, so callers get a DataSet with no tables
            // rather than null.
            DataSet rtn = new DataSet();

            try
            {
                StringBuilder query = new StringBuilder();

                // CONVERT style 121 formats the dates as yyyy-mm-dd hh:mi:ss.mmm, so callers
                // receive strings rather than DateTime values.
                query.Append("SELECT C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, C_EXTSOURCE, CONVERT(VARCHAR, T_TRANSDT, 121) as T_TRANSDT, CONVERT(VARCHAR, T_DATETIME, 121) as T_DATETIME ");
                query.Append("FROM CISDATA!UTL045 ");
                // Both bounds are inclusive, so a MaxDate at midnight excludes every later time on
                // that day.
                query.Append("WHERE T_TRANSDT >= @MinDate ");
                query.Append("AND T_TRANSDT <= @MaxDate ");
                // Rows come back in I_UTL045PK order, not date order.
                query.Append("ORDER BY I_UTL045PK ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@MinDate";
                param.DbType = System.Data.DbType.DateTime;
                param.Value = MinDate;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@MaxDate";
                param.DbType = System.Data.DbType.DateTime;
                param.Value = MaxDate;
                parameters.Add(param);

                rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
            }
            catch (Exception exc)
            {
                DataUtilities.WriteLog("GetUTL045Recs Exception: " + exc.Message.ToString(), TraceEventType.Error, "Error");
            }

            return rtn;
        }

        /// <summary>
        /// Draws the next UTL045 key from spGetCounter on the wrapper's connection and returns it
        /// as Int32. Nothing is caught, so a failing procedure throws to the caller, and a key
        /// above Int32.MaxValue makes Convert.ToInt32 throw OverflowException.
        /// </summary>
        int IExternalAppDA.GetUTL045Counter()
        {
            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetUTL045Counter parameters: <no parameters>", TraceEventType.Information, "Information");

            List<DbParameter> parameters = new List<DbParameter>();
            SqlParameter param = null;

            param = new SqlParameter();
            param.ParameterName = "@counter_code";
            param.DbType = System.Data.DbType.String;
            param.Direction = System.Data.ParameterDirection.Input;
            param.Size = 9;
            // Counter code of nine characters, matching Size 9.
            param.Value = "UTL045_PK";
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@counter_value";
            param.DbType = System.Data.DbType.Decimal;
            param.Direction = System.Data.ParameterDirection.Output;
            param.Size = 9;
            param.Precision = 15;
            // Output parameter; its initial 0 is replaced by the value the procedure returns.
            param.Value = 0;
            parameters.Add(param);

            db.ExecuteStoredProcedure("spGetCounter", parameters);

            // param refers to the output parameter, the last one assigned.
            return Convert.ToInt32(param.Value);
        }

        /// <summary>
        /// Posts one payment in the version 3 layout with two extra flag columns, whatever
        /// AppVersion the portal reports. A duplicate found by ExistInUTL045 skips the insert, and
        /// a successful insert is followed by PaymentAction with the full amount. Returns an empty
        /// string on success or duplicate, and the exception message on failure.
        /// </summary>
        string IExternalAppDA.InsertUTL045_2(int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate, bool isExtraPayAddedInBill, bool isExtraPayNoBill)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("PortalID ({0})", PortalID)
                .AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key))
                .AppendFormat(", CustomerNumber ({0})", CustomerNumber)
                .AppendFormat(", AccountNumber ({0})", AccountNumber)
                .AppendFormat(", TransCode ({0})", TransCode)
                .AppendFormat(", Amount ({0})", Amount)
                .AppendFormat(", ExtReference ({0})", ExtReference)
                .AppendFormat(", ExtSource ({0})", ExtSource)
                .AppendFormat(", PaymentGatwayID ({0})", PaymentGatwayID)
                .AppendFormat(", PaymentDate ({0})", PaymentDate)
                .AppendFormat(", ParamedicFee ({0})", isExtraPayAddedInBill)
                .AppendFormat(", Donation ({0})", isExtraPayNoBill);

            // Written before the duplicate check, so failed calls still show their arguments.
            DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045_2 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            string sResult = string.Empty;
            // Set only when the insert returns normally; it gates PaymentAction below.
            bool isInserted = false;
            try
            {
                // Check pago duplicado
                if (ExistInUTL045(CustomerNumber, AccountNumber, TransCode, Amount, DataUtilities.StoredExtReference(ExtReference, ExtSource)) == false)
                {
                    // Fetched here only so its connection string can be used for the counter call;
                    // AppVersion is not consulted on this path.
                    var extInfo = DataUtilities.GetExternalConnectionInfo(PortalID);
                    // PBI 19059
                    InsertUTL045_v3_2(extInfo, PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatwayID, PaymentDate, isExtraPayAddedInBill, isExtraPayNoBill);
                    // Not reached when InsertUTL045_v3_2 throws, so PaymentAction is skipped on
                    // failure.
                    isInserted = true;
                }
                else
                {
                    DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045_2: Same item found. No insert. ", TraceEventType.Information, "Information");
                }
            }
            catch (System.Exception exc)
            {
                // Message returned to the caller; the duplicate and success paths leave it empty.
                sResult = exc.Message;
                DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045_2 - Error: " + exc.Message, TraceEventType.Error, "Error");
            }

            // Add into the UTL005 the information about total paid.
            if (isInserted)
            {
                // Runs outside the try, so an exception thrown here is not turned into the
                // returned message. PaymentAction logs its own procedure errors.
                PaymentAction(PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount);
            }

            return sResult;
        }

        /// <summary>
        /// Inserts one UTL045 row for the full amount in the version 3 layout, plus
        /// L_EXTRAPAYADDEDINBILL and L_EXTRAPAYNOBILL. The key comes from spGetCounter on a
        /// connection opened from the portal's connection string. Nothing is caught here, so
        /// counter, parse and insert errors all reach InsertUTL045_2.
        /// </summary>
        private void InsertUTL045_v3_2(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate, bool isExtraPayAddedInBill, bool isExtraPayNoBill)
        {
            StringBuilder query = new StringBuilder();

            // PBI 19059: read the info in UTL045 counter
            double UTL045PK = 0;

            string sFieldList = "";
            string sValueList = "";

            // Separate connection to the external application, used only for the counter; the
            // insert itself runs through db.
            SqlConnection CheckConnection = new SqlConnection(CISConfig.ConnectionString);

            // The command text is the procedure name, and CommandType is set to StoredProcedure
            // below.
            SqlCommand cmdCounterTemp = new SqlCommand("spGetCounter");
            SqlParameter paramTemp = null;
            paramTemp = new SqlParameter();
            paramTemp.ParameterName = "@counter_code";
            paramTemp.DbType = System.Data.DbType.String;
            paramTemp.Direction = System.Data.ParameterDirection.Input;
            paramTemp.Size = 9;
            // Same nine-character counter code as the other key requests.
            paramTemp.Value = "UTL045_PK";
            cmdCounterTemp.Parameters.Add(paramTemp);

            // Output parameter that receives the next key.
            SqlParameter param_value_temp = new SqlParameter();
            param_value_temp.ParameterName = "@counter_value";
            param_value_temp.DbType = System.Data.DbType.Decimal;
            param_value_temp.Direction = System.Data.ParameterDirection.Output;
            param_value_temp.Size = 9;
            param_value_temp.Precision = 15;
            param_value_temp.Value = 0;
            cmdCounterTemp.Parameters.Add(param_value_temp);

            // Make execution
            cmdCounterTemp.CommandType = CommandType.StoredProcedure;
            cmdCounterTemp.Connection = CheckConnection;

            try
            {
                // Opened only for the counter call and closed in the finally block.
                CheckConnection.Open();

                // Run stored procedure
                cmdCounterTemp.ExecuteScalar();

                // Get match code
                UTL045PK = double.Parse(param_value_temp.Value.ToString());
            }
            finally
            {
                // Closed only if the open succeeded, which keeps Close from running on a
                // connection that never opened.
                if (CheckConnection != null && CheckConnection.State == System.Data.ConnectionState.Open)
                {
                    CheckConnection.Close();
                }
            }

            // The version 3 column set plus the two flag columns.
            sFieldList = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, M_TOKEN, C_EXTSOURCE, I_UTL045PK, I_PAYMENTGATEWAYID, L_EXTRAPAYADDEDINBILL, L_EXTRAPAYNOBILL)";
            sValueList = " (@L_PROCESSED, @T_TRANSDT, @T_DATETIME, @C_CUSTOMER, @C_ACCOUNT, @C_TRANSCODE, @Y_AMOUNT, @C_EXTREFERENCE, @M_TOKEN, @C_EXTSOURCE, @I_UTL045PK, @I_PAYMENTGATEWAYID, @L_EXTRAPAYADDEDINBILL, @L_EXTRAPAYNOBILL) ";
            string extRef = ""; // PBI 9993

            // "CSI" references are reparsed as integers, so "00042" becomes "42"; a non-numeric
            // value throws.
            if (ExtSource.Trim() == "CSI")
            {
                extRef = int.Parse(ExtReference).ToString();
            }
            else
            {
                extRef = ExtReference;
            }

            query.Append("INSERT INTO CISDATA!UTL045 ");
            query.Append(sFieldList);
            query.Append(" VALUES ");
            query.Append(sValueList);

            List<DbParameter> parameters = new List<DbParameter>();
            SqlParameter param = null;

            param = new SqlParameter();
            param.ParameterName = "@L_PROCESSED";
            param.DbType = System.Data.DbType.Boolean;
            param.Value = false;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@T_TRANSDT";
            param.DbType = System.Data.DbType.DateTime;
            param.Value = PaymentDate;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@T_DATETIME";
            param.DbType = System.Data.DbType.DateTime;
            param.Value = PaymentDate;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_CUSTOMER";
            param.DbType = System.Data.DbType.String;
            param.Value = CustomerNumber;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_ACCOUNT";
            param.DbType = System.Data.DbType.String;
            param.Value = AccountNumber;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_TRANSCODE";
            param.DbType = System.Data.DbType.String;
            param.Value = TransCode;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@Y_AMOUNT";
            param.DbType = System.Data.DbType.Double;
            // Negated full amount, the sign ExistInUTL045 looks for.
            param.Value = Amount * -1;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_EXTREFERENCE";
            param.DbType = System.Data.DbType.String;
            param.Value = extRef;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@M_TOKEN";
            param.DbType = System.Data.DbType.String;
            param.Value = Token;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@C_EXTSOURCE";
            param.DbType = System.Data.DbType.String;
            param.Value = ExtSource;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@I_UTL045PK";
            param.DbType = System.Data.DbType.Decimal;
            // The counter value, parsed to double above, is sent as Decimal.
            param.Value = UTL045PK;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@I_PAYMENTGATEWAYID";
            param.DbType = System.Data.DbType.Int32;
            param.Value = PaymentGatwayID;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@L_EXTRAPAYADDEDINBILL";
            param.DbType = System.Data.DbType.Boolean;
            // Flag passed through unchanged from InsertUTL045_2.
            param.Value = isExtraPayAddedInBill;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@L_EXTRAPAYNOBILL";
            param.DbType = System.Data.DbType.Boolean;
            param.Value = isExtraPayNoBill;
            parameters.Add(param);

            // A single insert, with no retry or read-back check.
            db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);

        }

        private void PaymentAction(int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount)
        {
            // Get connection information CIS
            ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(PortalID);

            byte rtnVal = 0;

            // A separate connection, so this call is not part of the db wrapper's work.
            SqlConnection CheckConnection = new SqlConnection(CISConfig.ConnectionString);

            SqlCommand cmdPaymentAction = new SqlCommand("PaymentAction");
            SqlParameter paramTemp = null;
            paramTemp = new SqlParameter();
            paramTemp.ParameterName = "@customer";
            paramTemp.DbType = System.Data.DbType.String;
            paramTemp.Direction = System.Data.ParameterDirection.Input;
            // Size caps the customer and account at 15 characters, and the transaction code below
            // at 4.
            paramTemp.Size = 15;
            paramTemp.Value = CustomerNumber;
            cmdPaymentAction.Parameters.Add(paramTemp);
            paramTemp = new SqlParameter();
            paramTemp.ParameterName = "@account";
            paramTemp.DbType = System.Data.DbType.String;
            paramTemp.Direction = System.Data.ParameterDirection.Input;
            paramTemp.Size = 15;
            paramTemp.Value = AccountNumber;
            cmdPaymentAction.Parameters.Add(paramTemp);
            paramTemp = new SqlParameter();
            paramTemp.ParameterName = "@transcode";
            paramTemp.DbType = System.Data.DbType.String;
            paramTemp.Direction = System.Data.ParameterDirection.Input;
            paramTemp.Size = 4;
            paramTemp.Value = TransCode;
            cmdPaymentAction.Parameters.Add(paramTemp);
            paramTemp = new SqlParameter();
            paramTemp.ParameterName = "@amount";
            paramTemp.DbType = System.Data.DbType.Decimal;
            // Positive amount, unlike the negated value written to UTL045.
            paramTemp.Value = Amount;
            cmdPaymentAction.Parameters.Add(paramTemp);
            paramTemp = new SqlParameter();
            paramTemp.ParameterName = "@arrangements";
            paramTemp.DbType = System.Data.DbType.Byte;
            paramTemp.Direction = System.Data.ParameterDirection.Input;
            paramTemp.Size = 1;
            // The arrangements flag is always sent as 0.
            paramTemp.Value = 0;
            cmdPaymentAction.Parameters.Add(paramTemp);


            SqlParameter param_value_temp = new SqlParameter();
            param_value_temp.ParameterName = "@rtnvalue";
            param_value_temp.DbType = System.Data.DbType.Byte;
            // Single-byte output, read after execution.
            param_value_temp.Direction = System.Data.ParameterDirection.Output;
            param_value_temp.Size = 1;
            param_value_temp.Value = 0;
            cmdPaymentAction.Parameters.Add(param_value_temp);


            // Make execution
            cmdPaymentAction.CommandType = CommandType.StoredProcedure;
            cmdPaymentAction.Connection = CheckConnection;

            try
            {
                // Open is inside the try, so a connection failure is logged the same way as a
                // procedure failure.
                CheckConnection.Open();

                // Run stored procedure
                cmdPaymentAction.ExecuteScalar();

                // Get return value
                rtnVal = System.Convert.ToByte(param_value_temp.Value.ToString());
            }
            catch (Exception exc)
            {
                // Logged at error level only; the caller continues as if the action had run.
                DataUtilities.WriteLog("Error In Payment Account:: " + exc.Message, TraceEventType.Error, "Error");
            }
            finally
            {
                // Closed only when the connection reached the Open state.
                if (CheckConnection != null && CheckConnection.State == System.Data.ConnectionState.Open)
                {
                    CheckConnection.Close();
                }
            }
        }

        /// <summary>
        /// Inserts a payment that has no gateway reference, together with its ACH bank details.
        /// After a duplicate check it draws UTL045_PK and UTL145_PK from spGetCounter, writes the
        /// UTL045 row in the layout for AppVersion, writes the UTL145 row linked to it, then checks
        /// the link. Returns true after the inserts or when a duplicate is found, and false when an
        /// insert step throws or the version is unknown; errors in the duplicate check itself reach
        /// the caller.
        /// </summary>
        bool IExternalAppDA.InsertUTL045_V3_NoPayAuthorizer(ExternalConnectionInfo CISConfig, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string payProvider, string branchNum, string bankAccountNum, string accountType, string ACHCustomerName)
        {
            bool isInserted = false;

            // An empty reference makes ExistInUTL045 match rows with no reference and a T_TRANSDT
            // from ten minutes before to five minutes after now. Because this method writes no
            // C_EXTREFERENCE and stamps the current time, a repeat within that window is treated
            // as the same payment.
            if (ExistInUTL045(CustomerNumber, AccountNumber, TransCode, Amount, "") == false)
            {
                StringBuilder query = new StringBuilder();

                string sFieldList = "";
                string sValueList = "";

                SqlParameter param = null;
                // One connection serves both counter calls; it is reopened for the second.
                SqlConnection CheckConnection = new SqlConnection(CISConfig.ConnectionString);

                // One command object serves both counter requests by swapping its parameters.
                SqlCommand cmdCounterTemp = new SqlCommand("spGetCounter");
                double UTL045PK = 0.0;

                param = new SqlParameter();
                param.ParameterName = "@counter_code";
                param.DbType = System.Data.DbType.String;
                param.Direction = System.Data.ParameterDirection.Input;
                param.Size = 9;
                // The first request is for the UTL045 key.
                param.Value = "UTL045_PK";
                cmdCounterTemp.Parameters.Add(param);

                SqlParameter param_value_temp = new SqlParameter();
                param_value_temp.ParameterName = "@counter_value";
                param_value_temp.DbType = System.Data.DbType.Decimal;
                param_value_temp.Direction = System.Data.ParameterDirection.Output;
                param_value_temp.Size = 9;
                param_value_temp.Precision = 15;
                // Shared output parameter, read after each execution.
                param_value_temp.Value = 0;
                cmdCounterTemp.Parameters.Add(param_value_temp);

                // Make execution
                cmdCounterTemp.CommandType = CommandType.StoredProcedure;
                cmdCounterTemp.Connection = CheckConnection;

                // We will use the payment gateway as long as the customer does not need to authorize the payments via SMS
                double UTL145PK = 0.0;

                try
                {
                    CheckConnection.Open();
                    // Run stored procedure
                    cmdCounterTemp.ExecuteScalar();
                    // Get match code
                    UTL045PK = double.Parse(param_value_temp.Value.ToString());
                }
                catch (Exception exc)
                {
                    // A failed key request is only logged; UTL045PK stays 0 and the insert still
                    // proceeds.
                    string message = "InsertUTL045_V3_NoPayAuthorizer Get UTL045PK Exception -" + exc.ToString();
                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                }
                finally
                {
                    // Closed after each request so the second request can open it again.
                    if (CheckConnection != null && CheckConnection.State == System.Data.ConnectionState.Open) CheckConnection.Close();
                }


                // Clear detaches both parameters so they can be added again after the counter code
                // changes.
                cmdCounterTemp.Parameters.Clear();
                // param still holds the @counter_code object. "UTL145_PK" is also nine characters,
                // within Size 9.
                param.Value = "UTL145_PK";
                cmdCounterTemp.Parameters.Add(param);
                cmdCounterTemp.Parameters.Add(param_value_temp);

                try
                {
                    // Reopens the same connection for the second request.
                    CheckConnection.Open();
                    // Run stored procedure
                    cmdCounterTemp.ExecuteScalar();
                    // Get match code
                    UTL145PK = double.Parse(param_value_temp.Value.ToString());
                }
                catch (Exception exc)
                {
                    // On failure UTL145PK stays 0, and under versions 2 and 3 that value is still
                    // used for the UTL145 row.
                    string message = "InsertUTL045_V3_NoPayAuthorizer Get UTL145PK Exception -" + exc.ToString();
                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                }
                finally
                {
                    if (CheckConnection != null && CheckConnection.State == System.Data.ConnectionState.Open) CheckConnection.Close();
                }

                try
                {
                    // Versions 2 and 3 share one layout with an explicit key, and version 4 omits
                    // the key. Any other version leaves both lists empty, and the second switch
                    // returns false before anything runs.
                    switch (CISConfig.AppVersion)
                    {
                        case "2":
                        case "3":
                            // Layout for versions 2 and 3, with I_UTL045PK and no reference or
                            // token columns.
                            sFieldList = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTSOURCE, I_UTL045PK)";
                            sValueList = " (@L_PROCESSED, @T_TRANSDT, @T_DATETIME, @C_CUSTOMER, @C_ACCOUNT, @C_TRANSCODE, @Y_AMOUNT, @C_EXTSOURCE, @I_UTL045PK) ";
                            break;
                        case "4":
                            // Version 4 layout, without a key column.
                            sFieldList = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTSOURCE)";
                            sValueList = " (@L_PROCESSED, @T_TRANSDT, @T_DATETIME, @C_CUSTOMER, @C_ACCOUNT, @C_TRANSCODE, @Y_AMOUNT, @C_EXTSOURCE) ";
                            break;
                    }

                    query.Append("INSERT INTO CISDATA!UTL045 ");
                    query.Append(sFieldList);
                    query.Append(" VALUES ");
                    query.Append(sValueList);

                    List<DbParameter> parameters = new List<DbParameter>();
 
                    param = new SqlParameter();
                    param.ParameterName = "@L_PROCESSED";
                    param.DbType = System.Data.DbType.Boolean;
                    param.Value = false;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@T_TRANSDT";
                    param.DbType = System.Data.DbType.DateTime;
                    // Both dates are the current local time rather than a date from the caller,
                    // which is what the time-window duplicate check compares against.
                    param.Value = DateTime.Now;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@T_DATETIME";
                    param.DbType = System.Data.DbType.DateTime;
                    param.Value = DateTime.Now;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@C_CUSTOMER";
                    param.DbType = System.Data.DbType.String;
                    param.Value = CustomerNumber;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@C_ACCOUNT";
                    param.DbType = System.Data.DbType.String;
                    param.Value = AccountNumber;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@C_TRANSCODE";
                    param.DbType = System.Data.DbType.String;
                    param.Value = TransCode;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@Y_AMOUNT";
                    param.DbType = System.Data.DbType.Double;
                    // Stored negated, the sign ExistInUTL045 searches for.
                    param.Value = Amount * -1;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@C_EXTSOURCE";
                    param.DbType = System.Data.DbType.String;
                    // The pay provider is recorded as the source; no reference column is written.
                    param.Value = payProvider;
                    parameters.Add(param);

                    switch (CISConfig.AppVersion)
                    {
                        case "2":
                        case "3":
                            param = new SqlParameter();
                            param.ParameterName = "@I_UTL045PK";
                            param.DbType = System.Data.DbType.Decimal;
                            param.Value = UTL045PK;
                            parameters.Add(param);

                            // The UTL045 row is written first so the UTL145 row can carry its key
                            // as I_UTL045FK.
                            db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);
                            // Both keys come from the counter requests above.
                            InsertUTL145_v3(branchNum, bankAccountNum, accountType, ACHCustomerName, UTL045PK, UTL145PK);
                            break;
                        case "4":
                            // The return value of this Insert overload replaces UTL045PK and
                            // becomes the foreign key of the UTL145 row.
                            UTL045PK = db.Insert(DataUtilities.SQLParse(query.ToString(), schema),true, parameters);
                            InsertUTL145_v4(branchNum, bankAccountNum, accountType, ACHCustomerName, UTL045PK);
                            break;
                        default:
                            // Unknown version: nothing is inserted and false is returned.
                            return false;
                    }

                    // A missing link is only logged; the method still returns true.
                    if (ExistInUTL145(UTL045PK, CustomerNumber, AccountNumber) == false)
                    {
                        System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                            .AppendFormat("customer ({0})", CustomerNumber)
                            .AppendFormat(", account ({0})", AccountNumber)
                            .AppendFormat(", Branch Number ({0})", branchNum)
                            .AppendFormat(", Branch Number ({0})", bankAccountNum)
                            .AppendFormat(", Branch Number ({0})", accountType)
                            .AppendFormat(", Branch Number ({0})", ACHCustomerName);
                        // Error-level log listing the customer, account and bank fields.
                        DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045_V3_NoPayAuthorizer: : Payment details are not inserted into UTL145 table" + sbParameters.ToString(), TraceEventType.Error, "Error");
                    }
                    isInserted = true;
                }
                catch (Exception exc)
                {
                    // Any insert or encryption error is logged, and the method returns false.
                    string message = "InsertUTL045_V3_NoPayAuthorizer Exception -" + exc.ToString();
                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                }
            }
            else
            {
                // A duplicate counts as success.
                isInserted = true;
                DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045_V3_NoPayAuthorizer: Same item found. No insert. ", TraceEventType.Information, "Information");
            }
            return isInserted;
        }

        /// <summary>
        /// Writes one UTL145 row of ACH details for versions 2 and 3, with explicit foreign and
        /// primary keys. Branch and bank account numbers are trimmed, padded to fixed widths and
        /// encrypted per field before the insert. Errors are not caught and reach
        /// InsertUTL045_V3_NoPayAuthorizer.
        /// </summary>
        private void InsertUTL145_v3(string branchNum, string bankAccountNum, string accountType, string ACHCustomerName, double UTL045FK, double UTL145PK)
        {
            StringBuilder query = new StringBuilder();

            string sFieldList = "";
            string sValueList = "";
            SqlParameter param = null;

            // Trimmed, then right-padded to 10 characters, so "1234 " becomes "1234" followed by
            // six spaces. Values longer than 10 keep their length, and a null value throws.
            branchNum = branchNum.Trim().PadRight(10, ' ');
            // Encrypted with a key tied to the C_BRANCHNUM field of UTL145; see EncryptString.
            branchNum = EncryptString(branchNum, "UTL145", "C_BRANCHNUM");

            // Padded to 20 characters before encryption, so a 12-digit account gets 8 trailing
            // spaces.
            bankAccountNum = bankAccountNum.Trim().PadRight(20, ' ');
            bankAccountNum = EncryptString(bankAccountNum, "UTL145", "C_BANKACCOUNTNUM");

            // Account type and customer name are stored as given, without encryption.
            sFieldList = " (C_BRANCHNUM, C_BANKACCOUNTNUM, C_ACCOUNTTYPE, C_ACHCUSTOMERNAME, I_UTL045FK, I_UTL145PK)";
            sValueList = " (@branchNum, @bankAccountNum, @accountType, @ACHCustomerName, @UTL045FK, @UTL145PK) ";

            query.Append("INSERT INTO CISDATA!UTL145 ");
            query.Append(sFieldList);
            query.Append(" VALUES ");
            query.Append(sValueList);

            List<DbParameter> parameters = new List<DbParameter>();
            param = new SqlParameter();
            param.ParameterName = "@branchNum";
            param.DbType = System.Data.DbType.String;
            param.Value = branchNum;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@bankAccountNum";
            param.DbType = System.Data.DbType.String;
            param.Value = bankAccountNum;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@accountType";
            param.DbType = System.Data.DbType.String;
            param.Value = accountType;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@ACHCustomerName";
            param.DbType = System.Data.DbType.String;
            param.Value = ACHCustomerName;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@UTL045FK";
            param.DbType = System.Data.DbType.Decimal;
            // Foreign key to the UTL045 row written just before.
            param.Value = UTL045FK;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@UTL145PK";
            param.DbType = System.Data.DbType.Decimal;
            // The row's own key, from the UTL145_PK counter.
            param.Value = UTL145PK;
            parameters.Add(param);

            db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);
        }

        /// <summary>
        /// Version 4 counterpart, with the same padding and encryption but no UTL145 key column.
        /// The foreign key is the value returned by the version 4 UTL045 insert.
        /// </summary>
        private void InsertUTL145_v4(string branchNum, string bankAccountNum, string accountType, string ACHCustomerName, double UTL045FK)
        {
            StringBuilder query = new StringBuilder();

            string sFieldList = "";
            string sValueList = "";
            SqlParameter param = null;

            // Padded to 10 characters before encryption, as in version 3.
            branchNum = branchNum.Trim().PadRight(10, ' ');
            branchNum = EncryptString(branchNum, "UTL145", "C_BRANCHNUM");

            // Padded to 20 characters before encryption.
            bankAccountNum = bankAccountNum.Trim().PadRight(20, ' ');
            bankAccountNum = EncryptString(bankAccountNum, "UTL145", "C_BANKACCOUNTNUM");

            // This layout has no I_UTL145PK column.
            sFieldList = " (C_BRANCHNUM, C_BANKACCOUNTNUM, C_ACCOUNTTYPE, C_ACHCUSTOMERNAME, I_UTL045FK)";
            sValueList = " (@branchNum, @bankAccountNum, @accountType, @ACHCustomerName, @UTL045FK) ";

            query.Append("INSERT INTO CISDATA!UTL145 ");
            query.Append(sFieldList);
            query.Append(" VALUES ");
            query.Append(sValueList);

            List<DbParameter> parameters = new List<DbParameter>();
            param = new SqlParameter();
            param.ParameterName = "@branchNum";
            param.DbType = System.Data.DbType.String;
            param.Value = branchNum;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@bankAccountNum";
            param.DbType = System.Data.DbType.String;
            param.Value = bankAccountNum;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@accountType";
            param.DbType = System.Data.DbType.String;
            param.Value = accountType;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@ACHCustomerName";
            param.DbType = System.Data.DbType.String;
            param.Value = ACHCustomerName;
            parameters.Add(param);

            param = new SqlParameter();
            param.ParameterName = "@UTL045FK";
            param.DbType = System.Data.DbType.Decimal;
            // Sent as Decimal, converted from the double returned by the UTL045 insert.
            param.Value = UTL045FK;
            parameters.Add(param);

            db.Insert(DataUtilities.SQLParse(query.ToString(), schema), parameters);
        }

        /// <summary>
        /// Returns the debit and credit transaction codes from CON144 whose debit code exists in
        /// GLE001 and whose start and end dates include the server's current date and time. Errors
        /// are logged and an empty DataSet is returned.
        /// </summary>
        DataSet IExternalAppDA.GetDonationTransCode()
        {
            DataUtilities.WriteLog("SqlServerCISInfo::GetDonationTransCode parameters: There is no parameters. ", TraceEventType.Information, "Information");

            DataSet retSet = new DataSet();
            StringBuilder query = new StringBuilder();
            // Empty parameter list, since the query takes no arguments.
            List<DbParameter> parameters = new List<DbParameter>();

            try
            {
                query.Append("SELECT C_DEBITTRANSCODE, C_CREDITTRANSCODE ");
                query.Append("FROM CISDATA!CON144 ");
                query.Append("INNER JOIN CISDATA!GLE001 ON CON144.C_DEBITTRANSCODE = GLE001.C_TRANSCODE ");
                // GETDATE() is evaluated by the database server, and BETWEEN includes both end
                // dates.
                query.Append("WHERE GETDATE() BETWEEN D_STARTDATE AND D_ENDDATE");
                retSet = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
            }
            catch (Exception exception)
            {
                string message = "GetDonationTransCode Exception -" + exception.ToString();
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }
            finally
            {
                query = null;
            }
            return retSet;

        }

        /// <summary>
        /// Reads the encryption settings (key, salt, iteration count and vector) from the first
        /// SYS001 row into a SYS001Info. IsFilled is set true only when a row was read and every
        /// field parsed. After a query error or on an empty table the object is returned untouched.
        /// </summary>
        SYS001Info IExternalAppDA.GetSys001Info_V3()
        {

            SYS001Info retDetail = new SYS001Info();
            DataTable dTable = null;
            StringBuilder query = new StringBuilder();
            string sql;

            try
            {
                query.Append("SELECT ");
                query.Append("C_ENCKEY, C_SALT, I_ITERATIONS, C_VECTOR ");
                query.Append("FROM CISDATA!SYS001 ");

                // CISDATA! is resolved with the schema before the query runs.
                sql = DataUtilities.SQLParse(query.ToString(), schema);
                dTable = db.GetDataTable(sql);
            }
            catch (Exception exc)
            {
                string message = "GetSys001Info_V3 Error querying the database - " + exc.Message;
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }
            finally
            {
            }

            // dTable is null when the query threw and has no rows when SYS001 is empty; in both
            // cases the untouched object is returned.
            if (dTable == null || dTable.Rows.Count == 0)
            {
                return retDetail;
            }


            // Set before parsing and reset below if any field fails.
            retDetail.IsFilled = true;

            try
            {
                // Each value is taken from the first row only and trimmed of surrounding spaces.
                retDetail.EncKey = dTable.Rows[0]["C_ENCKEY"].ToString().Trim();
                retDetail.Salt = dTable.Rows[0]["C_SALT"].ToString().Trim();
                // A non-numeric or null iteration value throws here. By then EncKey and Salt are
                // already set, while Vector is not.
                retDetail.Iteration = int.Parse(dTable.Rows[0]["I_ITERATIONS"].ToString().Trim());
                retDetail.Vector = dTable.Rows[0]["C_VECTOR"].ToString().Trim();
            }
            catch (Exception exc)
            {
                string message = "GetSys001Info_V3 Error reading data - " + exc.Message;
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                // Marks the result unusable while keeping any fields already assigned.
                retDetail.IsFilled = false;
            }

            return retDetail;
        }

        /// <summary>
        /// Returns the date and amount of the latest UTL045 row for a customer and account, ordered
        /// by T_TRANSDT. Version 2 aliases N_AMOUNT as Y_AMOUNT, so callers always read the same
        /// column name. Errors, including those from the version lookup, are logged and an empty
        /// DataSet is returned.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentFromUTL045(int portalID, string customer, string account)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("customer ({0})", customer)
                .AppendFormat(", account ({0})", account);

            // portalID is not part of the logged text.
            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetLastPaymentFromUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder query = new StringBuilder();

            try
            {
                ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(portalID);

                switch (CISConfig.AppVersion)
                {
                    case "2":
                        // The alias keeps the column name Y_AMOUNT for every version.
                        query.Append("SELECT TOP 1 T_TRANSDT, N_AMOUNT AS Y_AMOUNT ");
                        break;
                    case "3":
                        query.Append("SELECT TOP 1 T_TRANSDT, Y_AMOUNT ");
                        break;
                    default:
                        // Versions other than 2 and 3 use the same Y_AMOUNT query as version 3.
                        query.Append("SELECT TOP 1 T_TRANSDT, Y_AMOUNT ");
                        break;
                }
                query.Append("FROM CISDATA!UTL045 ");

                query.Append("WHERE C_CUSTOMER = @customer ");
                query.Append("AND C_ACCOUNT = @account ");

                // Newest first, with TOP 1; ties on T_TRANSDT leave the choice to the database.
                query.Append("ORDER BY T_TRANSDT DESC ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customer";
                param.DbType = System.Data.DbType.String;
                param.Value = customer;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@account";
                param.DbType = System.Data.DbType.String;
                param.Value = account;
                parameters.Add(param);

                rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
            }
            catch (Exception exc)
            {
                DataUtilities.WriteLog("GetLastPaymentFromUTL045 Exception: " + exc.Message.ToString(), TraceEventType.Error, "Error");
            }
            finally
            {
                query = null;
            }

            return rtn;

        }

        /// <summary>
        /// Reads L_RC4ENCRYPT from the first SYS001 row. Returns false when the query fails, when
        /// the table is empty, or when the value cannot be converted, such as a database null. It
        /// runs on every EncryptString call.
        /// </summary>
        private bool IsRc4Encrypted()
        {
            // PBI 10935
            bool retVal = false;
            DataTable dTable = null;
            StringBuilder query = new StringBuilder();
            string sql;

            try
            {
                query.Append("SELECT L_RC4ENCRYPT ");
                query.Append("FROM CISDATA!SYS001 ");

                sql = DataUtilities.SQLParse(query.ToString(), schema);
                dTable = db.GetDataTable(sql);
            }
            catch (Exception exc)
            {
                string message = "IsRc4Encrypted Error querying the database - " + exc.Message;
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }

            // The value is read only when the query returned at least one row.
            if (dTable != null && dTable.Rows.Count > 0)
            {
                try
                {
                    // Convert.ToBoolean accepts a bit value or a number, with nonzero meaning
                    // true. DBNull throws InvalidCastException, which is caught below.
                    retVal = System.Convert.ToBoolean(dTable.Rows[0]["L_RC4ENCRYPT"]);
                }
                catch (Exception exc)
                {
                    string message = "IsRc4Encrypted Error reading data - " + exc.Message;
                    DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                }
                finally
                {
                    // Disposed whether or not the conversion succeeded.
                    dTable.Dispose();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Encrypts one value with CISEncrypt. retString stays empty unless SYS001 has L_RC4ENCRYPT
        /// set, in which case it is built from the field and table names. Each call queries SYS001
        /// afresh, so the two encrypted fields of a UTL145 row cost two lookups.
        /// </summary>
        private string EncryptString(string s, string TableName, string FieldName)
        {
            // PBI 10935
            CISEncrypt.Advanced.CIS.CISEncrypt encryptObj = new CISEncrypt.Advanced.CIS.CISEncrypt();
            
            string retString = "";
            if (this.IsRc4Encrypted())
            {
                // The key string is a fixed prefix followed by the upper-cased field name and
                // table name. For ("UTL145", "C_BANKACCOUNTNUM") the suffix is
                // "C_BANKACCOUNTNUMUTL145", so each column gets its own key.
                retString = "RC4_KEY_PLACEHOLDER" + FieldName.ToUpper() + TableName.ToUpper();
            }
            return encryptObj.EncryptString(s, retString);
        }

        /// <summary>
        /// Runs the AccountType stored procedure for a customer and account and returns its output
        /// string. Errors are logged and an empty string is returned.
        /// </summary>
        string IExternalAppDA.GetAccountType(string CustomerNumber, string AccountNumber)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("CustomerNumber ({0})", CustomerNumber)
                .AppendFormat(", AccountNumber ({0})", AccountNumber);

            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetAccountType parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            List<DbParameter> parameters = new List<DbParameter>();

            string accountType = "";

            try
            {
                SqlParameter param = null;
                param = new SqlParameter();
                param.ParameterName = "@lcCustomer";
                param.DbType = System.Data.DbType.String;
                param.Direction = System.Data.ParameterDirection.Input;
                param.Value = CustomerNumber;
                parameters.Add(param);
                param = new SqlParameter();
                param.ParameterName = "@lcAccount";
                param.DbType = System.Data.DbType.String;
                param.Direction = System.Data.ParameterDirection.Input;
                param.Value = AccountNumber;
                parameters.Add(param);
                param = new SqlParameter();
                // Size 2 bounds the length of the output string the procedure can return.
                param.Size = 2;
                param.ParameterName = "@retAccountType";
                param.DbType = System.Data.DbType.String;
                param.Direction = System.Data.ParameterDirection.Output;
                parameters.Add(param);
                db.ExecuteStoredProcedure("AccountType", parameters);
                // parameters[2] is the third parameter added, @retAccountType, which holds the
                // output.
                accountType = parameters[2].Value.ToString();
            }
            catch (Exception exc)
            {
                string message = "SQLServer : IExternalAppDA::GetAccountType Exception -" + exc.ToString();
                // On failure, accountType stays an empty string.
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }
            finally
            {
                parameters = null;
            }

            return accountType;
        }

        /// <summary>
        /// Duplicate check used before inserts and as the read-back check after them. With a
        /// non-blank reference it matches rows with the same customer, account, transaction code,
        /// negated amount and reference, at any date. With a blank reference it matches rows
        /// without a reference whose T_TRANSDT lies from ten minutes before to five minutes after
        /// now. Query errors are logged and rethrown.
        /// </summary>
        private bool ExistInUTL045(string customerNum, string accountNum, string transCode, double amount, string extReference)
        {
            bool exist = false;

            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("customerNum ({0})", customerNum)
                .AppendFormat(", accountNum ({0})", accountNum)
                .AppendFormat(", transCode ({0})", transCode)
                .AppendFormat(", amount ({0})", amount)
                .AppendFormat(", extReference ({0})", extReference);

            DataUtilities.WriteLog("SQLServer : ExternalAppDA::ExistInUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet dsResult = new DataSet();

            try
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT Y_AMOUNT ");
                query.Append("FROM CISDATA!UTL045 ");
                query.Append("WHERE C_CUSTOMER = @customerNum AND C_ACCOUNT = @accountNum ");
                query.Append("AND C_TRANSCODE = @transCode ");
                // Exact match on the stored amount; the value compared is the negation of the
                // argument.
                query.Append("AND Y_AMOUNT = @amount ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customerNum";
                param.DbType = System.Data.DbType.String;
                param.Value = customerNum;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@accountNum";
                param.DbType = System.Data.DbType.String;
                param.Value = accountNum;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@transCode";
                param.DbType = System.Data.DbType.String;
                param.Value = transCode;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@amount";
                param.DbType = System.Data.DbType.Double;
                // A 25.50 payment is searched as -25.50, the sign every insert here writes.
                param.Value = -amount;
                parameters.Add(param);

                // PBI 9993
                if (!string.IsNullOrWhiteSpace(extReference))
                {
                    // Null, empty and all-space references take the else branch; with a reference,
                    // a match at any date counts.
                    query.Append("AND C_EXTREFERENCE = @extReference ");
                    param = new SqlParameter();
                    param.ParameterName = "@extReference";
                    param.DbType = System.Data.DbType.String;
                    param.Value = extReference;
                    parameters.Add(param);
                }
                else
                {
                    // PBI 11823
                    query.Append("AND (C_EXTREFERENCE IS NULL OR C_EXTREFERENCE = '') ");

                    // Compares date and time: 10 minutes before and 5 minutes after now
                    query.Append("AND T_TRANSDT BETWEEN @MinDate AND @MaxDate ");

                    // The window comes from this machine's local clock: a call at 10:00 matches a
                    // T_TRANSDT from 09:50 through 10:05 inclusive.
                    DateTime minDT = DateTime.Now.AddMinutes(-10);
                    DateTime maxDT = DateTime.Now.AddMinutes(5);

                    param = new SqlParameter();
                    param.ParameterName = "@MinDate";
                    param.DbType = System.Data.DbType.DateTime;
                    param.Value = minDT;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@MaxDate";
                    param.DbType = System.Data.DbType.DateTime;
                    param.Value = maxDT;
                    parameters.Add(param);
                }

                dsResult = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);

                // Any matching row counts; the number of rows is not returned.
                if (dsResult.Tables[0].Rows.Count > 0)
                {
                    exist = true;
                }
            }
            catch (Exception exc)
            {
                string message = "ExistInUTL045 Error querying the database - " + exc.Message;
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
                // Rethrown, so InsertUTL045 stops before inserting after a failed check, and the
                // v3 and v4 read-back checks leave their attempts loop.
                throw;
            }

            return exist;
        }

        /// <summary>
        /// Reports whether a UTL145 row is linked to the given UTL045 key for the given customer
        /// and account. Query errors are logged and reported as false, the same result as no match.
        /// </summary>
        private bool ExistInUTL145(double I_UTL045PK, string customer, string account)
        {
            bool exist = false;

            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("UTL045FK ({0})", I_UTL045PK);

            DataUtilities.WriteLog("SQLServer : ExternalAppDA::ExistInUTL145 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet dsResult = new DataSet();

            try
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT 1 ");
                query.Append("FROM CISDATA!UTL145 ");
                // Joins on the foreign key, so customer and account are checked against the linked
                // UTL045 row.
                query.Append("INNER JOIN UTL045 ON UTL045.I_UTL045PK=UTL145.I_UTL045FK ");
                query.Append("WHERE UTL045.C_CUSTOMER =@customer AND UTL045.C_ACCOUNT=@account AND UTL145.I_UTL045FK=@I_UTL045PK ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@I_UTL045PK";
                // The key is compared as Double, the type it is held in here.
                param.DbType = System.Data.DbType.Double;
                param.Value = I_UTL045PK;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@customer";
                param.DbType = System.Data.DbType.String;
                param.Value = customer;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@account";
                param.DbType = System.Data.DbType.String;
                param.Value = account;
                parameters.Add(param);

                dsResult = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);

                if (dsResult.Tables[0].Rows.Count > 0)
                {
                    exist = true;
                }
            }
            catch (Exception exc)
            {
                string message = "ExistInUTL145 Error querying the database - " + exc.Message;
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }

            return exist;
        }

        /// <summary>
        /// Totals the negative amounts of a customer's most recent payment batch, read from
        /// BIF956_C for versions 2 and 3 or from BIF956 for version 4, and grouped by pay date.
        /// Rows with I_PARENTTR = 0 are tried first; when none come back, the same query runs with
        /// I_PARENTTR &lt;&gt; 0. Errors are logged and an empty DataSet is returned.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentFromBIF956(int portalID, string customer, string account)
        {
            // Ticket 18002 - Se realiza la modificacion para buscar solo en BIF956 del mismo batch
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("portalID ({0})", portalID)
                .AppendFormat(", customer ({0})", customer)
                .AppendFormat(", account ({0})", account);

            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetLastPaymentFromBIF956 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder query = new StringBuilder();

            try
            {
                ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(portalID);

                switch (CISConfig.AppVersion)
                {
                    case "2":
                    case "3":
                        // Example: batch rows of -20 and -30 on one pay date give AMOUNT -50.
                        query.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        query.Append("FROM CISDATA!BIF956_C ");
                        query.Append("WHERE C_CUSTOMER = @customer ");
                        query.Append("AND C_ACCOUNT = @account ");
                        // Only rows with negative amounts are summed.
                        query.Append("AND Y_AMOUNT < 0 ");

                        //P12022SP1 Se cambio a D_PAYDATE para buscar el ultimo batch
                        query.Append("AND I_BATCHID = (SELECT TOP 1 I_BATCHID FROM CISDATA!BIF956_C WHERE C_CUSTOMER = @customer AND C_ACCOUNT = @account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) ");
                        // The parent filter applies only to the outer rows. The batch subquery
                        // ignores it, so the same batch is chosen on the fallback run.
                        query.Append("AND I_PARENTTR = 0 ");
                        // Grouping by pay date returns one row per date within the chosen batch.
                        query.Append("GROUP BY D_PAYDATE ");
                        break;

                    case "4":
                        query.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        // Version 4 reads BIF956 instead of BIF956_C; the rest of the text is the
                        // same.
                        query.Append("FROM CISDATA!BIF956 ");
                        query.Append("WHERE C_CUSTOMER = @customer ");
                        query.Append("AND C_ACCOUNT = @account ");
                        query.Append("AND Y_AMOUNT < 0 ");
                        query.Append("AND I_BATCHID = (SELECT TOP 1 I_BATCHID FROM CISDATA!BIF956 WHERE C_CUSTOMER = @customer AND C_ACCOUNT = @account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) ");
                        query.Append("AND I_PARENTTR = 0 ");
                        query.Append("GROUP BY D_PAYDATE ");
                        // Any other version leaves the query text empty.
                        break;
                }

                // La version 2 de la caja usa N_AMOUNT en lugar de Y_AMOUNT
                if (CISConfig.AppVersion == "2")
                {
                    // Replaces every Y_AMOUNT, including those in the subquery; the alias AMOUNT
                    // is left untouched.
                    query.Replace("Y_AMOUNT", "N_AMOUNT");
                }

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customer";
                param.DbType = System.Data.DbType.String;
                param.Value = customer;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@account";
                param.DbType = System.Data.DbType.String;
                param.Value = account;
                parameters.Add(param);

                // Ticket#17642 Se modifica query para que busque en cierras reversas también
                rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);

                // An empty first table triggers the fallback run.
                if (rtn.Tables[0].Rows.Count == 0)
                {
                    // Busca en Cierre reverso
                    query.Replace("I_PARENTTR = 0", "I_PARENTTR <> 0");

                    // New parameter objects are built for the second run instead of reusing the
                    // first list.
                    parameters = new List<DbParameter>();
                    param = null;

                    param = new SqlParameter();
                    param.ParameterName = "@customer";
                    param.DbType = System.Data.DbType.String;
                    param.Value = customer;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@account";
                    param.DbType = System.Data.DbType.String;
                    param.Value = account;
                    parameters.Add(param);

                    rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
                }
            }
            catch (Exception exc)
            {
                // The version lookup is inside the try here, so its errors are also logged and an
                // empty DataSet is returned.
                DataUtilities.WriteLog("GetLastPaymentFromBIF956 Exception: " + exc.Message.ToString(), TraceEventType.Error, "Error");
            }
            finally
            {
                query = null;
            }

            return rtn;
        }

        /// <summary>
        /// Computes the same batch total as GetLastPaymentFromBIF956, but also drops rows whose
        /// transaction code appears within transactionsFiltered. The version lookup here is outside
        /// the try, so its errors reach the caller; query errors are logged and an empty DataSet is
        /// returned.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentFromBIF956_Filtered(int portalID, string customer, string account, string transactionsFiltered)
        {
            // P12021+SP4 PBI 10141 CRM 20555: Se corrige **Can not run IVR power payment for a payment(s) with child transaction code** error
            // Se agrega TransactionsFiltered que actua como parametro global de configuration
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("portalID ({0})", portalID)
                .AppendFormat(", customer ({0})", customer)
                .AppendFormat(", account ({0})", account)
                .AppendFormat(", transactionsFiltered ({0})", transactionsFiltered);

            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetLastPaymentFromBIF956_Filtered parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder query = new StringBuilder();

            // Outside the try, unlike in GetLastPaymentFromBIF956.
            ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(portalID);

            try
            {
                switch (CISConfig.AppVersion)
                {
                    case "2":
                    case "3":
                        query.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        query.Append("FROM CISDATA!BIF956_C ");
                        query.Append("WHERE C_CUSTOMER = @customer ");
                        query.Append("AND C_ACCOUNT = @account ");
                        query.Append("AND Y_AMOUNT < 0 ");
                        query.Append("AND I_BATCHID = (SELECT TOP 1 I_BATCHID FROM CISDATA!BIF956_C WHERE C_CUSTOMER = @customer AND C_ACCOUNT = @account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) ");
                        // Parent filter on the outer rows; the fallback below flips it.
                        query.Append("AND I_PARENTTR = 0 ");
                        // P12021+SP4 PBI 10141: filter using global configuration
                        query.Append("AND CHARINDEX(C_TRANSCODE, @transactionsFiltered) <= 0 ");
                        // CHARINDEX returns 0 when the code is absent from the filter string. A
                        // filter of "PAY1,PAY2" therefore drops PAY1 rows and also any code that
                        // is a substring of it, such as PAY. The batch subquery is not filtered,
                        // so the batch it picks can be one whose rows are all excluded.
                        query.Append("GROUP BY D_PAYDATE ");
                        break;

                    case "4":
                        query.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        query.Append("FROM CISDATA!BIF956 ");
                        query.Append("WHERE C_CUSTOMER = @customer ");
                        query.Append("AND C_ACCOUNT = @account ");
                        query.Append("AND Y_AMOUNT < 0 ");
                        query.Append("AND I_BATCHID = (SELECT TOP 1 I_BATCHID FROM CISDATA!BIF956 WHERE C_CUSTOMER = @customer AND C_ACCOUNT = @account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) ");
                        query.Append("AND I_PARENTTR = 0 ");
                        // P12021+SP4 PBI 10141: filter using global configuration
                        query.Append("AND CHARINDEX(C_TRANSCODE, @transactionsFiltered) <= 0 ");
                        // The same filter, applied to BIF956 for version 4.
                        query.Append("GROUP BY D_PAYDATE ");
                        break;
                }

                // La version 2 de la caja usa N_AMOUNT en lugar de Y_AMOUNT
                if (CISConfig.AppVersion == "2")
                {
                    // Swaps every Y_AMOUNT, leaving the filter parameter and the alias alone.
                    query.Replace("Y_AMOUNT", "N_AMOUNT");
                }

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customer";
                param.DbType = System.Data.DbType.String;
                param.Value = customer;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@account";
                param.DbType = System.Data.DbType.String;
                param.Value = account;
                parameters.Add(param);

                // P12021+SP4 PBI 10141: filter using global configuration
                param = new SqlParameter();
                param.ParameterName = "@transactionsFiltered";
                param.DbType = System.Data.DbType.String;
                param.Value = transactionsFiltered;
                // The filter string is passed exactly as the caller gave it.
                parameters.Add(param);

                rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
                // If the first run returns no rows, the I_PARENTTR <> 0 run follows.
                if (rtn.Tables[0].Rows.Count == 0)
                {
                    // Ticket#17642 Se modifica query para que busque en cierras reversas también
                    query.Replace("I_PARENTTR = 0", "I_PARENTTR <> 0");

                    // Fresh parameters for the second run, including the filter.
                    parameters = new List<DbParameter>();
                    param = null;

                    param = new SqlParameter();
                    param.ParameterName = "@customer";
                    param.DbType = System.Data.DbType.String;
                    param.Value = customer;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@account";
                    param.DbType = System.Data.DbType.String;
                    param.Value = account;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@transactionsFiltered";
                    param.DbType = System.Data.DbType.String;
                    param.Value = transactionsFiltered;
                    parameters.Add(param);

                    rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
                }
            }
            catch (Exception exc)
            {
                DataUtilities.WriteLog("GetLastPaymentFromBIF956_Filtered Exception: " + exc.Message.ToString(), TraceEventType.Error, "Error");
            }
            finally
            {
                query = null;
            }

            return rtn;
        }

        /// <summary>
        /// Returns the key of the newest UTL045 row for a customer and account, by T_TRANSDT, with
        /// no version switch. Errors are logged and an empty DataSet is returned.
        /// </summary>
        System.Data.DataSet IExternalAppDA.GetLastPaymentPKFromUTL045(string customer, string account)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("customer ({0})", customer)
                .AppendFormat(", account ({0})", account);

            DataUtilities.WriteLog("SQLServer : IExternalAppDA::GetLastPaymentPKFromUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder query = new StringBuilder();

            try
            {

                // TOP 1 with a descending date order gives at most one row.
                query.Append("SELECT TOP 1  I_UTL045PK ");
                query.Append("FROM CISDATA!UTL045 ");

                query.Append("WHERE C_CUSTOMER = @customer ");
                query.Append("AND C_ACCOUNT = @account ");

                query.Append("ORDER BY T_TRANSDT DESC ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customer";
                param.DbType = System.Data.DbType.String;
                param.Value = customer;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@account";
                param.DbType = System.Data.DbType.String;
                param.Value = account;
                parameters.Add(param);

                rtn = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);
            }
            catch (Exception exc)
            {
                DataUtilities.WriteLog("GetLastPaymentPKFromUTL045 Exception: " + exc.Message.ToString(), TraceEventType.Error, "Error");
            }
            finally
            {
                query = null;
            }

            return rtn;
        }

        /// <summary>
        /// Interface version of the duplicate check, matching the same columns as the private
        /// ExistInUTL045 but returning false on query errors instead of rethrowing.
        /// </summary>
        bool IExternalAppDA.ExistInUTL045(string customerNum, string accountNum, string transCode, double amount, string extReference)
        {
            bool exist = false;

            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("customerNum ({0})", customerNum)
                .AppendFormat(", accountNum ({0})", accountNum)
                .AppendFormat(", transCode ({0})", transCode)
                .AppendFormat(", amount ({0})", amount)
                .AppendFormat(", extReference ({0})", extReference);

            DataUtilities.WriteLog("SQLServer : ExternalAppDA::ExistInUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet dsResult = new DataSet();

            try
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT Y_AMOUNT ");
                query.Append("FROM CISDATA!UTL045 ");
                query.Append("WHERE C_CUSTOMER = @customerNum AND C_ACCOUNT = @accountNum ");
                query.Append("AND C_TRANSCODE = @transCode ");
                query.Append("AND Y_AMOUNT = @amount ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customerNum";
                param.DbType = System.Data.DbType.String;
                param.Value = customerNum;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@accountNum";
                param.DbType = System.Data.DbType.String;
                param.Value = accountNum;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@transCode";
                param.DbType = System.Data.DbType.String;
                param.Value = transCode;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@amount";
                param.DbType = System.Data.DbType.Double;
                param.Value = -amount;
                parameters.Add(param);

                // Trim makes an all-space reference count as blank, as IsNullOrWhiteSpace does in
                // the private check.
                if (extReference.Trim() != "")
                {
                    query.Append("AND C_EXTREFERENCE = @extReference ");
                    param = new SqlParameter();
                    param.ParameterName = "@extReference";
                    param.DbType = System.Data.DbType.String;
                    param.Value = extReference;
                    parameters.Add(param);
                }
                else
                {
                    query.Append("AND (C_EXTREFERENCE IS NULL OR C_EXTREFERENCE = '') ");
                    query.Append("AND T_TRANSDT BETWEEN @MinDate AND @MaxDate "); // P12022 SP1 CRM 20728: Compares time and date. Verifies 10 min before and 5 min after of the EPAY container machine

                    // Local clock window, from 10 minutes back to 5 minutes ahead.
                    DateTime minDT = DateTime.Now.AddMinutes(-10);
                    DateTime maxDT = DateTime.Now.AddMinutes(5);

                    param = new SqlParameter();
                    param.ParameterName = "@MinDate";
                    param.DbType = System.Data.DbType.DateTime;
                    param.Value = minDT;
                    parameters.Add(param);

                    param = new SqlParameter();
                    param.ParameterName = "@MaxDate";
                    param.DbType = System.Data.DbType.DateTime;
                    param.Value = maxDT;
                    parameters.Add(param);
                }

                dsResult = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);

                if (dsResult.Tables[0].Rows.Count > 0)
                {
                    exist = true;
                }
            }
            catch (Exception exc)
            {
                string message = "ExistInUTL045 Error querying the database - " + exc.Message;
                // Errors are reported as false, which callers cannot tell apart from no match.
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }

            return exist;
        }

        /// <summary>
        /// Checks whether a customer and account already have a UTL045 row with the transaction
        /// code whose stored value is at least the negated amount. For an amount of 100 the
        /// condition is Y_AMOUNT &gt;= -100, so a stored -40 or -100 matches and -150 does not.
        /// Errors are logged and reported as false.
        /// </summary>
        bool IExternalAppDA.ExistDownPaymentInUTL045(string customerNum, string accountNum, string transCode, double amount)
        {
            bool exist = false;

            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("customerNum ({0})", customerNum)
                .AppendFormat(", accountNum ({0})", accountNum)
                .AppendFormat(", transCode ({0})", transCode)
                .AppendFormat(", amount ({0})", amount);

            DataUtilities.WriteLog("SQLServer : ExternalAppDA::ExistDownPaymentInUTL045 parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            DataSet dsResult = new DataSet();

            try
            {
                StringBuilder query = new StringBuilder();
                query.Append("SELECT Y_AMOUNT ");
                query.Append("FROM CISDATA!UTL045 ");
                query.Append("WHERE C_CUSTOMER = @customerNum AND C_ACCOUNT = @accountNum ");
                query.Append("AND C_TRANSCODE = @transCode ");
                // Compared against -amount; larger stored payments are more negative and so fall
                // outside.
                query.Append("AND Y_AMOUNT >= @amount ");

                List<DbParameter> parameters = new List<DbParameter>();
                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@customerNum";
                param.DbType = System.Data.DbType.String;
                param.Value = customerNum;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@accountNum";
                param.DbType = System.Data.DbType.String;
                param.Value = accountNum;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@transCode";
                param.DbType = System.Data.DbType.String;
                param.Value = transCode;
                parameters.Add(param);

                param = new SqlParameter();
                param.ParameterName = "@amount";
                param.DbType = System.Data.DbType.Double;
                param.Value = -amount;
                parameters.Add(param);

                dsResult = db.GetDataSet(DataUtilities.SQLParse(query.ToString(), schema), parameters);

                if (dsResult.Tables[0].Rows.Count > 0)
                {
                    exist = true;
                }
            }
            catch (Exception exc)
            {
                string message = "ExistDownPaymentInUTL045 Error querying the database - " + exc.Message;
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }

            return exist;
        }

        /// <summary>
        /// Returns the convenience fee from the lowest-key CON246 row whose C_PAYMENTORIGIN
        /// contains origin. Errors are logged and 0 is returned.
        /// </summary>
        decimal IExternalAppDA.GetCCConvenienceFee(string origin)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("Origin ({0})", origin);

            DataUtilities.WriteLog("SQLServer : ExternalAppDA::GetCCConvenienceFee parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            decimal sResult = 0;

            StringBuilder query = new StringBuilder();
            List<DbParameter> parameters = new List<DbParameter>();

            try
            {
                query.Append("SELECT TOP 1 Y_CONVFEE ");
                query.Append("FROM CISDATA!CON246 ");
                // Substring match: origin "WEB" matches both "WEB" and "MOBILEWEB", and any % or _
                // inside origin acts as a LIKE wildcard.
                query.Append("WHERE C_PAYMENTORIGIN LIKE '%' + @Origin + '%' ");
                // The lowest key wins when several rows match.
                query.Append("ORDER BY I_CON246PK ");

                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@Origin";
                param.DbType = System.Data.DbType.String;
                param.Value = origin;
                parameters.Add(param);

                // Convert.ToDecimal throws on a DBNull result; that error is caught below and 0 is
                // returned.
                sResult = Convert.ToDecimal(db.GetScalar(DataUtilities.SQLParse(query.ToString(), schema), parameters));
            }
            catch (System.Exception exception)
            {
                string message = "GetCCConvenienceFee Exception -" + exception.ToString();
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }
            finally
            {
                parameters = null;
                query = null;
            }

            return sResult;
        }

        /// <summary>
        /// Uses the same match as GetCCConvenienceFee but returns the transaction code. Errors are
        /// logged and an empty string is returned.
        /// </summary>
        string IExternalAppDA.GetTransCodeForCCConvenienceFee(string origin)
        {
            System.Text.StringBuilder sbParameters = new System.Text.StringBuilder()
                .AppendFormat("Origin ({0})", origin);

            DataUtilities.WriteLog("SQLServer : ExternalAppDA::GetTransCodeForCCConvenienceFee parameters: " + sbParameters.ToString(), TraceEventType.Information, "Information");

            string sResult = "";

            StringBuilder query = new StringBuilder();
            List<DbParameter> parameters = new List<DbParameter>();

            try
            {
                query.Append("SELECT TOP 1 C_TRANSCODE ");
                query.Append("FROM CISDATA!CON246 ");
                query.Append("WHERE C_PAYMENTORIGIN LIKE '%' + @Origin + '%' ");
                query.Append("ORDER BY I_CON246PK ");

                SqlParameter param = null;

                param = new SqlParameter();
                param.ParameterName = "@Origin";
                param.DbType = System.Data.DbType.String;
                param.Value = origin;
                parameters.Add(param);

                // Any exception in the query or conversion leaves sResult as an empty string.
                sResult = db.GetScalar(DataUtilities.SQLParse(query.ToString(), schema), parameters).ToString();
            }
            catch (System.Exception exception)
            {
                string message = "GetTransCodeForCCConvenienceFee Exception -" + exception.ToString();
                DataUtilities.WriteLog(message, TraceEventType.Error, "Error");
            }
            finally
            {
                parameters = null;
                query = null;
            }

            return sResult;
        }

        /// <summary>
        /// Reports whether a connection can be opened with the given string. Returns true only if
        /// Open succeeds; any exception is logged and yields false.
        /// </summary>
        bool IExternalAppDA.CISDbAccessible(string cisConnectionString)
        {
            bool exito = false;

            try
            {
                // using disposes the connection even when Open throws.
                using (SqlConnection CISCon = new SqlConnection(cisConnectionString))
                {
                    CISCon.Open();
                    // Set right after Open, so an exception from Close is logged but the method
                    // still returns true.
                    exito = true;
                    CISCon.Close();
                }                
            }
            catch (Exception exc)
            {
                DataUtilities.WriteLog("CISDbAccessible - Exception: " + exc.Message, TraceEventType.Error, "Error");
            }

            return exito;
        }

        /// <summary>
        /// Sends an alert email (Jira 8413)
        /// </summary>
        /// <param name="msgBody"></param>
        private void SendAlertEmail(string msgBody)
        {
            // Every error while building or sending the mail is caught below, so an alert never
            // throws into the caller's error handling.
            try
            {
                // All four settings come from appSettings, and none has a default value.
                string smtpServer = ConfigurationManager.AppSettings["smtpServer"];
                string emailAddressFrom = ConfigurationManager.AppSettings["emailAddressFrom"];
                string emailAddressesTo = ConfigurationManager.AppSettings["emailAddressesTo"];
                string emailSubject = ConfigurationManager.AppSettings["emailSubject"];

                // Any missing or empty setting stops the send, with an error log listing all four
                // values.
                if (string.IsNullOrEmpty(smtpServer) || string.IsNullOrEmpty(emailAddressFrom) || string.IsNullOrEmpty(emailAddressesTo) || string.IsNullOrEmpty(emailSubject))
                {
                    string error = string.Format("ExternalAppDASQLServer::SendAlertEmail - unable to sent email due to invalid web.config setup.  smtpServer: ({0}) emailAddressFrom: ({1})  emailAddressesTo: ({2})  emailSubject: ({3})", smtpServer, emailAddressFrom, emailAddressesTo, emailSubject);
                    DataUtilities.WriteLog(error, TraceEventType.Error, "Error");
                    return;
                }

                using MailMessage email = new MailMessage();
                // MailAddress throws on a malformed sender address, which the catch below logs.
                email.From = new MailAddress(emailAddressFrom);
                email.Subject = emailSubject;
                email.Body = msgBody;

                // Recipients are separated by ';'. A trailing ';' yields an empty entry whose
                // MailAddress throws, so no mail is sent and the error is logged.
                string[] myToArray = emailAddressesTo.Split(new[] { ';' });
                foreach (string to in myToArray)
                {
                    email.To.Add(new MailAddress(to));
                }

                using SmtpClient client = new SmtpClient(smtpServer);
                // Sent synchronously through the configured server on SmtpClient's default port.
                client.Send(email);

            }
            catch (System.Exception exc)
            {
                // Only the exception message is logged, not the body of the alert that failed.
                DataUtilities.WriteLog("ExternalAppDASQLServer::SendAlertEmail - Error: " + exc.Message, TraceEventType.Error, "Error");
            }
        }

    }

}
