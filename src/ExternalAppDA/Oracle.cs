/*
 * Writes payments into the UTL045 table of an Oracle database, with bank details in UTL145, and
 * reads payments, fees and settings back, choosing tables and columns by the portal's AppVersion.
 * Most SQL runs through the Db helper made in the constructor, after DataUtilities.SQLParse with
 * the stored schema; several counter lookups and PaymentAction open their own OracleConnection.
 * Each of the three insert entry points first asks the private ExistInUTL045 whether the payment
 * exists, then calls a version-specific writer. The "3" and "4" writers split the amount over rows
 * fetched through the PaymentGatewayDA, ExternalSource and ParameterId properties, which must be
 * set beforehand, and retry and read back each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.Net.Mail;
using System.Configuration;

using Advanced.DataProvider.Db;
using Advanced.DataLibrary;
using CISEncrypt.Advanced.CIS;

using Advanced.WebService.PaymentGateway.DataProvider;
using Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA;
using Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA;

namespace Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA
{
    /// <summary>
    /// Every public operation is an explicit IExternalAppDA member, so callers reach them only
    /// through an IExternalAppDA reference; apart from the constructor, the class itself exposes
    /// nothing public.
    /// </summary>
    public class Oracle : IExternalAppDA
    {
        #region Data members
        /// <summary>
        /// Source of the stored split rows read by the "3" and "4" writers through GetPaymentData
        /// and cleared through ClearPaymentData. While it is null, no rows are fetched and the
        /// payment goes out as one row for the caller's account.
        /// </summary>
        IPaymentGatewayDA _paymentGatewayDA;
        /// <summary>
        /// Passed to GetPaymentData and ClearPaymentData. It defaults to 0, and the clear step
        /// after a posting runs only when it is greater than 0.
        /// </summary>
        double _parameterId;
        /// <summary>
        /// Passed to GetPaymentData and ClearPaymentData; while it is null the fetch is skipped,
        /// just as with a null _paymentGatewayDA.
        /// </summary>
        string _externalSource;
        #endregion

        #region Constructor
        /// <summary>
        /// Keeps the two values that every later query needs: the Db helper for the connection
        /// string and the schema that is handed to DataUtilities.SQLParse.
        /// </summary>
        public Oracle(string connectionString, string schema)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("connectionString ({0})", DataUtilities.Abbreviate(connectionString))
                    .AppendFormat(", schema ({0})", DataUtilities.Abbreviate(schema));

            // The provider name string makes Db use the System.Data.OracleClient provider; the
            // connection string is handed on unchanged.
            db = new Db("System.Data.OracleClient", connectionString);
            this.schema = schema;

        } //Oracle

        #endregion

        #region UTL045 Methods

        /// <summary>
        /// Posts one payment into UTL045, unless a matching row already exists. Returns an empty
        /// string on success or on a duplicate. Returns the exception message if the insert fails.
        /// Returns a descriptive text for an unknown AppVersion; in that case nothing is inserted.
        /// </summary>
        string IExternalAppDA.InsertUTL045(int PortalID, string Key, string CustomerNumber,
				string AccountNumber, string TransCode, double Amount,
				string ExtReference, string Token, string ExtSource, int PaymentGatwayID,
				DateTime PaymentDate)
        {
            // Builds the log line for the call. Key is shortened through DataUtilities.Abbreviate,
            // and Token is not part of the line.
            StringBuilder parameters = new StringBuilder()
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
                    ;

            DataUtilities.WriteLog("Oracle : IExternalAppDA::InsertUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            // Stays empty both when a row is written and when a duplicate is found, so the caller
            // receives the same value in those two cases.
            string rtn = string.Empty;
            try
            {
                // The duplicate check runs before the version switch. A repeated call with the
                // same customer, account, trans code, amount and reference (as it is stored) is
                // therefore logged and ignored, for every AppVersion.
                if (!ExistInUTL045(CustomerNumber, AccountNumber, TransCode, Amount, DataUtilities.StoredExtReference(ExtReference, ExtSource)))
                {

                    // The portal's connection settings are read only after the duplicate check, on
                    // every call. An exception from this lookup lands in the catch below and comes
                    // back as the returned message.
                    ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(PortalID);

                    // AppVersion is compared as an exact string, so values such as "03" or " 3"
                    // fall to the default case.
                    switch (CISConfig.AppVersion)
                    {
                        case "2":
                            // The "2" writer takes no Token, uses a single row with the caller's
                            // values and makes no retry or read-back, so any exception it raises
                            // comes straight to the catch here.
                            InsertUTL045_v2(CISConfig, PortalID, Key, CustomerNumber, AccountNumber,
                                TransCode, Amount, ExtReference, ExtSource, PaymentGatwayID,
                                PaymentDate);
                            break;
                        case "3":
                            // The "3" writer may split the amount over several stored rows,
                            // retries each one and sends alert mail when isSendEmail is set.
                            InsertUTL045_v3(CISConfig, PortalID, Key, CustomerNumber, AccountNumber,
                                TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatwayID,
                                PaymentDate);
                            break;
                        case "4":
                            // The "4" writer follows the same split-and-retry flow as "3" but
                            // writes no I_UTL045PK value and sends no mail.
                            InsertUTL045_v4(CISConfig, PortalID, Key, CustomerNumber, AccountNumber,
                                TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatwayID,
                                PaymentDate);
                            break;
                        default:
                            // Returns from inside the try without touching rtn or inserting
                            // anything; for example, AppVersion "5" yields "Invalid AppVersion
                            // number: 5".
                            return string.Format("Invalid AppVersion number: {0}", CISConfig.AppVersion);
                    }
                }
                else
                {
                    // A duplicate is only logged; the method then returns the empty rtn, the same
                    // value as on success.
                    DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045: Same item found. No insert. ",
                       System.Diagnostics.TraceEventType.Information, "Information");
                }

            }
            catch (System.Exception ex)
            {
                // v3 and v4 log and mail their own failures, then pass them on to this point.
                rtn = ex.Message;
                // Only the message is logged here; the "3" and "4" writers have already logged the
                // full exception text before rethrowing.
                DataUtilities.WriteLog("Oracle : IExternalAppDA::InsertUTL045 - Error: " + ex.Message,
                      System.Diagnostics.TraceEventType.Error, "Error");
            }

            // Empty string on success or duplicate, otherwise the message of the exception that
            // escaped the writer.
            return rtn;
        }

        /// <summary>
        /// Writes one UTL045 row in the older column layout (C_TRANCODE, N_AMOUNT, no token or
        /// gateway id). The key comes from a Legacy counter rather than spGetCounter, and any
        /// exception goes straight to InsertUTL045.
        /// </summary>
        private void InsertUTL045_v2(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber,
				string AccountNumber, string TransCode, double Amount,
				string ExtReference, string ExtSource, int PaymentGatwayID,
				DateTime PaymentDate)
        {

            StringBuilder sqlCommand = new StringBuilder();
            int tmpPK = 0;
            string sqlColumns = string.Empty;
            string sqlValues = string.Empty;

            // The Legacy object is pointed at the portal's AppPath before GetCounter is asked for
            // the "UTL045_PK" counter; the object is dropped right after the value is taken.
            Legacy legacy = new Legacy();
            legacy.mHomeDirectory = CISConfig.AppPath;
            tmpPK = legacy.GetCounter("UTL045_PK");
            legacy = null;

            // Ten columns and ten bind names, listed in the same order; the parameter list below
            // supplies one value for each name.
            sqlColumns = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANCODE, N_AMOUNT, C_EXTREFERENCE, C_EXTSOURCE, I_UTL045PK) ";
            sqlValues = " (:L_PROCESSED, :T_TRANSDT, :T_DATETIME, :C_CUSTOMER, :C_ACCOUNT, :C_TRANCODE, :N_AMOUNT, :C_EXTREFERENCE, :C_EXTSOURCE, :I_UTL045PK) ";

            //CSI 
            string CSI_ExtReference = "";
            // For source "CSI" the reference is parsed as an int and written back as text, which
            // strips leading zeros: "000123" becomes "123". A non-numeric or out-of-range
            // reference throws here, before any SQL runs. ExtSource is trimmed only for the
            // comparison; the untrimmed value is still stored.
            if (ExtSource.Trim() == "CSI")
            {
                CSI_ExtReference = int.Parse(ExtReference).ToString();
            }
            else
            {
                CSI_ExtReference = ExtReference;
            }

                // The statement text keeps the CISDATA! table prefix and is passed through
                // DataUtilities.SQLParse with the schema before it runs.
                sqlCommand.Append("INSERT INTO CISDATA!UTL045 ");
                sqlCommand.Append(sqlColumns);
                sqlCommand.Append(" VALUES ");
                sqlCommand.Append(sqlValues);

                List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":L_PROCESSED";
                oracleParameter.OracleType = OracleType.Byte;
                // Every new row starts unprocessed; the bool is bound with OracleType.Byte.
                oracleParameter.Value = false;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":T_TRANSDT";
                oracleParameter.OracleType = OracleType.DateTime;
                // T_TRANSDT and T_DATETIME both receive the caller's PaymentDate rather than the
                // current time.
                oracleParameter.Value = PaymentDate;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":T_DATETIME";
                oracleParameter.OracleType = OracleType.DateTime;
                oracleParameter.Value = PaymentDate;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":C_CUSTOMER";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = CustomerNumber;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":C_ACCOUNT";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = AccountNumber;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":C_TRANCODE";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = TransCode;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":N_AMOUNT";
                oracleParameter.OracleType = OracleType.Double;
                // Payments are stored as negative amounts: an Amount of 25.50 is written as
                // -25.50. ExistInUTL045 negates its amount argument in the same way before
                // comparing.
                oracleParameter.Value = Amount * -1;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":C_EXTREFERENCE";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = CSI_ExtReference;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":C_EXTSOURCE";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = ExtSource;
                parameters.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = ":I_UTL045PK";
                oracleParameter.OracleType = OracleType.Int32;
                // The Legacy counter value becomes the row's key.
                oracleParameter.Value = tmpPK;
                parameters.Add(oracleParameter);

                // No catch here: an insert failure propagates to InsertUTL045, which returns its
                // message.
                db.Insert(DataUtilities.SQLParse(sqlCommand.ToString(), schema), parameters);

		}

        /// <summary>
        /// Splits Amount over the stored customer/account rows, posts each positive share as its
        /// own UTL045 row with a fresh spGetCounter key, and confirms each row by reading it back,
        /// with up to numTimes attempts per row. When all rows are confirmed, the stored split rows
        /// are cleared. Any exception that leaves the method is logged, optionally mailed, and
        /// rethrown to InsertUTL045.
        /// </summary>
        private void InsertUTL045_v3(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber,
				string AccountNumber, string TransCode, double Amount,
				string ExtReference, string Token, string ExtSource, int PaymentGatwayID,
				DateTime PaymentDate)
        {
            // Alert mail is on only when the isSendEmail setting equals "true" in any letter case;
            // a missing setting leaves it off.
            bool useEmail = false;
            if (ConfigurationManager.AppSettings["isSendEmail"] != null)
            {
                if (ConfigurationManager.AppSettings["isSendEmail"].ToUpper() == "TRUE")
                {
                    useEmail = true;
                }
            }

            try
            {
                // Attempts per row default to 2. A non-numeric setting makes Convert.ToInt32 throw
                // into the outer catch; a value of 0 or less means no attempt runs at all, so
                // nothing is posted and no exception is raised.
                int numTimes = 2;
                if (ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"] != null)
                {
                    numTimes = Convert.ToInt32(ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"].ToString());
                }

                // Starts empty, so a skipped fetch leads to the single fallback row below.
                List<CustomerAccountPayment> custAccountPayments = new List<CustomerAccountPayment>();
                try
                {
                    // The fetch happens only when both the data source and the external source are
                    // set; _parameterId is passed even when it is 0.
                    if (_paymentGatewayDA != null && _externalSource != null)
                        custAccountPayments = _paymentGatewayDA.GetPaymentData(PortalID, Key, _externalSource, _parameterId);
                    // With no stored rows, one row is made from the caller's values: customer C1,
                    // account A1 and Amount 40 give one row C1/A1/40, so the whole payment goes to
                    // that account.
                    if (custAccountPayments.Count == 0)
                    {
                        CustomerAccountPayment tmp = new CustomerAccountPayment();
                        tmp.Account = AccountNumber;
                        tmp.Customer = CustomerNumber;
                        tmp.Amount = Amount;
                        custAccountPayments.Add(tmp);
                    }
                }
                catch (Exception ex)
                {
                    // If GetPaymentData throws, the fallback row above is skipped as well, so the
                    // list stays empty, the loop below posts nothing, and the method carries on to
                    // the clear step.
                    string msg = "ExternalAppDAOracle::InsertUTL045_v3:Failed retrieving data from CUSTOMERACCOUNTAMOUNT table. Exception -" + ex.ToString();

                    DataUtilities.WriteLog(msg,
                                            System.Diagnostics.TraceEventType.Error, "Error");
                    if (useEmail)
                        SendAlertEmail(msg);
                }

                // Sums the stored row amounts so they can be compared with the payment Amount.
                double usedTotalAmount = 0;
                foreach (CustomerAccountPayment customeraccountpayment in custAccountPayments)
                {
                    usedTotalAmount += customeraccountpayment.Amount;
                }
                // Rounding to cents stops float noise from picking a branch: rows of 33.33, 33.33
                // and 33.34 may sum to 99.99999999999999, which rounds to 100 and so equals an
                // Amount of 100.
                usedTotalAmount = Math.Round(usedTotalAmount, 2);

                bool lessThanOrder = false;//used to track otherServices question
                bool greaterThanOrder = false;//used to track otherServies question                
                double lessThanOrderMinus = 0;//used to track otherServies income
                // A shortfall (rows sum below Amount) is kept as lessThanOrderMinus. Rows of 30
                // and 50 against an Amount of 100 give a shortfall of 20.
                if (usedTotalAmount < Amount)
                {
                    lessThanOrderMinus = Amount - usedTotalAmount;
                    lessThanOrder = true;
                }
                // The excess and shortfall flags can't both be set; when the sum equals Amount,
                // every row is posted at its own amount.
                if (usedTotalAmount > Amount)
                    greaterThanOrder = true;
                // Lets only the first row in the list take the shortfall.
                bool addMinusFirstTime = true;

                // The part of Amount not yet given out; it is used only when the rows add up to
                // more than Amount.
                double amountBalance = Amount;
                foreach (CustomerAccountPayment customeraccountpayment in custAccountPayments)
                {
                    // The row's amount is worked out once, so each retry posts the same amount.
                    double customerAmount = customeraccountpayment.Amount;
                    // In the shortfall case the first row takes the whole difference: rows 30 and
                    // 50 against Amount 100 post 50 and 50, which together make 100.
                    if ((lessThanOrder == true) && (addMinusFirstTime == true))
                        customerAmount += lessThanOrderMinus;
                    // In the excess case rows take their amount until the balance runs out. Rows
                    // 60 and 70 against Amount 100: the first posts 60 and leaves 40; the second
                    // goes to -30, so it posts 70 - 30 = 40 and the balance becomes 0. Any later
                    // row then gets 0.
                    if (greaterThanOrder == true)
                    {
                        if (amountBalance == 0)
                        {
                            customerAmount = 0;
                        }
                        else if (amountBalance > 0)
                        {
                            amountBalance -= customerAmount;

                        }
                        if (amountBalance < 0)
                        {
                            customerAmount += amountBalance;
                            amountBalance = 0;
                        }
                    }
                    // Cleared after the first row, which alone takes the shortfall.
                    addMinusFirstTime = false;
                    // Each pass is one attempt at this row. A share of 0 or less skips the body,
                    // so nothing is written or checked for that row and the remaining passes do
                    // nothing.
                    for (int i = 0; i < numTimes; i++)
                    {
                        if (customerAmount > 0)
                        {
                            // Declared outside the try so the read-back below can use whatever
                            // reference value was set before an exception.
                            string CSI_ExtReference = "";
                            try
                            {
                                // Each attempt opens its own connection to the portal's database
                                // to draw a new key, so a retried row gets a different I_UTL045PK.
                                OracleConnection con = new OracleConnection(CISConfig.ConnectionString);

                //=====================================================
                // Get Key Value from countertable 
                //-----------------------------------------------------
    			OracleCommand objCommand = new OracleCommand ("spGetCounter"); 

     			// The same variable is reused for both parameters; after the second assignment it
     			// holds the output parameter that is read below.
     			OracleParameter objParam = null;
			
				// Param. for UTL045_PK
                objParam = new OracleParameter();
				// The counter name "UTL045_PK" is exactly 9 characters, matching the parameter
				// Size of 9.
				objParam.ParameterName = "counter_code";
				objParam.DbType = DbType.AnsiString;
				objParam.Direction =ParameterDirection.Input;
				objParam.Size = 9;
				objParam.Value = "UTL045_PK";
				objCommand.Parameters.Add(objParam);
			
				objParam = new OracleParameter();
				// Output parameter through which spGetCounter hands back the next key value.
				objParam.ParameterName = "counter_value";
				objParam.DbType = DbType.Decimal;
				objParam.Direction =ParameterDirection.Output;
				objParam.Size = 9;
				objParam.Value = 0;
				objCommand.Parameters.Add(objParam);
			
                // Stays 0 if the counter call fails; the insert below then still runs with key 0.
                double utl045pk = 0;
				objCommand.CommandType = CommandType.StoredProcedure;
				objCommand.Connection = con;

                try
                {
				    // ExecuteScalar serves only to run the procedure; the key is read from the
				    // output parameter, through its text form, as a double.
				    con.Open();	 
                    objCommand.ExecuteScalar(); 
                    utl045pk = System.Convert.ToDouble(objParam.Value.ToString());
                }
                catch (Exception ex)
                {
                    // A counter failure is only logged and mailed; the attempt goes on with
                    // whatever key value utl045pk holds.
                    string msg = "ExternalAppDAOracle::InsertUTL045_v3:Failed Executing spGetCounter stored procedure in PaymentQue database. Exception -" + ex.ToString();
                    DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                    if (useEmail)
                        SendAlertEmail(msg);
                }
                finally
                {
                    // The connection is closed whenever it got as far as opening, whether the
                    // procedure succeeded or not.
                    if (con != null && con.State == ConnectionState.Open)
                    {
                        con.Close();
                    }
                }
				
                                // The layout shared by AppVersion "3" and the flagged variant:
                                // C_TRANSCODE and Y_AMOUNT names, plus token, key and gateway id
                                // columns.
                                string sqlColumns = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, M_TOKEN, C_EXTSOURCE, I_UTL045PK, I_PAYMENTGATEWAYID)";
                                string sqlValues = " (:L_PROCESSED, :T_TRANSDT, :T_DATETIME, :C_CUSTOMER, :C_ACCOUNT, :C_TRANSCODE, :Y_AMOUNT, :C_EXTREFERENCE, :M_TOKEN, :C_EXTSOURCE, :I_UTL045PK, :I_PAYMENTGATEWAYID) ";
                                // Reset on every attempt so a failed parse leaves an empty
                                // reference for the read-back.
                                CSI_ExtReference = "";

                                // Same CSI normalisation as in the "2" writer; a FormatException
                                // or OverflowException here goes to the catch for this attempt.
                                if (ExtSource.Trim() == "CSI")
                                {
                                    CSI_ExtReference = int.Parse(ExtReference).ToString();
                                }
                                else
                                {
                                    CSI_ExtReference = ExtReference;
                                }
                                // The table prefix in this text is handled by
                                // DataUtilities.SQLParse together with the schema.
                                StringBuilder sql = new StringBuilder();
                                sql.Append("INSERT INTO CISDATA!UTL045 ");
                                sql.Append(sqlColumns);
                                sql.Append(" VALUES ");
                                sql.Append(sqlValues);

                                List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

                                OracleParameter oracleParameter = null;

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":L_PROCESSED";
                                oracleParameter.OracleType = OracleType.Byte;
                                oracleParameter.Value = false;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":T_TRANSDT";
                                oracleParameter.OracleType = OracleType.DateTime;
                                oracleParameter.Value = PaymentDate;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":T_DATETIME";
                                oracleParameter.OracleType = OracleType.DateTime;
                                oracleParameter.Value = PaymentDate;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_CUSTOMER";
                                oracleParameter.OracleType = OracleType.Char;
                                // The customer and account come from the split row, not from the
                                // caller's arguments, so each share is posted against its own
                                // account.
                                oracleParameter.Value = customeraccountpayment.Customer;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_ACCOUNT";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = customeraccountpayment.Account;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_TRANSCODE";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = TransCode;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":Y_AMOUNT";
                                oracleParameter.OracleType = OracleType.Double;
                                // The row's share, computed above, is stored negated: a share of
                                // 40 is written as -40.
                                oracleParameter.Value = customerAmount * -1;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_EXTREFERENCE";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = CSI_ExtReference;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":M_TOKEN";
                                oracleParameter.OracleType = OracleType.Char;
                                // The token is stored with each split row.
                                oracleParameter.Value = Token;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_EXTSOURCE";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = ExtSource;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":I_UTL045PK";
                                oracleParameter.OracleType = OracleType.Double;
                                // The counter key is bound as a double, the type it was read as.
                                oracleParameter.Value = utl045pk;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":I_PAYMENTGATEWAYID";
                                oracleParameter.OracleType = OracleType.Int32;
                                // Every split row carries the caller's gateway id.
                                oracleParameter.Value = PaymentGatwayID;
                                parameters.Add(oracleParameter);

                                try
                                {
                                    // for OTHER Insert, we don't care about the result
                                    db.Insert(DataUtilities.SQLParse(sql.ToString(), schema), parameters);
                                }
                                catch (Exception ex)
                                {
                                    // The insert failure is reported here, but the attempt is only
                                    // counted as failed if the read-back below finds no row.
                                    string msg = "ExternalAppDAOracle::InsertUTL045_v3:Failed inserting record into UTL045. (Inside the attempts loop) Exception -" + ex.ToString();
                                    DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                                    if (useEmail)
                                        SendAlertEmail(msg);
                                }

                            }
                            catch (Exception ex)
                            {
                                // Catches failures outside the insert itself, such as a
                                // non-numeric CSI reference or a connection that could not be
                                // created.
                                string msg = "ExternalAppDAOracle::InsertUTL045_v3: Failed converting data to proper type:DataType Exception (Inside the attempts loop) Exception -" + ex.ToString();
                                DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                                if (useEmail)
                                    SendAlertEmail(msg);
                            }
                            finally
                            {
                            }
                            // The read-back decides success, even when the insert above threw: if
                            // a row with this customer, account, trans code, share and reference
                            // now exists, the attempt loop ends. With an empty reference, the
                            // lookup searches only rows stamped from 10 minutes before to 5
                            // minutes after now, so a PaymentDate outside that span is not found.
                            // A query error here leaves the method through the outer catch.
                            if (ExistInUTL045(customeraccountpayment.Customer, customeraccountpayment.Account, TransCode, customerAmount, CSI_ExtReference))
                            {
                                break;
                            }
                            else
                            {
                                // This logs each failed attempt, together with its attempt number.
                                // When the last attempt fails, the outer catch reports it.
                                StringBuilder logString = new StringBuilder()
                                  .AppendFormat("Customer ({0})", customeraccountpayment.Customer)
                                  .AppendFormat(", Account ({0})", customeraccountpayment.Account)
                                  .AppendFormat(", TransCode ({0})", TransCode)
                                  .AppendFormat(", Amount ({0})", customerAmount)
                                  .AppendFormat(", ExtReference ({0})", CSI_ExtReference);
                                // The attempt number is 1-based: the first failed attempt logs
                                // "(Tried: 1)".
                                DataUtilities.WriteLog("ExternalAppDAOracle::Failed inserting record into UTL045. Parameters: " + logString.ToString() + " (Tried: " + (i + 1) + ")",
                                    System.Diagnostics.TraceEventType.Error, "Error");

                                string msg = "Failed inserting record into UTL045. Parameters: " + logString.ToString() + " (Tried: " + (i + 1) + ")";
                                // With numTimes 2, attempt 1 is logged and mailed, and attempt 2
                                // throws "... (Tried: 2)". Rows already posted for earlier split
                                // entries remain in UTL045.
                                if (i + 1 == numTimes)
                                    throw new Exception(msg);
                                // Mail for a failed attempt is sent only when another attempt
                                // follows, because the final one throws first.
                                if (useEmail)
                                    SendAlertEmail(msg);
                            }
                        }
                    }
                }
                // The stored split rows are cleared once every row has been posted. If an exception
                // escapes earlier, they are kept.
                if (_parameterId > 0)
                    _paymentGatewayDA.ClearPaymentData(PortalID, Key, _externalSource, _parameterId);
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log and, when enabled, to the alert mail.
                string msg = "ExternalAppDAOracle::InsertUTL045_v3 Exception -" + ex.ToString();
                DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                if (useEmail)
                    SendAlertEmail(msg);
                // Rethrown so InsertUTL045 returns the message to its caller.
                throw;
            }

        }

        /// <summary>
        /// Variant of the "3" insert with two extra flag columns. It writes a single row for the
        /// caller's account, makes no retry and no read-back check, and logs an insert failure
        /// and passes it on.
        /// </summary>
        private void InsertUTL045_v3_2(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber,
				string AccountNumber, string TransCode, double Amount,
				string ExtReference, string Token, string ExtSource, int PaymentGatwayID,
				DateTime PaymentDate, bool isExtraPayAddedInBill, bool isExtraPayNoBill)
        {
            StringBuilder sqlCommand = new StringBuilder();
            double utl045pk = 0;
            string sqlColumns = string.Empty;
            string sqlValues = string.Empty;

            //=====================================================
            // Get Key Value from countertable 
            //-----------------------------------------------------
            OracleConnection con = new OracleConnection(CISConfig.ConnectionString);
            // Same spGetCounter call as in the "3" writer, made once, with a separate variable for
            // the output parameter.
            OracleCommand objCommand = new OracleCommand("spGetCounter");

            OracleParameter objParam = null;

            // Param. for UTL045_PK
            objParam = new OracleParameter();
            objParam.ParameterName = "counter_code";
            // The counter code is bound with DbType.String here, where the "3" writer uses
            // AnsiString; the value and size are the same.
            objParam.DbType = DbType.String;
            objParam.Direction = ParameterDirection.Input;
            objParam.Size = 9;
            objParam.Value = "UTL045_PK";
            objCommand.Parameters.Add(objParam);

            OracleParameter objParam2 = new OracleParameter();
            objParam2.ParameterName = "counter_value";
            objParam2.DbType = DbType.Decimal;
            objParam2.Direction = ParameterDirection.Output;
            objParam2.Size = 9;
            objParam2.Value = 0;
            objCommand.Parameters.Add(objParam2);

            objCommand.CommandType = CommandType.StoredProcedure;
            objCommand.Connection = con;

            try
            {
                con.Open();
                objCommand.ExecuteScalar();
                // The new key is read from the output parameter after the call, as a double.
                utl045pk = System.Convert.ToDouble(objParam2.Value.ToString());
            }
            catch (Exception ex)
            {
                // Only logged, with no mail: the insert below still runs, with key 0 if the
                // counter call failed.
                string msg = "ExternalAppDAOracle::InsertUTL045_v3_2:Failed Executing spGetCounter stored procedure in PaymentQue database. Exception -" + ex.ToString();
                DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                // Closes the connection whether or not the procedure succeeded.
                if (con != null && con.State == ConnectionState.Open)
                {
                    con.Close();
                }
            }

            // The "3" column layout plus the two extra flag columns, in the same order as the bind
            // names.
            sqlColumns = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, M_TOKEN, C_EXTSOURCE, I_UTL045PK, I_PAYMENTGATEWAYID, L_EXTRAPAYADDEDINBILL, L_EXTRAPAYNOBILL)";
            sqlValues = " (:L_PROCESSED, :T_TRANSDT, :T_DATETIME, :C_CUSTOMER, :C_ACCOUNT, :C_TRANSCODE, :Y_AMOUNT, :C_EXTREFERENCE, :M_TOKEN, :C_EXTSOURCE, :I_UTL045PK, :I_PAYMENTGATEWAYID, :L_EXTRAPAYADDEDINBILL, :L_EXTRAPAYNOBILL) ";

            string CSI_ExtReference = "";
            // Same CSI normalisation; an exception here leaves the method before any insert and
            // reaches InsertUTL045_2's catch.
            if (ExtSource.Trim() == "CSI")
            {
                CSI_ExtReference = int.Parse(ExtReference).ToString();
            }
            else
            {
                CSI_ExtReference = ExtReference;
            }

            sqlCommand.Append("INSERT INTO CISDATA!UTL045 ");
            sqlCommand.Append(sqlColumns);
            sqlCommand.Append(" VALUES ");
            sqlCommand.Append(sqlValues);

            List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

            OracleParameter oracleParameter = null;

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":L_PROCESSED";
            oracleParameter.OracleType = OracleType.Byte;
            oracleParameter.Value = false;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":T_TRANSDT";
            oracleParameter.OracleType = OracleType.DateTime;
            oracleParameter.Value = PaymentDate;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":T_DATETIME";
            oracleParameter.OracleType = OracleType.DateTime;
            oracleParameter.Value = PaymentDate;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":C_CUSTOMER";
            oracleParameter.OracleType = OracleType.Char;
            // A single row for the caller's own customer and account; no stored split rows are
            // read.
            oracleParameter.Value = CustomerNumber;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":C_ACCOUNT";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = AccountNumber;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":C_TRANSCODE";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = TransCode;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":Y_AMOUNT";
            oracleParameter.OracleType = OracleType.Double;
            // The whole payment is stored negated in one row.
            oracleParameter.Value = Amount * -1;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":C_EXTREFERENCE";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = CSI_ExtReference;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":M_TOKEN";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = Token;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":C_EXTSOURCE";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = ExtSource;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":I_UTL045PK";
            oracleParameter.OracleType = OracleType.Double;
            oracleParameter.Value = utl045pk;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":I_PAYMENTGATEWAYID";
            oracleParameter.OracleType = OracleType.Int32;
            oracleParameter.Value = PaymentGatwayID;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":L_EXTRAPAYADDEDINBILL";
            oracleParameter.OracleType = OracleType.Byte;
            // Both flags are bound as Byte, like L_PROCESSED.
            oracleParameter.Value = isExtraPayAddedInBill;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":L_EXTRAPAYNOBILL";
            oracleParameter.OracleType = OracleType.Byte;
            oracleParameter.Value = isExtraPayNoBill;
            parameters.Add(oracleParameter);

            try
            {
                // The insert runs once; there is no read-back check.
                db.Insert(DataUtilities.SQLParse(sqlCommand.ToString(), schema), parameters);
            }
            catch (Exception e)
            {
                string msg = "ExternalAppDAOracle::InsertUTL045_v3_2:Failed inserting record into UTL045. Exception -" + e.ToString();
                DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                // Rethrown so InsertUTL045_2 records the message and skips PaymentAction.
                throw;
            }
        }

        /// <summary>
        /// Runs the PaymentAction stored procedure for a payment that InsertUTL045_2 has just
        /// posted. The amount is passed as given, not negated as in UTL045. Procedure errors are
        /// logged and not thrown, so the caller's result does not depend on them.
        /// </summary>
        private void PaymentAction(int PortalID, string Key, string CustomerNumber,
				string AccountNumber, string TransCode, double Amount
				)
        {
            // This lookup sits outside the try below, so an exception from it leaves the method,
            // and InsertUTL045_2 as well, since that caller does not catch it.
            ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(PortalID);

            byte rtnVal = 0;

            OracleConnection con = new OracleConnection(CISConfig.ConnectionString);
            OracleCommand objCommand = new OracleCommand("PaymentAction");

            OracleParameter objParam = null;

            objParam = new OracleParameter();
            objParam.ParameterName = "customer";
            objParam.OracleType = OracleType.Char;
            objParam.Direction = ParameterDirection.Input;
            // Customer and account are passed as fixed-width 15-character values, and the trans
            // code as 4 characters.
            objParam.Size = 15;
            objParam.Value = CustomerNumber;
            objCommand.Parameters.Add(objParam);

            objParam = new OracleParameter();
            objParam.ParameterName = "account";
            objParam.OracleType = OracleType.Char;
            objParam.Direction = ParameterDirection.Input;
            objParam.Size = 15;
            objParam.Value = AccountNumber;
            objCommand.Parameters.Add(objParam);

            objParam = new OracleParameter();
            objParam.ParameterName = "transcode";
            objParam.OracleType = OracleType.Char;
            objParam.Direction = ParameterDirection.Input;
            objParam.Size = 4;
            objParam.Value = TransCode;
            objCommand.Parameters.Add(objParam);

            objParam = new OracleParameter();
            objParam.ParameterName = "amount";
            objParam.OracleType = OracleType.Char;
            objParam.Value = Amount;
            objCommand.Parameters.Add(objParam);

            objParam = new OracleParameter();
            objParam.ParameterName = "arrangements";
            objParam.OracleType = OracleType.Byte;
            objParam.Direction = ParameterDirection.Input;
            objParam.Size = 1;
            // The arrangements flag is always sent as 0.
            objParam.Value = 0;
            objCommand.Parameters.Add(objParam);

            OracleParameter objParam2 = new OracleParameter();
            objParam2.ParameterName = "rtnvalue";
            objParam2.OracleType = OracleType.Byte;
            objParam2.Direction = ParameterDirection.Output;
            objParam2.Size = 1;
            objParam2.Value = 0;
            // Output parameter that the procedure fills after it runs.
            objCommand.Parameters.Add(objParam2);

            objCommand.CommandType = CommandType.StoredProcedure;
            objCommand.Connection = con;

            try
            {
                con.Open();
                // ExecuteScalar only runs the procedure; the result is taken from the output
                // parameter.
                objCommand.ExecuteScalar();
                rtnVal = System.Convert.ToByte(objParam2.Value.ToString());
            }
            catch (Exception ex)
            {
                // Only the message is logged; the method returns normally.
                DataUtilities.WriteLog("Error In Payment Account:: " + ex.Message, System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                // Closes the connection if it opened, whether or not the call succeeded.
                if (con != null && con.State == ConnectionState.Open) con.Close();
            }
        }

        /// <summary>
        /// Same split, retry and read-back flow as the "3" writer, with three differences: no key
        /// column is written, no alert mail is sent, and a failed fetch of the stored rows is not
        /// caught on its own.
        /// </summary>
        private void InsertUTL045_v4(ExternalConnectionInfo CISConfig, int PortalID, string Key, string CustomerNumber,
				string AccountNumber, string TransCode, double Amount,
				string ExtReference, string Token, string ExtSource, int PaymentGatwayID,
				DateTime PaymentDate)
        {
            try
            {
                // Attempt count per row, 2 unless the setting overrides it; 0 or less posts
                // nothing and raises nothing.
                int numTimes = 2;
                if (ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"] != null)
                {
                    numTimes = Convert.ToInt32(ConfigurationManager.AppSettings["NumberOfTimesTringInsertToUTL045"].ToString());
                }

                List<CustomerAccountPayment> custAccountPayments = new List<CustomerAccountPayment>();
                // Unlike the "3" writer, a GetPaymentData failure is not caught here; it reaches
                // the outer catch, which logs and rethrows it.
                if (_paymentGatewayDA != null && _externalSource != null)
                    custAccountPayments = _paymentGatewayDA.GetPaymentData(PortalID, Key, _externalSource, _parameterId);
                // With no stored rows, the caller's own customer, account and Amount form the
                // single row.
                if (custAccountPayments.Count == 0)
                {
                    CustomerAccountPayment tmp = new CustomerAccountPayment();
                    tmp.Account = AccountNumber;
                    tmp.Customer = CustomerNumber;
                    tmp.Amount = Amount;
                    custAccountPayments.Add(tmp);
                }

                double usedTotalAmount = 0;
                foreach (CustomerAccountPayment customeraccountpayment in custAccountPayments)
                {
                    usedTotalAmount += customeraccountpayment.Amount;
                }
                // Rounded to cents before comparing, as in the "3" writer: a sum of
                // 99.99999999999999 counts as 100.
                usedTotalAmount = Math.Round(usedTotalAmount, 2);

                bool lessThanOrder = false;//used to track otherServices question
                bool greaterThanOrder = false;//used to track otherServies question                
                double lessThanOrderMinus = 0;//used to track otherServies income
                if (usedTotalAmount < Amount)
                {
                    // Shortfall that the first row takes: rows of 30 and 50 against 100 give 20,
                    // so the first row posts 50.
                    lessThanOrderMinus = Amount - usedTotalAmount;
                    lessThanOrder = true;
                }
                if (usedTotalAmount > Amount)
                    greaterThanOrder = true;
                bool addMinusFirstTime = true;

                // Balance for the excess case: rows 60 and 70 against 100 post 60 and then 40.
                double amountBalance = Amount;
                foreach (CustomerAccountPayment customeraccountpayment in custAccountPayments)
                {
                    // The row's amount is worked out once, so each retry posts the same amount.
                    double customerAmount = customeraccountpayment.Amount;
                    if ((lessThanOrder == true) && (addMinusFirstTime == true))
                        customerAmount += lessThanOrderMinus;
                    if (greaterThanOrder == true)
                    {
                        if (amountBalance == 0)
                        {
                            customerAmount = 0;
                        }
                        else if (amountBalance > 0)
                        {
                            amountBalance -= customerAmount;

                        }
                        if (amountBalance < 0)
                        {
                            customerAmount += amountBalance;
                            amountBalance = 0;
                        }
                    }
                    // After the first row, no later row takes the shortfall.
                    addMinusFirstTime = false;
                    // One pass per attempt; a share of 0 or less skips both the insert and the
                    // read-back.
                    for (int i = 0; i < numTimes; i++)
                    {
                        if (customerAmount > 0)
                        {
                            // Declared outside the try so the read-back still has the value set
                            // before any failure.
                            string CSI_ExtReference = "";
                            try
                            {
                                StringBuilder sql = new StringBuilder();

                                // No I_UTL045PK column is written here.
                                string sqlColumns = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, M_TOKEN, C_EXTSOURCE, I_PAYMENTGATEWAYID)";
                                string sqlValues = " (:L_PROCESSED, :T_TRANSDT, :T_DATETIME, :C_CUSTOMER, :C_ACCOUNT, :C_TRANSCODE, :Y_AMOUNT, :C_EXTREFERENCE, :M_TOKEN, :C_EXTSOURCE, :I_PAYMENTGATEWAYID) ";
                                // Reset per attempt, so a failed CSI parse leaves it empty.
                                CSI_ExtReference = "";

                                // CSI references lose leading zeros: "007" is stored as "7". A
                                // non-numeric value throws into the catch for this attempt.
                                if (ExtSource.Trim() == "CSI")
                                {
                                    CSI_ExtReference = int.Parse(ExtReference).ToString();
                                }
                                else
                                {
                                    CSI_ExtReference = ExtReference;
                                }

                                sql.Append("INSERT INTO CISDATA!UTL045 ");
                                sql.Append(sqlColumns);
                                sql.Append(" VALUES ");
                                sql.Append(sqlValues);

                                OracleConnection con = new OracleConnection(CISConfig.ConnectionString);

                                List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

                                OracleParameter oracleParameter = null;

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":L_PROCESSED";
                                oracleParameter.OracleType = OracleType.Byte;
                                oracleParameter.Value = false;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":T_TRANSDT";
                                oracleParameter.OracleType = OracleType.DateTime;
                                oracleParameter.Value = PaymentDate;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":T_DATETIME";
                                oracleParameter.OracleType = OracleType.DateTime;
                                oracleParameter.Value = PaymentDate;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_CUSTOMER";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = customeraccountpayment.Customer;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_ACCOUNT";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = customeraccountpayment.Account;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_TRANSCODE";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = TransCode;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":Y_AMOUNT";
                                oracleParameter.OracleType = OracleType.Double;
                                // The row's computed share, stored negated.
                                oracleParameter.Value = customerAmount * -1;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_EXTREFERENCE";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = CSI_ExtReference;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":M_TOKEN";
                                oracleParameter.OracleType = OracleType.Char;
                                // The token is written with every split row.
                                oracleParameter.Value = Token;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":C_EXTSOURCE";
                                oracleParameter.OracleType = OracleType.Char;
                                oracleParameter.Value = ExtSource;
                                parameters.Add(oracleParameter);

                                oracleParameter = new OracleParameter();
                                oracleParameter.ParameterName = ":I_PAYMENTGATEWAYID";
                                oracleParameter.OracleType = OracleType.Int32;
                                oracleParameter.Value = PaymentGatwayID;
                                parameters.Add(oracleParameter);

                                try
                                {
                                    // for OTHER Insert, we don't care about the result
                                    db.Insert(DataUtilities.SQLParse(sql.ToString(), schema), parameters);
                                }
                                catch (Exception ex)
                                {
                                    // Insert failures are logged without mail; the read-back below
                                    // decides whether the attempt counts.
                                    string msg = "InsertUTL045_v4 (Inside the attempts loop) Exception -" + ex.ToString();
                                    DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                                }

                            }
                            catch (Exception ex)
                            {
                                // Catches failures outside the insert, such as a bad CSI
                                // reference.
                                string msg = "InsertUTL045_v4 (Inside the attempts loop) Exception -" + ex.ToString();
                                DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                            }
                            finally
                            {
                            }
                            // Success means the row is now in UTL045 with this customer, account,
                            // trans code, negated share and reference; with an empty reference,
                            // the search covers only rows stamped from 10 minutes before to 5
                            // minutes after now.
                            if (ExistInUTL045(customeraccountpayment.Customer, customeraccountpayment.Account, TransCode, customerAmount, CSI_ExtReference))
                            {
                                break;
                            }
                            else
                            {
                                StringBuilder logString = new StringBuilder()
                                  .AppendFormat("Customer ({0})", customeraccountpayment.Customer)
                                  .AppendFormat(", Account ({0})", customeraccountpayment.Account)
                                  .AppendFormat(", TransCode ({0})", TransCode)
                                  .AppendFormat(", Amount ({0})", customerAmount)
                                  .AppendFormat(", ExtReference ({0})", CSI_ExtReference);
                                DataUtilities.WriteLog("Oracle : ExternalAppDA::Failed inserting record into UTL045. Parameters: " + logString.ToString() + " (Tried: " + (i + 1) + ")",
                                    System.Diagnostics.TraceEventType.Error, "Error");
                                // The final failed attempt throws, which ends all remaining rows
                                // and skips the clear step below.
                                if (i + 1 == numTimes)
                                    throw new Exception("Failed inserting record into UTL045. Parameters: " + logString.ToString() + " (Tried: " + (i + 1) + ")");
                            }
                        }
                    }
                }
                // The stored split rows are cleared only after every row has been handled and only
                // when ParameterId is above 0.
                if (_parameterId > 0)
                    _paymentGatewayDA.ClearPaymentData(PortalID, Key, _externalSource, _parameterId);
            }
            catch (Exception ex)
            {
                // Logged with the full exception text and then rethrown for InsertUTL045 to return
                // as a message.
                string msg = "InsertUTL045_v4 Exception -" + ex.ToString();
                DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                throw;
            }
        }

        /// <summary>
        /// Posts a payment with bank-draft details: one UTL045 row, then one UTL145 row holding the
        /// encrypted branch and account numbers. Returns true if a row was posted, and also when a
        /// duplicate was found. Returns false when the insert path throws or the AppVersion is
        /// unknown. A failed duplicate check is passed on.
        /// </summary>
        bool IExternalAppDA.InsertUTL045_V3_NoPayAuthorizer(ExternalConnectionInfo CISConfig,
            string CustomerNumber, string AccountNumber, string TransCode, double Amount,
            string payProvider, string branchNum, string bankAccountNum, string accountType, string ACHCustomerName)
        {
            // Stays false unless a posting completes or a duplicate is found.
            bool result = false;

            //check if utl045 already exists
            if (!ExistInUTL045(CustomerNumber, AccountNumber, TransCode, Amount, ""))
            {
                // The column and value lists are chosen later, by AppVersion.
                StringBuilder sql = new StringBuilder();
                string sqlColumns = string.Empty;
                string sqlValues = string.Empty;

                OracleParameter oracleParameter = null;
                // One connection object serves both counter calls and is opened and closed around
                // each.
                OracleConnection con = new OracleConnection(CISConfig.ConnectionString);
                OracleCommand objCommand = new OracleCommand("spGetCounter");
                double utl045pk = 0;

                // This parameter object is reused for the second counter, with only its Value
                // changed.
                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "counter_code";
                oracleParameter.DbType = DbType.AnsiString;
                oracleParameter.Direction = ParameterDirection.Input;
                oracleParameter.Size = 9;
                oracleParameter.Value = "UTL045_PK";
                objCommand.Parameters.Add(oracleParameter);

                OracleParameter objParam2 = new OracleParameter();
                objParam2.ParameterName = "counter_value";
                objParam2.DbType = DbType.Decimal;
                objParam2.Direction = ParameterDirection.Output;
                objParam2.Size = 9;
                objParam2.Value = 0;
                objCommand.Parameters.Add(objParam2);

                objCommand.CommandType = CommandType.StoredProcedure;
                objCommand.Connection = con;

                try
                {
                    con.Open();
                    objCommand.ExecuteScalar();
                    // The UTL045 key is read from the output parameter after the procedure runs.
                    utl045pk = System.Convert.ToDouble(objParam2.Value.ToString());
                }
                catch (Exception ex)
                {
                    // A failure is only logged: utl045pk stays 0 and is still used in the insert
                    // below.
                    string msg = "InsertUTL045_V3_NoPayAuthorizer Get UTL045PK Exception -" + ex.ToString();
                    DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                }
                finally
                {
                    // Closing here lets the same connection open again for the UTL145 counter.
                    if (con != null && con.State == ConnectionState.Open) con.Close();
                }


                // Both counters are drawn for every AppVersion, although the "4" path ignores
                // them. The same two parameter objects are put back after Clear, with the code
                // switched to "UTL145_PK". This must happen before oracleParameter is reassigned
                // for the insert values below.
                double utl145pk = 0;
                objCommand.Parameters.Clear();
                oracleParameter.Value = "UTL145_PK";
                objCommand.Parameters.Add(oracleParameter);
                objCommand.Parameters.Add(objParam2);

                try
                {
                    con.Open();
                    objCommand.ExecuteScalar();
                    // The output parameter now holds the UTL145 key.
                    utl145pk = System.Convert.ToDouble(objParam2.Value.ToString());
                }
                catch (Exception ex)
                {
                    // Logged only; utl145pk stays 0 and is still written to UTL145 on the "2" and
                    // "3" path.
                    string msg = "InsertUTL045_V3_NoPayAuthorizer Get UTL145PK Exception -" + ex.ToString();
                    DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                }
                finally
                {
                    if (con != null && con.State == ConnectionState.Open) con.Close();
                }

                try
                {
                    // When AppVersion is null both switches are skipped: the statement has no
                    // column lists, no insert runs, and result still becomes true.
                    String appVersion = CISConfig.AppVersion;
                    if (appVersion != null)
                    {
                        // For an AppVersion other than "2", "3" or "4", the column lists stay
                        // empty. The second switch then inserts nothing and returns false.
                        switch (appVersion)
                        {
                            // Versions "2" and "3" share one layout, which includes the counter
                            // key.
                            case "2":
                            case "3":
                                {
                                    sqlColumns = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTSOURCE, I_UTL045PK)";
                                    sqlValues = " (:L_PROCESSED, :T_TRANSDT, :T_DATETIME, :C_CUSTOMER, :C_ACCOUNT, :C_TRANSCODE, :Y_AMOUNT, :C_EXTSOURCE, :I_UTL045PK) ";
                                    break;
                                }
                            // Version "4" writes no key column and takes the key from the insert
                            // call below.
                            case "4":
                                {
                                    sqlColumns = " (L_PROCESSED, T_TRANSDT, T_DATETIME, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTSOURCE)";
                                    sqlValues = " (:L_PROCESSED, :T_TRANSDT, :T_DATETIME, :C_CUSTOMER, :C_ACCOUNT, :C_TRANSCODE, :Y_AMOUNT, :C_EXTSOURCE) ";
                                    break;
                                }
                            // Leaves the lists empty; the second switch then returns false before
                            // anything runs.
                            default:
                                {
                                    break;
                                }

                        }
                    }

                    // No C_EXTREFERENCE column is set by this statement.
                    sql.Append("INSERT INTO CISDATA!UTL045 ");
                    sql.Append(sqlColumns);
                    sql.Append(" VALUES ");
                    sql.Append(sqlValues);

                    List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":L_PROCESSED";
                    oracleParameter.OracleType = OracleType.Byte;
                    oracleParameter.Value = false;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":T_TRANSDT";
                    oracleParameter.OracleType = OracleType.DateTime;
                    // Both dates use the current time, which is why the duplicate check, called
                    // with an empty reference, looks at a window around now.
                    oracleParameter.Value = DateTime.Now;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":T_DATETIME";
                    oracleParameter.OracleType = OracleType.DateTime;
                    oracleParameter.Value = DateTime.Now;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":C_CUSTOMER";
                    oracleParameter.OracleType = OracleType.Char;
                    oracleParameter.Value = CustomerNumber;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":C_ACCOUNT";
                    oracleParameter.OracleType = OracleType.Char;
                    oracleParameter.Value = AccountNumber;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":C_TRANSCODE";
                    oracleParameter.OracleType = OracleType.Char;
                    oracleParameter.Value = TransCode;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":Y_AMOUNT";
                    oracleParameter.OracleType = OracleType.Double;
                    // Stored negated, as in every UTL045 insert here.
                    oracleParameter.Value = Amount * -1;
                    parameters.Add(oracleParameter);

                    oracleParameter = new OracleParameter();
                    oracleParameter.ParameterName = ":C_EXTSOURCE";
                    oracleParameter.OracleType = OracleType.Char;
                    // The pay provider is stored as the external source.
                    oracleParameter.Value = payProvider;
                    parameters.Add(oracleParameter);

                    // AppVersion is read a second time to choose how to run the insert.
                    appVersion = CISConfig.AppVersion;
                    if (appVersion != null)
                    {
                        switch (appVersion)
                        {
                            case "2":
                            case "3":
                                {
                                    // The key parameter is added only on this path, matching the
                                    // column list built for "2" and "3".
                                    oracleParameter = new OracleParameter();
                                    oracleParameter.ParameterName = ":I_UTL045PK";
                                    oracleParameter.OracleType = OracleType.Double;
                                    oracleParameter.Value = utl045pk;
                                    parameters.Add(oracleParameter);

                                    // for OTHER Insert, we don't care about the result
                                    db.Insert(DataUtilities.SQLParse(sql.ToString(), schema), parameters);

                                    // The UTL145 row links to the UTL045 key and uses its own
                                    // counter key. If it throws, the UTL045 row stays written and
                                    // the method returns false.
                                    InsertUTL145_v3(branchNum, bankAccountNum, accountType, ACHCustomerName, utl045pk, utl145pk);

                                    break;
                                }
                            case "4":
                                {
                                    // This Insert overload, given true, returns a value that is
                                    // used as the UTL045 key for the UTL145 row.
                                    utl045pk = db.Insert(DataUtilities.SQLParse(sql.ToString(), schema), true, parameters);
                                    // The UTL145 row is linked through the key the insert
                                    // returned.
                                    InsertUTL145_v4(branchNum, bankAccountNum, accountType, ACHCustomerName, utl045pk);

                                    break;
                                }
                            default:
                                {
                                    // Unknown versions end here with false, before any SQL runs.
                                    return false;
                                }
                        }
                    }

                    // Reached after a posting, or with a null AppVersion where nothing was
                    // written.
                    result = true;
                }
                catch (Exception ex)
                {
                    // Any failure in the insert steps, including a null bank detail, ends as false
                    // after logging.
                    string msg = "InsertUTL045_V3_NoPayAuthorizer Exception -" + ex.ToString();
                    DataUtilities.WriteLog(msg, System.Diagnostics.TraceEventType.Error, "Error");
                }
                finally
                {
                }
            }
            else
            {
                // A payment already there counts as success.
                result = true;

                DataUtilities.WriteLog("SQLServer : IExternalAppDA::InsertUTL045_V3_NoPayAuthorizer: Same item found. No insert. ",
                       System.Diagnostics.TraceEventType.Information, "Information");
            }

            return result;
        }

        /// <summary>
        /// Writes the bank-draft detail row for a "2" or "3" posting. Branch and account numbers
        /// are trimmed, padded to fixed widths and encrypted per column before binding; the row
        /// carries the UTL045 key as its link and its own counter key. Exceptions propagate to the
        /// caller.
        /// </summary>
        private void InsertUTL145_v3(string branchNum, string bankAccountNum, string accountType, string ACHCustomerName, double UTL045FK, double UTL145PK)
        {
            StringBuilder sql = new StringBuilder();
            string sqlColumns = string.Empty;
            string sqlValues = string.Empty;

            // Trims, then pads to 10 characters: " 123 " becomes "123" followed by seven spaces.
            // PadRight never shortens, so a longer number keeps its length. A null value throws
            // here.
            branchNum = branchNum.Trim().PadRight(10, ' ');
            // The table and column names take part in building the key phrase when SYS001 calls
            // for it.
            branchNum = EncryptString(branchNum, "UTL145", "C_BRANCHNUM");

            // The account number is padded to 20 characters: "98765" becomes "98765" plus fifteen
            // spaces.
            bankAccountNum = bankAccountNum.Trim().PadRight(20, ' ');
            bankAccountNum = EncryptString(bankAccountNum, "UTL145", "C_BANKACCOUNTNUM");

            // Six columns, each with its own bind name in the same order.
            sqlColumns = " (C_BRANCHNUM, C_BANKACCOUNTNUM, C_ACCOUNTTYPE, C_ACHCUSTOMERNAME, I_UTL045FK, I_UTL145PK)";
            sqlValues = " (:branchNum, :bankAccountNum, :accountType, :ACHCustomerName, :UTL045FK, :UTL145PK) ";

            sql.Append("INSERT INTO CISDATA!UTL145 ");
            sql.Append(sqlColumns);
            sql.Append(" VALUES ");
            sql.Append(sqlValues);

            List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

            OracleParameter oracleParameter = null;

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":branchNum";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = branchNum;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":bankAccountNum";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = bankAccountNum;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":accountType";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = accountType;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":ACHCustomerName";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = ACHCustomerName;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":UTL045FK";
            oracleParameter.OracleType = OracleType.Double;
            // Link to the UTL045 row written just before.
            oracleParameter.Value = UTL045FK;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":UTL145PK";
            oracleParameter.OracleType = OracleType.Double;
            // Key drawn from the UTL145_PK counter.
            oracleParameter.Value = UTL145PK;
            parameters.Add(oracleParameter);

            // for OTHER Insert, we don't care about the result
            db.Insert(DataUtilities.SQLParse(sql.ToString(), schema), parameters);
        }

        /// <summary>
        /// Version "4" form of the bank-draft row: the same trimming, padding and encryption,
        /// linked to the key returned by the UTL045 insert, with no key of its own written.
        /// </summary>
        private void InsertUTL145_v4(string branchNum, string bankAccountNum, string accountType, string ACHCustomerName, double UTL045FK)
        {
            StringBuilder sql = new StringBuilder();
            string sqlColumns = string.Empty;
            string sqlValues = string.Empty;

            // Padded to 10 characters before encryption, as in the "3" form.
            branchNum = branchNum.Trim().PadRight(10, ' ');
            branchNum = EncryptString(branchNum, "UTL145", "C_BRANCHNUM");

            // Padded to 20 characters before encryption.
            bankAccountNum = bankAccountNum.Trim().PadRight(20, ' ');
            bankAccountNum = EncryptString(bankAccountNum, "UTL145", "C_BANKACCOUNTNUM");

            // Five columns; no I_UTL145PK value is written.
            sqlColumns = " (C_BRANCHNUM, C_BANKACCOUNTNUM, C_ACCOUNTTYPE, C_ACHCUSTOMERNAME, I_UTL045FK)";
            sqlValues = " (:branchNum, :bankAccountNum, :accountType, :ACHCustomerName, :UTL045FK) ";

            sql.Append("INSERT INTO CISDATA!UTL145 ");
            sql.Append(sqlColumns);
            sql.Append(" VALUES ");
            sql.Append(sqlValues);

            List<System.Data.Common.DbParameter> parameters = new List<System.Data.Common.DbParameter>();

            OracleParameter oracleParameter = null;

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":branchNum";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = branchNum;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":bankAccountNum";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = bankAccountNum;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":accountType";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = accountType;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":ACHCustomerName";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = ACHCustomerName;
            parameters.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":UTL045FK";
            oracleParameter.OracleType = OracleType.Double;
            oracleParameter.Value = UTL045FK;
            parameters.Add(oracleParameter);

            // for OTHER Insert, we don't care about the result
            db.Insert(DataUtilities.SQLParse(sql.ToString(), schema), parameters);
        }

        /// <summary>
        /// Draws the next UTL045_PK value through spGetCounter using the Db helper instead of a
        /// separate connection. Errors are logged and 0 is returned.
        /// </summary>
        int IExternalAppDA.GetUTL045Counter()
        {
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetUTL045Counter parameters: <no parameters>",
                System.Diagnostics.TraceEventType.Information, "Information");

            List<System.Data.Common.DbParameter> parms = new List<System.Data.Common.DbParameter>();
            int counter = 0;
            try
            {
                OracleParameter objParam = null;

                objParam = new OracleParameter();
                objParam.ParameterName = "counter_code";
                objParam.DbType = DbType.AnsiString;
                objParam.Direction = ParameterDirection.Input;
                objParam.Size = 9;
                objParam.Value = "UTL045_PK";
                parms.Add(objParam);

                objParam = new OracleParameter();
                objParam.ParameterName = "counter_value";
                objParam.DbType = DbType.Decimal;
                objParam.Direction = ParameterDirection.Output;
                objParam.Size = 9;
                objParam.Value = 0;
                parms.Add(objParam);

                db.ExecuteStoredProcedure("spGetCounter", parms);
                // The output is the second entry in the list. ToInt32 throws for a value outside
                // the int range, which the catch turns into a return of 0.
                counter = System.Convert.ToInt32(parms[1].Value.ToString());
            }
            catch (Exception e)
            {
                string message = "Oracle : IExternalAppDA::GetUTL045Counter Exception -" + e.ToString();
                DataUtilities.WriteLog(message, System.Diagnostics.TraceEventType.Error, "Error");
            }

            // 0 means either a failure or a counter that really returned 0.
            return counter;
        }

        /// <summary>
        /// Marks one UTL045 row as processed or not and stores a response text against its key. The
        /// result is true for any count of zero or more, so a key that matches no row still returns
        /// true.
        /// </summary>
        bool IExternalAppDA.UpdateUTL045(int pk, bool processed, string description)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("pk ({0})", pk)
                    .AppendFormat(", processed ({0})", processed)
                    .AppendFormat(", description ({0})", description);
            DataUtilities.WriteLog("Oracle::UpdateUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            StringBuilder sql = new StringBuilder();
            // This statement names UTL045 without the CISDATA! prefix and is not passed through
            // DataUtilities.SQLParse.
            sql.Append("UPDATE UTL045 ");
            sql.Append("SET L_PROCESSED = :Processed, ");
            sql.Append("M_Response = :Description ");
            sql.Append("WHERE I_UTL045PK = :PK ");

            List<System.Data.Common.DbParameter> parms = new List<System.Data.Common.DbParameter>();

            OracleParameter oracleParameter = null;

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":PK";
            oracleParameter.OracleType = OracleType.Int32;
            oracleParameter.Value = pk;
            parms.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":Processed";
            oracleParameter.OracleType = OracleType.Byte;
            oracleParameter.Value = processed;
            parms.Add(oracleParameter);

            oracleParameter = new OracleParameter();
            oracleParameter.ParameterName = ":Description";
            oracleParameter.OracleType = OracleType.Char;
            oracleParameter.Value = description;
            parms.Add(oracleParameter);

            // No catch in this method, so an exception from the update reaches the caller.
            int updateCount = db.Update(sql.ToString(), parms);

            return (updateCount > -1);
        }

        /// <summary>
        /// Returns UTL045 rows whose T_TRANSDT lies within the given range, oldest key first, with
        /// both dates as text. Errors are logged and an empty DataSet is returned.
        /// </summary>
        DataSet IExternalAppDA.GetUTL045Recs(DateTime MinDate, DateTime MaxDate)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("MinDate ({0})", MinDate)
                    .AppendFormat(", MaxDate ({0})", MaxDate);
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetUTL045Recs parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            try
            {
                StringBuilder sqlCommand = new StringBuilder();

                // Dates come back as text in a 12-hour form with an am/pm suffix, for example a
                // time part of 03:07:09pm.
                sqlCommand.Append("SELECT C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, C_EXTSOURCE,TO_CHAR(T_TRANSDT, 'yyyy-mm-dd:hh:mi:ssam') as T_TRANSDT, TO_CHAR(T_DATETIME, 'yyyy-mm-dd:hh:mi:ssam') as T_DATETIME ");
                sqlCommand.Append("FROM CISDATA!UTL045 ");
                // Both bounds are inclusive, so a MaxDate at midnight leaves out rows later on
                // that day.
                sqlCommand.Append("WHERE T_TRANSDT >= :MinDate ");
                sqlCommand.Append("AND T_TRANSDT <= :MaxDate ");
                // Rows are ordered by key rather than by date.
                sqlCommand.Append("ORDER BY I_UTL045PK ");


                List<System.Data.Common.DbParameter> sqlParms = new List<System.Data.Common.DbParameter>();

                OracleParameter pmXtrn = null;

                pmXtrn = new OracleParameter();
                // These names have no leading colon, unlike the insert parameters.
                pmXtrn.ParameterName = "MinDate";
                pmXtrn.OracleType = OracleType.DateTime;
                pmXtrn.Value = MinDate;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = "MaxDate";
                pmXtrn.OracleType = OracleType.DateTime;
                pmXtrn.Value = MaxDate;
                sqlParms.Add(pmXtrn);

                rtn = db.GetDataSet(DataUtilities.SQLParse(sqlCommand.ToString(), schema), sqlParms);

            }
            catch (Exception e)
            {
                // Only the message is logged; the empty DataSet created above is returned.
                DataUtilities.WriteLog("GetUTL045Recs Exception: " + e.Message.ToString(), System.Diagnostics.TraceEventType.Error,
                    "Error");
            }


            return rtn;
        }

        /// <summary>
        /// Posts one unsplit payment with two extra flags through InsertUTL045_v3_2 and then runs
        /// PaymentAction for it. Returns an empty string on success or duplicate, and the exception
        /// message on failure.
        /// </summary>
        string IExternalAppDA.InsertUTL045_2(int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode,
          double Amount, string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate, 
          bool isExtraPayAddedInBill, bool isExtraPayNoBill)
        {
            // The two flags appear in the log under the labels ParamedicFee and Donation.
            StringBuilder parameters = new StringBuilder()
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
                    .AppendFormat(", Donation ({0})", isExtraPayNoBill)
                    ;

            DataUtilities.WriteLog("Oracle: IExternalAppDA::InsertUTL045_2 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            string rtn = string.Empty;

            // Set only after a successful insert, so PaymentAction runs for new postings and never
            // for duplicates or failures.
            bool goodPaymentPath = false;
            try
            {
                // A query error in this check is rethrown by ExistInUTL045 and caught below, so
                // the failure becomes the returned message.
                if (!ExistInUTL045(CustomerNumber, AccountNumber, TransCode, Amount, DataUtilities.StoredExtReference(ExtReference, ExtSource)))
                {
                    // The portal settings are read after the duplicate check; this path ignores
                    // AppVersion and always uses the flagged layout.
                    ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(PortalID);

                    // An insert failure, or a non-numeric CSI reference, lands in the catch below.
                    InsertUTL045_v3_2(CISConfig, PortalID, Key, CustomerNumber, AccountNumber,
                        TransCode, Amount, ExtReference, Token, ExtSource, PaymentGatwayID,
                        PaymentDate, isExtraPayAddedInBill, isExtraPayNoBill);

                    goodPaymentPath = true;
                }
                else
                {
                    DataUtilities.WriteLog("Oracle : IExternalAppDA::InsertUTL045_2: Same item found. No insert. ",
                       System.Diagnostics.TraceEventType.Information, "Information");
                }

            }
            catch (Exception ex)
            {
                // rtn carries the message back to the caller.
                rtn = ex.Message;
                DataUtilities.WriteLog("Oracle : IExternalAppDA::InsertUTL045_2 - Error: " + ex.Message,
                      System.Diagnostics.TraceEventType.Error, "Error");
            }

            // Runs outside the try, so an exception from PaymentAction's own settings lookup is
            // not caught here.
            if (goodPaymentPath)
            {
                PaymentAction(PortalID, Key, CustomerNumber, AccountNumber, TransCode, Amount);
            }

            return rtn;
        }

        /// <summary>
        /// Returns the debit and credit donation trans codes from CON144 whose GLE001 period
        /// includes today. On error, an empty DataSet is returned.
        /// </summary>
        DataSet IExternalAppDA.GetDonationTransCode()
        {
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetDonationTransCode parameters: <no parameters>",
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet retSet = new DataSet();
            StringBuilder sql = new StringBuilder();
            try
            {
                sql.Append("SELECT C_DEBITTRANSCODE, C_CREDITTRANSCODE ");
                sql.Append("FROM CISDATA!CON144 ");
                // Only CON144 rows whose debit trans code appears in GLE001 are returned.
                sql.Append("INNER JOIN CISDATA!GLE001 ON CON144.C_DEBITTRANSCODE = GLE001.C_TRANSCODE ");
                // SYSDATE is the database server's clock; BETWEEN includes both the start and the
                // end date.
                sql.Append("WHERE SYSDATE BETWEEN D_STARTDATE AND D_ENDDATE ");

                // The query has no bind parameters, so null is passed for the list.
                retSet = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), null);
            }
            catch (Exception e)
            {
                DataUtilities.WriteLog("GetDonationTransCode Exception: " + e.Message.ToString(), System.Diagnostics.TraceEventType.Error,
                    "Error");
            }
            finally
            {
                sql = null;
            }

            return retSet;
        }

        /// <summary>
        /// Reads the encryption settings from the first row of SYS001. IsFilled stays false when
        /// the query fails, the table is empty, or a value cannot be read.
        /// </summary>
        SYS001Info IExternalAppDA.GetSys001Info_V3()
        {
            SYS001Info ret = new SYS001Info();

            DataTable dt1 = null;
            StringBuilder sqlCommand = new StringBuilder();

            try
            {
                sqlCommand.Append("SELECT C_ENCKEY, C_SALT, I_ITERATIONS, C_VECTOR ");
                sqlCommand.Append("FROM CISDATA!SYS001 ");

                string sql = DataUtilities.SQLParse(sqlCommand.ToString(), schema);
                // If this throws, dt1 stays null and the check below returns the unfilled result.
                dt1 = db.GetDataTable(sql, null);
            }
            catch (Exception e)
            {
                string strData = "GetSys001Info_V3 Error querying the database - " + e.Message;
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
            }

            // The returned object has IsFilled false and no values set.
            if ((dt1 == null) || (dt1.Rows.Count == 0))
            {
                return ret;
            }

            // Set before the reads so the catch below can turn it off again.
            ret.IsFilled = true;

            try
            {
                ret.EncKey = dt1.Rows[0]["C_ENCKEY"].ToString().Trim();
                ret.Salt = dt1.Rows[0]["C_SALT"].ToString().Trim();
                // A non-numeric I_ITERATIONS makes int.Parse throw; EncKey and Salt, already set
                // by then, stay in the returned object while IsFilled goes back to false.
                ret.Iteration = int.Parse(dt1.Rows[0]["I_ITERATIONS"].ToString().Trim());
                ret.Vector = dt1.Rows[0]["C_VECTOR"].ToString().Trim();
            }
            catch (Exception e)
            {
                string strData = "GetSys001Info_V3 Error reading data - " + e.Message;
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
                ret.IsFilled = false;
            }
            finally
            {
                // The table is disposed on both the success and failure paths.
                dt1.Dispose();
            }

            return ret;
        }

        #endregion

        #region Misc

        #region LastPayment

        /// <summary>
        /// Returns the most recent UTL045 row by T_TRANSDT for one customer and account, as
        /// T_TRANSDT plus an amount column named Y_AMOUNT for every AppVersion. Errors are logged
        /// and an empty DataSet is returned.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentFromUTL045(int portalID, string customer, string account)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("customer ({0})", customer)
                    .AppendFormat(", account ({0})", account);
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetLastPaymentFromUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder sql = new StringBuilder();
            try
            {
                sql.Append("SELECT * FROM ");
                // Inside the try, so a failed settings lookup also ends in an empty DataSet.
                ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(portalID);
                switch (CISConfig.AppVersion)
                {
                    case "2":
                        // Version "2" keeps the amount in N_AMOUNT; the alias lets callers always
                        // read Y_AMOUNT.
                        sql.Append("(SELECT T_TRANSDT, N_AMOUNT AS Y_AMOUNT ");
                        break;
                    case "3":
                        sql.Append("(SELECT T_TRANSDT, Y_AMOUNT ");
                        break;
                    default:
                        // Every version other than "2", including "4" and unknown ones, reads
                        // Y_AMOUNT directly.
                        sql.Append("(SELECT T_TRANSDT, Y_AMOUNT ");
                        break;
                }

                sql.Append("FROM CISDATA!UTL045 ");
                sql.Append("WHERE C_CUSTOMER = :customer ");
                sql.Append("AND C_ACCOUNT = :account ");
                // Sorting happens in the inner query and ROWNUM <= 1 on the outer one keeps just
                // the latest row; with no matching rows the table is empty.
                sql.Append("ORDER BY T_TRANSDT DESC) A ");
                sql.Append("WHERE ROWNUM <= 1 ");

                List<System.Data.Common.DbParameter> parameters2 = new List<System.Data.Common.DbParameter>();

                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                // Parameter names are given without the colon used in the SQL text.
                oracleParameter.ParameterName = "customer";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = customer;
                parameters2.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "account";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = account;
                parameters2.Add(oracleParameter);

                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), parameters2);
            }
            catch (Exception e)
            {
                DataUtilities.WriteLog("GetLastPaymentFromUTL045 Exception: " + e.Message.ToString(), System.Diagnostics.TraceEventType.Error,
                    "Error");
            }
            finally
            {
                sql = null;
            }

            return rtn;
        }


        /// <summary>
        /// Reads L_RC4ENCRYPT from the first SYS001 row on every call. Returns false when the query
        /// fails, the table is empty or the value can't be turned into a bool, for example a
        /// database NULL.
        /// </summary>
        private bool IsRc4Encrypted()
        {
            bool ret = false;

            DataTable dt1 = null;
            StringBuilder sqlCommand = new StringBuilder();

            try
            {
                sqlCommand.Append("SELECT L_RC4ENCRYPT ");
                sqlCommand.Append("FROM CISDATA!SYS001 ");

                string sql = DataUtilities.SQLParse(sqlCommand.ToString(), schema);
                dt1 = db.GetDataTable(sql, null);
            }
            catch (Exception e)
            {
                string strData = "IsRc4Encrypted Error querying the database - " + e.Message;
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
            }


            if ((dt1 != null) && (dt1.Rows.Count > 0))
            {
                try
                {
                    // Convert.ToBoolean accepts a bool or a number (0 is false, other values true)
                    // and throws on DBNull, which the catch turns into false.
                    ret = Convert.ToBoolean(dt1.Rows[0]["L_RC4ENCRYPT"]);
                }
                catch (Exception e)
                {
                    string strData = "IsRc4Encrypted Error reading data - " + e.Message;
                    DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
                }
                finally
                {
                    dt1.Dispose();
                }
            }


            return ret;
        }

        /// <summary>
        /// Encrypts one UTL145 field value through CISEncrypt. Each call queries SYS001 again, so
        /// writing one UTL145 row runs two such queries.
        /// </summary>
        private string EncryptString(string s, string TableName, string FieldName)
        {
            CISEncrypt.Advanced.CIS.CISEncrypt encryptDecrypt = new CISEncrypt.Advanced.CIS.CISEncrypt();
            string KeyPhrase = "";

            // The key phrase is built only when the SYS001 flag is set.
            if (IsRc4Encrypted())
            {
                // The phrase is a fixed prefix, then the field name, then the table name, both
                // upper-cased; for C_BRANCHNUM in UTL145 it ends with "C_BRANCHNUMUTL145".
                KeyPhrase = "KEY_PHRASE_PLACEHOLDER" + FieldName.ToUpper() + TableName.ToUpper();
            }
            // The padded value and the key phrase chosen above go to CISEncrypt.
            return encryptDecrypt.EncryptString(s, KeyPhrase);

        }

        /// <summary>
        /// Asks the AccountType stored procedure for a customer and account and returns the value
        /// from its output parameter. Errors are logged and an empty string is returned.
        /// </summary>
        string IExternalAppDA.GetAccountType(string CustomerNumber, string AccountNumber)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("CustomerNumber ({0})", CustomerNumber)
                    .AppendFormat(", AccountNumber ({0})", AccountNumber);
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetAccountType parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            List<System.Data.Common.DbParameter> parms = new List<System.Data.Common.DbParameter>();
            string accountType = "";
            try
            {
                OracleParameter objParam = null;

                objParam = new OracleParameter();
                objParam.ParameterName = "lcCustomer";
                objParam.OracleType = OracleType.Char;
                objParam.Size = 15;         // CustomerNumber must be 15 bytes
                objParam.Direction = ParameterDirection.Input;
                objParam.Value = CustomerNumber;
                parms.Add(objParam);

                objParam = new OracleParameter();
                objParam.ParameterName = "lcAccount";
                objParam.OracleType = OracleType.Char;
                objParam.Size = 15;         // Account must be 15 bytes
                objParam.Direction = ParameterDirection.Input;
                objParam.Value = AccountNumber;
                parms.Add(objParam);

                objParam = new OracleParameter();
                objParam.ParameterName = "retAccountType";
                objParam.OracleType = OracleType.Char;
                // The output value is at most 2 characters.
                objParam.Size = 2;
                objParam.Direction = ParameterDirection.Output;
                parms.Add(objParam);

                // Runs through the Db helper; the list order puts the output parameter at index 2,
                // which is read next.
                db.ExecuteStoredProcedure("AccountType", parms);
                // A null output value would make ToString throw; the catch then leaves accountType
                // empty.
                accountType = parms[2].Value.ToString();
            }
            catch (Exception e)
            {
                string message = "Oracle : IExternalAppDA::GetAccountType Exception -" + e.ToString();
                DataUtilities.WriteLog(message, System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                parms = null;
            }

            return accountType;
        }
        #endregion

        /// <summary>
        /// Duplicate check used before and after inserts. A row matches on customer, account, trans
        /// code and the negated amount. With a reference, the reference must match too. Without
        /// one, the row must have no reference and a transaction date from 10 minutes before to 5
        /// minutes after now. A query error is logged and passed on.
        /// </summary>
        private bool ExistInUTL045(string customerNum, string accountNum, string transCode, double amount, string extReference)
        {
            bool result = false;

            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("customerNum ({0})", customerNum)
                    .AppendFormat(", accountNum ({0})", accountNum)
                    .AppendFormat(", transCode ({0})", transCode)
                    .AppendFormat(", amount ({0})", amount)
                    .AppendFormat(", extReference ({0})", extReference);
            DataUtilities.WriteLog("Oracle : ExternalAppDA::ExistInUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            try
            {

                StringBuilder sql = new StringBuilder();
                // Only a count of rows matters; the selected column is not read.
                sql.Append("SELECT Y_AMOUNT ");
                sql.Append("FROM CISDATA!UTL045 ");
                sql.Append("WHERE C_CUSTOMER = :customerNum AND C_ACCOUNT = :accountNum ");
                sql.Append("AND C_TRANSCODE = :transCode ");
                sql.Append("AND Y_AMOUNT = :amount ");

                List<System.Data.Common.DbParameter> sqlParms = new List<System.Data.Common.DbParameter>();

                OracleParameter pmXtrn = null;

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":customerNum";
                pmXtrn.OracleType = OracleType.Char;
                pmXtrn.Value = customerNum;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":accountNum";
                pmXtrn.OracleType = OracleType.Char;
                pmXtrn.Value = accountNum;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":transCode";
                pmXtrn.OracleType = OracleType.Char;
                pmXtrn.Value = transCode;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":amount";
                pmXtrn.OracleType = OracleType.Double;

                // The stored amount is negative, so the argument is negated: a check for 25.50
                // matches Y_AMOUNT = -25.50, using exact equality.
                pmXtrn.Value = -amount;
                sqlParms.Add(pmXtrn);


                // Only a null or empty reference (both stored as NULL) takes the time-window
                // branch. A reference made of blanks is compared as given.
                if (!string.IsNullOrEmpty(extReference))
                {

                    sql.Append("AND C_EXTREFERENCE = :extReference ");

                    pmXtrn = new OracleParameter();
                    pmXtrn.ParameterName = ":extReference";
                    pmXtrn.OracleType = OracleType.Char;
                    pmXtrn.Value = extReference;
                    sqlParms.Add(pmXtrn);
                }
                else
                {
                    sql.Append("AND C_EXTREFERENCE IS NULL ");
                    sql.Append("AND T_TRANSDT BETWEEN :MinDate AND :MaxDate ");

                    // Local time is used: a check made at 12:00 covers rows stamped from 11:50 to
                    // 12:05.
                    DateTime MinDate = DateTime.Now.AddMinutes(-10);
                    DateTime MaxDate = DateTime.Now.AddMinutes(5);

                    pmXtrn = new OracleParameter();
                    pmXtrn.ParameterName = ":MinDate";
                    pmXtrn.OracleType = OracleType.DateTime;
                    pmXtrn.Value = MinDate;
                    sqlParms.Add(pmXtrn);

                    pmXtrn = new OracleParameter();
                    pmXtrn.ParameterName = ":MaxDate";
                    pmXtrn.OracleType = OracleType.DateTime;
                    pmXtrn.Value = MaxDate;
                    sqlParms.Add(pmXtrn);
                }

                // The parameter list matches whichever branch was taken above: five values with a
                // reference, six without.
                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), sqlParms);

                // Any matching row, however many, counts as a duplicate.
                if (rtn.Tables[0].Rows.Count > 0)
                {
                    result = true;
                }

            }
            catch (Exception e)
            {
                string strData = "ExistInUTL045 Error querying the database - " + e.Message;
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
                // Rethrown, unlike the interface version below, so the insert paths stop rather
                // than posting a possible duplicate.
                throw;
            }
            return result;
        }



        /// <summary>
        /// Returns the summed negative amount and pay date of the latest payment batch for one
        /// customer and account, from BIF956_C for "2" and "3" or BIF956 for "4". Top-level rows
        /// are tried first and child rows only when none exist.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentFromBIF956(int portalID, string customer, string account)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("portalID ({0})", portalID)
                    .AppendFormat(", customer ({0})", customer)
                    .AppendFormat(", account ({0})", account);
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetLastPaymentFromBIF956 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder sql = new StringBuilder();
            // Outside the try, so an exception from the settings lookup leaves the method.
            ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(portalID);
            try
            {
                switch (CISConfig.AppVersion)
                {
                    case "2":
                    case "3":
                        // The sum covers only negative amounts, so a result such as -120 means 120
                        // was paid in that batch.
                        sql.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        sql.Append("FROM CISDATA!BIF956_C ");
                        sql.Append("WHERE C_CUSTOMER = :customer ");
                        sql.Append("AND C_ACCOUNT = :account ");
                        sql.Append("AND Y_AMOUNT < 0 ");
                        // The subquery picks one batch id: the newest D_PAYDATE among negative
                        // rows, with the highest I_BATCHID breaking ties.
                        sql.Append("AND I_BATCHID = (SELECT * FROM (SELECT I_BATCHID FROM CISDATA!BIF956_C WHERE C_CUSTOMER = :customer AND C_ACCOUNT = :account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) A WHERE ROWNUM <= 1) ");
                        // Only rows with I_PARENTTR = 0 are summed on the first run.
                        sql.Append("AND I_PARENTTR = 0 ");
                        sql.Append("GROUP BY D_PAYDATE ");
                        break;

                    case "4":
                        sql.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        sql.Append("FROM CISDATA!BIF956 ");
                        sql.Append("WHERE C_CUSTOMER = :customer ");
                        sql.Append("AND C_ACCOUNT = :account ");
                        sql.Append("AND Y_AMOUNT < 0 ");
                        sql.Append("AND I_BATCHID = (SELECT * FROM (SELECT I_BATCHID FROM CISDATA!BIF956 WHERE C_CUSTOMER = :customer AND C_ACCOUNT = :account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) A WHERE ROWNUM <= 1) ");
                        sql.Append("AND I_PARENTTR = 0 ");
                        sql.Append("GROUP BY D_PAYDATE ");
                        break;

                    // An unknown AppVersion leaves the SQL text empty; whatever then fails is
                    // logged by the catch below and the empty DataSet is returned.
                    default:
                        break;
                }
                // Version "2" stores amounts in N_AMOUNT, so every Y_AMOUNT in the text, the
                // subquery included, is replaced.
                if (CISConfig.AppVersion == "2")
                {
                    sql.Replace("Y_AMOUNT", "N_AMOUNT");
                }

                List<System.Data.Common.DbParameter> parameters2 = new List<System.Data.Common.DbParameter>();

                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "customer";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = customer;
                parameters2.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "account";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = account;
                parameters2.Add(oracleParameter);

                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), parameters2);
                // When no top-level rows are found, the same query runs again over child rows
                // only.
                if (rtn.Tables[0].Rows.Count == 0)
                {
                    // Flips the parent filter from top-level rows to rows with a non-zero
                    // I_PARENTTR; the batch choice in the subquery is unchanged.
                    sql.Replace("I_PARENTTR = 0", "I_PARENTTR <> 0");

                    // A new parameter list is built for the second run instead of reusing the
                    // first one.
                    List<System.Data.Common.DbParameter> parameters3 = new List<System.Data.Common.DbParameter>();

                    OracleParameter oracleParameter2 = null;
                    oracleParameter2 = new OracleParameter();
                    oracleParameter2.ParameterName = "customer";
                    oracleParameter2.OracleType = OracleType.Char;
                    oracleParameter2.Value = customer;
                    parameters3.Add(oracleParameter2);

                    oracleParameter2 = new OracleParameter();
                    oracleParameter2.ParameterName = "account";
                    oracleParameter2.OracleType = OracleType.Char;
                    oracleParameter2.Value = account;
                    parameters3.Add(oracleParameter2);
                    rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), parameters3);
                }
            }
            catch (Exception e)
            {
                DataUtilities.WriteLog("GetLastPaymentFromBIF956 Exception: " + e.Message.ToString(), System.Diagnostics.TraceEventType.Error,
                    "Error");
            }
            finally
            {
                sql = null;
            }

            return rtn;
        }

        /// <summary>
        /// Same as GetLastPaymentFromBIF956 but leaves out rows whose trans code appears in
        /// transactionsFiltered, with the same fallback from top-level rows to child rows.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentFromBIF956_Filtered(int portalID, string customer, string account, string transactionsFiltered)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("portalID ({0})", portalID)
                    .AppendFormat(", customer ({0})", customer)
                    .AppendFormat(", account ({0})", account)
                    .AppendFormat(", transactionsFiltered ({0})", transactionsFiltered);
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetLastPaymentFromBIF956_Filtered parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder sql = new StringBuilder();
            ExternalConnectionInfo CISConfig = DataUtilities.GetExternalConnectionInfo(portalID);
            try
            {
                switch (CISConfig.AppVersion)
                {
                    case "2":
                    case "3":
                        sql.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        sql.Append("FROM CISDATA!BIF956_C ");
                        sql.Append("WHERE C_CUSTOMER = :customer ");
                        sql.Append("AND C_ACCOUNT = :account ");
                        sql.Append("AND Y_AMOUNT < 0 ");
                        sql.Append("AND I_BATCHID = (SELECT * FROM (SELECT I_BATCHID FROM CISDATA!BIF956_C WHERE C_CUSTOMER = :customer AND C_ACCOUNT = :account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) A WHERE ROWNUM <= 1) ");
                        sql.Append("AND I_PARENTTR = 0 ");
                        // INSTR finds a code anywhere in the filter text: with the filter
                        // "PAY1,REF2", rows coded PAY1 are dropped, and so are rows coded PAY. A
                        // null filter makes INSTR return NULL, which drops every row. The subquery
                        // does not apply the filter, so the batch is chosen from all codes first.
                        sql.Append("AND INSTR(:transactionsFiltered, C_TRANSCODE) <= 0 ");
                        sql.Append("GROUP BY D_PAYDATE ");
                        break;

                    case "4":
                        sql.Append("SELECT SUM(Y_AMOUNT) AS AMOUNT, D_PAYDATE ");
                        sql.Append("FROM CISDATA!BIF956 ");
                        sql.Append("WHERE C_CUSTOMER = :customer ");
                        sql.Append("AND C_ACCOUNT = :account ");
                        sql.Append("AND Y_AMOUNT < 0 ");
                        sql.Append("AND I_BATCHID = (SELECT * FROM (SELECT I_BATCHID FROM CISDATA!BIF956 WHERE C_CUSTOMER = :customer AND C_ACCOUNT = :account AND Y_AMOUNT < 0 ORDER BY D_PAYDATE DESC, I_BATCHID DESC) A WHERE ROWNUM <= 1) ");
                        sql.Append("AND I_PARENTTR = 0 ");
                        sql.Append("AND INSTR(:transactionsFiltered, C_TRANSCODE) <= 0 ");
                        sql.Append("GROUP BY D_PAYDATE ");
                        break;

                    default:
                        break;
                }

                if (CISConfig.AppVersion == "2")
                {
                    // Version "2" amounts live in N_AMOUNT, so the column name is swapped
                    // throughout the text.
                    sql.Replace("Y_AMOUNT", "N_AMOUNT");
                }

                List<System.Data.Common.DbParameter> parameters2 = new List<System.Data.Common.DbParameter>();

                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "customer";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = customer;
                parameters2.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "account";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = account;
                parameters2.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "transactionsFiltered";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = transactionsFiltered;
                parameters2.Add(oracleParameter);

                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), parameters2);
                // If the filter or the parent rule leaves no rows, the query runs again over child
                // rows.
                if (rtn.Tables[0].Rows.Count == 0)
                {
                    // Only the parent condition changes; the trans code filter stays in place.
                    sql.Replace("I_PARENTTR = 0", "I_PARENTTR <> 0");

                    List<System.Data.Common.DbParameter> parameters3 = new List<System.Data.Common.DbParameter>();

                    OracleParameter oracleParameter2 = null;
                    oracleParameter2 = new OracleParameter();
                    oracleParameter2.ParameterName = "customer";
                    oracleParameter2.OracleType = OracleType.Char;
                    oracleParameter2.Value = customer;
                    parameters3.Add(oracleParameter2);

                    oracleParameter2 = new OracleParameter();
                    oracleParameter2.ParameterName = "account";
                    oracleParameter2.OracleType = OracleType.Char;
                    oracleParameter2.Value = account;
                    parameters3.Add(oracleParameter2);

                    oracleParameter2 = new OracleParameter();
                    oracleParameter2.ParameterName = "transactionsFiltered";
                    oracleParameter2.OracleType = OracleType.Char;
                    oracleParameter2.Value = transactionsFiltered;
                    parameters3.Add(oracleParameter2);

                    rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), parameters3);
                }

            }
            catch (Exception e)
            {
                DataUtilities.WriteLog("GetLastPaymentFromBIF956_Filtered Exception: " + e.Message.ToString(), System.Diagnostics.TraceEventType.Error,
                    "Error");
            }
            finally
            {
                sql = null;
            }

            return rtn;
        }

        /// <summary>
        /// Returns the I_UTL045PK of the newest UTL045 row by T_TRANSDT for one customer and
        /// account, or an empty DataSet when there is none or the query fails.
        /// </summary>
        DataSet IExternalAppDA.GetLastPaymentPKFromUTL045(string customer, string account)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("customer ({0})", customer)
                    .AppendFormat(", account ({0})", account);
            DataUtilities.WriteLog("Oracle : IExternalAppDA::GetLastPaymentPKFromUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            DataSet rtn = new DataSet();
            StringBuilder sql = new StringBuilder();
            try
            {
                sql.Append("SELECT * FROM ");
                sql.Append("(SELECT I_UTL045PK ");
                sql.Append("FROM CISDATA!UTL045 ");
                sql.Append("WHERE C_CUSTOMER = :customer ");
                sql.Append("AND C_ACCOUNT = :account ");
                // Sorting in the inner query lets ROWNUM <= 1 keep just the newest row.
                sql.Append("ORDER BY T_TRANSDT DESC) A ");
                sql.Append("WHERE ROWNUM <= 1 ");

                List<System.Data.Common.DbParameter> parameters2 = new List<System.Data.Common.DbParameter>();

                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "customer";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = customer;
                parameters2.Add(oracleParameter);

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "account";
                oracleParameter.OracleType = OracleType.Char;
                oracleParameter.Value = account;
                parameters2.Add(oracleParameter);

                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), parameters2);

            }
            catch (Exception e)
            {
                DataUtilities.WriteLog("GetLastPaymentPKFromUTL045 Exception: " + e.Message.ToString(), System.Diagnostics.TraceEventType.Error,
                    "Error");
            }
            finally
            {
                sql = null;
            }

            return rtn;
        }
        # endregion

        #region External Application specific methods
        /// <summary>
        /// Interface form of the duplicate check, with three differences from the private one: it
        /// binds by DbType, treats an all-blank reference as no reference, and on any error logs
        /// and returns false instead of rethrowing.
        /// </summary>
        bool IExternalAppDA.ExistInUTL045(string CustomerNumber, string AccountNumber, string TransCode,
            double Amount, string extReference)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("customerNum ({0})", CustomerNumber)
                    .AppendFormat(", accountNum ({0})", AccountNumber)
                    .AppendFormat(", transCode ({0})", TransCode)
                    .AppendFormat(", amount ({0})", Amount);
            DataUtilities.WriteLog("SQLServer : ExternalAppDA::ExistInUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            bool result = false;

            DataSet rtn = new DataSet();
            try
            {

                StringBuilder sql = new StringBuilder();
                sql.Append("SELECT Y_AMOUNT ");
                sql.Append("FROM CISDATA!UTL045 ");
                sql.Append("WHERE C_CUSTOMER = :customerNum AND C_ACCOUNT = :accountNum ");
                sql.Append("AND C_TRANSCODE = :transCode ");
                sql.Append("AND Y_AMOUNT = :amount ");

                List<System.Data.Common.DbParameter> sqlParms = new List<System.Data.Common.DbParameter>();

                OracleParameter pmXtrn = null;

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":customerNum";
                pmXtrn.DbType = DbType.String;
                pmXtrn.Value = CustomerNumber;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":accountNum";
                pmXtrn.DbType = DbType.String;
                pmXtrn.Value = AccountNumber;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":transCode";
                pmXtrn.DbType = DbType.String;
                pmXtrn.Value = TransCode;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":amount";
                pmXtrn.DbType = DbType.Double;

                pmXtrn.Value = -Amount;
                sqlParms.Add(pmXtrn);


                // A reference of "   " takes the time-window branch here. A null reference throws
                // on Trim, which the catch turns into false.
                if (extReference.Trim() != "")
                {
                    sql.Append("AND C_EXTREFERENCE = :extReference ");


                    pmXtrn = new OracleParameter();
                    pmXtrn.ParameterName = ":extReference";
                    pmXtrn.DbType = DbType.String;
                    pmXtrn.Value = extReference;
                    sqlParms.Add(pmXtrn);
                }
                else
                {
                    sql.Append("AND C_EXTREFERENCE IS NULL ");
                    sql.Append("AND T_TRANSDT BETWEEN :MinDate AND :MaxDate ");

                    // Matches rows with no reference stamped from 10 minutes before to 5 minutes
                    // after now.
                    DateTime MinDate = DateTime.Now.AddMinutes(-10);
                    DateTime MaxDate = DateTime.Now.AddMinutes(5);

                    pmXtrn = new OracleParameter();
                    pmXtrn.ParameterName = ":MinDate";
                    pmXtrn.DbType = DbType.DateTime;
                    pmXtrn.Value = MinDate;
                    sqlParms.Add(pmXtrn);

                    pmXtrn = new OracleParameter();
                    pmXtrn.ParameterName = ":MaxDate";
                    pmXtrn.DbType = DbType.DateTime;
                    pmXtrn.Value = MaxDate;
                    sqlParms.Add(pmXtrn);
                }

                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), sqlParms);

                // Any matching row makes the result true.
                if (rtn.Tables[0].Rows.Count > 0)
                {
                    result = true;
                }

            }
            catch (Exception e)
            {
                // Errors are logged and the method returns false, as if no row existed.
                string strData = "ExistInUTL045 Error querying the database - " + e.Message;
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
            }
            return result;
        }

        /// <summary>
        /// Checks whether UTL045 holds a row for this customer, account and trans code whose stored
        /// amount is at least the negated amount. Errors are logged and false is returned.
        /// </summary>
        bool IExternalAppDA.ExistDownPaymentInUTL045(string customerNum, string accountNum, string transCode,
                                                double amount)
        {
            StringBuilder parameters = new StringBuilder()
                    .AppendFormat("customerNum ({0})", customerNum)
                    .AppendFormat(", accountNum ({0})", accountNum)
                    .AppendFormat(", transCode ({0})", transCode)
                    .AppendFormat(", amount ({0})", amount);
            DataUtilities.WriteLog("Oracle : ExternalAppDA::ExistDownPaymentInUTL045 parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");

            bool result = false;
            DataSet rtn = new DataSet();

            try
            {
                StringBuilder sql = new StringBuilder();
                sql.Append("SELECT Y_AMOUNT ");
                sql.Append("FROM CISDATA!UTL045 ");
                sql.Append("WHERE C_CUSTOMER = :customerNum AND C_ACCOUNT = :accountNum ");
                sql.Append("AND C_TRANSCODE = :transCode ");
                // Because payments are stored negative, an amount of 50 compares against -50: a
                // row of -30 qualifies (-30 >= -50) and a row of -80 doesn't, so matches are
                // payments of 50 or less, plus any positive rows.
                sql.Append("AND Y_AMOUNT >= :amount ");

                List<System.Data.Common.DbParameter> sqlParms = new List<System.Data.Common.DbParameter>();

                OracleParameter pmXtrn = null;

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":customerNum";
                pmXtrn.OracleType = OracleType.Char;
                pmXtrn.Value = customerNum;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":accountNum";
                pmXtrn.OracleType = OracleType.Char;
                pmXtrn.Value = accountNum;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":transCode";
                pmXtrn.OracleType = OracleType.Char;
                pmXtrn.Value = transCode;
                sqlParms.Add(pmXtrn);

                pmXtrn = new OracleParameter();
                pmXtrn.ParameterName = ":amount";
                pmXtrn.OracleType = OracleType.Double;

                // The argument is negated to match the stored sign, as in the other checks.
                pmXtrn.Value = -amount;
                sqlParms.Add(pmXtrn);


                rtn = db.GetDataSet(DataUtilities.SQLParse(sql.ToString(), schema), sqlParms);

                if (rtn.Tables[0].Rows.Count > 0)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                string strData = "ExistDownPaymentInUTL045 Error querying the database - " + e.Message;
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
            }

            return result;
        }


        /// <summary>
        /// Returns the convenience fee from the first CON246 row, by I_CON246PK, whose payment
        /// origin contains the given text. Errors are logged and 0 is returned.
        /// </summary>
        decimal IExternalAppDA.GetCCConvenienceFee(string origin)
        {
            StringBuilder parameters = new StringBuilder()
                .AppendFormat("Origin ({0})", origin);
            DataUtilities.WriteLog("Oracle : ExternalAppDA::GetCCConvenienceFee parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");


            decimal rtn = 0;
            StringBuilder sql = new StringBuilder();
            List<System.Data.Common.DbParameter> parameters2 = new List<System.Data.Common.DbParameter>();
            try
            {
                sql.Append("SELECT * FROM ");
                sql.Append("(SELECT Y_CONVFEE ");
                sql.Append("FROM CISDATA!CON246 ");
                // A substring match: origin "WEB" matches "WEB" and "MOBILEWEB". An empty origin
                // turns the pattern into '%%', which matches every non-null origin.
                sql.Append("WHERE C_PAYMENTORIGIN LIKE '%' || :Origin || '%' ");
                sql.Append("ORDER BY I_CON246PK) A ");
                sql.Append("WHERE ROWNUM <= 1 ");



                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "Origin";
                oracleParameter.OracleType = OracleType.Char;

                oracleParameter.Value = origin;
                parameters2.Add(oracleParameter);

                // Convert.ToDecimal gives 0 for a null result, and an exception such as a DBNull
                // value leaves rtn at 0.
                rtn = Convert.ToDecimal(db.GetScalar(DataUtilities.SQLParse(sql.ToString(), schema), parameters2));

            }
            catch (Exception e)
            {
                string strData = "GetCCConvenienceFee Exception -" + e.ToString();
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                parameters2 = null;
                sql = null;
            }

            return rtn;
        }


        /// <summary>
        /// Returns the trans code of the first CON246 row whose payment origin contains the given
        /// text, chosen in the same way as the fee lookup. Errors are logged and an empty string is
        /// returned.
        /// </summary>
        string IExternalAppDA.GetTransCodeForCCConvenienceFee(string origin)
        {
            StringBuilder parameters = new StringBuilder()
                .AppendFormat("Origin ({0})", origin);
            DataUtilities.WriteLog("Oracle : ExternalAppDA::GetTransCodeForCCConvenienceFee parameters: " + parameters.ToString(),
                System.Diagnostics.TraceEventType.Information, "Information");


            string rtn = "";
            StringBuilder sql = new StringBuilder();
            List<System.Data.Common.DbParameter> parameters2 = new List<System.Data.Common.DbParameter>();
            try
            {
                sql.Append("SELECT * FROM ");
                sql.Append("(SELECT C_TRANSCODE ");
                sql.Append("FROM CISDATA!CON246 ");
                sql.Append("WHERE C_PAYMENTORIGIN LIKE '%' || :Origin || '%' ");
                sql.Append("ORDER BY I_CON246PK) A ");
                sql.Append("WHERE ROWNUM <= 1 ");



                OracleParameter oracleParameter = null;

                oracleParameter = new OracleParameter();
                oracleParameter.ParameterName = "Origin";
                oracleParameter.OracleType = OracleType.Char;

                oracleParameter.Value = origin;
                parameters2.Add(oracleParameter);

                // If the scalar is null, ToString throws and the catch leaves rtn empty.
                rtn = db.GetScalar(DataUtilities.SQLParse(sql.ToString(), schema), parameters2).ToString();

            }
            catch (Exception e)
            {
                string strData = "GetTransCodeForCCConvenienceFee Exception -" + e.ToString();
                DataUtilities.WriteLog(strData, System.Diagnostics.TraceEventType.Error, "Error");
            }
            finally
            {
                parameters2 = null;
                sql = null;
            }
            return rtn;
        }


        /// <summary>
        /// Returns true only if a connection with the given string can be opened; any failure is
        /// logged and gives false.
        /// </summary>
        bool IExternalAppDA.CISDbAccessible(string cisConnectionString)
        {
            bool result = false;
            try
            {
                using (OracleConnection Con = new OracleConnection(cisConnectionString))
                {
                    Con.Open();
                    // Set between Open and Close, so a failure in Close is still logged although
                    // the result is already true.
                    result = true;
                    Con.Close();
                }
            }
            catch (Exception e)
            {
                DataUtilities.WriteLog("CISDbAccessible - Exception: " + e.Message,
                    System.Diagnostics.TraceEventType.Error,
                    "Error");
            }
            return result;
        }

        #endregion // external application specific methods

        #region Class variables

        /// <summary>
        /// Created in the constructor and used for every query that does not open its own
        /// OracleConnection.
        /// </summary>
        private Db db = null;
        /// <summary>
        /// Passed with each SQL text to DataUtilities.SQLParse.
        /// </summary>
        private string schema = "";

        #endregion

        #region IExternalAppDA Members

        /// <summary>
        /// Setting this, together with ExternalSource, before InsertUTL045 lets the "3" and "4"
        /// writers fetch and clear the stored split rows.
        /// </summary>
        IPaymentGatewayDA IExternalAppDA.PaymentGatewayDA
        {
            set
            {
                _paymentGatewayDA = value;
            }
            get
            {
                return _paymentGatewayDA;
            }
        }
        /// <summary>
        /// A value above 0 makes the "3" and "4" writers clear the stored split rows after a full
        /// posting; 0 skips that step.
        /// </summary>
        double IExternalAppDA.ParameterId { get { return _parameterId; } set { _parameterId = value; } }
        /// <summary>
        /// While it is null, no stored rows are fetched and the payment is posted as one row.
        /// </summary>
        string IExternalAppDA.ExternalSource { get { return _externalSource; } set { _externalSource = value; } }



        #endregion

        /// <summary>
        /// Sends an alert mail built from four app settings. A missing setting is only logged, and
        /// any failure while sending is caught and logged, so the caller is never interrupted.
        /// </summary>
        private void SendAlertEmail(string msgBody)
        {
            try
            {
                string smtpServer = System.Configuration.ConfigurationManager.AppSettings["smtpServer"];
                string senderAddress = System.Configuration.ConfigurationManager.AppSettings["emailAddressFrom"];
                string recipientAddresses = System.Configuration.ConfigurationManager.AppSettings["emailAddressesTo"];
                string emailSubject = System.Configuration.ConfigurationManager.AppSettings["emailSubject"];

                // All four settings must be non-empty; otherwise the values are logged and nothing
                // is sent.
                if (string.IsNullOrEmpty(smtpServer) || string.IsNullOrEmpty(senderAddress) || string.IsNullOrEmpty(recipientAddresses) || string.IsNullOrEmpty(emailSubject))
                {
                    string msg = string.Format("ExternalAppDAOracleServer::SendAlertEmail - unable to sent email due to invalid web.config setup.  smtpServer: ({0}) emailAddressFrom: ({1})  emailAddressesTo: ({2})  emailSubject: ({3})",
                        smtpServer, senderAddress, recipientAddresses, emailSubject);
                    DataUtilities.WriteLog(msg, TraceEventType.Error, "Error");
                }
                else
                {
                    using MailMessage msg = new MailMessage();

                    msg.From = new MailAddress(senderAddress);

                    msg.Subject = emailSubject;
                    msg.Body = msgBody;
                    // Recipients are split on ';'. A trailing semicolon leaves an empty entry, for
                    // which MailAddress throws; the catch logs it and no mail goes out.
                    string[] ss = recipientAddresses.Split(';');
                    foreach (string emailAdd in ss)
                    {
                        msg.To.Add(new MailAddress(emailAdd));
                    }

                    using SmtpClient smtp = new SmtpClient(smtpServer);
                    // The using declarations dispose the message and the client when this block
                    // ends.
                    smtp.Send(msg);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; the error is not passed on.
                DataUtilities.WriteLog("ExternalAppDASQLServer::SendAlertEmail - Error: " + ex.Message, System.Diagnostics.TraceEventType.Error, "Error");
            }
        }
    }
}
