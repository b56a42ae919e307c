/*
 * Holds the inputs for voiding one transaction in a mutable value type and writes all ten fields
 * into one labelled line through ToString. Key and Token pass through DataUtilities.Abbreviate,
 * and the rest are written as stored.
 */
using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct TransactionVoidParameter
    {
        private int _PortalID;
        private string _Key;
        
        private string _ThirdParty;
        /// <summary>
        /// An unset ApprovalDate is DateTime.MinValue, which ToString prints in the current
        /// culture's general date format.
        /// </summary>
        private DateTime _ApprovalDate;
        private double _Amount;
        /// <summary>
        /// TransactionID is a string in this struct, so any text, including null, is accepted.
        /// </summary>
        private string _TransactionID;
        private string _Token;
        private string _ExternalSource;
        private string _BrowserInfo;

        private int _PK_UTL045;


        public int PortalID { get { return _PortalID; } set { _PortalID = value; } }
        public string Key { get { return _Key; } set { _Key = value; } }

        public string ThirdParty { get { return _ThirdParty; } set { _ThirdParty = value; } }
        public DateTime ApprovalDate { get { return _ApprovalDate; } set { _ApprovalDate = value; } }
        public double Amount { get { return _Amount; } set { _Amount = value; } }
        public string TransactionID { get { return _TransactionID; } set { _TransactionID = value; } }
        public string Token { get { return _Token; } set { _Token = value; } }
        public string ExternalSource { get { return _ExternalSource; } set { _ExternalSource = value; } }
        public string BrowserInfo { get { return _BrowserInfo; } set { _BrowserInfo = value; } }
        public int PK_UTL045 { get { return _PK_UTL045; } set { _PK_UTL045 = value; } }

        /// <summary>
        /// Fields are written in declaration order with "Name (value)" labels; null strings written
        /// directly appear as empty parentheses, and Amount and ApprovalDate follow the current
        /// culture's number and date formats.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ss = new StringBuilder()
                .Append("Transaction Void Parameter: ")
                .AppendFormat("PortalID ({0})", PortalID)
                .AppendFormat(", Key ({0})", DataUtilities.Abbreviate(Key))

                .AppendFormat(", ThirdParty ({0})", ThirdParty)
                .AppendFormat(", ApprovalDate ({0})", ApprovalDate)
                .AppendFormat(", Amount ({0})", Amount)
                .AppendFormat(", TransactionID ({0})", TransactionID)
                .AppendFormat(", Token ({0})", DataUtilities.Abbreviate(Token))
                .AppendFormat(", ExternalSource ({0})", ExternalSource)
                .AppendFormat(", BrowserInfo ({0})", BrowserInfo)
                .AppendFormat(", PK_UTL045 ({0})", PK_UTL045);

            return ss.ToString();
        }
    }
}
