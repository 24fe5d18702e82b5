/*
 * Maps each byte to one character of a fixed alphabet and back, so the text has one character per
 * byte. The static constructor builds a forward table and a reverse table indexed by character
 * code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CefSharpScraper.Utils
{
    public static class Base256
    {
        private const string Chars = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõöøùúûüýþÿŁłŃńŅņŇňŊŋŌōŎŏŐőŒœŔŕŖŗŘřŚśŜŝŞşŠšŢţŤťŦŧŨũŪūŬŭŮůŰűŴŵŶŷŸŹźŻżŽžſƆƎƜɐɑɒɔɘəɛɜɞɟɡɢɣɤɥɨɪɬɮɯΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡΣΤΥΦΧΨΩαβγδεζηθικλμνξοπρςστυφχψω";
        private static readonly char[] BytesToChars;
        private static readonly byte[] CharsToBytes;

        static Base256()
        {
            BytesToChars = Chars.ToArray();
            // The reverse table is sized by the highest character code, so any alphabet character
            // can index it directly; slots for other codes stay 0.
            CharsToBytes = new byte[Chars.Max() + 1];
            for (int i = 0; i < BytesToChars.Length; i++) CharsToBytes[BytesToChars[i]] = (byte)i;
        }

        public static string Encode(IEnumerable<byte> bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var b in bytes) sb.Append(BytesToChars[b]);
            return sb.ToString();
        }

        public static byte[] Decode(string code)
        {
            var result = new byte[code.Length];
            // A character not in the alphabet but below the highest code decodes to 0; one above
            // it throws IndexOutOfRangeException.
            for (int i = 0; i < code.Length; i++) result[i] = CharsToBytes[code[i]];
            return result;
        }
    }
}
