/*
 * Runs the SQL Server implementation of IExternalAppDA, and DataUtilities.InsertUTL045_External
 * with the default SQLSERVER setting, against the fixture's billing database. Each constructor run
 * truncates every billing table, counters included, so every fact seeds its own keys. Dispose
 * clears the app settings that facts turn on and puts the fixture back to version 3 on SQLSERVER.
 * Post fixes everything but customer, amount, reference, source and time, and Utl045 orders rows
 * by customer so that row indexes in the assertions are stable.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using Advanced.WebService.PaymentGateway.DataProvider;
using Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA;
using DataProvider.Tests.Support;
using Xunit;
using GatewaySqlServer = Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA.SQLServer;
using IPaymentGatewayDA = Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA.IPaymentGatewayDA;

namespace DataProvider.Tests
{
    /// <summary>IExternalAppDA on SQL Server against the billing-database stand-in (jobs 14-16).</summary>
    public class ExternalAppSqlServerTests : IClassFixture<PortalFixture>, IDisposable
    {
        /// <summary>
        /// These are the settings the payment-action and alert tests set. Dispose resets each one
        /// to null so that UTL005 writes and mail sending do not carry over into other facts.
        /// </summary>
        private static readonly string[] Keys = { "isSendEmail", "isPaymentAction", "smtpServer", "emailAddressFrom", "emailAddressesTo", "emailSubject" };
        /// <summary>
        /// A fixed time lets t_transdt be compared exactly. Facts that need the recent-duplicate
        /// check pass DateTime.Now instead.
        /// </summary>
        private static readonly DateTime PaidAt = new DateTime(2024, 3, 5, 10, 30, 0);
        private readonly PortalFixture fixture;
        private readonly IExternalAppDA ext;

        public ExternalAppSqlServerTests(PortalFixture fixture)
        {
            this.fixture = fixture;
            ext = new SQLServer(fixture.Cis, "dbo");
            StandIn.Execute(fixture.Cis, "TRUNCATE UTL045, UTL145, UTL005, SYS001, BIF956, BIF956_C, CON144, GLE001, CON246, CISCOUNTER");
        }

        public void Dispose()
        {
            foreach (string key in Keys) ConfigurationManager.AppSettings[key] = null;
            // EachAppVersionWritesItsOwnColumnsAndKeys switches the fixture to versions 2, 4 and
            // 9, so it is reset here after every fact.
            fixture.SetCis("3", "SQLSERVER");
        }

        private string Post(string customer, double amount, string extRef, string extSource = "WEB", DateTime? paidAt = null) =>
            DataUtilities.InsertUTL045_External(PortalFixture.PortalId, fixture.Key, customer, "A1", "PAY", amount, extRef, "tok", extSource, 1, paidAt ?? PaidAt);

        private static DataRow One(DataTable table)
        {
            Assert.Equal(1, table.Rows.Count);
            return table.Rows[0];
        }

        private DataTable Utl045() => StandIn.Query(fixture.Cis, "SELECT * FROM UTL045 ORDER BY C_CUSTOMER");

        [Fact]
        public void PostedPaymentIsStoredNegatedWithTheCounterKeyAndOnlyOnce()
        {
            // With the counter at 40, the first post takes key 41, and the second identical post
            // must return "" without adding a row.
            StandIn.Execute(fixture.Cis, "INSERT INTO CISCOUNTER VALUES ('UTL045_PK', 40)");
            Assert.Equal("", Post("C1", 25.5, "R1"));
            Assert.Equal("", Post("C1", 25.5, "R1"));

            DataRow row = One(Utl045());
            Assert.Equal(41L, row["i_utl045pk"]);

            // With no reference, a payment of a few minutes ago with the same values is the same payment.
            Assert.Equal("", Post("C2", 19.99, "", paidAt: DateTime.Now));
            Assert.Equal("", Post("C2", 19.99, "", paidAt: DateTime.Now));
            Assert.Equal("", Post("C3", 12, null, paidAt: DateTime.Now));
            Assert.Equal("", Post("C3", 12, null, paidAt: DateTime.Now));
            // A CSI reference is stored as a number, and found so the second time.
            Assert.Equal("", Post("C4", 9, "0042", "CSI"));
            Assert.Equal("", Post("C4", 9, "0042", "CSI"));
            // C2 (empty reference) and C3 (null reference) each appear once, so both forms count
            // as "no reference".
            Assert.Equal(new object[] { "C1", "C2", "C3", "C4" }, Utl045().Rows.Cast<DataRow>().Select(r => r["c_customer"]));
            Assert.Equal("42", Utl045().Rows[3]["c_extreference"]);
            // 25.5 is stored as -25.5.
            Assert.Equal(-25.5m, row["y_amount"]);
            Assert.Equal(new object[] { "C1", "A1", "PAY", "R1", "tok", "WEB", 1, false, PaidAt },
                new[] { row["c_customer"], row["c_account"], row["c_transcode"], row["c_extreference"], row["m_token"], row["c_extsource"], row["i_paymentgatewayid"], row["l_processed"], row["t_transdt"] });
        }

        [Fact]
        public void EachAppVersionWritesItsOwnColumnsAndKeys()
        {
            fixture.SetCis("2", "SQLSERVER");
            // The version-2 path reads its counter from this file in AppPath, so 7 there yields
            // key 8.
            File.WriteAllText(Path.Combine(fixture.AppPath, "UTL045_PK.cnt"), "7");
            Assert.Equal("", Post("V2", 10, "R2"));
            fixture.SetCis("4", "SQLSERVER");
            Assert.Equal("", Post("V4", 12, "R4"));
            fixture.SetCis("9", "SQLSERVER");
            // Version 9 is refused with a message and writes nothing, which leaves only the V2 and
            // V4 rows.
            Assert.Equal("Invalid AppVersion number: 9", Post("V9", 14, "R9"));

            DataTable rows = Utl045();
            Assert.Equal(2, rows.Rows.Count);
            // Version 2 leaves y_amount NULL because it writes c_trancode and n_amount instead;
            // version 4 writes c_transcode, y_amount and the token.
            Assert.Equal(new object[] { 8L, "V2", "PAY", -10m, DBNull.Value }, new[] { rows.Rows[0]["i_utl045pk"], rows.Rows[0]["c_customer"], rows.Rows[0]["c_trancode"], rows.Rows[0]["n_amount"], rows.Rows[0]["y_amount"] });
            Assert.Equal(new object[] { "V4", "PAY", -12m, "tok" }, new[] { rows.Rows[1]["c_customer"], rows.Rows[1]["c_transcode"], rows.Rows[1]["y_amount"], rows.Rows[1]["m_token"] });
        }

        [Fact]
        public void SplitPaymentInsertsOneRowPerQueuedAmountAndClearsTheQueue()
        {
            // With isPaymentAction on, every posted row is expected to get a UTL005 row holding
            // the positive amount.
            ConfigurationManager.AppSettings["isPaymentAction"] = "true";
            StandIn.FailFirstUtl045Insert(fixture.Cis, "S1");
            IPaymentGatewayDA gateway = new GatewaySqlServer(fixture.PaManager, "dbo");
            Assert.True(gateway.InsertPaymentData(PortalFixture.PortalId, fixture.Key, "WEB", 77, new List<CustomerAccountPayment>
            {
                new CustomerAccountPayment { Customer = "S1", Account = "SA1", Amount = 10 },
                new CustomerAccountPayment { Customer = "S2", Account = "SA2", Amount = 15 },
            }));
            ext.PaymentGatewayDA = gateway;
            ext.ExternalSource = "WEB";
            ext.ParameterId = 77;

            // The queued 25 is over the 20 paid: the second row gets what is left, and the retried first row its whole 10.
            Assert.Equal("", ext.InsertUTL045(PortalFixture.PortalId, fixture.Key, "S1", "SA1", "PAY", 20, "R77", "tok", "WEB", 1, PaidAt));

            DataTable rows = Utl045();
            Assert.Equal(new object[] { "S1", "SA1", -10m, "S2", "SA2", -10m },
                new[] { rows.Rows[0]["c_customer"], rows.Rows[0]["c_account"], rows.Rows[0]["y_amount"], rows.Rows[1]["c_customer"], rows.Rows[1]["c_account"], rows.Rows[1]["y_amount"] });
            // The two UTL005 rows hold 10 each, matching the UTL045 rows, and the queue for
            // parameter 77 is emptied afterwards.
            Assert.Equal(2, rows.Rows.Count);
            DataTable actions = StandIn.Query(fixture.Cis, "SELECT * FROM UTL005 ORDER BY 1");
            Assert.Equal(new object[] { "S1", "SA1", "PAY", 10m, "S2", "SA2", "PAY", 10m }, actions.Rows[0].ItemArray.Concat(actions.Rows[1].ItemArray));
            Assert.Equal(2, actions.Rows.Count);
            Assert.Equal(0, StandIn.Query(fixture.Queue, "SELECT * FROM CUSTOMERACCOUNTAMOUNT").Rows.Count);
        }

        [Fact]
        public void PaymentActionSettingCallsTheProcedureAndAFailedInsertMailsAnAlert()
        {
            // P1's posting also writes a UTL005 row with 30 unnegated.
            ConfigurationManager.AppSettings["isPaymentAction"] = "true";
            Assert.Equal("", Post("P1", 30, "R30"));
            DataRow total = One(StandIn.Query(fixture.Cis, "SELECT * FROM UTL005"));
            Assert.Equal(new object[] { "P1", "A1", "PAY", 30m }, total.ItemArray);

            using (SmtpCatcher smtp = new SmtpCatcher())
            {
                ConfigurationManager.AppSettings["isSendEmail"] = "true";
                ConfigurationManager.AppSettings["smtpServer"] = "127.0.0.1";
                ConfigurationManager.AppSettings["emailAddressFrom"] = "epay@example.com";
                ConfigurationManager.AppSettings["emailAddressesTo"] = "ops@example.com";
                ConfigurationManager.AppSettings["emailSubject"] = "UTL045 alert";
                Assert.StartsWith("Failed inserting record into UTL045", Post("F1", 20, "NOT-A-NUMBER", "CSI"));
                // Removing "=" followed by a newline undoes quoted-printable soft line breaks, so
                // the phrase can be found even when the mail body wraps inside it.
                Assert.Contains("Failed converting data to proper type", smtp.Mails.Replace("=" + Environment.NewLine, ""));
            }
            // The failed F1 posting must leave only P1 in UTL045.
            One(Utl045());
        }

        [Fact]
        public void ExtraPayPostingAndNoPayAuthorizerPostingStoreTheirRows()
        {
            Assert.Equal("", ext.InsertUTL045_2(PortalFixture.PortalId, fixture.Key, "E1", "A1", "DON", 5, "R5", "tok", "WEB", 1, PaidAt, true, false));
            // A SYS001 row with only L_RC4ENCRYPT set is enough for the bank fields to be stored
            // as hex.
            StandIn.Execute(fixture.Cis, "INSERT INTO SYS001 (L_RC4ENCRYPT) VALUES (true)");
            // The connection info comes from DataUtilities, so the fixture's version 3 decides the
            // path taken.
            ExternalConnectionInfo cis = DataUtilities.GetExternalConnectionInfo(PortalFixture.PortalId);
            Assert.True(ext.InsertUTL045_V3_NoPayAuthorizer(cis, "N1", "A1", "ACH", 40, "BANK", "123", "98765", "C", "Jo Doe"));
            // The repeated no-authorizer posting returns true but adds no second UTL045 or UTL145
            // row.
            Assert.True(ext.InsertUTL045_V3_NoPayAuthorizer(cis, "N1", "A1", "ACH", 40, "BANK", "123", "98765", "C", "Jo Doe"));

            DataTable rows = Utl045();
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(new object[] { "E1", -5m, true, false }, new[] { rows.Rows[0]["c_customer"], rows.Rows[0]["y_amount"], rows.Rows[0]["l_extrapayaddedinbill"], rows.Rows[0]["l_extrapaynobill"] });
            Assert.Equal(new object[] { "E1", "A1", "DON", 5m }, One(StandIn.Query(fixture.Cis, "SELECT * FROM UTL005")).ItemArray);
            Assert.Equal(new object[] { "N1", "ACH", -40m, "BANK" }, new[] { rows.Rows[1]["c_customer"], rows.Rows[1]["c_transcode"], rows.Rows[1]["y_amount"], rows.Rows[1]["c_extsource"] });
            DataRow bank = One(StandIn.Query(fixture.Cis, "SELECT * FROM UTL145"));
            // The bank row links to the UTL045 row through i_utl045fk.
            Assert.Equal(rows.Rows[1]["i_utl045pk"], bank["i_utl045fk"]);
            Assert.Equal(new object[] { "C", "Jo Doe" }, new[] { bank["c_accounttype"], bank["c_achcustomername"] });
            Assert.Matches("^[0-9A-F]{20}$", (string)bank["c_branchnum"]);
            Assert.Matches("^[0-9A-F]{40}$", (string)bank["c_bankaccountnum"]);
        }

        [Fact]
        public void Utl045MembersReadAndUpdateStoredRows()
        {
            // The counter starts at 3, so the draws at the end expect 4 and then 5.
            StandIn.Execute(fixture.Cis, "INSERT INTO UTL045 (I_UTL045PK, C_CUSTOMER, C_ACCOUNT, C_TRANSCODE, Y_AMOUNT, C_EXTREFERENCE, T_TRANSDT) VALUES "
                + "(1, 'U1', 'A1', 'PAY', -20, 'X1', '2024-03-01 08:00'), (2, 'U1', 'A1', 'DWN', -50, 'X2', '2024-03-04 09:00'), (3, 'U2', 'A2', 'PAY', -9, 'X3', '2024-04-01')");
            StandIn.Execute(fixture.Cis, "INSERT INTO CISCOUNTER VALUES ('UTL045_PK', 3)");

            Assert.True(ext.UpdateUTL045(2, true, "posted"));
            Assert.Equal(new object[] { true, "posted" }, StandIn.Query(fixture.Cis, "SELECT L_PROCESSED, M_RESPONSE FROM UTL045 WHERE I_UTL045PK = 2").Rows[0].ItemArray);
            // Row 3 is dated after the window, which leaves X1 and X2 in key order.
            DataTable recs = ext.GetUTL045Recs(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31)).Tables[0];
            Assert.Equal(new object[] { "X1", "X2" }, new[] { recs.Rows[0]["C_EXTREFERENCE"], recs.Rows[1]["C_EXTREFERENCE"] });
            Assert.Equal(2, recs.Rows.Count);
            // Amounts are given positive against stored negatives: 20 with reference X1 matches,
            // while X9 does not.
            Assert.True(ext.ExistInUTL045("U1", "A1", "PAY", 20, "X1"));
            Assert.False(ext.ExistInUTL045("U1", "A1", "PAY", 20, "X9"));
            Assert.True(ext.ExistDownPaymentInUTL045("U1", "A1", "DWN", 50));
            Assert.False(ext.ExistDownPaymentInUTL045("U1", "A1", "DWN", 40));
            // Row 2 is U1's latest and is returned even though its code is DWN.
            DataRow last = ext.GetLastPaymentFromUTL045(PortalFixture.PortalId, "U1", "A1").Tables[0].Rows[0];
            Assert.Equal(new object[] { new DateTime(2024, 3, 4, 9, 0, 0), -50m }, new[] { last["T_TRANSDT"], last["Y_AMOUNT"] });
            Assert.Equal(2L, ext.GetLastPaymentPKFromUTL045("U1", "A1").Tables[0].Rows[0]["I_UTL045PK"]);
            Assert.Equal(4, ext.GetUTL045Counter());
            Assert.Equal(5, ext.GetUTL045Counter());
        }

        [Fact]
        public void BillingLookupsReadTheSeededRows()
        {
            // The trailing space in 'key1 ' is expected to be trimmed away, so EncKey reads
            // "key1".
            StandIn.Execute(fixture.Cis, "INSERT INTO SYS001 VALUES ('key1 ', 'salt1', 1000, 'vec1', false)");
            StandIn.Execute(fixture.Cis, "INSERT INTO CON144 VALUES ('DON', 'DCR'), ('OLD', 'OCR')");
            StandIn.Execute(fixture.Cis, "INSERT INTO GLE001 VALUES ('DON', now() - interval '1 day', now() + interval '1 day'), ('OLD', '2000-01-01', '2001-01-01')");
            StandIn.Execute(fixture.Cis, "INSERT INTO BIF956_C VALUES ('B1', 'A1', 'PAY', -10, NULL, '2024-03-02', 5, 0), ('B1', 'A1', 'FEE', -2, NULL, '2024-03-02', 5, 0), "
                + "('B1', 'A1', 'PAY', -99, NULL, '2024-01-01', 4, 0)");
            StandIn.Execute(fixture.Cis, "INSERT INTO CON246 VALUES (2, 'IVR,WEB', 1.75, 'CCF'), (3, 'WEB', 9, 'XXX')");

            SYS001Info sys = ext.GetSys001Info_V3();
            Assert.Equal(new object[] { true, "key1", "salt1", 1000, "vec1" }, new object[] { sys.IsFilled, sys.EncKey, sys.Salt, sys.Iteration, sys.Vector });
            Assert.Equal("RE", ext.GetAccountType("B1", "A1"));
            // Batch 5 is the latest, so its PAY -10 and FEE -2 add up to -12 and the older batch 4
            // -99 is ignored.
            DataRow last = One(ext.GetLastPaymentFromBIF956(PortalFixture.PortalId, "B1", "A1").Tables[0]);
            Assert.Equal(new object[] { -12m, new DateTime(2024, 3, 2) }, last.ItemArray);
            DataRow donation = One(ext.GetDonationTransCode().Tables[0]);
            Assert.Equal(new object[] { "DON", "DCR" }, donation.ItemArray);
            // Row 2's "IVR,WEB" contains WEB and wins over row 3, giving 1.75 and CCF.
            Assert.Equal(1.75m, ext.GetCCConvenienceFee("WEB"));
            Assert.Equal("CCF", ext.GetTransCodeForCCConvenienceFee("WEB"));
            Assert.True(ext.CISDbAccessible(fixture.Cis));
            // A database name that does not exist on a reachable server must give false.
            Assert.False(ext.CISDbAccessible(StandIn.Server + ";Database=dp_no_such_db"));
        }

        [Fact]
        public void FilteredBif956LeavesOutListedCodesAndFallsBackToReversedBatches()
        {
            StandIn.Execute(fixture.Cis, "INSERT INTO BIF956_C VALUES ('B1', 'A1', 'PAY', -10, NULL, '2024-03-02', 5, 0), ('B1', 'A1', 'FEE', -2, NULL, '2024-03-02', 5, 0), "
                + "('B2', 'A2', 'PAY', -7, NULL, '2024-02-02', 6, 1)");

            // Leaving out FEE drops B1's -2 and keeps -10.
            Assert.Equal(-10m, ext.GetLastPaymentFromBIF956_Filtered(PortalFixture.PortalId, "B1", "A1", "FEE,CCF").Tables[0].Rows[0]["AMOUNT"]);
            // B2's only row has 1 in its last column, the fallback case named in the test, and its
            // -7 is still returned.
            Assert.Equal(-7m, ext.GetLastPaymentFromBIF956_Filtered(PortalFixture.PortalId, "B2", "A2", "FEE").Tables[0].Rows[0]["AMOUNT"]);
        }

        [Fact]
        public void FeeLookupWithNoMatchingOriginGivesNothing()
        {
            StandIn.Execute(fixture.Cis, "INSERT INTO CON246 VALUES (2, 'IVR,WEB', 1.75, 'CCF')");
            // No origin contains LNK, so the fee is 0. The trans-code lookup is called with no
            // origin at all and also yields an empty string.
            Assert.Equal(0m, ext.GetCCConvenienceFee("LNK"));
            Assert.Equal("", ext.GetTransCodeForCCConvenienceFee());
        }
    }
}
