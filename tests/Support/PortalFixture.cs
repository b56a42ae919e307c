using System;
using System.Configuration;
using System.IO;
using Advanced.WebService.PaymentGateway.DataProvider;

namespace DataProvider.Tests.Support
{
    /// <summary>
    /// Fresh PA manager, queue and billing databases with one portal set up as the portal manager
    /// stores it (values encrypted with Encryptor), and the appSettings pointing at them.
    /// </summary>
    public class PortalFixture : IDisposable
    {
        public const int PortalId = 7;
        public const string ServerKey = "server-key-7";
        /// <summary>PAY002.C_ID2: the portal's password hash, also read as the CSI organization id.</summary>
        public const string PasswordHash = "4242";

        public readonly string Key = new Encryptor().EncryptValue(PasswordHash, ServerKey);
        public readonly string PaManager = StandIn.CreateDatabase("pam", "src/Schema/pamanager.sql");
        public readonly string Queue = StandIn.CreateDatabase("queue", "src/Schema/queue.sql");
        public readonly string Cis = StandIn.CreateDatabase("cis", "stubs/cis/cis.sql");
        /// <summary>The billing system's home directory, where version 2 keeps its counters.</summary>
        public readonly string AppPath = Directory.CreateTempSubdirectory("dp-cis-").FullName;

        public PortalFixture()
        {
            Encryptor e = new Encryptor();
            StandIn.Execute(PaManager, "INSERT INTO PAY001 VALUES (1, $1, $2, $3, $4, $5)",
                e.EncryptValue("3"), e.EncryptValue(AppPath), e.EncryptValue("SQLSERVER"), e.EncryptValue(Cis), e.EncryptValue("dbo"));
            StandIn.Execute(PaManager, "INSERT INTO PAY002 (I_PAY002PK, C_DESCRIPTION, C_THIRDPARTY, C_URL1, C_ID1, C_ID2) "
                + "VALUES (1, 'Test gateway', 'TESTPAY', 'https://pay.example/1', $1, $2)", e.EncryptValue("merchant-1"), e.EncryptValue(PasswordHash));
            StandIn.Execute(PaManager, "INSERT INTO PAY003 VALUES (1, 1, 1, $1, $2, $3)", PortalId, e.EncryptValue(ServerKey), e.EncryptValue("client-key-7"));

            const string provider = ";Provider=SQLOLEDB.1";
            ConfigurationManager.AppSettings["OleDbConnectString"] = PaManager + provider;
            ConfigurationManager.AppSettings["SqlConnectString"] = PaManager + provider;
            ConfigurationManager.AppSettings["AdvancedQueueConnectString"] = Queue + provider;
            ConfigurationManager.AppSettings["DB"] = "SQLSERVER";
        }

        /// <summary>Points the portal at the billing database as the given version and back-end type.</summary>
        public void SetCis(string version, string backEndType)
        {
            Encryptor e = new Encryptor();
            StandIn.Execute(PaManager, "UPDATE PAY001 SET C_CIS_VERSION = $1, C_BACKEND_TYPE = $2", e.EncryptValue(version), e.EncryptValue(backEndType));
        }

        public void Dispose()
        {
            foreach (string database in new[] { PaManager, Queue, Cis })
                StandIn.Execute(StandIn.Server + ";Database=postgres", "DROP DATABASE " + database.Substring(database.LastIndexOf('=') + 1) + " WITH (FORCE)");
            Directory.Delete(AppPath, true);
        }
    }
}
