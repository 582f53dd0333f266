/*
 * Small string helpers for logging and streaming. Mask hides the middle of a value. ToStream
 * writes a string into a rewound in-memory UTF-8 stream that the caller then owns. LogBody
 * describes a body by its UTF-8 size plus its first MaxBodyLength characters.
 */
using System;
using System.IO;
using System.Text;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class StringExtensions
    {
        private const int MaxBodyLength = 500;

        public static string Mask(this string stringToMask)
        {
            if (stringToMask == null)
            {
                return null;
            }

            // Values shorter than four characters are returned unmasked.
            if (stringToMask.IsNullOrEmpty() || stringToMask.Length < 4)
            {
                return stringToMask;
            }

            // maskedLength is the count of characters left visible, rounded up to even and split
            // between both ends. Length 10 gives min(5, 8) = 5, rounded up to 6, so "1234567890"
            // becomes "123****890". Length 20 gives 8, showing 4 characters at each end with 12
            // stars between them.
            var maskedLength = Math.Min(stringToMask.Length / 2, 8);
            maskedLength = maskedLength % 2 == 0 ? maskedLength : maskedLength + 1;

            var clearLength = maskedLength / 2;

            return stringToMask.Substring(0, clearLength) + new string('*', stringToMask.Length - maskedLength) +
                   stringToMask.Substring(stringToMask.Length - clearLength);
        }
        
        public static Stream ToStream(this string source)
        {
            var stream = new MemoryStream();

            // leaveOpen keeps the MemoryStream usable after the writer is disposed. With
            // Encoding.UTF8 the writer emits a byte-order mark before the text.
            using (var writer = new StreamWriter(stream, Encoding.UTF8, 1024, leaveOpen: true))
            {
                writer.Write(source);
                writer.Flush();
                // Rewinding lets the caller read from the start.
                stream.Seek(0, SeekOrigin.Begin);
            }

            return stream;
        }

        public static string LogBody(this string body)
        {
            return string.IsNullOrWhiteSpace(body)
                ? "Body: <empty>"
                : $"Body ({Encoding.UTF8.GetBytes(body).Length} bytes): {TrimBody(body)}";
        }

        private static string TrimBody(string body)
        {
            return body.Substring(0, Math.Min(body.Length, MaxBodyLength));
        }
    }
}
