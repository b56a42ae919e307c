// Stand-in for the billing system's CISEncrypt library: RC4 over the text's UTF-8 bytes with the key
// phrase, as upper-case hex; with no key phrase the text is left as it is.
using System;
using System.Text;

namespace CISEncrypt.Advanced.CIS
{
    public class CISEncrypt
    {
        public string EncryptString(string value, string keyPhrase)
        {
            if (string.IsNullOrEmpty(keyPhrase)) return value;

            byte[] key = Encoding.UTF8.GetBytes(keyPhrase);
            byte[] state = new byte[256];
            for (int i = 0; i < 256; i++) state[i] = (byte)i;
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + state[i] + key[i % key.Length]) & 255;
                (state[i], state[j]) = (state[j], state[i]);
            }

            byte[] data = Encoding.UTF8.GetBytes(value);
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + state[i]) & 255;
                (state[i], state[j]) = (state[j], state[i]);
                data[n] ^= state[(state[i] + state[j]) & 255];
            }
            return Convert.ToHexString(data);
        }
    }
}
