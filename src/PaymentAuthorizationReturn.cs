using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Value type, so a returned copy changed by a caller does not change the sender's instance.
    /// </summary>
    public struct PaymentAuthorizationReturn
    {
        #region Fields

        private String _ResultCode;
        private String _ResultText;
        private String _ResultValue;
        private String _AdditionalData;
        private String _AdditionalData2;
        /// <summary>
        /// Defaults to false, so a client that never sets it reports every transaction as not
        /// approved.
        /// </summary>
        private Boolean _WasApproved;
        private String _AuthCode;

        /// <summary>
        /// Approved is 0, so a new instance reports Approved until AdvancedStatus is set.
        /// </summary>
        public enum AdvStatus
        {
            Approved = 0,
            Timeout = 1,
            Declined = 2,
        }
        private AdvStatus _advStatus;

        private String _UserFriendlyResultText;
        #endregion
        #region public methods
        #region Properties
        /// <summary>
        /// Internal use only.
        /// </summary>
        public String ResultCode
        {
            get { return this._ResultCode; }
            set { this._ResultCode = value; }
        }
        /// <summary>
        /// For client processing.
        /// </summary>
        public String ResultText
        {
            get { return this._ResultText; }
            set { this._ResultText = value; }
        }
        /// <summary>
        /// Internal use only.
        /// </summary>
        public String ResultValue
        {
            get { return this._ResultValue; }
            set { this._ResultValue = value; }
        }
        /// <summary>
        /// Additional information for the client, NOT displayed to the user.
        /// This usually contains portal specific information such as the portal_id.
        /// </summary>
        public String AdditionalData
        {
            get { return this._AdditionalData; }
            set { this._AdditionalData = value; }
        }
        /// <summary>
        /// Additional information for the client, NOT displayed to the user.
        /// This contains quarter-specific information.
        /// </summary>
        public String AdditionalData2
        {
            get { return this._AdditionalData2; }
            set { this._AdditionalData2 = value; }
        }
        /// <summary>
        /// Created in case the user does not trust the ResultCode
        /// to determine whether a transaction's success.  This
        /// requires us to be diligent about setting this value in
        /// credit card/check clients.
        /// </summary>
        public Boolean WasApproved
        {
            get { return this._WasApproved; }
            set { this._WasApproved = value; }
        }
        public String AuthCode
        {
            get { return this._AuthCode; }
            set { this._AuthCode = value; }
        }
        /// <summary>
        ///  Primarily used to transmit friendly text from the remote server.
        ///  Note: The friendly message is sent by the server in the ResultText field.
        /// </summary>
        public String UserFriendlyResultText
        {
            get { return this._UserFriendlyResultText; }
            set { this._UserFriendlyResultText = value; }
        }

        /// <summary>
        /// Used to notify the client of an auth timeout.
        /// Used only in C#
        /// </summary>
        public AdvStatus AdvancedStatus
        {
            get { return this._advStatus; }
            set { this._advStatus = value; }
        }

        #endregion Properties
        #endregion public methods
        #region public methods
        /// <summary>
        /// No field is masked here; AuthCode and the additional data appear in full.
        /// </summary>
        public override String ToString()
        {
            StringBuilder b = new StringBuilder();
            b.Append("Payment Authorization Return: ");

            b.AppendFormat("ResultText: ({0})", this.ResultText);
            b.AppendFormat(", UserFriendlyResultText: ({0})", this.UserFriendlyResultText);
            b.AppendFormat(", ResultCode: ({0})", this.ResultCode);
            b.AppendFormat(", AdditionalData: ({0})", AdditionalData);
            b.AppendFormat(", AdditionalData2: ({0})", AdditionalData2);
            b.AppendFormat(", ResultValue : ({0})", ResultValue);
            b.AppendFormat(", WasApproved: ({0})", WasApproved);
            b.AppendFormat(", AuthCode: ({0})", this.AuthCode);
            b.AppendFormat(", AdvancedStatus: ({0})", this.AdvancedStatus);

            return b.ToString();
        }
        #endregion
    }
}
