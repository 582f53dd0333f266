/*
 * Hashes a string with MD5 and returns the hash as uppercase hexadecimal text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Brarovo.Front.Api.Transport.DeliverySms.Extensions
{
    public static class CryptographyUtils
    {
        /// <summary>
        /// Each thread gets its own MD5 instance, because one hash object must not be used by
        /// several threads at once.
        /// </summary>
        private static readonly ThreadLocal<MD5> md5 = new ThreadLocal<MD5>(MD5.Create);

        /// <summary>
        /// Возвращает Md5-хеш от входной строки
        /// </summary>
        public static string CalculateMd5Hash(this string input)
        {
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = md5.Value.ComputeHash(inputBytes);
 
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" gives two uppercase hex digits per byte, so the 16 hash bytes become 32
                // characters; for example, byte 10 becomes "0A".
                stringBuilder.Append(hash[i].ToString("X2"));
            }

            return stringBuilder.ToString();
        }
    }
}
