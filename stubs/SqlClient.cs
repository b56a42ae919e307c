// Stand-in for System.Data.SqlClient (no SQL Server can be had here): connection, command, parameter,
// data adapter and provider factory that hand every command on to the stand-in PostgreSQL server
// through PostgresStandIn, binding @name markers.
using System.Data.Common;
using PostgresStandIn;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : PgConnection
    {
        public SqlConnection() { }
        public SqlConnection(string connectionString) { ConnectionString = connectionString; }
        protected override DbCommand CreateDbCommand() => new SqlCommand { Connection = this };
    }

    public sealed class SqlCommand : PgCommand
    {
        public SqlCommand() : this(null) { }
        public SqlCommand(string commandText) : base('@', commandText) { }
        protected override DbParameter CreateDbParameter() => new SqlParameter();
    }

    public sealed class SqlParameter : PgParameter
    {
        public SqlDbType SqlDbType { get; set; }
    }

    public sealed class SqlDataAdapter : DbDataAdapter { }

    public sealed class SqlClientFactory : DbProviderFactory
    {
        public static readonly SqlClientFactory Instance = new SqlClientFactory();
        public override DbConnection CreateConnection() => new SqlConnection();
        public override DbCommand CreateCommand() => new SqlCommand();
        public override DbParameter CreateParameter() => new SqlParameter();
        public override DbDataAdapter CreateDataAdapter() => new SqlDataAdapter();
    }
}
