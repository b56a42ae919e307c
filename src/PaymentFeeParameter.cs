/*
 * Carries the portal, customer, account, payment method, card type, collection mode and amount
 * values for a fee request in a settable struct, and formats them as one line through ToString.
 * The Key is the only value that ToString passes through DataUtilities.Abbreviate.
 */
using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Copied by value on assignment; a default instance has PortalID 0, Amount 0.0 and every
    /// string null.
    /// </summary>
    public struct PaymentFeeParameter
    {
        #region Fields

        private Int32 _PortalID;  // mandatory field; it must be a non negative value
        private String _Key;
        private String _CustomerNumber;     // mandatory field
        private String _AccountNumber;
        private String _ThirdParty;

        /// <summary>
        /// Free text; nothing here restricts it to the two methods the note names.
        /// </summary>
        private String _PaymentMethod;  // ECheck or CreditCard
        private String _CardType;           // Visa, MasterCard, AmericanExpress, ...
        /// <summary>
        /// Held as a string, the same type Manager.GetCollectionMode returns, so a mode such as 8
        /// is stored as the text "8".
        /// </summary>
        private String _CollectionMode;    // 8 for CIS 8.2 or beyond

        /// <summary>
        /// No check on assignment, so zero or negative amounts are stored as given.
        /// </summary>
        private Double _Amount; // mandatory field

        private String _BrowserInfo;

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
        public String ThirdParty
        {
            get { return this._ThirdParty; }
            set { this._ThirdParty = value; }
        }
        public String PaymentMethod
        {
            get { return this._PaymentMethod; }
            set { this._PaymentMethod = value; }
        }
        public String CardType
        {
            get { return this._CardType; }
            set { this._CardType = value; }
        }
        public String CollectionMode
        {
            get { return this._CollectionMode; }
            set { this._CollectionMode = value; }
        }
        public Double Amount // mandatory field
        {
            get { return this._Amount; }
            set { this._Amount = value; }
        }
        public String BrowserInfo
        {
            get { return this._BrowserInfo; }
            set { this._BrowserInfo = value; }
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
        /// Prints the fields in a fixed order, with null strings shown as empty parentheses;
        /// CustomerNumber and AccountNumber are printed as stored.
        /// </summary>
        public override String ToString()
        {
            StringBuilder b = new StringBuilder();

            b.Append("Payment Fee Parameter: ");

            b.AppendFormat("PortalID ({0})", this.PortalID);
            b.AppendFormat(", Key ({0})", DataUtilities.Abbreviate(this.Key));
            b.AppendFormat(", ThirdParty ({0})", ThirdParty);
            b.AppendFormat(", BrowserInfo ({0})", this.BrowserInfo);

            b.AppendFormat(", CustomerNumber ({0})", CustomerNumber);
            b.AppendFormat(", AccountNumber ({0})", AccountNumber);

            b.AppendFormat(", Amount ({0})", Amount);
            b.AppendFormat(", CardType ({0})", CardType);
            b.AppendFormat(", CollectionMode ({0})", CollectionMode);
            // The label reads AccountType but the value printed is CISAccountType; this struct has
            // no other account-type field.
            b.AppendFormat(", AccountType = ({0})", CISAccountType);
            b.AppendFormat(", PaymentMethod ({0})", PaymentMethod);

            return b.ToString();
        }
        #endregion public methods
    }
}
