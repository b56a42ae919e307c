/*
 * Collects the parameters of a recurring payment in a mutable value type and writes most of them
 * into one labelled line through ToString. Properties are bare get/set pairs with no checks.
 * ToString emits sixteen of the nineteen fields: Name, RecurringID and CardType are not written.
 * Key passes through DataUtilities.Abbreviate, while customer and account numbers and the other
 * written values appear as stored.
 */
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct RecurringPaymentParameter
    {

        private int _PortalID;
        private string _Key;

        private string _ThirdParty;
        /// <summary>
        /// Amount and FeeAmount are separate doubles; nothing here adds them together or checks
        /// their sign.
        /// </summary>
        private double _Amount;
        private double _FeeAmount;
        private string _Notes;
        private string _Name;
        private string _CustomerNumber;
        private string _AccountNumber;
        private int _TransactionID;
        private string _RecurringID;
        private string _TransactionCode;
        private string _CardType;
        private string _BrowserInfo;
        private string _Comment1;
        private string _Comment2;
        
        private string _ExternalSource;
        private bool _InsertUTL045;

        private string _CISAccountType;

        public int PortalID { get { return _PortalID; } set { _PortalID = value; } }
        public string Key { get { return _Key; } set { _Key = value; } }

        public string ThirdParty { get { return _ThirdParty; } set { _ThirdParty = value; } }
        public double Amount { get { return _Amount; } set { _Amount = value; } }
        public double FeeAmount { get { return _FeeAmount; } set { _FeeAmount = value; } }
        public string Notes { get { return _Notes; } set { _Notes = value; } }
        public string Name { get { return _Name; } set { _Name = value; } }
        public string CustomerNumber { get { return _CustomerNumber; } set { _CustomerNumber = value; } }
        public string AccountNumber { get { return _AccountNumber; } set { _AccountNumber = value; } }
        public int TransactionID { get { return _TransactionID; } set { _TransactionID = value; } }
        public string RecurringID { get { return _RecurringID; } set { _RecurringID = value; } }
        public string TransactionCode { get { return _TransactionCode; } set { _TransactionCode = value; } }
        public string CardType { get { return _CardType; } set { _CardType = value; } }
        public string BrowserInfo { get { return _BrowserInfo; } set { _BrowserInfo = value; } }
        public string Comment1 { get { return _Comment1; } set { _Comment1 = value; } }
        public string Comment2 { get { return _Comment2; } set { _Comment2 = value; } }
        public string ExternalSource { get { return _ExternalSource; } set { _ExternalSource = value; } }
        public bool InsertUTL045 { get { return _InsertUTL045; } set { _InsertUTL045 = value; } }

        public string CISAccountType { get { return _CISAccountType; } set { _CISAccountType = value; } }

        /// <summary>
        /// Appends one labelled segment per statement. Labels vary: some take the form "Key = (..)"
        /// and others "ThirdParty (..)", Comment1 and Comment2 are labelled in lower case, and the
        /// BrowserInfo segment ends with a space before the next comma, so text matching on this
        /// output must allow for each form.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ss = new StringBuilder();

            ss.Append("Credit Card Payment Parameter: ");
            ss.AppendFormat("PortalID ({0})", PortalID);
            // The key is handed to DataUtilities.Abbreviate instead of being appended directly.
            ss.AppendFormat(", Key = ({0})", DataUtilities.Abbreviate(Key));

            ss.AppendFormat(", ThirdParty ({0})", ThirdParty);

            ss.AppendFormat(", BrowserInfo ({0}) ", BrowserInfo);
            ss.AppendFormat(", Notes ({0})", Notes);
            ss.AppendFormat(", TransactionID ({0})", TransactionID);
            ss.AppendFormat(", TransactionCode ({0})", TransactionCode);

            ss.AppendFormat(", CustomerNumber ({0})", CustomerNumber);
            ss.AppendFormat(", AccountNumber ({0})", AccountNumber);

            // Formatted with the current culture, so 12.5 prints as "Amount = (12.5)" with a
            // decimal point and as "Amount = (12,5)" with a decimal comma.
            ss.AppendFormat(", Amount = ({0})", Amount);
            ss.AppendFormat(", FeeAmount ({0})", FeeAmount);
            ss.AppendFormat(", comment1 = ({0})", Comment1);
            ss.AppendFormat(", comment2 = ({0})", Comment2);
            ss.AppendFormat(", CISAccountType = ({0})", CISAccountType);
            ss.AppendFormat(", ExternalSource = ({0})", ExternalSource);
            // The explicit ToString yields "True" or "False", the same text AppendFormat would
            // produce for the bool itself.
            ss.AppendFormat(", InsertUTL045 = ({0})", InsertUTL045.ToString());

            return ss.ToString();
        }
    }
}
