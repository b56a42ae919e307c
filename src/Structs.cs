/*
 * Declares shared value types: a database engine kind, a priority scale, category name constants,
 * encryption settings and a customer account payment amount.
 */
namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Type of database engine
    /// </summary>
    public enum DatabaseTypes { SQLServer = 1, Oracle }
    public enum Priority { Lowest, Low, Normal, High, Highest }
    public struct Category
    {
        public const string Trace = "Trace";
        public const string Errors = "Error";
        public const string Information = "Information";
    }

    public struct SYS001Info
    {
        public string Salt;
        public string EncKey;
        public int Iteration;
        public string Vector;
        public bool IsFilled;
    }

    public struct CustomerAccountPayment
    {
        public string Customer;
        public string Account;
        public double Amount;
    }
}
