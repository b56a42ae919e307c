// Stand-in for System.Data.OracleClient (no Oracle server can be had here): connection, command,
// parameter, data adapter, OracleType and provider factory that hand every command on to the stand-in
// PostgreSQL server through PostgresStandIn, binding :name markers.
using System.Data.Common;
using PostgresStandIn;

namespace System.Data.OracleClient
{
    public enum OracleType { Byte, Char, DateTime, Double, Int32, NVarChar, Number, VarChar }

    public sealed class OracleConnection : PgConnection
    {
        public OracleConnection() { }
        public OracleConnection(string connectionString) { ConnectionString = connectionString; }
        protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = this };
    }

    public sealed class OracleCommand : PgCommand
    {
        public OracleCommand() : this(null) { }
        public OracleCommand(string commandText) : base(':', commandText) { }
        // Oracle stores an empty string as NULL.
        protected override object Bind(object value) => "".Equals(value) ? null : value;
        protected override DbParameter CreateDbParameter() => new OracleParameter();
    }

    public sealed class OracleParameter : PgParameter
    {
        public OracleType OracleType { get; set; }
    }

    public sealed class OracleDataAdapter : DbDataAdapter { }

    public sealed class OracleClientFactory : DbProviderFactory
    {
        public static readonly OracleClientFactory Instance = new OracleClientFactory();
        public override DbConnection CreateConnection() => new OracleConnection();
        public override DbCommand CreateCommand() => new OracleCommand();
        public override DbParameter CreateParameter() => new OracleParameter();
        public override DbDataAdapter CreateDataAdapter() => new OracleDataAdapter();
    }
}
