/*
 * Turns text into a compact string and back. Encode takes the UTF-8 bytes, compresses them with
 * raw Deflate and maps each compressed byte to one Base256 character. Decode reverses both steps,
 * so Decode(Encode(s)) returns s.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static System.Math;
using System.IO;
using System.Drawing.Imaging;
using System.Windows.Forms;
using static System.Linq.Enumerable;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using HeliumExtensionsCore;
using System.IO.Compression;

namespace CefSharpScraper.Utils
{
    public static class Encoder
    {
        private static byte[] Zip(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                // The DeflateStream must be disposed before mso is read, because disposal flushes
                // the final compressed block. ToArray still works on the MemoryStream after it is
                // closed.
                using (var gs = new DeflateStream(mso, CompressionMode.Compress)) msi.CopyTo(gs);
                return mso.ToArray();
            }
        }

        private static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                // Input that is not valid Deflate data throws while it is being copied.
                using (var gs = new DeflateStream(msi, CompressionMode.Decompress)) gs.CopyTo(mso);
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

        public static string Encode(string text)
        {
            return Base256.Encode(Zip(text));
        }

        public static string Decode(string code)
        {
            return Unzip(Base256.Decode(code));
        }
    }
}
