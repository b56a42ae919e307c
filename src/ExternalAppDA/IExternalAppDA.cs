using System;
using System.Data;
using Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA;

namespace Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA
{
    /// <summary>
    /// Data access for payment records in the UTL045 and BIF956 tables and their related settings.
    /// </summary>
    public interface IExternalAppDA
    {
        double ParameterId { get; set; }
        string ExternalSource { get; set; }
        /// <summary>
        /// Settable so the payment gateway data access can be supplied after construction.
        /// </summary>
        IPaymentGatewayDA PaymentGatewayDA { get; set; }

        string InsertUTL045(
            int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount, string ExtReference,
            string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate );
        /// <summary>
        /// Same arguments as InsertUTL045 plus two flags for how an extra payment relates to a
        /// bill.
        /// </summary>
        string InsertUTL045_2(int PortalID, string Key, string CustomerNumber, string AccountNumber, string TransCode, double Amount,
                            string ExtReference, string Token, string ExtSource, int PaymentGatwayID, DateTime PaymentDate,
                            bool isExtraPayAddedInBill, bool isExtraPayNoBill);
        int GetUTL045Counter( );
        bool UpdateUTL045( int pk, bool reprocessed, string description );
        /// <summary>
        /// This method should retrieve the records that were created
        /// between the given dates
        /// </summary>
        DataSet GetUTL045Recs( DateTime MinDate, DateTime MaxDate );
        DataSet GetDonationTransCode();
        /// <summary>
        /// Get encryption settings
        /// </summary>
        SYS001Info GetSys001Info_V3();

        /// <summary>
        /// Attempt to find the last transaction for given customer/acct on UTL045 table
        /// </summary>
        DataSet GetLastPaymentFromUTL045(int portalID, string customer, string account);

        /// <summary>
        /// Store information about payment into cash register
        /// </summary>
        bool InsertUTL045_V3_NoPayAuthorizer(ExternalConnectionInfo CISConfig, string CustomerNumber,
            string AccountNumber, string TransCode, double Amount, string payProvider,
            string branchNum,string bankAccountNum,string accountType,string ACHCustomerName);
        /// <summary>
        /// Retrieves the account type for given customer/acct
        /// </summary>
        string GetAccountType(string CustomerNumber, string AccountNumber);
        
        /// <summary>
        /// Retrieves last extra payment from BIF956
        /// </summary>
        DataSet GetLastPaymentFromBIF956(int portalID, string customer, string account);

        /// <summary>
        /// Retrieves last extra payment from BIF956 filtered by trans type list
        /// </summary>
        DataSet GetLastPaymentFromBIF956_Filtered(int portalID, string customer, string account, string transactionsFiltered);

        /// <summary>
        /// Retrieves last extra payment from UTL045-FROM PAY006
        /// </summary>
        DataSet GetLastPaymentPKFromUTL045(string customer, string account);

        /// <summary>
        /// Does a UTL045 record exists with Cust, Account, TransCode, Amount and Extreference params?
        /// </summary>
        bool ExistInUTL045(string CustomerNumber, string AccountNumber, string TransCode, double Amount, string extReference);

        /// <summary>
        /// Does a UTL045 record exists with Cust, Account, TransCode and Amount params?
        /// </summary>
        bool ExistDownPaymentInUTL045(string CustomerNumber, string AccountNumber, string TransCode, double Amount);

        /// <summary>
        /// Returns decimal while the payment amounts here are double, so callers must convert
        /// before combining them.
        /// </summary>
        decimal GetCCConvenienceFee(string origin);

        /// <summary>
        /// The default is compiled into each caller, so changing it affects only callers that are
        /// rebuilt.
        /// </summary>
        string GetTransCodeForCCConvenienceFee(string origin = "LNK");

        /// <summary>
        /// Takes the connection string as an argument, so any CIS database can be checked.
        /// </summary>
        bool CISDbAccessible(string cisConnectionString);
    }
}
