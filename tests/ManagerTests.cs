/*
 * Checks the static Manager settings reader against ConfigurationManager.AppSettings. The tests
 * cover its defaults when no key is set, the order in which configured keys win, and what happens
 * with unparsable values or bad arguments. Each test writes keys through Set, and Dispose clears
 * every key named in Keys, so each test starts from an empty configuration. The asserts read
 * Manager right after each Set, so the tests expect Manager to see a value written moments before.
 */
using System;
using System.Configuration;
using Advanced.WebService.PaymentGateway.DataProvider.Configuration;
using Xunit;

namespace DataProvider.Tests
{
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// Lists every key any test sets. A key set by a test but missing here would survive
        /// Dispose and break the defaults that other tests expect.
        /// </summary>
        private static readonly string[] Keys =
        {
            "DEFAULT_COLLECTION_MODE", "ExternalSource_Web", "request-timeout", "paymentus-check-duplicates",
            "pus-default-payment-type-code", "pus-payment-type-code-for-portal-2", "pus_account_type_co", "pus_account_type_re",
            "pus-customer-number-node", "use_cis_account_type", "use_separate_urls_for_co_and_re_accounts",
            "are-serialized-objects-logged", "pfp-dual-authorization", "transfirst_pass_payment_desc",
            "cis-infinity-portal-key", "default-fee-amount",
        };

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so this cleanup
        /// runs after every test method.
        /// </summary>
        public void Dispose()
        {
            // A null value is what the defaults test treats as not configured.
            foreach (string key in Keys) ConfigurationManager.AppSettings[key] = null;
        }

        private static void Set(string key, string value) => ConfigurationManager.AppSettings[key] = value;

        [Fact]
        public void DefaultsWhenNothingIsConfigured()
        {
            // GetCollectionMode has no ExternalSource_Web key to use, so it falls back to the
            // default mode. That default is "8" when DEFAULT_COLLECTION_MODE is absent.
            Assert.Equal("8", Manager.GetDefaultCollectionMode());
            Assert.Equal("8", Manager.GetCollectionMode("Web"));
            Assert.Equal(100000, Manager.GetTimeout());
            Assert.False(Manager.GetPaymentusCheckDuplicates());
            // Portal 2 has neither its own key nor a default key, so it gets "UTILITY". The string
            // overload for "RE" gives null when pus_account_type_re is unset.
            Assert.Equal("UTILITY", Manager.GetPaymentusPaymentTypeCode(2));
            Assert.Null(Manager.GetPaymentusPaymentTypeCode("RE"));
            Assert.Equal("auth-token1", Manager.GetPaymentusCustomerNumberNode());
            Assert.False(Manager.UseCISAccountType);
            Assert.False(Manager.UseSeparateUrlsForCOandREAccounts);
            Assert.False(Manager.AreSerializedObjectsLogged());
            Assert.False(Manager.IsPFPDualAuthorization());
            // GetTransfirstPassPaymentDesc is the only flag here that defaults to true.
            Assert.True(Manager.GetTransfirstPassPaymentDesc());
            Assert.Null(Manager.GetCISInfinityPortalId());
            Assert.Equal(0.0, Manager.GetDefaultFeeAmount());
        }

        [Fact]
        public void ConfiguredValuesWinInLookupOrder()
        {
            // For source "Web" the lookup tries ExternalSource_Web first, then
            // DEFAULT_COLLECTION_MODE, then "8". Here the second step gives "5" until the first is
            // set to "3".
            Set("DEFAULT_COLLECTION_MODE", "5");
            Assert.Equal("5", Manager.GetDefaultCollectionMode());
            Assert.Equal("5", Manager.GetCollectionMode("Web"));
            Set("ExternalSource_Web", "3");
            Assert.Equal("3", Manager.GetCollectionMode("Web"));

            // A portal's own key pus-payment-type-code-for-portal-N comes first, then
            // pus-default-payment-type-code. Portal 3 has no own key, so it still gets "WATER"
            // after portal 2 gets "GAS".
            Set("pus-default-payment-type-code", "WATER");
            Assert.Equal("WATER", Manager.GetPaymentusPaymentTypeCode(2));
            Set("pus-payment-type-code-for-portal-2", "GAS");
            Assert.Equal("GAS", Manager.GetPaymentusPaymentTypeCode(2));
            Assert.Equal("WATER", Manager.GetPaymentusPaymentTypeCode(3));

            // Lowercase "re" still selects pus_account_type_re. Any other value, "XX" or null,
            // gets the CO key.
            Set("pus_account_type_co", "UTILITY_CO");
            Set("pus_account_type_re", "UTILITY_RE");
            Assert.Equal("UTILITY_RE", Manager.GetPaymentusPaymentTypeCode("re"));
            Assert.Equal("UTILITY_CO", Manager.GetPaymentusPaymentTypeCode("XX"));
            Assert.Equal("UTILITY_CO", Manager.GetPaymentusPaymentTypeCode((string)null));

            // The flags accept "True", "TRUE" and "true", and "1.95" is read as a double. Timeout
            // 5000 replaces the default 100000.
            Set("request-timeout", "5000");
            Set("paymentus-check-duplicates", "True");
            Set("pus-customer-number-node", "auth-token2");
            Set("use_cis_account_type", "TRUE");
            Set("use_separate_urls_for_co_and_re_accounts", "true");
            Set("are-serialized-objects-logged", "true");
            Set("pfp-dual-authorization", "true");
            Set("transfirst_pass_payment_desc", "false");
            Set("cis-infinity-portal-key", "P-1");
            Set("default-fee-amount", "1.95");
            Assert.Equal(5000, Manager.GetTimeout());
            Assert.True(Manager.GetPaymentusCheckDuplicates());
            Assert.Equal("auth-token2", Manager.GetPaymentusCustomerNumberNode());
            Assert.True(Manager.UseCISAccountType);
            Assert.True(Manager.UseSeparateUrlsForCOandREAccounts);
            Assert.True(Manager.AreSerializedObjectsLogged());
            Assert.True(Manager.IsPFPDualAuthorization());
            Assert.False(Manager.GetTransfirstPassPaymentDesc());
            Assert.Equal("P-1", Manager.GetCISInfinityPortalId());
            Assert.Equal(1.95, Manager.GetDefaultFeeAmount());
        }

        [Fact]
        public void UnparsableValuesKeepTheDefaultsAndBadArgumentsAreRefused()
        {
            // Each value is set but unusable: an empty mode, a non-numeric timeout, and flags
            // written as "yes", "1" or "maybe". Each reading falls back to its default instead of
            // throwing.
            Set("DEFAULT_COLLECTION_MODE", "");
            Set("request-timeout", "soon");
            Set("paymentus-check-duplicates", "yes");
            Set("use_cis_account_type", "1");
            Set("transfirst_pass_payment_desc", "maybe");
            Assert.Equal("8", Manager.GetDefaultCollectionMode());
            Assert.Equal(100000, Manager.GetTimeout());
            Assert.False(Manager.GetPaymentusCheckDuplicates());
            Assert.False(Manager.UseCISAccountType);
            Assert.True(Manager.GetTransfirstPassPaymentDesc());

            // Arguments, unlike settings, are checked: an empty source name and a negative portal
            // id throw ArgumentException.
            Assert.Throws<ArgumentException>(() => Manager.GetCollectionMode(""));
            Assert.Throws<ArgumentException>(() => Manager.GetPaymentusPaymentTypeCode(-1));
        }
    }
}
