/*
 * Tests DataUtilities' static reads and writes against the PA-manager and queue databases that the
 * shared PortalFixture points at, seeding and checking rows through StandIn. xUnit builds a new
 * instance for each fact, so the constructor runs before every test and empties the tables these
 * tests seed. Dispose puts the DB and both connect-string app settings back, because some facts
 * overwrite them and ConfigurationManager.AppSettings is shared by the whole process. Results are
 * compared as strings through Column, and as sorted key=value pairs through Parameters.
 */
using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Advanced.WebService.PaymentGateway.DataProvider;
using DataProvider.Tests.Support;
using NLog.Targets;
using Xunit;

namespace DataProvider.Tests
{
    public class DataUtilitiesTests : IClassFixture<PortalFixture>, IDisposable
    {
        /// <summary>
        /// The rows in SeedPayments carry portal 7 literally, and the assertions take that to be
        /// this portal, so the two values must agree.
        /// </summary>
        private const int Portal = PortalFixture.PortalId;
        private readonly PortalFixture fixture;

        public DataUtilitiesTests(PortalFixture fixture)
        {
            this.fixture = fixture;
            // The GetCounter assertions expect 1 and then 2, which holds only because COUNTER is
            // emptied here before each fact.
            Pam("DELETE FROM PAY004; DELETE FROM PAY005; DELETE FROM PAY006; DELETE FROM APPDEFAULT");
            StandIn.Execute(fixture.Queue, "DELETE FROM PARAMETER; DELETE FROM COUNTER");
        }

        public void Dispose()
        {
            // Each restored connect string is the fixture's value plus the provider suffix, in the
            // same shape the accessibility test writes when it points both settings at an
            // unreachable port.
            ConfigurationManager.AppSettings["DB"] = "SQLSERVER";
            ConfigurationManager.AppSettings["OleDbConnectString"] = fixture.PaManager + ";Provider=SQLOLEDB.1";
            ConfigurationManager.AppSettings["AdvancedQueueConnectString"] = fixture.Queue + ";Provider=SQLOLEDB.1";
        }

        private void Pam(string sql) => StandIn.Execute(fixture.PaManager, sql);

        /// <summary>
        /// Each cell goes through ToString, so keys compare as text such as "2". Rows keep the
        /// DataTable's order, so order matters in every assertion that uses this helper.
        /// </summary>
        private static string[] Column(DataTable table, string column) => table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();

        /// <summary>
        /// Sorting the pairs keeps the assertions independent of the order in which rows come back;
        /// for example, "amount=12.50" sorts before "customer=C1".
        /// </summary>
        private string[] Parameters(string source, double id) =>
            DataUtilities.RetrieveParameters(Portal, fixture.Key, source, id).Select(p => p.Key + "=" + p.Value).OrderBy(p => p).ToArray();

        // Portal 7 customer C1/A1: latest approved TRC/TRQ with control code '0' is 2; 3 has another
        // control code, 4 is an authorization no approval names, 6 is another portal's.
        private void SeedPayments() => Pam("INSERT INTO PAY006 (I_PAY006PK, I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_CONTROLCODE, Y_AMOUNT, I_PARENTTRANS) VALUES "
            + "(1, 7, 'C1', 'A1', 'A', '2024-01-01', 'TRC', '0', 10, 5), (2, 7, 'C1', 'A1', 'A', '2024-02-01', 'TRQ', '0', 20, 0), "
            + "(3, 7, 'C1', 'A1', 'A', '2024-03-01', 'TRC', '5', 30, 0), (4, 7, 'C1', 'A1', 'S', '2024-04-01', 'TRC', '0', 40, 0), "
            + "(5, 7, 'C1', 'A1', 'S', '2023-12-31', 'TRC', '0', 10, 0), (6, 8, 'C1', 'A1', 'A', '2024-05-01', 'TRC', '0', 60, 0)");

        [Fact]
        public void IsValidKeyTakesOnlyThePortalsOwnKey()
        {
            Assert.True(DataUtilities.IsValidKey(Portal, fixture.Key));
            Assert.False(DataUtilities.IsValidKey(Portal, new Encryptor().EncryptValue(PortalFixture.PasswordHash, "other-key")));
            Assert.False(DataUtilities.IsValidKey(99, fixture.Key));
        }

        [Fact]
        public void GatewaySettingsComeFromThePaManager()
        {
            // The PAY005 rows differ in code, description, transaction code and source
            // (CC/Visa/TRC/WEB and AX/Amex/TRA/IVR), so each lookup below can show which row it
            // picked.
            Pam("INSERT INTO PAY004 VALUES (1, 1, 'CT1', 'MC:MasterCard', 'en')");
            Pam("INSERT INTO PAY005 VALUES (1, 1, 'CC', 'Visa', 'TRC', 'WEB'), (2, 1, 'AX', 'Amex', 'TRA', 'IVR')");
            Pam("INSERT INTO APPDEFAULT (EXTSOURCE, USEFEEPOPUP, ITERATION) VALUES ('WEB', 'Y', 1000)");

            // This test inserts none of the values checked here, such as the provider name and the
            // gateway and external connection values, so they must come from rows the fixture sets
            // up.
            Assert.Equal("TESTPAY", DataUtilities.GetPaymentProvider(Portal));
            PaymentGatewayConnectionInfo gateway = DataUtilities.GetPaymentGatewayConnectionInfo(Portal);
            Assert.Equal((true, 1, "merchant-1", "4242", "https://pay.example/1"), (gateway.IsFilled, gateway.PK, gateway.Id1, gateway.Id2, gateway.Url1));
            ExternalConnectionInfo cis = DataUtilities.GetExternalConnectionInfo(Portal);
            Assert.Equal(("3", fixture.AppPath, "SQLSERVER", fixture.Cis, "dbo"), (cis.AppVersion, cis.AppPath, cis.BackEndType, cis.ConnectionString, cis.Schema));
            Assert.Equal("TRC", DataUtilities.GetPaymentCode("CC", Portal));
            Assert.Equal("TRA", DataUtilities.GetPaymentCode2("AX", Portal, "IVR"));
            Assert.Equal("MC", DataUtilities.GetCreditCardType(Portal, "1"));
            // Amex is expected before Visa even though Visa was inserted first. With the WEB
            // source, only the Visa row remains.
            Assert.Equal(new[] { "Amex", "Visa" }, Column(DataUtilities.GetCardTypes(Portal, fixture.Key), "C_DESCRIPTION"));
            Assert.Equal(new[] { "Visa" }, Column(DataUtilities.GetCardTypes2(Portal, fixture.Key, "WEB"), "C_DESCRIPTION"));
            // Here the order is the insertion order CC, AX, and filtering by IVR leaves only TRA.
            Assert.Equal(new[] { "CC", "AX" }, Column(DataUtilities.GetNewPaymentSelections(Portal).Tables["PAY005"], "C_TRANCODE"));
            Assert.Equal(new[] { "TRA" }, Column(DataUtilities.GetNewPaymentSelections2(Portal, "IVR").Tables["PAY005"], "C_TRANSACTIONCODE"));
            DataTable defaults = DataUtilities.GetPADefaults(Portal, fixture.Key, "WEB");
            Assert.Equal(("Y", 1000), (defaults.Rows[0]["USEFEEPOPUP"].ToString(), Convert.ToInt32(defaults.Rows[0]["ITERATION"])));
            Assert.True(DataUtilities.IsPAY005ExtSourceUsed(Portal));
        }

        [Fact]
        public void PaymentLogReads()
        {
            SeedPayments();

            // The rows for portal 7, C1/A1, with type 'A', TRC or TRQ and control '0' are 1 and 2,
            // and row 2 is the later one. Row 3 fails on its control code, rows 4 and 5 on their
            // type, and row 6 on its portal.
            Assert.Equal(new[] { "2" }, Column(DataUtilities.GetLastPayment(Portal, "C1", "A1").Tables["PAY006"], "I_PAY006PK"));
            // Rows with a key above 2 are 3 through 6. Row 6 belongs to portal 8, which leaves 3,
            // 4 and 5.
            Assert.Equal(new[] { "3", "4", "5" }, Column(DataUtilities.GetNewPAY006Recs(Portal, 2).Tables["PAY006"], "I_PAY006PK"));
            // Of the 'S' rows, only row 4 falls in the first window. The second window holds only
            // row 6, which is an 'A' row, so nothing is reported for it.
            DataTable missing = DataUtilities.FindMissingApprovalRecords(new DateTime(2024, 4, 1), new DateTime(2024, 4, 30)).Tables[0];
            Assert.Equal(new[] { "4|7" }, missing.Rows.Cast<DataRow>().Select(r => r["I_PAY006PK"] + "|" + r["I_PORTALID"]));
            Assert.Empty(DataUtilities.FindMissingApprovalRecords(new DateTime(2024, 5, 1), new DateTime(2024, 12, 31)).Tables[0].Rows);
        }

        [Fact]
        public void ContinuationParametersAreStoredReadAndDeleted()
        {
            // The four rows differ by source or transaction id, so the later reads and deletes can
            // show that both keys scope them.
            Assert.True(DataUtilities.AddParameter(Portal, fixture.Key, "WEB", 1001, "amount", "12.50"));
            Assert.True(DataUtilities.AddParameter(Portal, fixture.Key, "WEB", 1001, "customer", "C1"));
            Assert.True(DataUtilities.AddParameter(Portal, fixture.Key, "IVR", 1001, "amount", "9.00"));
            Assert.True(DataUtilities.AddParameter(Portal, fixture.Key, "WEB", 1002, "amount", "5.00"));
            Assert.Equal(new[] { "amount=12.50", "customer=C1" }, Parameters("WEB", 1001));

            // Only the 1002 row is backdated two days. The delete must remove it and leave the
            // freshly entered 1001 rows.
            StandIn.Execute(fixture.Queue, "UPDATE PARAMETER SET DATEENTERED = LOCALTIMESTAMP - interval '2 days' WHERE I_TRANSACTIONID = 1002");
            Assert.True(DataUtilities.DeleteOldParameters(Portal, fixture.Key));
            Assert.Empty(Parameters("WEB", 1002));
            Assert.Equal(2, Parameters("WEB", 1001).Length);

            // Deleting WEB/1001 must not touch the IVR row that has the same transaction id.
            Assert.True(DataUtilities.DeleteParameters(Portal, fixture.Key, "WEB", 1001));
            Assert.Empty(Parameters("WEB", 1001));
            Assert.Equal(new[] { "amount=9.00" }, Parameters("IVR", 1001));

            Assert.Equal(1, DataUtilities.GetCounter(Portal, fixture.Key, "WEB"));
            Assert.Equal(2, DataUtilities.GetCounter(Portal, fixture.Key, "WEB"));
        }

        [Fact]
        public void DatabasesAreAccessibleOnlyWhenTheServerAnswers()
        {
            // An unreachable port is expected to give false rather than an exception.
            Assert.True(DataUtilities.PAManagerDbAccessible());
            Assert.True(DataUtilities.PaymentQueueDbAccessible());

            ConfigurationManager.AppSettings["OleDbConnectString"] = "Host=127.0.0.1;Port=1;Username=postgres;Provider=SQLOLEDB.1";
            ConfigurationManager.AppSettings["AdvancedQueueConnectString"] = "Host=127.0.0.1;Port=1;Username=postgres;Provider=SQLOLEDB.1";
            Assert.False(DataUtilities.PAManagerDbAccessible());
            Assert.False(DataUtilities.PaymentQueueDbAccessible());
        }

        [Fact]
        public void WriteLogGoesToEnterpriseLibraryAndErrorsAlsoToNLog()
        {
            // The trace listener captures the output of both WriteLog calls, while the NLog memory
            // target records only what goes to the "PaymentGateway" logger, and only the Error
            // call is expected there.
            StringWriter trace = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(trace);
            MemoryTarget nlog = new MemoryTarget { Layout = "${logger}|${message}" };
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();
            config.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, nlog, "PaymentGateway");
            // The current NLog configuration is saved, and the finally block restores it and
            // removes the listener, so a throwing WriteLog cannot leave the memory target or
            // listener active for other tests.
            NLog.Config.LoggingConfiguration saved = NLog.LogManager.Configuration;
            Trace.Listeners.Add(listener);
            NLog.LogManager.Configuration = config;
            try
            {
                DataUtilities.WriteLog("card declined", TraceEventType.Error, "Error");
                DataUtilities.WriteLog("code found", TraceEventType.Information, "Information");
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                NLog.LogManager.Configuration = saved;
            }

            // Flushing after removal still works, because the listener's writer is the local
            // StringWriter.
            listener.Flush();
            Assert.Equal("Error: Error: card declined" + Environment.NewLine + "Information: Information: code found" + Environment.NewLine, trace.ToString());
            Assert.Equal(new[] { "PaymentGateway|card declined" }, nlog.Logs);
        }

        [Fact]
        public void PortalsOwnPaymentCodeComesBeforeTheGenericOne()
        {
            // For CC, one row has NULL in the second column and one has 1. The test expects the
            // row with 1 to win for this portal, while AX, which has only the NULL row, falls back
            // to it.
            Pam("INSERT INTO PAY005 VALUES (1, NULL, 'CC', 'Visa', 'GEN', 'WEB'), (2, 1, 'CC', 'Visa', 'OWN', 'WEB'), (3, NULL, 'AX', 'Amex', 'GENAX', 'WEB')");

            Assert.Equal("OWN", DataUtilities.GetPaymentCode("CC", Portal));
            Assert.Equal("OWN", DataUtilities.GetPaymentCode2("CC", Portal, "WEB"));
            Assert.Equal("GENAX", DataUtilities.GetPaymentCode("AX", Portal));
            Assert.Equal("GENAX", DataUtilities.GetPaymentCode2("AX", Portal, "WEB"));
        }

        [Fact]
        public void OracleAndUnknownDbSettings()
        {
            SeedPayments();

            // Under ORACLE the same seeded payment and gateway row are still found. Under MYSQL
            // the test expects IsFilled false and PK 0, while Id1 still reads "merchant-1".
            ConfigurationManager.AppSettings["DB"] = "ORACLE";
            Assert.Equal(new[] { "2" }, Column(DataUtilities.GetLastPayment(Portal, "C1", "A1").Tables["PAY006"], "I_PAY006PK"));
            PaymentGatewayConnectionInfo gateway = DataUtilities.GetPaymentGatewayConnectionInfo(Portal);
            Assert.Equal((true, 1), (gateway.IsFilled, gateway.PK));

            ConfigurationManager.AppSettings["DB"] = "MYSQL";
            gateway = DataUtilities.GetPaymentGatewayConnectionInfo(Portal);
            Assert.Equal((false, 0, "merchant-1"), (gateway.IsFilled, gateway.PK, gateway.Id1));
        }
    }
}
