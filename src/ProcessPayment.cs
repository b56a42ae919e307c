/*
 * Gathers the inputs of one payment request in a mutable value type, including a list of key/value
 * pairs. It has no ToString override and no validation, so any combination of values can be
 * stored.
 */
using System.Collections.Generic;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct ProcessPayment
    {
        private int _PortalID;
        private string _key;
        private string _customer;
        private string _account;
        private int _transactionID;
        private double _amount;
        private string _externalSource;
        private string _transactionCode;
        private bool _insertUTL045;
        private double _uniqueId;

        /// <summary>
        /// A reference-typed list inside a struct: copying a ProcessPayment copies only the
        /// reference, so all copies share and mutate the same list, and it is null in a default
        /// instance until assigned.
        /// </summary>
        private List<PaymentParameterList> _authorizationValues;

        public int PortalID { get { return _PortalID; } set { _PortalID = value; } }
        public string Key { get { return _key; } set { _key = value; } }
        public string Customer { get { return _customer; } set { _customer = value; } }
        public string Account { get { return _account; } set { _account = value; } }
        public int TransactionID { get { return _transactionID; } set { _transactionID = value; } }
        public double Amount { get { return _amount; } set { _amount = value; } }
        public string ExternalSource { get { return _externalSource; } set { _externalSource = value; } }

        public string TransactionCode { get { return _transactionCode; } set { _transactionCode = value; } }
        public bool InsertUTL045 { get { return _insertUTL045; } set { _insertUTL045 = value; } }

        /// <summary>
        /// A double holds whole numbers exactly only up to 2^53.
        /// </summary>
        public double UniqueId { get { return _uniqueId; } set { _uniqueId = value; } }

        public List<PaymentParameterList> AuthorizationValues { get { return _authorizationValues; } set { _authorizationValues = value; } }
    }
}
