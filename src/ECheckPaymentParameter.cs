/*
 * Holds the values for one electronic-check payment in a settable struct and renders them as one
 * line of text through ToString. Each property reads or writes its own backing field with no
 * checks, so the mandatory and non-negative notes on the fields are not enforced here. ToString
 * reads the properties in a fixed order. It passes the Key, DL, SS, CheckAccountNumber and
 * RoutingNumber values through DataUtilities.Abbreviate, while every other printed value goes out
 * as stored.
 */
using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Being a struct, every assignment or by-value argument copies all fields, so a change made to
    /// a copy is not seen by the holder of the original. A default instance has PortalID 0, Amount
    /// and FeeAmount 0.0, every string null and InsertUTL045 false.
    /// </summary>
    public struct ECheckPaymentParameter
    {
        #region Fields

        /// <summary>
        /// Zero, the default, already meets the non-negative rule, so an instance whose PortalID
        /// was never set cannot be told apart from portal 0 by this value alone.
        /// </summary>
        private Int32 _PortalID;  // mandatory field; it must be a non negative value

        /// <summary>
        /// For Paymentus 3.0, the key is used in the PayBill.Customer_Payment_id field
        /// </summary>
        private String _Key;

        private String _ThirdParty;
        /// <summary>
        /// Stored as a Double, so an amount such as 12.10 may not be held exactly; ToString prints
        /// it with the current culture's number format, for example 12.1.
        /// </summary>
        private Double _Amount; // mandatory field
        private Double _FeeAmount;

        private String _Name;
        private String _Address;
        private String _City;
        private String _County;
        private String _State;
        private String _ZIPCode;
        private String _Country;

        private String _eMail;
        private String _PhoneNumber;

        private String _Notes;
        private String _CustomerNumber;     // mandatory
        private String _AccountNumber;      // mandatory if InsertUTL045 == true
        private String _AccountType;    // "Checking or Savings"
        private String _RoutingNumber;  // mandatory
        private String _CheckAccountNumber; // mandatory
        private String _CheckNumber;

        /// <summary>
        /// Stays 0 until assigned, and ToString prints that 0 as is.
        /// </summary>
        private Int32 _TransactionID;
        /// <summary>
        /// Held as free text; nothing here limits it to the listed kinds.
        /// </summary>
        private String _CheckType;  // WEB, CCD+, MAIL

        private String _SS;
        private String _DL;
        private String _BrowserInfo;
        private String _TransactionCode;
        
        private String _ExternalSource;
        /// <summary>
        /// False in a default instance, which is the case in which _AccountNumber is not marked
        /// mandatory.
        /// </summary>
        private Boolean _InsertUTL045;

        private String _Comment1;
        private String _Comment2;

        /// <summary>
        /// This field and the six below it, through _uniqueId, are not printed by ToString, so they
        /// never appear in its output.
        /// </summary>
        private Boolean _amountReadOnly;
        private Double _totalAmount;
        private Boolean _paramedicFee;
        private Double _donationAmount;

        private String _debitTransCode;
        private String _creditTransCode;

        /// <summary>
        /// A Double, not an integer type, so a whole-number id above 2^53 can lose its low digits
        /// when stored.
        /// </summary>
        private Double _uniqueId;

        private String _CISAccountType;
        #endregion
        #region public methods
        #region Properties
        /// <summary>
        /// int
        /// </summary>
        public Int32 PortalID  // mandatory field; it must be a non negative value
        {
            get { return this._PortalID; }
            // Accepts negative values as well; no range check runs on assignment.
            set { this._PortalID = value; }
        }
        public String Key
        {
            get { return this._Key; }
            set { this._Key = value; }
        }
        public String ThirdParty
        {
            get { return this._ThirdParty; }
            set { this._ThirdParty = value; }
        }
        public Double Amount // mandatory field
        {
            get { return this._Amount; }
            set { this._Amount = value; }
        }
        public Double FeeAmount
        {
            get { return this._FeeAmount; }
            set { this._FeeAmount = value; }
        }
        public String Name
        {
            get { return this._Name; }
            set { this._Name = value; }
        }
        public String Address
        {
            get { return this._Address; }
            set { this._Address = value; }
        }
        public String City
        {
            get { return this._City; }
            set { this._City = value; }
        }
        public String County
        {
            get { return this._County; }
            set { this._County = value; }
        }
        public String State
        {
            get { return this._State; }
            set { this._State = value; }
        }
        public String ZIPCode
        {
            get { return this._ZIPCode; }
            set { this._ZIPCode = value; }
        }
        public String Country
        {
            get { return this._Country; }
            set { this._Country = value; }
        }
        public String eMail
        {
            get { return this._eMail; }
            set { this._eMail = value; }
        }
        public String PhoneNumber
        {
            get { return this._PhoneNumber; }
            set { this._PhoneNumber = value; }
        }
        public String Notes
        {
            get { return this._Notes; }
            set { this._Notes = value; }
        }
        public String CustomerNumber     // mandatory field
        {
            get { return this._CustomerNumber; }
            set { this._CustomerNumber = value; }
        }
        public String AccountNumber
        {
            get { return this._AccountNumber; }
            set { this._AccountNumber = value; }
        }
        public String AccountType
        {
            get { return this._AccountType; }
            set { this._AccountType = value; }
        }
        public String RoutingNumber
        {
            get { return this._RoutingNumber; }
            set { this._RoutingNumber = value; }
        }
        public String CheckAccountNumber
        {
            get { return this._CheckAccountNumber; }
            set { this._CheckAccountNumber = value; }
        }
        public String CheckNumber
        {
            get { return this._CheckNumber; }
            set { this._CheckNumber = value; }
        }

        // This value will be read from the server duing the Transaction Insert
        public Int32 TransactionID
        {
            get { return this._TransactionID; }
            set { this._TransactionID = value; }
        }
        public String CheckType
        {
            get { return this._CheckType; }
            set { this._CheckType = value; }
        }
        public String SS
        {
            get { return this._SS; }
            set { this._SS = value; }
        }
        public String DL
        {
            get { return this._DL; }
            set { this._DL = value; }
        }
        public String BrowserInfo
        {
            get { return this._BrowserInfo; }
            set { this._BrowserInfo = value; }
        }
        public String TransactionCode
        {
            get { return this._TransactionCode; }
            set { this._TransactionCode = value; }
        }

        public String ExternalSource
        {
            get { return this._ExternalSource; }
            set { this._ExternalSource = value; }
        }
        public Boolean InsertUTL045
        {
            get { return this._InsertUTL045; }
            set { this._InsertUTL045 = value; }
        }
        public String Comment1
        {
            get { return this._Comment1; }
            set { this._Comment1 = value; }
        }
        public String Comment2
        {
            get { return this._Comment2; }
            set { this._Comment2 = value; }
        }

        /// <summary>
        /// Plain flag; nothing in this struct reads it to block changes to Amount.
        /// </summary>
        public bool AmountReadOnly
        {
            get { return this._amountReadOnly; }
            set { this._amountReadOnly = value; }
        }

        public double TotalAmount
        {
            get { return this._totalAmount; }
            set { this._totalAmount = value; }
        }

        public bool ParamedicFee
        {
            get { return this._paramedicFee; }
            set { this._paramedicFee = value; }
        }

        public double DonationAmount
        {
            get { return this._donationAmount; }
            set { this._donationAmount = value; }
        }

        public String DebitTransCode
        {
            get { return this._debitTransCode; }
            set { this._debitTransCode = value; }
        }

        public String CreditTransCode
        {
            get { return this._creditTransCode; }
            set { this._creditTransCode = value; }
        }

        public Double UniqueId
        {
            get { return this._uniqueId; }
            set { this._uniqueId = value; }
        }

        public String CISAccountType
        {
            get { return this._CISAccountType; }
            set { this._CISAccountType = value; }
        }
        #endregion
        #endregion public methods
        #region public methods
        /// <summary>
        /// Builds a single line that starts with a fixed label, then gives a name and a
        /// parenthesised value for each field in a fixed order; a null string prints as empty
        /// parentheses, since String.Format treats null arguments as empty.
        /// </summary>
        public override String ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("ECheck Payment Parameter: ");

            b.AppendFormat("PortalID ({0})", this.PortalID);
            // Key is abbreviated here just as in the ToString output of the credit-card and fee
            // parameter structs.
            b.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(this.Key));
            b.AppendFormat(", ThirdParty ({0})", ThirdParty);
            b.AppendFormat(", BrowserInfo ({0})", this.BrowserInfo);
            b.AppendFormat(", Notes ({0})", this.Notes);

            b.AppendFormat(", TransactionID ({0})", this.TransactionID);
            b.AppendFormat(", TransactionCode ({0})", this.TransactionCode);

            b.AppendFormat(", Name ({0})", Name);
            // DL and SS pass through DataUtilities.Abbreviate here, unlike Name and the address
            // fields printed near them.
            b.AppendFormat(", DL ({0})", DataUtilities.Abbreviate(DL));
            b.AppendFormat(", SS ({0})", DataUtilities.Abbreviate(SS));

            b.AppendFormat(", CustomerNumber ({0})", CustomerNumber);
            b.AppendFormat(", AccountNumber ({0})", AccountNumber);
            b.AppendFormat(", AccountType ({0})", AccountType);

            // Amount and FeeAmount are printed as two separate values; no total is computed here,
            // and TotalAmount is left out.
            b.AppendFormat(", Amount ({0})", Amount);
            b.AppendFormat(", FeeAmount ({0})", FeeAmount);

            b.AppendFormat(", CheckType ({0})", CheckType);
            // The check account and routing numbers are also passed through
            // DataUtilities.Abbreviate, while CheckNumber between them is printed as stored.
            b.AppendFormat(", CheckAccountNumber ({0})", DataUtilities.Abbreviate(CheckAccountNumber));
            b.AppendFormat(", CheckNumber ({0})", CheckNumber);
            b.AppendFormat(", RoutingNumber ({0})", DataUtilities.Abbreviate(RoutingNumber));

            b.AppendFormat(", Address ({0})", Address);
            b.AppendFormat(", City ({0})", City);
            b.AppendFormat(", County ({0})", County);
            b.AppendFormat(", Country ({0})", Country);
            b.AppendFormat(", State ({0})", State);
            b.AppendFormat(", ZIPCode ({0})", ZIPCode);

            b.AppendFormat(", PhoneNumber ({0})", PhoneNumber);
            b.AppendFormat(", eMail ({0})", eMail);

            b.AppendFormat(", comment1 = ({0})", Comment1);
            b.AppendFormat(", comment2 = ({0})", Comment2);
            b.AppendFormat(", CISAccountType ({0})", CISAccountType);
            b.AppendFormat(", ExternalSource ({0})", ExternalSource);
            b.AppendFormat(", BrowserInfo ({0})", BrowserInfo);
            // A Boolean formats as True or False.
            b.AppendFormat(", InsertUTL045 ({0})", InsertUTL045);

            return b.ToString();
        }
        #endregion public methods
    }
}
