// Stand-in for the maker's Advanced.Cryptography library: AES-CBC text encryption, Base64 out, with the
// key derived from the pass phrase and salt (PBKDF2 with the given hash and iterations) and the init
// vector's text as the IV.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Advanced.Cryptography
{
    public enum HashAlgorithm { SHA1 }

    public enum KeySize { KeySize256 = 256 }

    public static class AESEncryption
    {
        public static string Encrypt(string plainText, string passPhrase, string salt, HashAlgorithm hashAlgorithm,
            int iterations, string initVector, KeySize keySize)
        {
            using (Aes aes = Create(passPhrase, salt, hashAlgorithm, iterations, initVector, keySize))
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV));
        }

        public static string Decrypt(string cipherText, string passPhrase, string salt, HashAlgorithm hashAlgorithm,
            int iterations, string initVector, KeySize keySize)
        {
            using (Aes aes = Create(passPhrase, salt, hashAlgorithm, iterations, initVector, keySize))
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV));
        }

        private static Aes Create(string passPhrase, string salt, HashAlgorithm hashAlgorithm, int iterations,
            string initVector, KeySize keySize)
        {
            Aes aes = Aes.Create();
            aes.Key = Rfc2898DeriveBytes.Pbkdf2(passPhrase, Encoding.UTF8.GetBytes(salt), iterations,
                new HashAlgorithmName(hashAlgorithm.ToString()), (int)keySize / 8);
            byte[] iv = Encoding.UTF8.GetBytes(initVector);
            Array.Resize(ref iv, aes.BlockSize / 8);
            aes.IV = iv;
            return aes;
        }
    }
}
