/*
 * Runs the SQLServer implementation of IPaymentGatewayDA through the same PortalFixture and
 * StandIn helpers. It covers PAY006 log entries and reports, response codes with their English
 * fallback, stored cards and e-checks, portal-key checks, postback parameters and split-payment
 * data. Pay006 seeds a log row for the fixture's portal and returns its key, Pay004 adds a
 * response code, and Item builds a payment history item for C11/A11. Results are then read back
 * with StandIn.Query to show exactly what the class wrote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Advanced.Cryptography;
using Advanced.WebService.PaymentGateway.DataProvider;
using Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA;
using DataProvider.Tests.Support;
using Xunit;

namespace DataProvider.Tests
{
    public class PaymentGatewaySqlServerTests : IClassFixture<PortalFixture>
    {
        /// <summary>
        /// Every row the helpers seed belongs to this one portal, so tests use distinct customer
        /// names to keep their data apart.
        /// </summary>
        private const int Portal = PortalFixture.PortalId;
        /// <summary>
        /// These fixed encryption settings are used by Enc and Dec and passed to the data access
        /// calls, so tokens round-trip between the test and the class.
        /// </summary>
        private static readonly SYS001Info Sys = new SYS001Info { EncKey = "enc-key-1", Salt = "salt-1234", Iteration = 2, Vector = "0123456789abcdef", IsFilled = true };
        private readonly PortalFixture fixture;
        private readonly IPaymentGatewayDA da;

        public PaymentGatewaySqlServerTests(PortalFixture fixture)
        {
            this.fixture = fixture;
            // The fixture's connection string gets a SQLOLEDB provider part appended before it
            // reaches the SQLServer class.
            da = new SQLServer(fixture.PaManager + ";Provider=SQLOLEDB.1", "dbo");
        }

        private static string Enc(string text) => AESEncryption.Encrypt(text, Sys.EncKey, Sys.Salt, HashAlgorithm.SHA1, Sys.Iteration, Sys.Vector, KeySize.KeySize256);
        private static string Dec(string text) => AESEncryption.Decrypt(text, Sys.EncKey, Sys.Salt, HashAlgorithm.SHA1, Sys.Iteration, Sys.Vector, KeySize.KeySize256);

        /// <summary>
        /// Seeds a row for account A9 with control code '0'. The time text is parsed to a DateTime
        /// and the amount converted to decimal, then the generated key is returned. For example, 25
        /// becomes decimal 25, which the queries below compare as 25m.
        /// </summary>
        private long Pay006(string customer, string callCode, string when, double amount) =>
            Convert.ToInt64(StandIn.Query(fixture.PaManager, "INSERT INTO PAY006 (I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_CONTROLCODE, Y_AMOUNT) "
                + "VALUES ($1, $2, 'A9', 'A', $3, $4, '0', $5) RETURNING I_PAY006PK", Portal, customer, DateTime.Parse(when), callCode, (decimal)amount).Rows[0][0]);

        /// <summary>
        /// Adds a response code whose first two values are both 1, followed by code, description
        /// and locale.
        /// </summary>
        private void Pay004(string code, string description, string locale) =>
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY004 VALUES (1, 1, $1, $2, $3)", code, description, locale);

        private static PaymentHistoryItem Item(string info, string ccToken, string ecToken) =>
            new PaymentHistoryItem { Customer = "C11", Account = "A11", Info = info, CCToken = ccToken, ECToken = ecToken };

        [Fact]
        public void CreateLogEntryInsertsRowAndReturnsItsKeyAndSkipsARecentRepeatWithoutReference()
        {
            // Another writer's row with a higher key: the key returned is still this insert's own.
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY006 (I_PAY006PK, I_PORTALID, C_CUSTOMER, T_DATETIME) VALUES (900008, $1, 'X8', LOCALTIMESTAMP)", Portal);
            // The returned key must be this insert's own, not the higher key 900008 written just
            // before.
            int pk = da.CreateLogEntry(Portal, fixture.Key, "C8", "A8", "A", "SALE", "TESTPAY", "0", "agent", 12.5, 0, "ref-8", "WEB");

            DataRow row = StandIn.Query(fixture.PaManager, "SELECT * FROM PAY006 WHERE I_PAY006PK = $1", pk).Rows[0];
            // Reading the row back shows portal, customer, reference "ref-8" and the amount stored
            // as decimal 12.5.
            Assert.Equal((Portal, "C8", "ref-8", 12.5m), ((int)row["i_portalid"], (string)row["c_customer"], (string)row["c_extreference"], (decimal)row["y_amount"]));
            // Repeating the call at once, same reference included, gives -1 and inserts nothing.
            Assert.Equal(-1, da.CreateLogEntry(Portal, fixture.Key, "C8", "A8", "A", "SALE", "TESTPAY", "0", "agent", 12.5, 0, "ref-8", "WEB"));

            // A row of 30 stored as this class stores it, '' for no reference, a minute old: 30 with no reference is not inserted.
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY006 (I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, Y_AMOUNT, C_EXTREFERENCE) VALUES ($1, 'C8', 'A8', 'A', $2, 30, '')",
                Portal, DateTime.Now.AddMinutes(-1));
            // The seeded 30 row with an empty reference, a minute old, makes an unreferenced 30
            // return -1. The count of two shows that only the first insert and the seed exist for
            // C8.
            Assert.Equal(-1, da.CreateLogEntry(Portal, fixture.Key, "C8", "A8", "A", "SALE", "TESTPAY", "0", "agent", 30, 0, "", "WEB"));
            Assert.Equal(2L, StandIn.Query(fixture.PaManager, "SELECT count(*) AS n FROM PAY006 WHERE C_CUSTOMER = 'C8'").Rows[0]["n"]);
        }

        [Fact]
        public void Pay006QueriesReturnApprovedPaymentsOfThePortal()
        {
            // March 2021 holds a SALE of 25 and a FEE of 1, and only the SALE is returned for the
            // month range. The 2022 SALE supplies a second year.
            long march = Pay006("C9", "SALE", "2021-03-15 10:20:00", 25);
            Pay006("C9", "FEE", "2021-03-15 10:21:00", 1);
            Pay006("C9", "SALE", "2022-06-01 09:00:00", 30);

            DataRowCollection recs = da.GetPAY006Recs(Portal, new DateTime(2021, 3, 1), new DateTime(2021, 3, 31)).Tables[0].Rows;
            Assert.Equal(march, Convert.ToInt64(Assert.Single(recs.Cast<DataRow>())["I_PAY006PK"]));
            Assert.Equal("TESTPAY", recs[0]["C_THIRDPARTY"]);

            List<int> years = da.GetPayTransYears(Portal).Tables[0].Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToList();
            // 2022 must come before 2021, so years are listed newest first. Rows from other tests
            // may add further years, which is why IndexOf is used instead of exact positions.
            Assert.True(years.IndexOf(2022) >= 0 && years.IndexOf(2022) < years.IndexOf(2021));

            DataRow month = Assert.Single(da.GetApprovalPayByYearMonth(Portal, 2021, 3).Tables[0].Rows.Cast<DataRow>());
            // Only the SALE of 25 is returned for March 2021.
            Assert.Equal(("C9", 25m), (month["C_CUSTOMER"], month["Y_AMOUNT"]));

            // The date passed is midnight, yet the 10:20 row matches, so the lookup spans the
            // whole day.
            DataRow day = Assert.Single(da.GetApprovalPayByCustAcct(Portal, "C9", "A9", 25, new DateTime(2021, 3, 15)).Tables[0].Rows.Cast<DataRow>());
            Assert.Equal(march, Convert.ToInt64(day["I_PAY006PK"]));

            DataRow byPk = da.GetPaymentByPK(march).Tables[0].Rows[0];
            Assert.Equal(("C9", 25m), (byPk["C_CUSTOMER"], byPk["Y_AMOUNT"]));
        }

        [Fact]
        public void ResponseCodesDescriptionsAndOrganizationIdAreRead()
        {
            Pay004("00", "Aprobado", "ES");
            Pay004("05", "Rechazado", "ES");

            // Lowercase "es" finds rows stored as ES, and the result maps each code to its
            // description.
            Assert.Equal(new Dictionary<string, string> { ["00"] = "Aprobado", ["05"] = "Rechazado" }, da.GetResponseCodes("testpay", Portal, "es"));
            Assert.Equal("Rechazado", da.GetResponseDesc("testpay", Portal, "es", "05"));
            // Nothing is seeded for this value, so 4242 comes from the fixture's setup.
            Assert.Equal(4242, da.GetCSIOrganizationID(Portal));
        }

        [Fact]
        public void ResponseCodesFallBackToEnglish()
        {
            Pay004("00", "Approved", "EN");

            // Only an EN row exists, so the French request returns the English set. "TESTPAY" and
            // "testpay" both match the gateway.
            Assert.Equal(new Dictionary<string, string> { ["00"] = "Approved" }, da.GetResponseCodes("TESTPAY", Portal, "FR"));
        }

        [Fact]
        public void PaymentHistoryItemsAreAddedUpdatedListedAndDeleted()
        {
            // The e-check token fields sit between pipes: account, last name, routing number,
            // middle initial, first name and suffix.
            string ecToken = Enc("|123456789|SMITH|021000021|Q|JOHN|JR|");
            // A card item with an encrypted CCToken and an empty e-check token is added first,
            // then an e-check item dated 2030.
            Assert.True(da.AddCustomerPaymentHistoryItem(Portal, fixture.Key, Item("|VISA|2030-01-01|100|CC|", Enc("4111111111111111"), ""), Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            Assert.True(da.AddCustomerPaymentHistoryItem(Portal, fixture.Key, Item("|CHK|2030-01-01|50|", "", ecToken), Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            // Same type, last name and routing number with a later date: the stored e-check is updated; an earlier one is left alone.
            Assert.True(da.AddCustomerPaymentHistoryItem(Portal, fixture.Key, Item("|CHK|2031-06-01|75|", "", Enc("|999888777|SMITH|021000021|Q|JOHN|JR|")), Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            // The 2020 item is earlier than the stored one, so nothing changes, yet the call still
            // returns true.
            Assert.True(da.AddCustomerPaymentHistoryItem(Portal, fixture.Key, Item("|CHK|2020-01-01|10|", "", ecToken), Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            // No middle initial or suffix: each part keeps its place.
            Assert.True(da.AddCustomerPaymentHistoryItem(Portal, fixture.Key, Item("|CHK|2031-07-01|75|", "", Enc("|999888777|SMITH|021000021||JOHN||")), Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            // A failed insert is reported (PostgreSQL refuses the NUL character).
            Assert.False(da.AddCustomerPaymentHistoryItem(Portal, fixture.Key, new PaymentHistoryItem { Customer = "C11", Account = "A11-2", Info = "\0" }, Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));

            List<PaymentHistoryItem> items = da.RetrieveCustomerPaymentHistoryItems(Portal, fixture.Key, "C11", "A11", Sys);
            // Two items remain, the card and one e-check. Each later-dated add with the same type,
            // last name and routing number updated that e-check, leaving the 2031-07-01 values.
            Assert.Equal(2, items.Count);
            PaymentHistoryItem card = items.Single(i => i.Info == "|VISA|2030-01-01|100|CC|");
            // The card token decrypts to the full number, with no masking.
            Assert.Equal("4111111111111111", Dec(card.CCToken));
            PaymentHistoryItem check = items.Single(i => i.Info == "|CHK|2031-07-01|75|");
            // With an empty middle initial and suffix, the masked token still has six parts. The
            // last name gets * for its first letter and the routing number is emptied.
            Assert.Equal("|999888777|*MITH|||JOHN||", Dec(check.ECToken));

            Assert.True(da.DeleteCustomerPaymentHistoryItem(Portal, fixture.Key, card));
            // Deleting the card leaves only the e-check, identified by the same ID.
            Assert.Equal(check.ID, Assert.Single(da.RetrieveCustomerPaymentHistoryItems(Portal, fixture.Key, "C11", "A11", Sys)).ID);
        }

        [Fact]
        public void ECheckProfileGivesAccountAndRoutingNumbers()
        {
            // The row is inserted directly with an unmasked encrypted token in CK_TOKEN. The
            // profile therefore returns the account and routing numbers in full.
            long id = Convert.ToInt64(StandIn.Query(fixture.PaManager, "INSERT INTO PAYMENT_HISTORY (CUSTOMER, ACCOUNT, INFO, CK_TOKEN) VALUES ('C14', 'A14', '|CHK|2030-01-01|50|', $1) RETURNING ID",
                Enc("|123456789|SMITH|021000021|Q|JOHN|JR|")).Rows[0][0]);

            ECheckPaymentProfile profile = da.RetrieveECheckProfile(id, Sys);
            Assert.True(profile.IsFilled);
            Assert.Equal((id, "C14", "A14", "123456789", "021000021"), (profile.ID, profile.Customer, profile.Account, profile.AccountNumber, profile.RoutingNumber));
        }

        [Fact]
        public void InvalidPortalKeyIsRefused()
        {
            // Seeds a stored card for C15. The item built next points at it by ID but has
            // different Info and token.
            long id = Convert.ToInt64(StandIn.Query(fixture.PaManager, "INSERT INTO PAYMENT_HISTORY (CUSTOMER, ACCOUNT, INFO, CC_TOKEN) VALUES ('C15', 'A15', '|VISA|2030-01-01|1|CC|', $1) RETURNING ID", Enc("4111")).Rows[0][0]);
            PaymentHistoryItem item = new PaymentHistoryItem { ID = id, Customer = "C15", Account = "A15", Info = "|MC|2030-01-01|1|CC|", CCToken = Enc("5500"), ECToken = "" };

            // With a wrong portal key, add and delete return false and the list returns null. The
            // final query shows the seeded row is still the only one for C15.
            Assert.False(da.AddCustomerPaymentHistoryItem(Portal, "bad-key", item, Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            Assert.False(da.DeleteCustomerPaymentHistoryItem(Portal, "bad-key", item));
            Assert.Null(da.RetrieveCustomerPaymentHistoryItems(Portal, "bad-key", "C15", "A15", Sys));
            Assert.Equal(id, Convert.ToInt64(Assert.Single(StandIn.Query(fixture.PaManager, "SELECT ID FROM PAYMENT_HISTORY WHERE CUSTOMER = 'C15'").Rows.Cast<DataRow>())[0]));
        }

        [Fact]
        public void PostbackParametersGiveTheNewestRowAndMarkAllProcessed()
        {
            // Two postbacks share customer, account, settle code and source, and differ in type
            // and parent key.
            Assert.True(da.StorePostbackParameters(Portal, new[] { "C12", "A12", "CC", "101", "S1", "WEB" }));
            Assert.True(da.StorePostbackParameters(Portal, new[] { "C12", "A12", "EC", "102", "S1", "WEB" }));

            // Only the newest, EC with 102, comes back after "7", yet both rows are marked
            // processed, reading as short 1.
            Assert.Equal(new[] { "7", "EC", "102" }, da.RetrievePostbackParameters(Portal, "C12", "A12", "WEB", "S1"));
            Assert.Equal(new object[] { (short)1, (short)1 }, StandIn.Query(fixture.PaManager, "SELECT L_PROCESSED FROM POSTBACK_DATA WHERE C_CUSTOMER = 'C12'").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void PostbackParametersAreNullWhenNoneLeft()
        {
            // This row is already marked processed (L_PROCESSED 1), so the call finds nothing to
            // hand back and returns null.
            StandIn.Execute(fixture.PaManager, "INSERT INTO POSTBACK_DATA (PORTAL_ID, C_CUSTOMER, C_ACCOUNT, PAYMENT_TYPE, PAY006_PARENT_REC_ID, SETTLE_CODE, C_EXTSOURCE, L_PROCESSED) "
                + "VALUES (7, 'C13', 'A13', 'CC', 103, 'S1', 'WEB', 1)");

            Assert.Null(da.RetrievePostbackParameters(Portal, "C13", "A13", "WEB", "S1"));
        }

        [Fact]
        public void PaymentDataIsInsertedReadAndCleared()
        {
            List<CustomerAccountPayment> items = new List<CustomerAccountPayment> {
                new CustomerAccountPayment { Customer = "C1", Account = "A1", Amount = 10.25 },
                new CustomerAccountPayment { Customer = "C2", Account = "A2", Amount = 5 } };

            Assert.True(da.InsertPaymentData(Portal, fixture.Key, "WEB", 1301, items));
            // The read order is not fixed here, so results are sorted by customer before
            // comparing.
            Assert.Equal(items, da.GetPaymentData(Portal, fixture.Key, "WEB", 1301).OrderBy(i => i.Customer));
            Assert.True(da.ClearPaymentData(Portal, fixture.Key, "WEB", 1301));
            // After clearing, reading gives an empty list rather than null.
            Assert.Empty(da.GetPaymentData(Portal, fixture.Key, "WEB", 1301));
        }
    }
}
