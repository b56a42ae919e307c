using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using Npgsql;
using Xunit;

// The library reads one process-wide set of appSettings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataProvider.Tests.Support
{
    /// <summary>
    /// Fresh databases on the stand-in server (stubs/postgres/start.sh), made from the project's schema files.
    /// </summary>
    public static class StandIn
    {
        public static readonly string Server = "Host=127.0.0.1;Port=" + (Environment.GetEnvironmentVariable("PGPORT") ?? "5433") + ";Username=postgres;Pooling=false";

        [ModuleInitializer]
        internal static void Settings()
        {
            // Read once by DataUtilities when it is first used.
            ConfigurationManager.AppSettings["useErrorLogInFile"] = "true";
            ConfigurationManager.AppSettings["DB"] = "SQLSERVER";
        }

        public static string RepoFile(string relativePath)
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, relativePath))) dir = dir.Parent;
            return Path.Combine(dir.FullName, relativePath);
        }

        /// <summary>Creates a database from the stand-in built-ins and the given schema files; returns its connection string.</summary>
        public static string CreateDatabase(string prefix, params string[] schemaFiles)
        {
            string name = "dp_" + prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            Execute(Server + ";Database=postgres", "CREATE DATABASE " + name);
            string connectionString = Server + ";Database=" + name;
            Execute(connectionString, File.ReadAllText(RepoFile("stubs/postgres/builtins.sql")));
            foreach (string file in schemaFiles) Execute(connectionString, File.ReadAllText(RepoFile(file)));
            return connectionString;
        }

        /// <summary>Makes the first UTL045 insert for the customer fail, as a deadlock would; later ones go through.</summary>
        public static void FailFirstUtl045Insert(string cis, string customer) => Execute(cis, "CREATE SEQUENCE fail_" + customer
            + "; CREATE FUNCTION fail_" + customer + "() RETURNS trigger LANGUAGE plpgsql AS $$ BEGIN IF nextval('fail_" + customer + "') = 1 THEN RAISE EXCEPTION 'deadlock'; END IF; RETURN NEW; END $$"
            + "; CREATE TRIGGER fail_" + customer + " BEFORE INSERT ON UTL045 FOR EACH ROW WHEN (NEW.C_CUSTOMER = '" + customer + "') EXECUTE FUNCTION fail_" + customer + "()");

        /// <summary>Runs SQL with $1, $2 ... bound to the values in order.</summary>
        public static void Execute(string connectionString, string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        public static DataTable Query(string connectionString, string sql, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(connectionString))
            using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
            {
                foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
                connection.Open();
                DataTable table = new DataTable();
                using (NpgsqlDataReader reader = command.ExecuteReader()) table.Load(reader);
                return table;
            }
        }
    }
}
