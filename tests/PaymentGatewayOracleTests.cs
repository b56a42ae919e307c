/*
 * Runs the Oracle implementation of IPaymentGatewayDA against the database of a shared
 * PortalFixture. StandIn.Execute and StandIn.Query seed rows directly and read back what the data
 * access class wrote. The tests cover PAY006 log entries and the report queries over them,
 * response-code lookups, stored e-check tokens, postback parameters and split-payment data. The
 * fixture is shared by the whole class, so tests use their own customer names, references or
 * portal 8 to keep their rows apart.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Advanced.Cryptography;
using Advanced.WebService.PaymentGateway.DataProvider;
using Advanced.WebService.PaymentGateway.DataProvider.PaymentGatewayDA;
using DataProvider.Tests.Support;
using Xunit;

namespace DataProvider.Tests
{
    /// <summary>The Oracle back end of IPaymentGatewayDA, through the OracleClient stand-in.</summary>
    public class PaymentGatewayOracleTests : IClassFixture<PortalFixture>
    {
        private readonly PortalFixture fixture;
        private readonly IPaymentGatewayDA da;

        public PaymentGatewayOracleTests(PortalFixture fixture)
        {
            this.fixture = fixture;
            // The fixture's connection string gets an OraOLEDB provider part appended before it
            // reaches the Oracle class.
            da = new Oracle(fixture.PaManager + ";Provider=OraOLEDB.Oracle", "dbo");
        }

        /// <summary>
        /// These fixed encryption settings are shared by Enc, Dec and the data access calls. Tokens
        /// the test writes and tokens the class decrypts and re-encrypts therefore use the same
        /// key, salt, iteration count and vector.
        /// </summary>
        private static readonly SYS001Info Sys = new SYS001Info { EncKey = "enc-key", Salt = "salt-salt", Iteration = 2, Vector = "vector0123456789" };

        /// <summary>
        /// Uses the same AES parameters as Sys, with SHA1 key derivation and a 256-bit key. Dec
        /// must mirror these exactly.
        /// </summary>
        private static string Enc(string text) => AESEncryption.Encrypt(text, Sys.EncKey, Sys.Salt, HashAlgorithm.SHA1, Sys.Iteration, Sys.Vector, KeySize.KeySize256);

        private static string Dec(string text) => AESEncryption.Decrypt(text, Sys.EncKey, Sys.Salt, HashAlgorithm.SHA1, Sys.Iteration, Sys.Vector, KeySize.KeySize256);

        [Fact]
        public void CreateLogEntryInsertsAndSkipsARecentRepeatWithoutReference()
        {
            // Another writer's row with a higher key: the key returned is still this insert's own.
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY006 (I_PAY006PK, I_PORTALID, C_CUSTOMER) VALUES (900007, 7, 'X-LOG')");
            // CreateLogEntry returns the new row's key. Reading that row back shows customer C-LOG
            // and the amount 25.5, now held as a decimal.
            int pk = da.CreateLogEntry(PortalFixture.PortalId, fixture.Key, "C-LOG", "A-LOG", "A", "PAY", "TESTPAY", "0", "agent", 25.5, 0, "REF-1", "WEB");
            DataTable row = StandIn.Query(fixture.PaManager, "SELECT c_customer, y_amount FROM pay006 WHERE i_pay006pk = $1", pk);
            Assert.Equal("C-LOG", row.Rows[0]["c_customer"]);
            Assert.Equal(25.5m, row.Rows[0]["y_amount"]);
            // The identical call made right away, reference "REF-1" included, is refused with -1.
            Assert.Equal(-1, da.CreateLogEntry(PortalFixture.PortalId, fixture.Key, "C-LOG", "A-LOG", "A", "PAY", "TESTPAY", "0", "agent", 25.5, 0, "REF-1", "WEB"));

            // A row of 30 (as this class stores 30) a minute old, no reference: 30 with no reference is not inserted.
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY006 (I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, Y_AMOUNT) VALUES (7, 'C-LOG', 'A-LOG', 'A', $1, 30)",
                DateTime.Now.AddMinutes(-1));
            // An empty reference and a null reference both count as no reference. With the seeded
            // 30 row a minute old, both calls return -1.
            Assert.Equal(-1, da.CreateLogEntry(PortalFixture.PortalId, fixture.Key, "C-LOG", "A-LOG", "A", "PAY", "TESTPAY", "0", "agent", 30, 0, "", "WEB"));
            Assert.Equal(-1, da.CreateLogEntry(PortalFixture.PortalId, fixture.Key, "C-LOG", "A-LOG", "A", "PAY", "TESTPAY", "0", "agent", 30, 0, null, "WEB"));
            // Two C-LOG rows remain, the first insert and the seeded 30 row, so neither refused
            // call added a row.
            Assert.Equal(2L, StandIn.Query(fixture.PaManager, "SELECT count(*) AS n FROM pay006 WHERE c_customer = 'C-LOG'").Rows[0]["n"]);
        }

        [Fact]
        public void Pay006ReportsSelectByPortalDateAndApproval()
        {
            // Portal 8 on the same gateway, so other tests' PAY006 rows stay out.
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY003 (I_PAY003PK, I_PAY001FK, I_PAY002FK, I_PORTALID) VALUES (2, 1, 1, 8)");
            // Inserts a portal-8 row and returns the generated key through RETURNING. The time is
            // passed as text and cast to timestamp.
            long Log(string customer, string callCode, string when, decimal amount) => Convert.ToInt64(StandIn.Query(fixture.PaManager,
                "INSERT INTO PAY006 (I_PORTALID, C_CUSTOMER, C_ACCOUNT, C_TYPE, T_DATETIME, C_CALLCODE, C_CONTROLCODE, Y_AMOUNT) "
                + "VALUES (8, $1, 'A1', 'A', $2::timestamp, $3, '0', $4) RETURNING i_pay006pk", customer, when, callCode, amount).Rows[0][0]);
            long march = Log("C1", "PAY", "2024-03-15 10:20:30", 50m);
            Log("C1", "FEE", "2024-03-15 10:20:31", 2.5m);
            long july = Log("C2", "PAY", "2023-07-01 09:00:00", 20m);

            // The March 2024 range holds the PAY row and the FEE row a second later, yet only the
            // PAY row is returned. The 2023 row lies outside the range.
            DataTable recs = da.GetPAY006Recs(8, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31)).Tables[0];
            Assert.Single(recs.Rows);
            Assert.Equal(march, Convert.ToInt64(recs.Rows[0]["I_PAY006PK"]));
            // C_THIRDPARTY is not set in the seeded rows, yet it reads TESTPAY.
            Assert.Equal("TESTPAY", recs.Rows[0]["C_THIRDPARTY"]);
            // In this result T_DATETIME equals a plain string. The month query below gives a value
            // that takes a date format instead.
            Assert.Equal("2024-03-15 10:20:30", recs.Rows[0]["T_DATETIME"]);

            DataTable years = da.GetPayTransYears(8).Tables[0];
            // Years come newest first, 2024 before 2023.
            Assert.Equal(new[] { 2024, 2023 }, new[] { Convert.ToInt32(years.Rows[0][0]), Convert.ToInt32(years.Rows[1][0]) });

            DataTable month = da.GetApprovalPayByYearMonth(8, 2024, 3).Tables[0];
            Assert.Single(month.Rows);
            Assert.Equal("2024-03-15", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", month.Rows[0]["T_DATETIME"]));
            // Column 5 of the month result holds the row key.
            Assert.Equal(march, Convert.ToInt64(month.Rows[0][5]));

            // The date passed is midnight, yet the row at 10:20:30 matches, so the lookup matches
            // the whole day with amount 50.
            DataTable byAccount = da.GetApprovalPayByCustAcct(8, "C1", "A1", 50, new DateTime(2024, 3, 15)).Tables[0];
            Assert.Equal(march, Convert.ToInt64(byAccount.Rows[0]["I_PAY006PK"]));

            // GetPaymentByPK reads any row by its key, here the 2023 one.
            DataTable payment = da.GetPaymentByPK(july).Tables[0];
            Assert.Equal("C2", payment.Rows[0]["C_CUSTOMER"]);
            Assert.Equal(20m, payment.Rows[0]["Y_AMOUNT"]);
        }

        [Fact]
        public void ResponseCodesDescriptionAndOrganizationId()
        {
            // The code exists only with locale EN. The French lookup falls back to it, and
            // lowercase "testpay" and "en" still match.
            StandIn.Execute(fixture.PaManager, "INSERT INTO PAY004 VALUES (1, 1, '05', 'Do not honor', 'EN')");

            Assert.Equal("Do not honor", da.GetResponseCodes("testpay", PortalFixture.PortalId, "FR")["05"]);
            Assert.Equal("Do not honor", da.GetResponseDesc("testpay", PortalFixture.PortalId, "en", "05"));
            // No row is seeded here, so 4242 comes from the fixture's own setup.
            Assert.Equal(4242, da.GetCSIOrganizationID(PortalFixture.PortalId));
        }

        [Fact]
        public void StoredECheckIsAddedUpdatedMaskedReadAndDeleted()
        {
            // The e-check token is an encrypted pipe-separated record: account number, last name,
            // routing number, then three more name parts. Info carries the type CHK and a date.
            PaymentHistoryItem item = new PaymentHistoryItem { Customer = "C-PH", Account = "A-PH", CCToken = "",
                ECToken = Enc("|111222333|Smith|021000021|Q|John|Jr|"), Info = "|CHK|2024-01-01|0|" };
            // This call takes the encryption settings as separate arguments, while the retrieve
            // calls take the whole SYS001Info.
            Assert.True(da.AddCustomerPaymentHistoryItem(PortalFixture.PortalId, fixture.Key, item, Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
            // Same type, last name and routing number, later date: the stored row takes the new bank account.
            item.ECToken = Enc("|444555666|Smith|021000021|Q|John|Jr|");
            item.Info = "|CHK|2025-01-01|0|";
            Assert.True(da.AddCustomerPaymentHistoryItem(PortalFixture.PortalId, fixture.Key, item, Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));

            List<PaymentHistoryItem> items = da.RetrieveCustomerPaymentHistoryItems(PortalFixture.PortalId, fixture.Key, "C-PH", "A-PH", Sys);
            // Only one row exists after the two adds, and it holds the 2025 Info and the new
            // account number.
            PaymentHistoryItem stored = Assert.Single(items);
            Assert.Equal("|CHK|2025-01-01|0|", stored.Info);
            // The listed token comes back re-encrypted. The last name's first letter is replaced
            // by * and the routing number is emptied, while the other parts keep their places.
            Assert.Equal("|444555666|*mith||Q|John|Jr|", Dec(stored.ECToken));

            // The profile for the same row still yields the full routing number, so masking
            // happens when items are listed, not when they are stored.
            ECheckPaymentProfile profile = da.RetrieveECheckProfile(stored.ID, Sys);
            Assert.True(profile.IsFilled);
            Assert.Equal(("C-PH", "A-PH", "444555666", "021000021"), (profile.Customer, profile.Account, profile.AccountNumber, profile.RoutingNumber));

            Assert.True(da.DeleteCustomerPaymentHistoryItem(PortalFixture.PortalId, fixture.Key, stored));
            // After the only item is deleted, the list call returns null rather than an empty
            // list.
            Assert.Null(da.RetrieveCustomerPaymentHistoryItems(PortalFixture.PortalId, fixture.Key, "C-PH", "A-PH", Sys));

            // An insert that fails is reported as such.
            StandIn.Execute(fixture.PaManager, "ALTER TABLE PAYMENT_HISTORY ADD CHECK (CUSTOMER <> 'C-PH')");
            // The CHECK constraint makes this insert fail, and AddCustomerPaymentHistoryItem
            // reports that as false instead of throwing.
            Assert.False(da.AddCustomerPaymentHistoryItem(PortalFixture.PortalId, fixture.Key, item, Sys.EncKey, Sys.Iteration, Sys.Salt, Sys.Vector));
        }

        [Fact]
        public void PostbackParametersAreStoredAndHandedBackOnce()
        {
            // Each array holds customer, account, payment type, parent PAY006 key, settle code and
            // source.
            Assert.True(da.StorePostbackParameters(PortalFixture.PortalId, new[] { "C-PB", "A-PB", "CC", "123", "S1", "WEB" }));
            Assert.True(da.StorePostbackParameters(PortalFixture.PortalId, new[] { "C-PB", "A-PB", "EC", "124", "S1", "WEB" }));

            // The newest row's type and parent key come back after a leading "7". Retrieving marks
            // the rows as handled, so the second call finds none and returns null.
            Assert.Equal(new[] { "7", "EC", "124" }, da.RetrievePostbackParameters(PortalFixture.PortalId, "C-PB", "A-PB", "WEB", "S1"));
            Assert.Null(da.RetrievePostbackParameters(PortalFixture.PortalId, "C-PB", "A-PB", "WEB", "S1"));
        }

        [Fact]
        public void SplitPaymentDataIsInsertedReadAndCleared()
        {
            List<CustomerAccountPayment> split = new List<CustomerAccountPayment>
            {
                new CustomerAccountPayment { Customer = "C1", Account = "A1", Amount = 10.5 },
                new CustomerAccountPayment { Customer = "C2", Account = "A2", Amount = 4.25 },
            };
            // The list is stored under source WEB and reference 1001 and read back equal in the
            // same order. After clearing, reading gives an empty list rather than null.
            Assert.True(da.InsertPaymentData(PortalFixture.PortalId, fixture.Key, "WEB", 1001, split));
            Assert.Equal(split, da.GetPaymentData(PortalFixture.PortalId, fixture.Key, "WEB", 1001));

            Assert.True(da.ClearPaymentData(PortalFixture.PortalId, fixture.Key, "WEB", 1001));
            Assert.Empty(da.GetPaymentData(PortalFixture.PortalId, fixture.Key, "WEB", 1001));
        }
    }
}
