using System;
using System.Security.Cryptography;
using System.Text;

namespace Rds.Utilities
{
    /// <summary>
    /// Encrypts the account name and password kept in the app's settings: AES with a key derived from a
    /// fixed app string and a random IV, given as base64 of IV followed by the cipher text.
    /// </summary>
    public static class Encryption
    {
        private static readonly byte[] baKey = SHA256.HashData(Encoding.UTF8.GetBytes("Stored account settings of the feed reader"));

        /// <summary>
        /// The encrypted text; null for null.
        /// </summary>
        public static string Encrypt(string sPlain)
        {
            byte[] baCipher, baResult;

            if (sPlain == null)
            {
                return null;
            }

            using (Aes aesCipher = Aes.Create())
            {
                aesCipher.Key = baKey;
                baCipher = aesCipher.EncryptCbc(Encoding.UTF8.GetBytes(sPlain), aesCipher.IV);

                baResult = new byte[aesCipher.IV.Length + baCipher.Length];
                aesCipher.IV.CopyTo(baResult, 0);
                baCipher.CopyTo(baResult, aesCipher.IV.Length);
            }

            return Convert.ToBase64String(baResult);
        }

        /// <summary>
        /// The plain text of what Encrypt gave; null for null.
        /// </summary>
        public static string Decrypt(string sCipher)
        {
            byte[] baData;
            int iIvLength;

            if (sCipher == null)
            {
                return null;
            }

            baData = Convert.FromBase64String(sCipher);
            using (Aes aesCipher = Aes.Create())
            {
                aesCipher.Key = baKey;
                iIvLength = aesCipher.BlockSize / 8;

                return Encoding.UTF8.GetString(aesCipher.DecryptCbc(baData.AsSpan(iIvLength), baData.AsSpan(0, iIvLength)));
            }
        }
    }
}
