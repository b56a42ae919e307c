using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Value type, so assigning or passing it copies every field; changes made to a copy are not
    /// seen by the original holder.
    /// </summary>
    public struct CreditCardPaymentParameter
    {
        #region Fields

        /// <summary>
        /// Defaults to 0 when not set, which passes a non-negative check.
        /// </summary>
        private Int32 _PortalID;  // mandatory field; it must be a non negative value

        /// <summary>
        /// For Paymentus 3.0, the key is used in the PayBill.Customer_Payment_id field
        /// </summary>
        private String _Key;

        private String _ThirdParty;

        /// <summary>
        /// Defaults to 0.0 when not set, since a struct field cannot be null.
        /// </summary>
        private Double _Amount; // mandatory field

        private Double _FeeAmount;

        private String _CardHolderName;

        private String _Address;
        private String _City;
        private String _County;
        private String _State;
        private String _ZIPCode;
        private String _Country;

        private String _eMail;
        private String _PhoneNumber;

        private String _CVV2;

        private String _CreditCardNumber;    // mandatory field
        private String _ExpiryDate;

        private String _Notes;
        private String _CustomerNumber;     // mandatory field
        private String _AccountNumber;

        // This value will be read from the server duing the Transaction Insert
        private Int32 _TransactionID;
        private String _TransactionCode;

        private String _BrowserInfo;
        private String _Comment1;
        private String _Comment2;

        private String _ExternalSource;

        private Boolean _InsertUTL045;

        /// <summary>
        /// This is a Paymentus thing.
        /// Map this to the Paymentus PaymentType.PaymentTypeRef
        /// This value is determined by Paymentus and is mapped to their payment methods.
        /// They will uses this value to map to a transaction type (credit, debit, ice, pos, mobile, all).
        /// In the future, other meaning can be assoicated with the paymentTypeRef field. For example, they may put in a value
        /// that indicates a transaction is a donation.
        /// </summary>
        private String _CardType;

        private Boolean _amountReadOnly;
        private Double _totalAmount;
        private Boolean _paramedicFee;
        private Double _donationAmount;

        private String _debitTransCode;
        private String _creditTransCode;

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
        public String CardHolderName
        {
            get { return this._CardHolderName; }
            set { this._CardHolderName = value; }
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
        public String CVV2
        {
            get { return this._CVV2; }
            set { this._CVV2 = value; }
        }
        public String CreditCardNumber    // mandatory field
        {
            get { return this._CreditCardNumber; }
            set { this._CreditCardNumber = value; }
        }
        public String ExpiryDate
        {
            get { return this._ExpiryDate; }
            set { this._ExpiryDate = value; }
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
        // This value will be read from the server duing the Transaction Insert
        public Int32 TransactionID
        {
            get { return this._TransactionID; }
            set { this._TransactionID = value; }
        }
        public String TransactionCode
        {
            get { return this._TransactionCode; }
            set { this._TransactionCode = value; }
        }
        public String BrowserInfo
        {
            get { return this._BrowserInfo; }
            set { this._BrowserInfo = value; }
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
        /// <summary>
        /// This is a Paymentus thing.
        /// Map this to the Paymentus PaymentType.PaymentTypeRef
        /// This value is determined by Paymentus and is mapped to their payment methods.
        /// They will uses this value to map to a transaction type (credit, debit, ice, pos, mobile, all).
        /// In the future, other meaning can be assoicated with the paymentTypeRef field. For example, they may put in a value
        /// that indicates a transaction is a donation.
        /// </summary>
        public String CardType
        {
            get { return this._CardType; }
            set { this._CardType = value; }
        }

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
        /// Log text form; Key and CreditCardNumber go through Abbreviate and CVV2 is masked, while
        /// the other fields are written as they are.
        /// </summary>
        public override String ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("Credit Card Payment Parameter: ");

            b.AppendFormat("PortalID ({0})", this.PortalID);
            // Any new sensitive field added to this struct must also be abbreviated or masked
            // here, or it appears in logs in full.
            b.AppendFormat(", Key = ({0})", DataUtilities.Abbreviate(this.Key));
            b.AppendFormat(", ThirdParty ({0})", ThirdParty);
            b.AppendFormat(", BrowserInfo ({0}) ", this.BrowserInfo);
            b.AppendFormat(", Notes ({0})", this.Notes);

            b.AppendFormat(", TransactionID ({0})", this.TransactionID);
            b.AppendFormat(", TransactionCode ({0})", this.TransactionCode);

            b.AppendFormat(", CardHolderName ({0})", CardHolderName);
            b.AppendFormat(", CreditCardNumber ({0})", DataUtilities.Abbreviate(CreditCardNumber));
            b.AppendFormat(", CardType ({0})", CardType);

            // Prints "***" whenever a CVV2 is present; a null or empty value is printed as it is,
            // which shows nothing.
            b.AppendFormat(", CVV2 = ({0})", String.IsNullOrEmpty(CVV2) ? CVV2 : "***");
            b.AppendFormat(", ExpiryDate ({0})", ExpiryDate);

            b.AppendFormat(", CustomerNumber ({0})", CustomerNumber);
            b.AppendFormat(", AccountNumber ({0})", AccountNumber);

            b.AppendFormat(", Amount = ({0})", Amount);
            b.AppendFormat(", FeeAmount ({0})", FeeAmount);

            b.AppendFormat(", Address ({0})", Address);
            b.AppendFormat(", City = ({0})", City);
            b.AppendFormat(", County ({0})", County);
            b.AppendFormat(", Country ({0})", Country);

            b.AppendFormat(", State ({0})", State);
            b.AppendFormat(", ZIPCode ({0})", ZIPCode);

            b.AppendFormat(", PhoneNumber ({0})", PhoneNumber);

            b.AppendFormat(", eMail = ({0})", eMail);
            b.AppendFormat(", comment1 = ({0})", Comment1);
            b.AppendFormat(", comment2 = ({0})", Comment2);

            b.AppendFormat(", ExternalSource = ({0})", ExternalSource);
            b.AppendFormat(", CISAccountType = ({0})", CISAccountType);
            b.AppendFormat(", InsertUTL045 = ({0})", InsertUTL045.ToString());

            return b.ToString();
        }
        #endregion public methods
    }
}
