using System;
using System.Security.Cryptography;

namespace DorriTor
{
    /// <summary>
    /// Base32 in the RFC 4648 alphabet, without padding, as the licence keys are written.
    /// </summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Five bits a character, the last one padded with zero bits.
        /// </summary>
        public static string ToBase32String(byte[] a_data)
        {
            char[] l_chars = new char[(a_data.Length * 8 + 4) / 5];
            int l_buffer = 0;
            int l_bits = 0;
            int l_index = 0;
            foreach (byte l_byte in a_data)
            {
                l_buffer = (l_buffer << 8) | l_byte;
                l_bits += 8;
                while (l_bits >= 5)
                {
                    l_bits -= 5;
                    l_chars[l_index++] = Alphabet[(l_buffer >> l_bits) & 31];
                }
            }
            if (l_bits > 0)
            {
                l_chars[l_index] = Alphabet[(l_buffer << (5 - l_bits)) & 31];
            }
            return new string(l_chars);
        }

        /// <summary>
        /// The whole bytes the characters hold; trailing bits that make no whole byte are
        /// ignored. Letters may be of either case. A character outside the alphabet gives an
        /// empty array.
        /// </summary>
        public static byte[] FromBase32String(string a_text)
        {
            byte[] l_data = new byte[a_text.Length * 5 / 8];
            int l_buffer = 0;
            int l_bits = 0;
            int l_index = 0;
            foreach (char l_char in a_text.ToUpperInvariant())
            {
                int l_value = Alphabet.IndexOf(l_char);
                if (l_value < 0)
                {
                    return new byte[0];
                }
                l_buffer = (l_buffer << 5) | l_value;
                l_bits += 5;
                if (l_bits >= 8)
                {
                    l_bits -= 8;
                    l_data[l_index++] = (byte)(l_buffer >> l_bits);
                }
            }
            return l_data;
        }

        /// <summary>
        /// One character of the alphabet, chosen at random.
        /// </summary>
        public static char RandomCharacter()
        {
            byte[] l_random = new byte[1];
            using (RandomNumberGenerator l_generator = RandomNumberGenerator.Create())
            {
                l_generator.GetBytes(l_random);
            }
            return Alphabet[l_random[0] & 31];
        }
    }
}
