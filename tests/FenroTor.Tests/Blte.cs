/*
 * Builds BLTE blobs and e-keys for the tests. Plain puts one N chunk behind an eight-byte header
 * whose size field is zero. Chunked writes a table header: a 0x0F flag byte, a three-byte chunk
 * count and one 24-byte entry per chunk. N and Z build chunk bodies that start with their mode
 * byte, and BigEndian and Concat are the shared byte helpers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using FenroTor.Data.Casc;

namespace FenroTor.Tests
{
    // Builds BLTE blobs and their e-keys the way the CDN serves them.
    internal static class Blte
    {
        public static Key16 Md5(byte[] p_Data) => new Key16(MD5.Create().ComputeHash(p_Data), 0);

        // No chunk table: the e-key is the MD5 of the whole blob.
        public static byte[] Plain(string p_Text, out Key16 p_EKey)
        {
            byte[] l_Blob = Concat(Encoding.ASCII.GetBytes("BLTE"), new byte[4], N(p_Text));
            p_EKey = Md5(l_Blob);
            return l_Blob;
        }

        // A chunk table ahead of the chunks: the e-key is the MD5 of the header.
        public static byte[] Chunked(out Key16 p_EKey, params byte[][] p_Chunks)
        {
            // A 12-byte preamble plus 24 bytes per chunk, so two chunks give 12 + 48 = 60 bytes;
            // that total goes into bytes 4 to 7.
            byte[] l_Header = new byte[12 + 24 * p_Chunks.Length];
            Encoding.ASCII.GetBytes("BLTE").CopyTo(l_Header, 0);
            BigEndian(l_Header.Length, 4).CopyTo(l_Header, 4);
            l_Header[8] = 0x0F;
            BigEndian(p_Chunks.Length, 3).CopyTo(l_Header, 9);
            for (int l_Index = 0; l_Index < p_Chunks.Length; l_Index++)
            {
                // In each entry the length sits at offset 0 and the MD5 at offset 8, and bytes 4
                // to 7 stay zero.
                BigEndian(p_Chunks[l_Index].Length, 4).CopyTo(l_Header, 12 + l_Index * 24);
                MD5.Create().ComputeHash(p_Chunks[l_Index]).CopyTo(l_Header, 20 + l_Index * 24);
            }

            p_EKey = Md5(l_Header);
            return Concat(l_Header, Concat(p_Chunks));
        }

        public static byte[] N(string p_Text) => Concat(new[] { (byte)'N' }, Encoding.ASCII.GetBytes(p_Text));

        // Mode Z: a zlib stream, its two-byte header, the deflated text and the Adler-32 trailer.
        public static byte[] Z(string p_Text)
        {
            byte[] l_Text = Encoding.ASCII.GetBytes(p_Text);
            MemoryStream l_Deflated = new MemoryStream();
            // The deflate stream must be disposed to flush its last block, and leaveOpen keeps the
            // MemoryStream readable afterwards.
            using (DeflateStream l_Deflate = new DeflateStream(l_Deflated, CompressionMode.Compress, true))
                l_Deflate.Write(l_Text, 0, l_Text.Length);

            // Adler-32 of the uncompressed text: for "a" (97), A = 98 and B = 98, giving
            // 0x00620062.
            uint l_A = 1, l_B = 0;
            foreach (byte l_Byte in l_Text)
            {
                l_A = (l_A + l_Byte) % 65521;
                l_B = (l_B + l_A) % 65521;
            }

            return Concat(new byte[] { (byte)'Z', 0x78, 0x9C }, l_Deflated.ToArray(), BigEndian((l_B << 16) | l_A, 4));
        }

        public static byte[] BigEndian(long p_Value, int p_Bytes)
        {
            byte[] l_Result = new byte[p_Bytes];
            // Fills from the last byte, shifting eight bits each step, so (60, 4) gives 00 00 00
            // 3C and higher bits are dropped.
            for (int l_Index = p_Bytes - 1; l_Index >= 0; l_Index--, p_Value >>= 8)
                l_Result[l_Index] = (byte)p_Value;
            return l_Result;
        }

        public static byte[] Concat(params byte[][] p_Parts)
        {
            MemoryStream l_Result = new MemoryStream();
            foreach (byte[] l_Part in p_Parts)
                l_Result.Write(l_Part, 0, l_Part.Length);
            return l_Result.ToArray();
        }
    }
}
