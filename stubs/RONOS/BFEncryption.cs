// Stand-in for the maker's RONOS library: Blowfish in ECB mode with PKCS#7 padding over UTF-8 text,
// the key being the key string's bytes (BouncyCastle's BlowfishEngine).
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities.Encoders;

namespace RONOS.Encryption
{
    public static class BFEncryption
    {
        public static string Encrypt(string key, string text)
        {
            return Convert.ToBase64String(Run(true, key, Encoding.UTF8.GetBytes(text)));
        }

        // base64: true reads what Encrypt writes, false reads hex.
        public static string Decrypt(string key, string cipher, bool base64)
        {
            byte[] data = base64 ? Convert.FromBase64String(cipher) : Hex.Decode(cipher);
            return Encoding.UTF8.GetString(Run(false, key, data));
        }

        private static byte[] Run(bool encrypt, string key, byte[] input)
        {
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new BlowfishEngine(), new Pkcs7Padding());
            cipher.Init(encrypt, new KeyParameter(Encoding.UTF8.GetBytes(key)));
            return cipher.DoFinal(input);
        }
    }
}
