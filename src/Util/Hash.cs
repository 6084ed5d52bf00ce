using System;
using System.Security.Cryptography;

namespace TorveNor.Util
{
    class Hash
    {
        /// <summary>
        /// Returns 64 uppercase hex digits. The dashes BitConverter puts between bytes are removed.
        /// </summary>
        public static string ComputeSha256Hex(byte[] data)
        {
            return BitConverter.ToString(SHA256.Create().ComputeHash(data))
                  .Replace("-", String.Empty);
        }
    }
}
