/*
 * Holds one key/value string pair in a mutable value type; ToString writes "PaymentParameterList:
 * Key (k), Value (v)" with both values unabbreviated and nulls shown as empty parentheses.
 */
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct PaymentParameterList
    {
        private string _key;
        private string _value;

        public string Key { get { return _key; } set { _key = value; } }
        public string Value { get { return _value; } set { _value = value; } }

        public override string ToString()
        {
            StringBuilder ss = new StringBuilder()
                .Append("PaymentParameterList: ")
                .AppendFormat("Key ({0})", Key)
                .AppendFormat(", Value ({0})", Value);

            return ss.ToString();
        }
    }
}
