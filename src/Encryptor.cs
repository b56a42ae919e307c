using System;
using System.Text;
using System.Security.Cryptography;

namespace Advanced.WebService.PaymentGateway.DataProvider
{
    /// <summary>
    /// Produces and checks strings of the form Base64(UTF-8 value), separator, Base64(MAC of those
    /// bytes). The value itself is only encoded, not hidden.
    /// </summary>
    public class Encryptor
    {
        /// <summary>
        /// Standard Base64 output never contains '-', so the first separator always marks where the
        /// data ends and the checksum starts.
        /// </summary>
        public const char SEPARATOR = '-';

        /// <summary>
        /// Code to make sure connection belongs to us ...
        /// Typed in, because if it was in config file, any user might look in config file and see it ...
        /// </summary>
        private const string PRIVATE_KEY = "PRIVATE_KEY_PLACEHOLDER";
        
        
        /// <summary>
        /// The function will take an argument, encode it and append a TripleDES MAC checksum
        /// </summary>
        /// <param name="value">body of data to encode</param>
        /// <returns>encoded string with checksum</returns>
        public string EncryptValue(string value)
        {
            // A string made here verifies only through DecryptValue with the same built-in key.
            return EncryptValue(value, PRIVATE_KEY);
        }

        /// <summary>
        /// the function will take string that was produced earlier with EncryptValue
        /// decode it and compare the checksum that was added during the encoding to the value
        /// If the data either was corrupted, OR if one attempts to mis-match two values - it will fail
        /// </summary>
        /// <param name="value">String with encoded data</param>
        /// <returns>original data</returns>
        public string DecryptValue(string value)
        {
            return DecryptValue(value, PRIVATE_KEY);   

        }

        /// <summary>
        /// The function will take an argument, encode it and append a TripleDES MAC checksum
        /// </summary>
        /// <param name="value">body of data to encode</param>
        /// <returns>encoded string with checksum</returns>
        public string EncryptValue(string value, string key)
        {
            using MACTripleDES mac = new MACTripleDES();
            using MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            // MD5 always yields 16 bytes, a valid TripleDES key length, so a key string of any
            // length works; DecryptValue must derive it the same way.
            mac.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));

            // Example: "ab" becomes "YWI=-" followed by the Base64 of the 8-byte MAC.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + SEPARATOR
                + Convert.ToBase64String(mac.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }

        /// <summary>
        /// the function will take string that was produced earlier with EncryptValue
        /// decode it and compare the checksum that was added during the encoding to the value
        /// If the data either was corrupted, OR if one attempts to mis-match two values - it will fail
        /// </summary>
        /// <param name="value">String with encoded data</param>
        /// <returns>original data</returns>
        public string DecryptValue(string value, string key)
        {
            string Result = String.Empty;
            byte[] CheckSum;
            byte[] CalculatedCheckSum;

            char[] Separator = {SEPARATOR};

            using MACTripleDES mac = new MACTripleDES();
            using MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();

            //// hack due to TripleDESCryptoServiceProvider requirement
                //// the key must by at least 16 chars long
            mac.Key = md5.ComputeHash(Encoding.UTF8.GetBytes(key));

            // Every failure below, including a missing separator, bad Base64 or a null value,
            // leaves as one ArgumentException whose inner exception holds the cause.
            try
            {
                Result = Encoding.UTF8.GetString(Convert.FromBase64String(value.Split(Separator)[0]));
                CheckSum = Convert.FromBase64String(value.Split(Separator)[1]);
                // The MAC is recomputed from the decoded text, so changed data or a checksum taken
                // from another value fails the comparison.
                CalculatedCheckSum = mac.ComputeHash(Encoding.UTF8.GetBytes(Result));

                // Comparison time does not depend on where the bytes differ; arrays of different
                // lengths compare unequal.
                if (!CryptographicOperations.FixedTimeEquals(CheckSum, CalculatedCheckSum))
                {
                    throw (new ArgumentException("The data has been corrupted."));
                }                
            }
            catch(Exception E)
            {
                // This also catches the mismatch exception above, so callers see it only as the
                // inner exception.
                throw (new ArgumentException("Failed to decode a string.", E));
            }

            return Result;
        }
    }
}
