/*
 * Carries connection settings in a mutable value type and renders them as one labelled line
 * through ToString. The connection string and schema go through DataUtilities.Abbreviate before
 * being written, while the other three values are written as stored.
 */
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    public struct ExternalConnectionInfo
    {
        private string _AppVersion;
        private string _AppPath;
        private string _BackEndType;
        private string _ConnectionString;
        private string _Schema;

        public string AppVersion { get { return _AppVersion; } set { _AppVersion = value; } }

        public string AppPath { get { return _AppPath; } set { _AppPath = value; } }

        public string BackEndType { get { return _BackEndType; } set { _BackEndType = value; } }

        public string ConnectionString { get { return _ConnectionString; } set { _ConnectionString = value; } }

        public string Schema { get { return _Schema; } set { _Schema = value; } }


        /// <summary>
        /// Builds "External Connection Info: AppVersion (x), AppPath (y), ..." in declaration
        /// order; AppendFormat writes a null argument as empty text, so an unset string property
        /// shows as empty parentheses.
        /// </summary>
        public override string ToString()
        {
            StringBuilder ss = new StringBuilder()
                .Append("External Connection Info: ")
                .AppendFormat("AppVersion ({0})", AppVersion)
                .AppendFormat(", AppPath ({0})", AppPath)
                .AppendFormat(", BackEndType ({0})", BackEndType)
                .AppendFormat(", ConnectionString ({0})", DataUtilities.Abbreviate(ConnectionString))
                .AppendFormat(", Schema ({0})", DataUtilities.Abbreviate(Schema));

            return ss.ToString();
        }
    }
}
