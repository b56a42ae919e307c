// Stand-in for the maker's data-access helper Advanced.DataProvider.Db.Db: runs SQL through the ADO.NET
// provider registered under the given invariant name (here the SqlClient and OracleClient stand-ins),
// one connection a call, binding the caller's own parameter objects so Output values come back.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.Data.SqlClient;

namespace Advanced.DataProvider.Db
{
    public class Db
    {
        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        static Db()
        {
            DbProviderFactories.RegisterFactory("System.Data.SqlClient", SqlClientFactory.Instance);
            DbProviderFactories.RegisterFactory("System.Data.OracleClient", OracleClientFactory.Instance);
        }

        public Db(string providerInvariantName, string connectionString)
        {
            factory = DbProviderFactories.GetFactory(providerInvariantName);
            this.connectionString = connectionString;
        }

        public DataSet GetDataSet(string sql, List<DbParameter> parameters)
        {
            DataSet result = new DataSet();
            using (DbConnection connection = Open())
            using (DbDataAdapter adapter = factory.CreateDataAdapter())
            {
                adapter.SelectCommand = Command(connection, sql, CommandType.Text, parameters);
                adapter.Fill(result);
            }
            return result;
        }

        public DataTable GetDataTable(string sql) => GetDataTable(sql, null);

        public DataTable GetDataTable(string sql, List<DbParameter> parameters) => GetDataSet(sql, parameters).Tables[0];

        public object GetScalar(string sql, List<DbParameter> parameters)
        {
            using (DbConnection connection = Open())
                return Command(connection, sql, CommandType.Text, parameters).ExecuteScalar();
        }

        public int Insert(string sql, List<DbParameter> parameters) => Update(sql, parameters);

        /// <summary>With returnKey, gives the key the database made for the new row.</summary>
        public long Insert(string sql, bool returnKey, List<DbParameter> parameters)
        {
            using (DbConnection connection = Open())
            {
                int rows = Command(connection, sql, CommandType.Text, parameters).ExecuteNonQuery();
                if (!returnKey) return rows;
                return Convert.ToInt64(Command(connection, "SELECT lastval()", CommandType.Text, null).ExecuteScalar());
            }
        }

        /// <summary>Runs an UPDATE, INSERT or DELETE and gives the rows it touched.</summary>
        public int Update(string sql, List<DbParameter> parameters)
        {
            using (DbConnection connection = Open())
                return Command(connection, sql, CommandType.Text, parameters).ExecuteNonQuery();
        }

        public int ExecuteStoredProcedure(string name, List<DbParameter> parameters)
        {
            using (DbConnection connection = Open())
                return Command(connection, name, CommandType.StoredProcedure, parameters).ExecuteNonQuery();
        }

        private DbConnection Open()
        {
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            return connection;
        }

        private DbCommand Command(DbConnection connection, string text, CommandType type, List<DbParameter> parameters)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = text;
            command.CommandType = type;
            if (parameters != null) command.Parameters.AddRange(parameters.ToArray());
            return command;
        }
    }
}
