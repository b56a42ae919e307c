/*
 * Pins the format of Encryptor values: base64 of the UTF-8 text, a dash, then base64 of a
 * Triple-DES CBC MAC. The MAC is rebuilt here from the same recipe and compared, and every
 * tampered value must make DecryptValue throw ArgumentException.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Advanced.WebService.PaymentGateway.DataProvider;
using Xunit;

namespace DataProvider.Tests
{
    public class EncryptorTests
    {
        [Fact]
        public void ValueAndTripleDesMacRoundTrip()
        {
            Encryptor encryptor = new Encryptor();
            string encrypted = encryptor.EncryptValue("4242", "server-key");

            TripleDES des = TripleDES.Create();
            // MD5 gives 16 key bytes and TripleDES needs 24, so the first 8 are appended again.
            // "4242" is 4 bytes, zero-padded to one 8-byte block, so the CBC output with a zero IV
            // is 8 bytes and all of it is the MAC.
            byte[] key = MD5.HashData(Encoding.UTF8.GetBytes("server-key"));
            des.Key = [.. key, .. key[..8]];
            byte[] mac = des.EncryptCbc(Encoding.UTF8.GetBytes("4242"), new byte[8], PaddingMode.Zeros)[^8..];
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("4242")) + "-" + Convert.ToBase64String(mac), encrypted);
            Assert.Equal("4242", encryptor.DecryptValue(encrypted, "server-key"));
            // The one-argument overloads are expected to round-trip using a key the Encryptor
            // supplies itself.
            Assert.Equal("portal text", encryptor.DecryptValue(encryptor.EncryptValue("portal text")));
        }

        [Fact]
        public void ChangedValueOrChecksumOrKeyIsRefused()
        {
            Encryptor encryptor = new Encryptor();
            string[] parts = encryptor.EncryptValue("4242", "server-key").Split('-');
            string otherMac = encryptor.EncryptValue("4243", "server-key").Split('-')[1];

            Assert.Throws<ArgumentException>(() => encryptor.DecryptValue(Convert.ToBase64String(Encoding.UTF8.GetBytes("4243")) + "-" + parts[1], "server-key"));
            Assert.Throws<ArgumentException>(() => encryptor.DecryptValue(parts[0] + "-" + otherMac, "server-key"));
            Assert.Throws<ArgumentException>(() => encryptor.DecryptValue(parts[0] + "-" + parts[1], "other-key"));
            // A value with no dash and no checksum part is refused as well.
            Assert.Throws<ArgumentException>(() => encryptor.DecryptValue(parts[0], "server-key"));

            // A checksum changed only in a byte that is no UTF-8 (0xF8-0xFF) reads as the same text, but is not the same checksum.
            string value = Enumerable.Range(0, 500).Select(i => "v" + i).First(v => Convert.FromBase64String(encryptor.EncryptValue(v, "server-key").Split('-')[1]).Any(b => b >= 0xF8));
            byte[] mac = Convert.FromBase64String(encryptor.EncryptValue(value, "server-key").Split('-')[1]);
            int at = Array.FindIndex(mac, b => b >= 0xF8);
            // Swapping between 0xFF and 0xFE changes the byte while keeping it outside valid
            // UTF-8, which is the case described above.
            mac[at] = (byte)(mac[at] == 0xFF ? 0xFE : 0xFF);
            Assert.Throws<ArgumentException>(() => encryptor.DecryptValue(Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "-" + Convert.ToBase64String(mac), "server-key"));
        }
    }
}
