/*
 * Keeps a gateway connection record in a mutable value type: portal and provider identifiers, a
 * description, five URL slots, five ID slots, a module code and two flags. All seventeen fields
 * appear in the single line that ToString builds. The five ID values pass through
 * DataUtilities.Abbreviate before being written, whereas the URLs and every other field are
 * written as stored. Properties do no checking or conversion on assignment.
 */
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct PaymentGatewayConnectionInfo
    {
        private int _PK;
        private int _PortalID;
        private string _ThirdParty;
        private string _Description;
        private string _Url1;
        private string _Url2;
        private string _Url3;
        private string _Url4;
        private string _Url5;
        private string _Id1;
        private string _Id2;
        private string _Id3;
        private string _Id4;
        private string _Id5;
        private int _ModuleCode;
        private bool _IsActiveProvider;

        /// <summary>
        /// False in a default instance, and it changes only when IsFilled is set; nothing in this
        /// struct derives it from the other fields.
        /// </summary>
        private bool _IsFilled;

        public int PK { get { return _PK; } set { _PK = value; } }
        public int PortalID { get { return _PortalID; } set { _PortalID = value; } }
        public string ThirdParty { get { return _ThirdParty; } set { _ThirdParty = value; } }
        public string Description { get { return _Description; } set { _Description = value; } }

        /// <summary>
        /// Url1 to Url5 are independent slots, none required here; an unset slot prints as empty
        /// parentheses.
        /// </summary>
        public string Url1 { get { return _Url1; } set { _Url1 = value; } }
        public string Url2 { get { return _Url2; } set { _Url2 = value; } }
        public string Url3 { get { return _Url3; } set { _Url3 = value; } }
        public string Url4 { get { return _Url4; } set { _Url4 = value; } }
        public string Url5 { get { return _Url5; } set { _Url5 = value; } }

        /// <summary>
        /// Unlike the URLs, these values are passed through DataUtilities.Abbreviate when ToString
        /// writes them.
        /// </summary>
        public string Id1 { get { return _Id1; } set { _Id1 = value; } }
        public string Id2 { get { return _Id2; } set { _Id2 = value; } }
        public string Id3 { get { return _Id3; } set { _Id3 = value; } }
        public string Id4 { get { return _Id4; } set { _Id4 = value; } }
        public string Id5 { get { return _Id5; } set { _Id5 = value; } }

        public int ModuleCode { get { return _ModuleCode; } set { _ModuleCode = value; } }
        public bool IsActiveProvider { get { return _IsActiveProvider; } set { _IsActiveProvider = value; } }

        public bool IsFilled { get { return _IsFilled; } set { _IsFilled = value; } }

        /// <summary>
        /// Writes PortalID first and PK and IsFilled last, out of declaration order; booleans print
        /// through their own ToString, so an unset instance ends with ", PK (0), IsFilled (False)".
        /// </summary>
        public override string ToString()
        {
            StringBuilder ss = new StringBuilder()
                .Append("Payment Gateway Connection Info: ")
                .AppendFormat("PortalID ({0})", PortalID)
                .AppendFormat(", ThirdParty ({0})", ThirdParty)
                .AppendFormat(", ModuleCode ({0})", ModuleCode)
                .AppendFormat(", IsActiveProvider ({0})", IsActiveProvider)
                .AppendFormat(", Description ({0})", Description)
                .AppendFormat(", Url1 ({0})", Url1)
                .AppendFormat(", Url2 ({0})", Url2)
                .AppendFormat(", Url3 ({0})", Url3)
                .AppendFormat(", Url4 ({0})", Url4)
                .AppendFormat(", Url5 ({0})", Url5)

                .AppendFormat(", Id1 ({0})", DataUtilities.Abbreviate(Id1))
                .AppendFormat(", Id2 ({0})", DataUtilities.Abbreviate(Id2))
                .AppendFormat(", Id3 ({0})", DataUtilities.Abbreviate(Id3))
                .AppendFormat(", Id4 ({0})", DataUtilities.Abbreviate(Id4))
                .AppendFormat(", Id5 ({0})", DataUtilities.Abbreviate(Id5))

                .AppendFormat(", PK ({0})", PK)
                .AppendFormat(", IsFilled ({0})", IsFilled);

            return ss.ToString();
        }

    }
}
