/*
 * Provides the shared format helpers for the storage: a 16-byte key type, hex and big-endian
 * readers, the hash used by the local index and blob headers, parsers for text configs and pipe
 * tables, and readers for BLTE blobs, the encoding file, the download manifest and archive
 * indices. FindEKeys turns content keys into e-keys through the encoding file, SelectDownload
 * picks manifest entries by tag and priority, and LoadArchiveIndex records where e-keys sit inside
 * remote archives. VerifyBlob checks a blob's hashes against its e-key, and DecodeBlte unpacks a
 * blob without any check. All methods are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace FenroTor.Data.Casc
{
    // a 16-byte key, held as two little-endian halves
    internal struct Key16 : IEquatable<Key16>
    {
        /// <summary>
        /// Key bytes 0 to 7 read little-endian, so byte 0 is the low byte.
        /// </summary>
        public readonly ulong Hi;
        /// <summary>
        /// Key bytes 8 to 15; Prefix9 keeps only its low byte, key byte 8.
        /// </summary>
        public readonly ulong Lo;

        public Key16(ulong p_Hi, ulong p_Lo) { Hi = p_Hi; Lo = p_Lo; }

        public Key16(byte[] p_Data, int p_Offset)
        {
            // Reads 16 bytes from p_Offset; ToArray reverses this.
            Hi = BitConverter.ToUInt64(p_Data, p_Offset);
            Lo = BitConverter.ToUInt64(p_Data, p_Offset + 8);
        }

        /// <summary>
        /// The hex string must decode to at least 16 bytes, or the read throws; only the first 16
        /// bytes are used.
        /// </summary>
        public static Key16 FromHex(string p_Hex) => new Key16(Tact.FromHex(p_Hex), 0);

        // the first 9 bytes of the key with the rest zeroed, as the local indices store it
        public Key16 Prefix9 => new Key16(Hi, Lo & 0xFF);

        public byte[] ToArray()
        {
            byte[] result = new byte[16];
            Array.Copy(BitConverter.GetBytes(Hi), 0, result, 0, 8);
            Array.Copy(BitConverter.GetBytes(Lo), 0, result, 8, 8);
            return result;
        }

        /// <summary>
        /// Compares all 16 bytes, so a full key never equals its Prefix9 form unless bytes 9 to 15
        /// are zero.
        /// </summary>
        public bool Equals(Key16 p_Other) => Hi == p_Other.Hi && Lo == p_Other.Lo;
        public override bool Equals(object? p_Other) => p_Other is Key16 r && Equals(r);
        /// <summary>
        /// Hashes on key bytes 0 to 3 only.
        /// </summary>
        public override int GetHashCode() => (int)Hi;
        public override string ToString() => Tact.ToHex(ToArray());
    }

    internal static class Tact
    {
        public static byte[] FromHex(string p_Hex)
        {
            // An odd-length string drops its last digit, and a non-hex pair makes Convert.ToByte
            // throw.
            byte[] result = new byte[p_Hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(p_Hex.Substring(i * 2, 2), 16);
            return result;
        }

        public static string ToHex(byte[] p_Bytes) => BitConverter.ToString(p_Bytes).Replace("-", "").ToLowerInvariant();

        /// <summary>
        /// Example: kind data and hex abcdef12 give data/ab/cd/abcdef12; the hex needs at least 4
        /// characters.
        /// </summary>
        public static string KeyPath(string p_Kind, string p_Hex, string p_Suffix = "")
            => $"{p_Kind}/{p_Hex.Substring(0, 2)}/{p_Hex.Substring(2, 2)}/{p_Hex}{p_Suffix}";

        public static ushort ReadUInt16BE(byte[] p_Data, int p_Offset) => (ushort)((p_Data[p_Offset] << 8) | p_Data[p_Offset + 1]);
        public static int ReadUInt24BE(byte[] p_Data, int p_Offset) => (p_Data[p_Offset] << 16) | (p_Data[p_Offset + 1] << 8) | p_Data[p_Offset + 2];
        public static uint ReadUInt32BE(byte[] p_Data, int p_Offset) => ((uint)p_Data[p_Offset] << 24) | ((uint)p_Data[p_Offset + 1] << 16) | ((uint)p_Data[p_Offset + 2] << 8) | p_Data[p_Offset + 3];
        /// <summary>
        /// Five big-endian bytes; for example 01 00 00 00 02 gives 0x100000002.
        /// </summary>
        public static long ReadUInt40BE(byte[] p_Data, int p_Offset) => ((long)p_Data[p_Offset] << 32) | ReadUInt32BE(p_Data, p_Offset + 1);

        // Jenkins lookup3 hashlittle2; p_Pc and p_Pb carry the seeds in and the two results out
        public static void HashLittle2(byte[] p_Data, int p_Offset, int p_Length, ref uint p_Pc, ref uint p_Pb)
        {
            // Lengths up to 12 skip the loop and go straight to the final mix; an exact 12-byte
            // tail is also mixed in the final step, not in the loop.
            uint a = 0xDEADBEEF + (uint)p_Length + p_Pc;
            uint b = a, c = a + p_Pb;
            int at = p_Offset, left = p_Length;
            while (left > 12)
            {
                a += BitConverter.ToUInt32(p_Data, at);
                b += BitConverter.ToUInt32(p_Data, at + 4);
                c += BitConverter.ToUInt32(p_Data, at + 8);
                a -= c; a ^= Rot(c, 4);  c += b;
                b -= a; b ^= Rot(a, 6);  a += c;
                c -= b; c ^= Rot(b, 8);  b += a;
                a -= c; a ^= Rot(c, 16); c += b;
                b -= a; b ^= Rot(a, 19); a += c;
                c -= b; c ^= Rot(b, 4);  b += a;
                at += 12; left -= 12;
            }
            // Zero remaining bytes return the values unmixed; for a zero length these are the
            // initial values.
            if (left == 0) { p_Pc = c; p_Pb = b; return; }
            // The last 1 to 12 bytes are copied into a zero-filled buffer, so words past the data
            // read as zeros. Example: an 18-byte idx entry runs one loop round for bytes 0 to 11
            // and handles bytes 12 to 17 here.
            byte[] tail = new byte[12];
            Array.Copy(p_Data, at, tail, 0, left);
            a += BitConverter.ToUInt32(tail, 0);
            b += BitConverter.ToUInt32(tail, 4);
            c += BitConverter.ToUInt32(tail, 8);
            c ^= b; c -= Rot(b, 14);
            a ^= c; a -= Rot(c, 11);
            b ^= a; b -= Rot(a, 25);
            c ^= b; c -= Rot(b, 16);
            a ^= c; a -= Rot(c, 4);
            b ^= a; b -= Rot(a, 14);
            c ^= b; c -= Rot(b, 24);
            // Results go back into the ref arguments, so repeated calls chain their seeds, as the
            // idx entry hash does.
            p_Pc = c; p_Pb = b;
        }

        private static uint Rot(uint p_Value, int p_Bits) => (p_Value << p_Bits) | (p_Value >> (32 - p_Bits));

        // text configs are "key = value value" lines
        public static Dictionary<string, string[]> ParseConfig(string p_Text)
        {
            Dictionary<string, string[]> result = new Dictionary<string, string[]>();
            // Lines are split on \n only; Trim then removes a trailing \r.
            foreach (string line in p_Text.Split('\n'))
            {
                string entry = line.Trim();
                int separator = entry.IndexOf(" = ", StringComparison.Ordinal);
                // Needs the exact text space, equals, space; a line such as key = with no value is
                // trimmed to lose its trailing space and then skipped. A repeated key keeps its
                // last value.
                if (entry.Length == 0 || entry[0] == '#' || separator < 0) continue;
                // Values are split on single spaces, so doubled spaces give empty strings.
                // Example: a = b c yields key a with values b and c.
                result[entry.Substring(0, separator)] = entry.Substring(separator + 3).Split(' ');
            }
            return result;
        }

        // pipe-separated tables. the first non-comment line is the header, its "!type" suffixes dropped.
        public static List<Dictionary<string, string>> ParseTable(string p_Text)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            string[]? headers = null;
            foreach (string line in p_Text.Split('\n'))
            {
                // Strips carriage returns and a byte order mark from both ends of each line.
                string entry = line.Trim('\r', (char)0xFEFF);
                if (entry.Length == 0 || entry[0] == '#') continue;
                string[] fields = entry.Split('|');
                if (headers == null)
                {
                    headers = new string[fields.Length];
                    // Example: a header Name!STRING:0|Size!DEC:4 gives the columns Name and Size.
                    for (int i = 0; i < fields.Length; i++) headers[i] = fields[i].Split('!')[0];
                    continue;
                }
                Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Short rows fill only their leading columns, extra fields are dropped, column
                // lookups ignore case, and a repeated header name keeps the later field.
                for (int i = 0; i < headers.Length && i < fields.Length; i++) row[headers[i]] = fields[i];
                rows.Add(row);
            }
            return rows;
        }

        // checks a BLTE blob against its e-key: the whole blob when it has no chunk table,
        // otherwise the header against the e-key and each chunk against its own checksum.
        public static bool VerifyBlob(Key16 p_EKey, byte[] p_Data, int p_Offset, int p_Length, System.Security.Cryptography.MD5 p_Md5)
        {
            // Needs at least the BLTE magic and the 4-byte big-endian header size.
            if (p_Length < 8 || p_Data[p_Offset] != 'B' || p_Data[p_Offset + 1] != 'L' || p_Data[p_Offset + 2] != 'T' || p_Data[p_Offset + 3] != 'E')
                return false;
            long headerSize = ReadUInt32BE(p_Data, p_Offset + 4);
            if (headerSize == 0)
                return new Key16(p_Md5.ComputeHash(p_Data, p_Offset, p_Length), 0).Equals(p_EKey);
            if (headerSize < 12 || headerSize > p_Length) return false;
            // The header size counts from the blob's start with the magic included, and the MD5 of
            // those bytes must equal the e-key.
            if (!new Key16(p_Md5.ComputeHash(p_Data, p_Offset, (int)headerSize), 0).Equals(p_EKey)) return false;
            // The count comes from bytes 9 to 11; each 24-byte table entry from byte 12 holds the
            // compressed size in its first 4 bytes and the chunk's MD5 in bytes 8 to 23.
            int chunkCount = ReadUInt24BE(p_Data, p_Offset + 9);
            // The chunk table must fit inside the declared header.
            if (12 + chunkCount * 24 > headerSize) return false;
            long at = headerSize;
            for (int i = 0; i < chunkCount; i++)
            {
                int entry = p_Offset + 12 + i * 24;
                long compSize = ReadUInt32BE(p_Data, entry);
                if (at + compSize > p_Length) return false;
                if (!new Key16(p_Md5.ComputeHash(p_Data, p_Offset + (int)at, (int)compSize), 0).Equals(new Key16(p_Data, entry + 8)))
                    return false;
                at += compSize;
            }
            // Chunks follow the header back to back and must end exactly at p_Length. Example: a
            // 60-byte header with chunks of 100 and 50 bytes needs a length of 210.
            return at == p_Length;
        }

        // BLTE: a blob of content chunks -- mode N stored, mode Z zlib
        public static byte[] DecodeBlte(byte[] p_Blob)
        {
            // No magic or hash check is made here.
            int headerSize = (int)ReadUInt32BE(p_Blob, 4);
            List<KeyValuePair<int, int>> chunks = new List<KeyValuePair<int, int>>();
            if (headerSize == 0)
            {
                // Without a chunk table, everything after the 8-byte preamble is one chunk.
                chunks.Add(new KeyValuePair<int, int>(8, p_Blob.Length - 8));
            }
            else
            {
                int at = headerSize;
                int count = ReadUInt24BE(p_Blob, 9);
                for (int i = 0; i < count; i++)
                {
                    // Chunk data starts right after the header, and the chunks sit back to back in
                    // table order.
                    int compSize = (int)ReadUInt32BE(p_Blob, 12 + i * 24);
                    chunks.Add(new KeyValuePair<int, int>(at, compSize));
                    at += compSize;
                }
            }
            using (MemoryStream result = new MemoryStream())
            {
                foreach (KeyValuePair<int, int> chunk in chunks)
                {
                    // Each chunk's first byte is its mode.
                    char mode = (char)p_Blob[chunk.Key];
                    if (mode == 'N')
                        result.Write(p_Blob, chunk.Key + 1, chunk.Value - 1);
                    else if (mode == 'Z')
                    {
                        // Skips the mode byte and the 2-byte zlib header, since DeflateStream
                        // reads raw deflate; the trailing checksum is left unread.
                        using (DeflateStream zlib = new DeflateStream(new MemoryStream(p_Blob, chunk.Key + 3, chunk.Value - 3), CompressionMode.Decompress))
                            zlib.CopyTo(result);
                    }
                    else
                        throw new InvalidDataException($"Unsupported BLTE chunk mode '{mode}'.");
                }
                return result.ToArray();
            }
        }

        // maps each wanted c-key to its e-key, stopping once all of them are found
        public static Dictionary<Key16, Key16> FindEKeys(byte[] p_Encoding, ICollection<Key16> p_CKeys)
        {
            if (p_Encoding[0] != 'E' || p_Encoding[1] != 'N') throw new InvalidDataException("Not an encoding file.");
            // The page size is stored in KiB, so 4 gives 4096 bytes.
            int pageSize = ReadUInt16BE(p_Encoding, 5) * 1024;
            int ckeyPages = (int)ReadUInt32BE(p_Encoding, 9);
            // A fixed 22-byte header is followed by a block whose length is the 32-bit value at
            // offset 18; after it comes the c-key page index, 32 bytes per page, which is skipped.
            int headerSize = 22 + (int)ReadUInt32BE(p_Encoding, 18);
            int indexSize = ckeyPages * 32;
            int at = headerSize + indexSize;  // the CKey pages follow the index
            Dictionary<Key16, Key16> result = new Dictionary<Key16, Key16>();
            int scanned = 0;
            // Stops once every wanted key is found, so if any is absent all pages are scanned.
            // Lookups use p_CKeys.Contains, so their cost depends on the collection passed.
            while (scanned < ckeyPages && result.Count < p_CKeys.Count)
            {
                int p = at, end = at + pageSize;
                // A zero key count marks the padding at the end of a page.
                while (p + 22 <= end && p_Encoding[p] != 0)
                {
                    // Each entry holds a key count, five size bytes, the 16-byte c-key at +6 and
                    // then its 16-byte e-keys from +22. Example: two e-keys advance 22 + 32 = 54
                    // bytes.
                    int keyCount = p_Encoding[p];
                    Key16 key = new Key16(p_Encoding, p + 6);
                    if (p_CKeys.Contains(key))
                        result[key] = new Key16(p_Encoding, p + 22); // the first of its e-keys
                    p += 22 + 16 * keyCount;
                }
                scanned++;
                at += pageSize;
            }
            return result;
        }

        public static List<DownloadEntry> SelectDownload(byte[] p_Manifest, ICollection<string> p_Tags, int p_MaxPriority)
        {
            if (p_Manifest[0] != 'D' || p_Manifest[1] != 'L') throw new InvalidDataException("Not a download manifest.");
            // The key width in bytes, followed by a flag that adds 4 more bytes to every entry.
            int keyBytes = p_Manifest[3];
            // Each entry is the key, a 5-byte big-endian size, a signed priority byte and the
            // optional 4 bytes.
            int entrySize = keyBytes + 6 + (p_Manifest[4] != 0 ? 4 : 0);
            int entryCount = (int)ReadUInt32BE(p_Manifest, 5);
            int tagCount = ReadUInt16BE(p_Manifest, 9);
            // One bit per entry, rounded up to whole bytes; for example 10 entries need 2 bytes.
            int maskSize = (entryCount + 7) / 8;

            // masks are stored tag by tag, so for each tag you have to skip forward past the ones before it
            int at = 11 + entryCount * entrySize;
            Dictionary<int, List<int>> tagMasks = new Dictionary<int, List<int>>();
            int alternateMask = -1;
            for (int i = 0; i < tagCount; i++)
            {
                // Each tag is a NUL-terminated ASCII name, a 16-bit big-endian type and then its
                // mask.
                int nameEnd = Array.IndexOf(p_Manifest, (byte)0, at);
                string name = System.Text.Encoding.ASCII.GetString(p_Manifest, at, nameEnd - at);
                int type = ReadUInt16BE(p_Manifest, nameEnd + 1);
                int maskAt = nameEnd + 3;
                // The Alternate tag is never grouped by type; its mask only excludes entries.
                if (name == "Alternate")
                    alternateMask = maskAt;
                else if (p_Tags.Contains(name))
                {
                    // Wanted tags are grouped by type so the filter below can require one match
                    // per type.
                    if (!tagMasks.TryGetValue(type, out List<int>? masks)) tagMasks[type] = masks = new List<int>();
                    masks.Add(maskAt);
                }
                at = maskAt + maskSize;
            }

            // a file tagged Alternate is skipped; otherwise, for every tag type that has wanted tags,
            // the file needs at least one of those wanted tags
            List<DownloadEntry> result = new List<DownloadEntry>();
            for (int index = 0; index < entryCount; index++)
            {
                int entryAt = 11 + index * entrySize;
                // Read as signed, so stored bytes from 128 to 255 become negative and pass any
                // non-negative limit.
                int priority = (sbyte)p_Manifest[entryAt + keyBytes + 5];
                if (priority > p_MaxPriority) continue;
                if (alternateMask >= 0 && HasBit(p_Manifest, alternateMask, index)) continue;
                bool wanted = true;
                // Example: wanting tags A and B of different types keeps a file only when it
                // carries both A and B; tag types with no wanted tag set no limit.
                foreach (List<int> masks in tagMasks.Values)
                {
                    if (!masks.Exists(p_Mask => HasBit(p_Manifest, p_Mask, index))) { wanted = false; break; }
                }
                if (!wanted) continue;
                result.Add(new DownloadEntry
                {
                    EKey = new Key16(p_Manifest, entryAt),
                    Size = ReadUInt40BE(p_Manifest, entryAt + keyBytes),
                    Priority = priority,
                });
            }
            return result;
        }

        private static bool HasBit(byte[] p_Data, int p_Mask, int p_Index)
            => (p_Data[p_Mask + (p_Index >> 3)] & (0x80 >> (p_Index & 7))) != 0;

        // an archive index is a run of 4096-byte blocks before its footer, and each block
        // is a run of 24-byte entries (e-key, 4-byte big-endian size, 4-byte big-endian offset)
        // followed by zero padding to the block boundary
        public static void LoadArchiveIndex(byte[] p_Index, int p_Archive, Dictionary<Key16, CdnLocation> p_Target)
        {
            int footerSize = 28;
            // Each block accounts for 4096 bytes plus 24 more held outside the blocks, and a
            // 28-byte footer ends the file; integer division drops any remainder. Example: 8268
            // bytes give (8268 - 28) / 4120 = 2 blocks.
            int blocks = (p_Index.Length - footerSize) / (4096 + 24);
            for (int block = 0; block < blocks; block++)
            {
                // 170 entries fit in a block, and its last 16 bytes are never read as an entry.
                for (int at = block * 4096; at + 24 <= (block + 1) * 4096; at += 24)
                {
                    Key16 key = new Key16(p_Index, at);
                    // An all-zero key marks the padding and ends this block.
                    if (key.Hi == 0 && key.Lo == 0) break;
                    // A key that is already present is overwritten, so for duplicates the index
                    // loaded last wins.
                    p_Target[key] = new CdnLocation
                    {
                        Archive = p_Archive,
                        Size = ReadUInt32BE(p_Index, at + 16),
                        Offset = ReadUInt32BE(p_Index, at + 20),
                    };
                }
            }
        }
    }
}
