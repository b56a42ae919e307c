/*
 * Bundles an ID with customer, account, account-number and routing-number strings in a mutable
 * value type; every property stores and returns its backing field unchanged, with no validation,
 * so null strings pass through.
 */
namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct ECheckPaymentProfile
    {
        private long _ID;
        private string _Customer;
        private string _Account;
        private string _AccountNumber;
        private string _RoutingNumber;

        /// <summary>
        /// A public field rather than a property; it is false in a default instance.
        /// </summary>
        public bool IsFilled;

        public long ID { get { return _ID; } set { _ID = value; } }
        public string Customer { get { return _Customer; } set { _Customer = value; } }
        public string Account { get { return _Account; } set { _Account = value; } }

        public string AccountNumber { get { return _AccountNumber; } set { _AccountNumber = value; } }
        public string RoutingNumber { get { return _RoutingNumber; } set { _RoutingNumber = value; } }
    }
	
}
