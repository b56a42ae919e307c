using System;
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
            byte[] key = MD5.HashData(Encoding.UTF8.GetBytes("server-key"));
            des.Key = [.. key, .. key[..8]];
            byte[] mac = des.EncryptCbc(Encoding.UTF8.GetBytes("4242"), new byte[8], PaddingMode.Zeros)[^8..];
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes("4242")) + "-" + Convert.ToBase64String(mac), encrypted);
            Assert.Equal("4242", encryptor.DecryptValue(encrypted, "server-key"));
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
            Assert.Throws<ArgumentException>(() => encryptor.DecryptValue(parts[0], "server-key"));
        }
    }
}
