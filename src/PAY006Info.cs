/*
 * Holds one payment record's fields in a mutable value type and writes all thirteen of them into a
 * single labelled line through ToString. Every property is a bare get/set over its backing field,
 * so nothing is checked or converted on assignment. ToString orders the fields differently from
 * their declarations, starting with PortalID and ending with PAY006PK. It writes every value as
 * stored, with none passed through DataUtilities.Abbreviate.
 */
using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct PAY006Info
    {
        private string _CustomerNumber;
        private string _AccountNumber;
        private DateTime _PaymentDate;

        private string _CallCode;
        private string _ThirdParty;
        private double _Amount;
        private int _PAY006PK;
        private int _PortalID;
        private string _Type;
        private string _ControlCode;
        private string _BrowserInfo;

        private int _ParentTrans;
        private string _ExternalReference;

        public string CustomerNumber { get { return _CustomerNumber; } set { _CustomerNumber = value; } }
        public string AccountNumber { get { return _AccountNumber; } set { _AccountNumber = value; } }
        /// <summary>
        /// Left unset, this is DateTime.MinValue, as for any default struct field.
        /// </summary>
        public DateTime PaymentDate { get { return _PaymentDate; } set { _PaymentDate = value; } }
        public string CallCode { get { return _CallCode; } set { _CallCode = value; } }

        public string ThirdParty { get { return _ThirdParty; } set { _ThirdParty = value; } }
        /// <summary>
        /// Stored as a binary double, so a decimal amount such as 0.1 is held only approximately.
        /// </summary>
        public double Amount { get { return _Amount; } set { _Amount = value; } }
        public int PAY006PK { get { return _PAY006PK; } set { _PAY006PK = value; } }
        public int PortalID { get { return _PortalID; } set { _PortalID = value; } }
        public string Type { get { return _Type; } set { _Type = value; } }
        public string ControlCode { get { return _ControlCode; } set { _ControlCode = value; } }
        public string BrowserInfo { get { return _BrowserInfo; } set { _BrowserInfo = value; } }
        public int ParentTrans { get { return _ParentTrans; } set { _ParentTrans = value; } }
        public string ExternalReference { get { return _ExternalReference; } set { _ExternalReference = value; } }

        /// <summary>
        /// Each value goes through AppendFormat with the current culture, so the Amount and
        /// PaymentDate text depends on it; for example, Amount 12.5 prints as "Amount (12.5)" under
        /// a culture with a decimal point and as "Amount (12,5)" under one with a decimal comma.
        /// Null strings print as empty parentheses.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ss = new StringBuilder()
                .Append("PAY 006 Info: ")
                .AppendFormat("PortalID ({0})", PortalID)
                .AppendFormat(", ThirdParty ({0})", ThirdParty)

                .AppendFormat(", BrowserInfo ({0})", BrowserInfo)

                .AppendFormat(", CallCode ({0})", CallCode)
                .AppendFormat(", ControlCode ({0})", ControlCode)

                .AppendFormat(", AccountNumber ({0})", AccountNumber)
                .AppendFormat(", CustomerNumber ({0})", CustomerNumber)

                .AppendFormat(", Amount ({0})", Amount)
                .AppendFormat(", PaymentDate ({0})", PaymentDate)
                .AppendFormat(", ParentTrans ({0})", ParentTrans)
                .AppendFormat(", Type ({0})", Type)
                .AppendFormat(", ExternalReference ({0})", ExternalReference)

                .AppendFormat(", PAY006PK ({0})", PAY006PK)
                ;

            return ss.ToString();
        }
    }
}
