// Stand-in for System.Data.OleDb (the served package works on Windows only): connection, command,
// parameter, data adapter, data reader and OleDbType that hand every command on to the stand-in
// PostgreSQL server through PostgresStandIn, binding ? markers by position.
using System.Data.Common;
using Npgsql;
using PostgresStandIn;

namespace System.Data.OleDb
{
    public enum OleDbType { Char, DBTimeStamp, Double, VarChar }

    public sealed class OleDbConnection : PgConnection
    {
        public OleDbConnection() { }
        public OleDbConnection(string connectionString) { ConnectionString = connectionString; }
        public new OleDbCommand CreateCommand() => new OleDbCommand { Connection = this };
        protected override DbCommand CreateDbCommand() => CreateCommand();
    }

    public sealed class OleDbCommand : PgCommand
    {
        public OleDbCommand() : base('?', null) { }
        public new OleDbDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);
        public new OleDbDataReader ExecuteReader(CommandBehavior behavior) => new OleDbDataReader(Execute(behavior));
        protected override DbParameter CreateDbParameter() => new OleDbParameter();
    }

    public sealed class OleDbDataReader : PgDataReader
    {
        internal OleDbDataReader(NpgsqlDataReader inner) : base(inner) { }
    }

    public sealed class OleDbParameter : PgParameter
    {
        public OleDbType OleDbType { get; set; }
    }

    public sealed class OleDbDataAdapter : DbDataAdapter { }
}
