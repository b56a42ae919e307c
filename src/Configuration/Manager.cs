using System;
using System.Configuration;

namespace Advanced.WebService.PaymentGateway.DataProvider.Configuration
{
    /// <summary>
    /// Reads configuration settings from the application configuration file.
    /// </summary>
    public class Manager
    {
        #region Constants
        /// <summary>
        /// Collection mode for an external source is read from the key formed by this prefix plus
        /// the source name, e.g. "ExternalSource_" + "Web" gives "ExternalSource_Web".
        /// </summary>
        private const string EXT_SOURCE_PREFIX = "ExternalSource_";

        private const string DEFAULT_COLLECTION_MODE_KEY = "DEFAULT_COLLECTION_MODE";
        private const string DEFAULT_COLLECTION_MODE = "8";

        // The default timeout is equals to 100 seconds (100000 milliseconds)
        private const int DEFAULT_TIMEOUT = 100000;

        private const bool DEFAULT_PUS_CHECK_DUPLICATES = false;

        private const string DEFAULT_PUS_PAYMENT_TYPE_CODE_KEY = "pus-default-payment-type-code";

        // UTILITY is the value set by PaymentusDesk.
        private const string DEFAULT_PUS_PAYMENT_TYPE_CODE = "UTILITY";

        //If specified in config, use it instead of the default payment type code above.
        private const string PUS_PAYMENT_TYPE_CODE_PREFIX = "pus-payment-type-code-for-portal-";

        private const bool DEFAULT_SERIALIZED_OBJECTS_LOGGED = false;

        private const bool DEFAULT_PFP_DUAL_AUTHORIZATION = false;

        //If this is not specified we'll used the following in updating VITAL
        private const string DEFAULT_PUS_CUSTOMER_NUMBER_NODE = "auth-token1";

        private const string CIS_INFINITY_PORTAL_KEY = "cis-infinity-portal-key";

        private const bool DEFAULT_TRANSFIRST_PASS_PAYMENT_DESC = true;
        private const string TRANSFIRST_PASS_PAYMENT_DESC_KEY = "transfirst_pass_payment_desc";
        #endregion

        #region Public Methods

        /// <summary>
        /// Returns "8" by default unless an override is found in the app-config file.
        /// </summary>
        /// <returns></returns>
        public static String GetDefaultCollectionMode()
        {
            // A missing key gives null and an empty value gives "", and both fall back to mode
            // "8".
            String defaultCollectionMode = GetAppSetting(Manager.DEFAULT_COLLECTION_MODE_KEY);

            if (String.IsNullOrEmpty(defaultCollectionMode))
            {
                defaultCollectionMode = DEFAULT_COLLECTION_MODE;
            }

            return defaultCollectionMode;
        }

        /// <summary>
        /// Will look first for a value associated with keys for external sources.
        /// (Prefix='ExternalSource_')
        /// 
        /// For example: "ExternalSource_Vitalnetsource2". Will look for this value first.
        /// If nothing is coniigured, then will look for a value for "DEFAULT_COLLECTION_MODE"
        ///
        /// If not configured, it will default to the collection mode 8.
        /// 1) ExternalSource_[EXTERNAL SOURCE]
        /// 2) DEFAULT_COLLECTION_MODE
        /// 3) Collection mode 8.
        /// </summary>
        /// <param name="externalSource"></param>
        /// <returns></returns>
        public static String GetCollectionMode(String externalSource)
        {
            // An empty source would look up the bare prefix key, so it is rejected before any
            // lookup.
            if (String.IsNullOrEmpty(externalSource))
            {
                throw new ArgumentException("Invalid externalSource passed into Manager::GetCollectionMode()");
            }

            String collectionMode = GetAppSetting(EXT_SOURCE_PREFIX + externalSource);

            // Lookup order is source-specific key, then DEFAULT_COLLECTION_MODE, then "8"; an
            // empty value counts as not configured at every step.
            if (String.IsNullOrEmpty(collectionMode))
            {
                //Look for the default mode
                collectionMode = GetAppSetting(DEFAULT_COLLECTION_MODE_KEY);
            }

            if (String.IsNullOrEmpty(collectionMode))
            {
                collectionMode = DEFAULT_COLLECTION_MODE;
            }

            return collectionMode;
        }

        /// <summary>
        /// This is set in the config file under the key "request-timeout".
        /// </summary>
        /// <returns>If not configured, DEFAULT_TIMEOUT is returned.</returns>
        public static Int32 GetTimeout()
        {
            // Start from 100000 ms, which is kept when the key is absent.
            Int32 timeout = DEFAULT_TIMEOUT;

            String timeoutString = GetAppSetting("request-timeout");

            // Only a missing key is skipped here; an empty or non-numeric value reaches
            // Convert.ToInt32, which throws, and the catch restores the default.
            if (null != timeoutString)
            {
                try
                {
                    // Convert.ToInt32 accepts zero and negative values, so "0" or "-5" come back
                    // as they are.
                    timeout = Convert.ToInt32(timeoutString);
                }
                catch (Exception)
                {
                    timeout = Manager.DEFAULT_TIMEOUT;
                }
            }

            return timeout;
        }

        /// <summary>
        /// This configuration is for Paymentus 3.0
        /// 
        /// This determines if we check to insure that a duplicate PaymetusTransactionId is not supplied
        /// with the same TransfirstId/Third-party
        /// 
        /// <add key="paymentus-check-duplicates" value="false" />
        /// </summary>
        /// <returns></returns>
        public static Boolean GetPaymentusCheckDuplicates()
        {
            // Same pattern as GetTimeout: absent key or a value other than "true"/"false"
            // (case-insensitive, per Convert.ToBoolean) yields false.
            Boolean checkDupes = Manager.DEFAULT_PUS_CHECK_DUPLICATES;

            String checkDupesString = GetAppSetting("paymentus-check-duplicates");

            if (null != checkDupesString)
            {

                try
                {
                    checkDupes = Convert.ToBoolean(checkDupesString);
                }
                catch (Exception)
                {
                    checkDupes = DEFAULT_PUS_CHECK_DUPLICATES;
                }
            }

            return checkDupes;
        }

        /// <summary>
        /// &lt;add key="pus-default-payment-type-code" value="UTILITY" /&gt;
        /// &lt;add key="pus-payment-type-code-for-portal-2" value="another payment type code"/&gt;
        /// 
        /// This method uses the above key-value pairs.
        /// Looks first for the setting specific to the portal, then for pus-default-payment-type-code.
        /// 
        /// Defaults to "UTILITY" if nothing is found in the app-config file.
        /// 
        /// </summary>
        /// <param name="portalID"></param>
        /// <returns></returns>
        public static String GetPaymentusPaymentTypeCode(Int32 portalID)
        {
            // Portal 0 is allowed; only negative IDs are rejected.
            if (portalID < 0)
            {
                throw new ArgumentException("Invalid portalID passed into Manager::GetPaymentusPaymentTypeCode()");
            }

            // Builds the per-portal key in decimal, e.g. portal 2 gives
            // "pus-payment-type-code-for-portal-2".
            String key = PUS_PAYMENT_TYPE_CODE_PREFIX + Convert.ToString(portalID, 10);

            //Look for a value specific to a certain portalID
            String paymentCode = GetAppSetting(key);

            if (String.IsNullOrEmpty(paymentCode))
            {
                //Look for the default payment code
                paymentCode = GetAppSetting(DEFAULT_PUS_PAYMENT_TYPE_CODE_KEY);
            }

            if (String.IsNullOrEmpty(paymentCode))
            {
                paymentCode = DEFAULT_PUS_PAYMENT_TYPE_CODE;
            }

            return paymentCode;
        }

        /// <summary>
        /// <appSettings>
        ///    <add key="pus_account_type_co" value="UTILITY_CO" />
        ///    <add key="pus_account_type_re" value="UTILITY_RE" />
        /// </appSettings>
        /// </summary>
        /// <param name="CISAccountType"></param>
        /// <returns></returns>
        public static String GetPaymentusPaymentTypeCode(String CISAccountType)
        {
            // Anything other than "RE" (case-insensitive), including null or empty, maps to the CO
            // key.
            String coKey = "pus_account_type_co";
            String reKey = "pus_account_type_re";
            String accountTypeKey = "";

            if (String.IsNullOrEmpty(CISAccountType))
            {
                accountTypeKey = coKey;
            }
            else if ( CISAccountType.ToUpper().Equals("RE") )
            {
                accountTypeKey = reKey;
            }
            else
            {
                accountTypeKey = coKey;
            }

            // No default here: if the chosen key is missing, null is returned to the caller.
            return GetAppSetting(accountTypeKey);
        }


        /// <summary>
        /// Will give the paymentus code their default if nothing has been configured.
        /// <add key="pus-customer-number-node" value="auth-token1" />
        /// </summary>
        /// <returns></returns>
        public static String GetPaymentusCustomerNumberNode()
        {
            String nodeKey = "pus-customer-number-node";

            String nodeName = GetAppSetting(nodeKey);

            if (String.IsNullOrEmpty(nodeName))
            {
                nodeName = DEFAULT_PUS_CUSTOMER_NUMBER_NODE;
            }

            return nodeName;
        }

        /// <summary>
        /// <appSetting>
        ///    <add key="use_cis_account_type" value="false" />
        /// </appSetting>
        /// </summary>
        /// <returns></returns>
        public static Boolean UseCISAccountType
        {
            get
            {
                Boolean theValue = false;
                String key = "use_cis_account_type";

                String Value = GetAppSetting(key);
                // Only the literal "true" in any case turns this on; any other text, including
                // "yes" or "1", leaves it false without an error.
                if ( !String.IsNullOrEmpty(Value) )
                {
                    if ( Value.ToLower().Equals("true") )
                    {
                        theValue = true;
                    }
                }

                return theValue;
            }
        }

        public static Boolean UseSeparateUrlsForCOandREAccounts
        {
            get
            {
                Boolean theValue = false;
                String key = "use_separate_urls_for_co_and_re_accounts";

                String Value = GetAppSetting(key);
                // Same parsing rule as UseCISAccountType: only "true" in any case enables it.
                if (!String.IsNullOrEmpty(Value))
                {
                    if (Value.ToLower().Equals("true"))
                    {
                        theValue = true;
                    }
                }

                return theValue;
            }
        }


        /// <summary>
        /// This configuration is for PayForPay PaymentProcessor
        /// 
        /// This determines if we serialize payment parmeters (CC and EFT) that are logged.
        /// 
        /// <add key="are-serialized-objects-logged" value="false" />
        /// </summary>
        /// <returns></returns>
        public static Boolean AreSerializedObjectsLogged()
        {
            // Defaults to false, so parameters are not serialized into logs unless the key parses
            // as true.
            Boolean areSerializedObjectsLogged = Manager.DEFAULT_SERIALIZED_OBJECTS_LOGGED;

            String areSerializedObjectsLoggedString = GetAppSetting("are-serialized-objects-logged");

            if (null != areSerializedObjectsLoggedString)
            {

                try
                {
                    areSerializedObjectsLogged = Convert.ToBoolean(areSerializedObjectsLoggedString);
                }
                catch (Exception)
                {
                    areSerializedObjectsLogged = DEFAULT_SERIALIZED_OBJECTS_LOGGED;
                }
            }

            return areSerializedObjectsLogged;
        }

        /// <summary>
        /// This value can be set to true for iPay-iPayment-Type plans
        /// 
        /// <add key="pfp-dual-authorization" value="false" />
        /// </summary>
        /// <returns></returns>
        public static Boolean IsPFPDualAuthorization()
        {
            // Absent or unparsable values leave dual authorization off.
            Boolean isPFPDualAuthorization = DEFAULT_PFP_DUAL_AUTHORIZATION;

            String isPFPDualAuthorizationString = GetAppSetting("pfp-dual-authorization");

            if (null != isPFPDualAuthorizationString)
            {

                try
                {
                    isPFPDualAuthorization = Convert.ToBoolean(isPFPDualAuthorizationString);
                }
                catch (Exception)
                {
                    isPFPDualAuthorization = DEFAULT_PFP_DUAL_AUTHORIZATION;
                }
            }

            return isPFPDualAuthorization;
        }

        /// <summary>
        /// Unlike the other flags this one defaults to true, so an unparsable value also yields
        /// true.
        /// </summary>
        public static Boolean GetTransfirstPassPaymentDesc()
        {
            Boolean value = DEFAULT_TRANSFIRST_PASS_PAYMENT_DESC;

            String tstr = GetAppSetting(TRANSFIRST_PASS_PAYMENT_DESC_KEY);

            if (null != tstr)
            {
                try
                {
                    value = Convert.ToBoolean(tstr);
                }
                catch
                {
                    value = DEFAULT_TRANSFIRST_PASS_PAYMENT_DESC;
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the portal_id used in CIS Infinity.
        /// The portal_id is stored in the GlobalPortal column named, portalID.
        /// </summary>
        /// <returns></returns>
        public static String GetCISInfinityPortalId()
        {
            // No default: returns null when the key is absent and "" when it is empty.
            return GetAppSetting(CIS_INFINITY_PORTAL_KEY);
        }
        #endregion

        public static double GetDefaultFeeAmount()
        {
            String key = "default-fee-amount";

            String amountstr = GetAppSetting(key);

            double amount = 0.0d;
            if (!String.IsNullOrEmpty(amountstr))
            {
                amount = Convert.ToDouble(amountstr);
            }

            return amount;
        }

        #region private methods

        private static string GetAppSetting(string key)
        {
            // AppSettings returns null for a missing key; every caller treats that as "not
            // configured".
            return ConfigurationManager.AppSettings[key];
        }
        #endregion private methods
    }
}
