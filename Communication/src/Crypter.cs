using System;
using System.Text;

namespace Communication
{
    internal static class Crypter
    {
        static readonly int __PreKey = 5;

        static string ReverseString(String s)
        {
            char[] arr = s.ToCharArray();
            Array.Reverse(arr);
            return new string(arr);
        }

        internal static string Encode(string text)
        {
            if (text == null)
            {
                throw (new ArgumentNullException("text"));
            }

            var result = new StringBuilder(text.Length);
            // Example: "AB" XORs to "DG" ('A' 0x41 becomes 0x44, 'B' 0x42 becomes 0x47), and the
            // reversal then gives "GD".
            for (int i = 0; i < text.Length; i++)
            {
                var c = (char)(text[i] ^ __PreKey);
                result.Append(c);
            }
            var reversedString = ReverseString(result.ToString());

            return reversedString;
        }

        internal static string Decode(string text)
        {
            if (text == null)
            {
                throw (new ArgumentNullException("text"));
            }

            // Undoing the reversal first restores the XORed order; text and reversedText have
            // equal length, so either one can bound the loop.
            var reversedText = ReverseString(text);

            var result = new StringBuilder(reversedText.Length);
            for (int i = 0; i < text.Length; i++)
            {
                var c = (char)(reversedText[i] ^ __PreKey);
                result.Append(c);
            }

            return result.ToString();
        }
    }
}
