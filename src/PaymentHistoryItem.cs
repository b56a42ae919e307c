/*
 * Groups customer, account, free-text info, two token strings and a long ID in a mutable value
 * type; it has no ToString override, so printing it yields the type name rather than its field
 * values.
 */
namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct PaymentHistoryItem
    {
        private string _Customer;
        private string _Account;
        private string _info;
        private string _ccToken;
        private string _ecToken;
        private long _ID;

        public string Customer { get { return _Customer; } set { _Customer = value; } }
        public string Account { get { return _Account; } set { _Account = value; } }
        public string Info { get { return _info; } set { _info = value; } }
        public string CCToken { get { return _ccToken; } set { _ccToken = value; } }
        public string ECToken { get { return _ecToken; } set { _ecToken = value; } }

        public long ID { get { return _ID; } set { _ID = value; } }
    }
}
