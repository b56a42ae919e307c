// Stand-in for System.Security.Cryptography.MACTripleDES, absent from .NET 10: the TripleDES CBC-MAC of
// the data (zero IV, zero padding), the last 8-byte block. A 16-byte key is taken as K1 K2 K1.
namespace System.Security.Cryptography
{
    public class MACTripleDES : IDisposable
    {
        public byte[] Key { get; set; }

        public byte[] ComputeHash(byte[] buffer)
        {
            using (TripleDES des = TripleDES.Create())
            {
                des.Key = Key.Length == 16 ? [.. Key, .. Key[..8]] : Key;
                byte[] cipher = des.EncryptCbc(buffer.Length == 0 ? new byte[8] : buffer, new byte[8], PaddingMode.Zeros);
                return cipher[^8..];
            }
        }

        // Holds nothing between calls.
        public void Dispose() { }
    }
}
