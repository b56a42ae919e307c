// The library's example: sets up one portal in fresh databases on the stand-in server and calls a
// handful of the library's jobs, printing each result.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using Advanced.WebService.PaymentGateway.DataProvider;
using Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA;
using Npgsql;
using Billing = Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA;

public static class Program
{
    /// <summary>
    /// The portal number written into PAY003 below and passed to every library call.
    /// </summary>
    private const int PortalId = 7;

    public static void Main()
    {
        string paManager = Setting("OleDbConnectString");
        string cis = Setting("ExampleCisConnectString");
        // Every run drops and recreates these three databases, so the rows inserted below always
        // meet empty tables.
        CreateDatabase(paManager, "src/Schema/pamanager.sql");
        CreateDatabase(Setting("AdvancedQueueConnectString"), "src/Schema/queue.sql");
        CreateDatabase(cis, "stubs/cis/cis.sql");
        // New sessions take up the billing database's search path (schema dbo); pooled ones kept the old.
        NpgsqlConnection.ClearAllPools();

        // One portal, its values encrypted as the portal manager stores them.
        Encryptor e = new Encryptor();
        // A new directory each run; its path is stored, encrypted, as the second value of the
        // PAY001 row.
        string appPath = Directory.CreateTempSubdirectory("example-cis-").FullName;
        // With no column list the values go in by position, so their order must follow the table's
        // columns; $1 to $5 bind to the arguments in order through Execute.
        Execute(paManager, "INSERT INTO PAY001 VALUES (1, $1, $2, $3, $4, $5)",
            e.EncryptValue("3"), e.EncryptValue(appPath), e.EncryptValue("SQLSERVER"), e.EncryptValue(cis), e.EncryptValue("dbo"));
        Execute(paManager, "INSERT INTO PAY002 (I_PAY002PK, C_DESCRIPTION, C_THIRDPARTY, C_ID2) VALUES (1, 'Example gateway', 'TESTPAY', $1)", e.EncryptValue("4242"));
        // The "server-key" text stored here comes back below as the pass phrase for the caller's
        // key.
        Execute(paManager, "INSERT INTO PAY003 VALUES (1, 1, 1, $1, $2, $3)", PortalId, e.EncryptValue("server-key"), e.EncryptValue("client-key"));
        Execute(paManager, "INSERT INTO PAY005 VALUES (1, 1, 'VIS', 'Visa', '2', 'WEB')");
        // The caller's key: "4242", the text also stored in PAY002's C_ID2, encrypted with the
        // "server-key" pass phrase. Every later library call passes it with PortalId.
        string key = e.EncryptValue("4242", "server-key");

        Console.WriteLine("IsValidKey (right key): " + DataUtilities.IsValidKey(PortalId, key));
        // Prefixing "wrong" changes the key text, which the printed label expects to fail.
        Console.WriteLine("IsValidKey (wrong key): " + DataUtilities.IsValidKey(PortalId, "wrong" + key));
        Console.WriteLine("GetPaymentProvider: " + DataUtilities.GetPaymentProvider(PortalId));
        Console.WriteLine("GetPaymentCode(VIS): " + DataUtilities.GetPaymentCode("VIS", PortalId));

        Console.WriteLine("AddParameter: " + DataUtilities.AddParameter(PortalId, key, "WEB", 1001, "Amount", "25.50"));
        foreach (PaymentParameterList parameter in DataUtilities.RetrieveParameters(PortalId, key, "WEB", 1001))
            Console.WriteLine("RetrieveParameters: " + parameter.Key + " = " + parameter.Value);

        // Built on SqlConnectString rather than the OleDb setting, so this object goes through the
        // SqlClient provider with schema "dbo".
        IPaymentGatewayDA gateway = new SQLServer(Setting("SqlConnectString"), "dbo");
        int logKey = gateway.CreateLogEntry(PortalId, key, "C100", "A200", "A", "TRC", "TESTPAY", "0", "example", 25.50, 0, "REF-1", "WEB");
        Console.WriteLine("CreateLogEntry: PAY006 key " + logKey);
        // The range runs from today's midnight to tomorrow's, for example 00:00 on one day to
        // 00:00 the next, so it takes in the entry just written.
        foreach (DataRow row in gateway.GetPAY006Recs(PortalId, DateTime.Today, DateTime.Today.AddDays(1)).Tables[0].Rows)
            Console.WriteLine("GetPAY006Recs: " + row["C_CUSTOMER"] + "/" + row["C_ACCOUNT"] + " " + row["Y_AMOUNT"] + " at " + row["T_DATETIME"]);

        string error = DataUtilities.InsertUTL045_External(PortalId, key, "C100", "A200", "PAY", 25.50, "REF-1", "", "WEB", 1, DateTime.Now);
        // An empty string back means the posting went through; any other text is printed as the
        // error.
        Console.WriteLine("InsertUTL045_External: " + (error == "" ? "posted" : error));
        // The Billing alias names the ExternalAppDA namespace, whose SQLServer class reads the
        // billing database through the cis connection string.
        Billing.IExternalAppDA billing = new Billing.SQLServer(cis, "dbo");
        foreach (DataRow row in billing.GetLastPaymentFromUTL045(PortalId, "C100", "A200").Tables[0].Rows)
            Console.WriteLine("GetLastPaymentFromUTL045: " + row["Y_AMOUNT"] + " at " + row["T_TRANSDT"]);
    }

    /// <summary>
    /// A key missing from appSettings gives null.
    /// </summary>
    private static string Setting(string key) => ConfigurationManager.AppSettings[key];

    /// <summary>Drops and creates the database the connection string names, with the stand-in built-ins and the schema.</summary>
    private static void CreateDatabase(string connectionString, string schemaFile)
    {
        DbConnectionStringBuilder settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // OLE DB strings carry a Provider key that Npgsql rejects as unknown, so it is dropped
        // before the string is read as Npgsql settings.
        settings.Remove("Provider");
        NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(settings.ConnectionString);
        string database = builder.Database;
        // Dropping and creating go through the postgres database, since PostgreSQL refuses to drop
        // the database a session is connected to; WITH (FORCE) ends other sessions on it first.
        builder.Database = "postgres";
        Execute(builder.ConnectionString, "DROP DATABASE IF EXISTS " + database + " WITH (FORCE)");
        Execute(builder.ConnectionString, "CREATE DATABASE " + database);
        builder.Database = database;
        // Both scripts go as one command with no parameters, so Npgsql sends all their statements
        // together, the built-ins first.
        Execute(builder.ConnectionString, File.ReadAllText(RepoFile("stubs/postgres/builtins.sql")) + File.ReadAllText(RepoFile(schemaFile)));
    }

    private static string RepoFile(string path)
    {
        // Climbs from the build output folder until the relative path exists under it; if no
        // ancestor holds it, dir becomes null and the loop throws NullReferenceException.
        DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, path))) dir = dir.Parent;
        return Path.Combine(dir.FullName, path);
    }

    private static void Execute(string connectionString, string sql, params object[] values)
    {
        DbConnectionStringBuilder settings = new DbConnectionStringBuilder { ConnectionString = connectionString };
        // Same Provider removal as in CreateDatabase, since the OleDb connection string also
        // passes through here.
        settings.Remove("Provider");
        using (NpgsqlConnection connection = new NpgsqlConnection(settings.ConnectionString))
        using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
        {
            // The parameters get no names, so Npgsql binds them to $1, $2 and onward in the order
            // given.
            foreach (object value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
            connection.Open();
            command.ExecuteNonQuery();
        }
    }
}
