/*
 * Runs the Oracle implementation of IExternalAppDA, and DataUtilities.InsertUTL045_External on the
 * Oracle setting, against the fixture's billing database. Each constructor run switches the
 * fixture to app version 3 on ORACLE and leaves sys001 with exactly one row before building Oracle
 * on schema "dbo". Rows and Lines flatten each result row into space-joined invariant-culture
 * text. Counter reads the current ciscounter value for a code, so keys drawn by the code under
 * test can be compared with it. Each test reads back only rows with its own customer codes.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using Advanced.WebService.PaymentGateway.DataProvider;
using Advanced.WebService.PaymentGateway.DataProvider.ExternalAppDA;
using DataProvider.Tests.Support;
using Xunit;

namespace DataProvider.Tests
{
    /// <summary>IExternalAppDA on the Oracle back end (jobs 14-16), against the billing-database stand-in.</summary>
    public class ExternalAppOracleTests : IClassFixture<PortalFixture>
    {
        private const int Portal = PortalFixture.PortalId;
        private readonly PortalFixture fixture;
        private readonly IExternalAppDA ext;

        public ExternalAppOracleTests(PortalFixture fixture)
        {
            this.fixture = fixture;
            fixture.SetCis("3", "ORACLE");
            StandIn.Execute(fixture.Cis, "DELETE FROM sys001; INSERT INTO sys001 VALUES ('enc-key', 'salt-1', 1000, 'vector-1', true)");
            ext = new Oracle(fixture.Cis, "dbo");
        }

        /// <summary>
        /// The invariant culture keeps decimals as "-10.5" whatever the machine's culture is.
        /// </summary>
        private string[] Rows(string sql) => Lines(StandIn.Query(fixture.Cis, sql));

        private static string[] Lines(DataTable table) =>
            table.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))).ToArray();

        private int Counter(string code) => Convert.ToInt32(StandIn.Query(fixture.Cis, "SELECT n_value FROM ciscounter WHERE c_code = $1", code).Rows[0][0]);

        [Fact]
        public void InsertUTL045External_PostsThePaymentAsAppVersions2To4WriteIt()
        {
            // Each call must return an empty string, meaning the payment was posted. The second
            // version-3 call repeats customer V3 with reference R3.
            foreach (string version in new[] { "2", "3", "4", "3" })
            {
                fixture.SetCis(version, "ORACLE");
                Assert.Equal("", DataUtilities.InsertUTL045_External(Portal, fixture.Key, "V" + version, "A1", "PAY", 10.5, "R" + version, "tok", "WEB", 1, DateTime.Now));
            }
            // Version 2 writes C_TRANCODE/N_AMOUNT keyed by the Legacy counter, 3 keys by spGetCounter, 4 by the database;
            // the repeated version 3 payment is a duplicate and adds no row.
            Assert.Equal(new[] { "V2 PAY -10.5 1", "V3 PAY -10.5 " + Counter("UTL045_PK"), "V4 PAY -10.5" },
                Rows("SELECT concat_ws(' ', c_customer, c_trancode, n_amount, c_transcode, y_amount, CASE WHEN c_customer <> 'V4' THEN i_utl045pk END) "
                    + "FROM utl045 WHERE c_customer LIKE 'V_' ORDER BY 1"));

            // Repeats with no reference, and with a CSI reference (stored as a number), are found; a payment that is not posted says so.
            foreach ((string customer, string extRef, string source) in new[] { ("RN", null, "WEB"), ("RN", null, "WEB"), ("RC", "0042", "CSI"), ("RC", "0042", "CSI") })
                Assert.Equal("", DataUtilities.InsertUTL045_External(Portal, fixture.Key, customer, "A1", "PAY", 9, extRef, "tok", source, 1, DateTime.Now));
            // RN has no reference, so its line is only "RN". The CSI reference "0042" reads back
            // as 42, and each customer appears once although each was posted twice.
            Assert.Equal(new[] { "RC 42", "RN" }, Rows("SELECT concat_ws(' ', c_customer, c_extreference) FROM utl045 WHERE c_customer LIKE 'R_' ORDER BY 1"));
            fixture.SetCis("4", "ORACLE");
            // "NOT-A-NUMBER" cannot be stored as a CSI number. The failure comes back as a message
            // that starts with this text rather than as an exception.
            Assert.StartsWith("Failed inserting record into UTL045", DataUtilities.InsertUTL045_External(Portal, fixture.Key, "F4", "A1", "PAY", 9, "NOT-A-NUMBER", "tok", "CSI", 1, DateTime.Now));
        }

        [Fact]
        public void InsertUTL045_SplitsThePaymentOverTheStoredAccountsAndClearsThem()
        {
            // The two queued rows total 80 for parameter 5 and source WEB, which is why
            // ExternalSource and ParameterId are set to those values below.
            StandIn.Execute(fixture.Queue, "INSERT INTO customeraccountamount VALUES (5, 'WEB', 'S1', 'SA1', 30), (5, 'WEB', 'S2', 'SA2', 50)");
            ext.PaymentGatewayDA = new Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA.SQLServer(fixture.PaManager, "dbo");
            ext.ExternalSource = "WEB";
            ext.ParameterId = 5;
            // Only S1's first utl045 insert is made to fail. The single S1 row expected afterwards
            // shows that it is tried again.
            StandIn.FailFirstUtl045Insert(fixture.Cis, "S1");

            // The 20 short of the 100 paid goes to the first row, also when its first attempt fails.
            Assert.Equal("", ext.InsertUTL045(Portal, fixture.Key, "S1", "SA1", "PAY", 100, "SPLIT", "tok", "WEB", 1, DateTime.Now));

            // Paid 100 against 80 queued: S1 gets 30 + 20 = 50 and S2 keeps 50, both stored
            // negated, and the queue table must then be empty.
            Assert.Equal(new[] { "S1 SA1 -50", "S2 SA2 -50" }, Rows("SELECT c_customer, c_account, y_amount FROM utl045 WHERE c_extreference = 'SPLIT' ORDER BY 1"));
            Assert.Empty(StandIn.Query(fixture.Queue, "SELECT * FROM customeraccountamount").Rows);
        }

        [Fact]
        public void InsertUTL045_2_PostsTheFlaggedPaymentThenRunsPaymentAction()
        {
            // The last two flags are expected to land in l_extrapayaddedinbill and
            // l_extrapaynobill. Counter is read after the call, so it equals the key this call
            // drew.
            Assert.Equal("", ext.InsertUTL045_2(Portal, fixture.Key, "D1", "DA1", "DON", 12.5, "R-D1", "tok", "WEB", 2, DateTime.Now, true, false));

            Assert.Equal(new[] { "-12.5 " + Counter("UTL045_PK") + " 2 True False" },
                Rows("SELECT y_amount, i_utl045pk, i_paymentgatewayid, l_extrapayaddedinbill, l_extrapaynobill FROM utl045 WHERE c_customer = 'D1'"));
            // The utl005 row holds the amount as paid (12.5), not negated.
            Assert.Equal(new[] { "D1 DA1 DON 12.5" }, Rows("SELECT * FROM utl005"));

            // A failed insert is reported, and PaymentAction is not run for it.
            StandIn.FailFirstUtl045Insert(fixture.Cis, "D2");
            Assert.NotEqual("", ext.InsertUTL045_2(Portal, fixture.Key, "D2", "DA2", "DON", 7, "R-D2", "tok", "WEB", 2, DateTime.Now, true, false));
            Assert.Equal(new[] { "D1 DA1 DON 12.5" }, Rows("SELECT * FROM utl005"));
        }

        [Fact]
        public void InsertUTL045V3NoPayAuthorizer_PostsThePaymentAndTheEncryptedBankDraftOnce()
        {
            // The connection info is built by hand, so only AppVersion decides the path. Version 3
            // draws both UTL045_PK and UTL145_PK from counters.
            ExternalConnectionInfo cis = new ExternalConnectionInfo { AppVersion = "3", ConnectionString = fixture.Cis, Schema = "dbo" };
            Assert.True(ext.InsertUTL045_V3_NoPayAuthorizer(cis, "N3", "NA", "ACH", 40, "PROV", "123", "456789", "C", "Ann3"));
            int utl045 = Counter("UTL045_PK"), utl145 = Counter("UTL145_PK");
            cis.AppVersion = "4";
            // The repeated version-4 posting must still return true but add no second row to
            // either table. N4's key is assigned by the database and is therefore read back.
            Assert.True(ext.InsertUTL045_V3_NoPayAuthorizer(cis, "N4", "NA", "ACH", 40, "PROV", "123", "456789", "S", "Ann4"));
            Assert.True(ext.InsertUTL045_V3_NoPayAuthorizer(cis, "N4", "NA", "ACH", 40, "PROV", "123", "456789", "S", "Ann4"));

            long n4 = (long)StandIn.Query(fixture.Cis, "SELECT i_utl045pk FROM utl045 WHERE c_customer = 'N4'").Rows[0][0];

            Assert.Equal(new[] { "N3 ACH -40 PROV " + utl045, "N4 ACH -40 PROV " + n4 },
                Rows("SELECT c_customer, c_transcode, y_amount, c_extsource, i_utl045pk FROM utl045 WHERE c_customer LIKE 'N_' ORDER BY 1"));
            // Branch and bank account numbers are stored padded (10 and 20 characters) and RC4-encrypted as hex.
            Assert.Equal(new[] { "Ann3 C " + utl045 + " " + utl145 + " True", "Ann4 S " + n4 + " True" },
                Rows("SELECT concat_ws(' ', c_achcustomername, c_accounttype, i_utl045fk, CASE c_accounttype WHEN 'C' THEN i_utl145pk END), "
                    + "c_branchnum ~ '^[0-9A-F]{20}$' AND c_bankaccountnum ~ '^[0-9A-F]{40}$' FROM utl145 ORDER BY 1"));
        }

        [Fact]
        public void UTL045Records_AreMarkedReadAndLookedUp()
        {
            // 9001 has both timestamps and 9002 has no t_datetime, with a later t_transdt.
            StandIn.Execute(fixture.Cis, "INSERT INTO utl045 (i_utl045pk, t_transdt, t_datetime, c_customer, c_account, c_transcode, y_amount, c_extreference, c_extsource) "
                + "VALUES (9001, '2001-01-01 08:00', '2001-01-01 20:15', 'H1', 'HA', 'PAY', -20, 'X1', 'WEB'), (9002, '2001-01-02 15:30', NULL, 'H1', 'HA', 'PAY', -30, 'X2', 'WEB')");

            Assert.True(ext.UpdateUTL045(9001, true, "posted"));
            Assert.Equal(new[] { "True posted" }, Rows("SELECT l_processed, m_response FROM utl045 WHERE i_utl045pk = 9001"));
            // The window ends at noon of the second day, so 9002 at 15:30 falls outside it. Times
            // are written on a 12-hour clock with am/pm, so 20:15 shows as 08:15:00pm.
            Assert.Equal(new[] { "H1 HA PAY -20 X1 WEB 2001-01-01:08:00:00am 2001-01-01:08:15:00pm" },
                Lines(ext.GetUTL045Recs(new DateTime(2001, 1, 1), new DateTime(2001, 1, 2, 12, 0, 0)).Tables[0]));
            // 9002 is H1's later payment, so both last-payment reads return it.
            Assert.Equal(-30m, ext.GetLastPaymentFromUTL045(Portal, "H1", "HA").Tables[0].Rows[0]["Y_AMOUNT"]);
            Assert.Equal(9002L, ext.GetLastPaymentPKFromUTL045("H1", "HA").Tables[0].Rows[0]["I_UTL045PK"]);
            Assert.True(ext.ExistDownPaymentInUTL045("H1", "HA", "PAY", 25));
            Assert.False(ext.ExistDownPaymentInUTL045("H1", "HA", "PAY", 15));
        }

        [Fact]
        public void ExistInUTL045_FindsTheRowByReferenceOrAsARecentOneWithout()
        {
            StandIn.Execute(fixture.Cis, "INSERT INTO utl045 (t_transdt, c_customer, c_account, c_transcode, y_amount, c_extreference) "
                + "VALUES (NULL, 'E1', 'EA', 'PAY', -20, 'X1'), ($1, 'E1', 'EA', 'PAY', -25, NULL)", DateTime.Now);

            // The amount is given positive and matches the stored -20. The X1 row has no t_transdt
            // and is still found through its reference. A blank reference matches the recent -25
            // row that has none.
            Assert.True(ext.ExistInUTL045("E1", "EA", "PAY", 20, "X1"));
            Assert.False(ext.ExistInUTL045("E1", "EA", "PAY", 21, "X1"));
            Assert.True(ext.ExistInUTL045("E1", "EA", "PAY", 25, " "));
        }

        [Fact]
        public void GetUTL045Counter_ReturnsTheNextUTL045PKValue()
        {
            // Drawing a value leaves the counter at that value, and the next draw is one higher.
            int next = ext.GetUTL045Counter();
            Assert.Equal(Counter("UTL045_PK"), next);
            Assert.Equal(next + 1, ext.GetUTL045Counter());
        }

        [Fact]
        public void Lookups_ReadTheBillingSettingsAndLastBatch()
        {
            // The expected last payment is batch 2's -15 plus -5, which gives -20 with the
            // positive 3 left out. Filtering FEE removes the -5 and leaves -15.
            StandIn.Execute(fixture.Cis, "INSERT INTO bif956_c (c_customer, c_account, c_transcode, y_amount, d_paydate, i_batchid, i_parenttr) VALUES "
                + "('B1', 'BA', 'PAY', -10, '2020-01-01', 1, 0), ('B1', 'BA', 'PAY', -15, '2020-02-01', 2, 0), ('B1', 'BA', 'FEE', -5, '2020-02-01', 2, 0), ('B1', 'BA', 'PAY', 3, '2020-02-01', 2, 0)");

            // The sys001 values are the ones written in the constructor.
            SYS001Info sys = ext.GetSys001Info_V3();
            Assert.Equal("True enc-key salt-1 1000 vector-1", string.Join(" ", sys.IsFilled, sys.EncKey, sys.Salt, sys.Iteration, sys.Vector));
            Assert.Equal("RE", ext.GetAccountType("B1", "BA"));
            Assert.True(ext.CISDbAccessible(fixture.Cis));
            Assert.Equal(new[] { "-20 02/01/2020 00:00:00" }, Lines(ext.GetLastPaymentFromBIF956(Portal, "B1", "BA").Tables[0]));
            Assert.Equal(new[] { "-15 02/01/2020 00:00:00" }, Lines(ext.GetLastPaymentFromBIF956_Filtered(Portal, "B1", "BA", "FEE,ADJ").Tables[0]));
        }

        [Fact]
        public void GetDonationTransCode_ReturnsTheCodesWhoseLedgerPeriodIsOpen()
        {
            // DON1's ledger period runs from yesterday to tomorrow, so it is open; OLD1's is long
            // past.
            StandIn.Execute(fixture.Cis, "INSERT INTO con144 VALUES ('DON1', 'DON2'), ('OLD1', 'OLD2'); INSERT INTO gle001 VALUES "
                + "('DON1', LOCALTIMESTAMP - interval '1 day', LOCALTIMESTAMP + interval '1 day'), ('OLD1', '2001-01-01', '2001-12-31')");

            Assert.Equal(new[] { "DON1 DON2" }, Lines(ext.GetDonationTransCode().Tables[0]));
        }

        [Fact]
        public void CCConvenienceFee_ComesFromTheFirstRowWhoseOriginContainsTheGivenOne()
        {
            // "LNK" is contained in row 2's "WEB,LNK", and that row is expected to win over row 3,
            // whose origin is exactly "LNK".
            StandIn.Execute(fixture.Cis, "INSERT INTO con246 VALUES (1, 'IVR', 1.5, 'CF1'), (2, 'WEB,LNK', 2.25, 'CF2'), (3, 'LNK', 3, 'CF3')");

            Assert.Equal(2.25m, ext.GetCCConvenienceFee("LNK"));
            Assert.Equal("CF2", ext.GetTransCodeForCCConvenienceFee("LNK"));
        }
    }
}
