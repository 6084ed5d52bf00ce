/*
 * Computes the SHA-256 digest of a byte array and returns it as 64 uppercase hexadecimal
 * characters with no separators.
 */
using System;
using System.Security.Cryptography;

namespace TorveNor.Util
{
    class Hash
    {
        public static string ComputeSha256Hex(byte[] data)
        {
            using (var sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(data))
                      .Replace("-", String.Empty);
            }
        }
    }
}
