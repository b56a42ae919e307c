/*
 * Declares the data access contract for the payment gateway: log entries, response-code lookups,
 * payment record queries by portal and date, customer payment history, postback parameters and
 * staged payment lists. Most methods are scoped by a portal ID, and many also by a key. Adding and
 * retrieving history items and retrieving e-check profiles take encryption settings, either as one
 * SYS001Info or as its separate fields.
 */
using System;
using System.Data;
using System.Collections.Generic;

namespace Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA
{
    public interface IPaymentGatewayDA
    {
        /// <summary>
        /// Create a new Log Entry for given transaction
        /// </summary>
        int CreateLogEntry(int PortalID, string Key, string CustomerNumber, string AccountNumber, string Type, string Code,
            string ThirdParty, string ResponseCode, string BrowserInfo, double dblAmount, int ParentTrans, string ExtReference, string ExtSource);

        int GetCSIOrganizationID(int PortalID);
        Dictionary<string,string> GetResponseCodes(string ThirdParty,int PortalID,string locale);
        DataSet GetPAY006Recs( int PortalID, DateTime MinDate, DateTime MaxDate );
        DataSet GetPayTransYears(int portalID);
        DataSet GetApprovalPayByYearMonth( int portalID, int year, int month );
        DataSet GetApprovalPayByCustAcct( int portalID, string customer, string account, double amount, DateTime dateTime );
        DataSet GetPaymentByPK( Int64 pk );
        string GetResponseDesc( string ThirdParty, int PortalID, string locale, string responseCode );
        /// <summary>
        /// EncKey, iteration, salt and vector mirror the EncKey, Iteration, Salt and Vector fields
        /// of SYS001Info, which the retrieve methods below take whole.
        /// </summary>
        bool AddCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item, string EncKey, int iteration, string salt, string vector);
        bool DeleteCustomerPaymentHistoryItem(int PortalID, string Key, PaymentHistoryItem item);
        List<PaymentHistoryItem> RetrieveCustomerPaymentHistoryItems(int PortalID, string Key, string Customer, string Account, SYS001Info sys001Info);
        ECheckPaymentProfile RetrieveECheckProfile(long ProfileId, SYS001Info sys001Info);
        bool StorePostbackParameters(int portalID, string[] parameters);
        string[] RetrievePostbackParameters(int PortalID, string Customer, string Account, string ExtSource, string SettleCode);
        /// <summary>
        /// InsertPaymentData, GetPaymentData and ClearPaymentData take the same four arguments
        /// (portal, key, external source and UniqueID) to address the list of
        /// CustomerAccountPayment items they store, read back and clear.
        /// </summary>
        bool InsertPaymentData(int PortalID, string Key, string ExternalSource, double UniqueID, List<CustomerAccountPayment> items);
        List<CustomerAccountPayment> GetPaymentData(int PortalID, string Key, string ExternalSource, double UniqueID);
        bool ClearPaymentData(int PortalID, string Key, string ExternalSource, double UniqueID);
    }
}
