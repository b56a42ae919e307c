/*
 * Describes one progress report in a mutable value type, holding a description, a progress value,
 * a type, batch and transaction IDs and a source, and writes all six fields to a labelled line
 * through ToString.
 */
using System;
using System.Text;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
	public struct StatusItem
	{
        private string _Description;
        private int _Progress;
        private string _Type;
        /// <summary>
        /// BatchID and TransactionID are doubles: whole numbers are exact only up to 2^53, and
        /// large values print in exponent form, for example 1E16 as "BatchID (1E+16)".
        /// </summary>
        private double _BatchID;
        private double _TransactionID;
        private string _Source;

        public string Description { get { return _Description; } set { _Description = value; } }
        public int Progress { get { return _Progress; } set { _Progress = value; } }
        public string Type { get { return _Type; } set { _Type = value; } }
        public double BatchID { get { return _BatchID; } set { _BatchID = value; } }
        public double TransactionID { get { return _TransactionID; } set { _TransactionID = value; } }
        public string Source { get { return _Source; } set { _Source = value; } }

        public override string ToString()
        {
            StringBuilder ss = new StringBuilder()
                .Append("StatusItem: ")
                .AppendFormat("Description ({0})", Description)
                .AppendFormat(", Progress ({0})", Progress)
                .AppendFormat(", Type ({0})", Type)
                .AppendFormat(", BatchID ({0})", BatchID)
                .AppendFormat(", TransactionID ({0})", TransactionID)
                .AppendFormat(", Source ({0})", Source);

            return ss.ToString();
        }
	}
}
