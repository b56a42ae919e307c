/*
 * Gathers the addresses, subject, body and SMTP connection settings for one e-mail in a settable
 * struct. It renders them as one line through ToString, with the password passed through
 * DataUtilities.Abbreviate.
 */
using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Copied by value; a default instance has every string null, SMTPPort 0 and
    /// UseDefaultCredentials false.
    /// </summary>
    public struct SendEmailParameter
    {
        #region Fields
        /// <summary>
        /// Mandatory by its note, but the setter stores null or empty values without complaint.
        /// </summary>
        private String _FromAddress;      // mandatory
        private String _ToAddress;        // mandatory

        private String _CCAddress;
        private String _BCCAddress;

        private String _Subject;
        private String _Body;

        private String _SMTPDomain;

        private String _SMTPHost;
        private String _SMTPUser;
        /// <summary>
        /// Stored as given; only ToString treats it differently, by passing it through
        /// DataUtilities.Abbreviate.
        /// </summary>
        private String _SMTPPassword;
        /// <summary>
        /// Defaults to 0 when never assigned; no range check runs on assignment.
        /// </summary>
        private int _SMTPPort;
        /// <summary>
        /// False by default; it is held apart from SMTPUser and SMTPPassword, and nothing in this
        /// struct makes the two settings exclude each other.
        /// </summary>
        private Boolean _UseDefaultCredentials;
        #endregion
        #region public methods
        #region Properties
        public String FromAddress
        {
            get { return this._FromAddress; }
            set { this._FromAddress = value; }
        }
        public String ToAddress
        {
            get { return this._ToAddress; }
            set { this._ToAddress = value; }
        }
        public String CCAddress
        {
            get { return this._CCAddress; }
            set { this._CCAddress = value; }
        }
        public String BCCAddress
        {
            get { return this._BCCAddress; }
            set { this._BCCAddress = value; }
        }
        public String Subject
        {
            get { return this._Subject; }
            set { this._Subject = value; }
        }
        public String Body
        {
            get { return this._Body; }
            set { this._Body = value; }
        }
        public String SMTPDomain
        {
            get { return this._SMTPDomain; }
            set { this._SMTPDomain = value; }
        }
        public String SMTPHost
        {
            get { return this._SMTPHost; }
            set { this._SMTPHost = value; }
        }
        /// <summary>
        /// The mail server may also require authentication.
        /// It is a one line change in the code to support mail servers
        /// that require authentications.
        /// </summary>
        public String SMTPUser
        {
            get { return this._SMTPUser; }
            set { this._SMTPUser = value; }
        }
        public String SMTPPassword
        {
            get { return this._SMTPPassword; }
            set { this._SMTPPassword = value; }
        }
        public int SMTPPort
        {
            get { return this._SMTPPort; }
            set { this._SMTPPort = value; }
        }
        /// <summary>
        /// Added for extendability.
        /// </summary>
        public Boolean UseDefaultCredentials
        {
            get { return this._UseDefaultCredentials; }
            set { this._UseDefaultCredentials = value; }
        }
        #endregion
        #endregion public methods
        #region public methods
        /// <summary>
        /// Writes ToAddress before FromAddress, then Subject, Body, the copy addresses and the SMTP
        /// settings; null strings appear as empty parentheses.
        /// </summary>
        public override String ToString()
        {
            StringBuilder b = new StringBuilder();

            b.Append("Send Email Parameter: ");

            b.AppendFormat("ToAddress ({0})", this.ToAddress);
            b.AppendFormat(", FromAddress ({0})", this.FromAddress);
            b.AppendFormat(", Subject ({0})", this.Subject);
            // The whole Body text goes into the line as stored, so the output grows with the
            // length of the message.
            b.AppendFormat(", Body ({0})", this.Body);

            b.AppendFormat(", CCAddress ({0})", this.CCAddress);
            b.AppendFormat(", BCCAddress ({0})", this.BCCAddress);

            b.AppendFormat(", SMTPDomain ({0})", this.SMTPDomain);
            b.AppendFormat(", SMTPHost ({0})", this.SMTPHost);
            // The only abbreviated value; SMTPUser and the other settings print as stored.
            b.AppendFormat(", SMTPPassword ({0})", DataUtilities.Abbreviate(this.SMTPPassword));
            b.AppendFormat(", SMTPPort ({0})", this.SMTPPort);
            b.AppendFormat(", SMTPUser ({0})", this.SMTPUser);
            
            // A Boolean formats as True or False.
            b.AppendFormat(", UseDefaultCredentials ({0})", this.UseDefaultCredentials);
            return b.ToString();
        }
        #endregion public methods
    }
}
