/*
 * Stores encoded blobs in numbered data files and keeps, for each of 16 buckets, an in-memory map
 * from a key's first 9 bytes to a packed archive number and offset plus a size. The constructor
 * loads the newest readable idx file of every bucket and finds the highest existing data file
 * number. Add appends a header and blob to the current data file, opening a new one when needed,
 * and marks the key's bucket dirty. Flush syncs the data file and then writes each dirty bucket as
 * a versioned idx file. TryGetLocation and Read serve lookups through one cached read stream per
 * archive, and Dispose closes all streams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FenroTor.Data.Casc
{
    // local storage of an installation: data.### files holding the blobs, and 16 versioned
    // .idx buckets next to them that map keys to their place in those files.
    internal class CascStorage : IDisposable
    {
        /// <summary>
        /// Serves twice: as the byte length of the header written before each blob, and as the
        /// number of low bits of Location that hold the offset, with the archive number sitting
        /// above them.
        /// </summary>
        private const int _headerSize = 30;
        /// <summary>
        /// Equal to 1 &lt;&lt; 30, so every offset inside a data file fits the 30 offset bits of
        /// Location; Add opens the next file before a write would cross it.
        /// </summary>
        private const long _maxDataSize = 1024L * 1024 * 1024;
        /// <summary>
        /// Highest data file number OpenNextDataFile may use; going past it throws.
        /// </summary>
        private const int _maxDataNumber = 1023;

        private readonly string _dataDir;
        /// <summary>
        /// One map per bucket, keyed by Prefix9 keys; BucketOf picks the bucket.
        /// </summary>
        private readonly Dictionary<Key16, IdxEntry>[] _buckets = new Dictionary<Key16, IdxEntry>[16];
        /// <summary>
        /// Per bucket, the version in the idx file name: the newest one found at load, or 0 when
        /// none exists.
        /// </summary>
        private readonly long[] _versions = new long[16];
        /// <summary>
        /// Set by Add and cleared once Flush has written the bucket.
        /// </summary>
        private readonly bool[] _dirty = new bool[16];
        /// <summary>
        /// True once this instance has raised the bucket's version, so only a bucket's first flush
        /// creates a new idx file.
        /// </summary>
        private readonly bool[] _ownsVersion = new bool[16];
        /// <summary>
        /// Read streams, opened on first use per archive number and held until Dispose.
        /// </summary>
        private readonly Dictionary<int, FileStream> _readers = new Dictionary<int, FileStream>();

        private FileStream? _writer;
        /// <summary>
        /// Highest data file number found by the constructor, or -1 if there is none;
        /// OpenNextDataFile raises it before the first write.
        /// </summary>
        private int _dataNumber = -1;
        private long _dataOffset = _maxDataSize;  // forces a data file on the first add
        /// <summary>
        /// Makes DropShmem act at most once per instance.
        /// </summary>
        private bool _shmemDropped;

        // bytes written since the last flush, so the caller can flush by amount, not by count
        public long UnflushedBytes { get; private set; }

        public CascStorage(string p_DataDir)
        {
            _dataDir = p_DataDir;
            // Creating the directory first lets the idx and data scans below run on a new, empty
            // storage.
            Directory.CreateDirectory(p_DataDir);
            for (int bucket = 0; bucket < 16; bucket++)
            {
                _buckets[bucket] = new Dictionary<Key16, IdxEntry>();
                // Fills the map from the newest readable idx file of this bucket and sets its
                // version.
                LoadBucket(bucket);
            }
            foreach (string file in Directory.GetFiles(p_DataDir, "data.*"))
            {
                // Only purely numeric extensions count, so a name like data.tmp is skipped.
                // Example: data.000 to data.004 give 4, and because _dataOffset starts at the
                // maximum, the first Add creates data.005 instead of appending to an existing
                // file.
                if (int.TryParse(Path.GetExtension(file).TrimStart('.'), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
                    _dataNumber = Math.Max(_dataNumber, number);
            }
        }

        /// <summary>
        /// Only the first 9 bytes are looked up, so two keys that share them count as the same
        /// entry.
        /// </summary>
        public bool Contains(Key16 p_EKey) => _buckets[BucketOf(p_EKey)].ContainsKey(p_EKey.Prefix9);

        public bool TryGetLocation(Key16 p_EKey, out int p_Archive, out long p_Offset, out int p_Size)
        {
            if (_buckets[BucketOf(p_EKey)].TryGetValue(p_EKey.Prefix9, out IdxEntry entry))
            {
                // Archive number from the bits above 30, offset from the low 30 bits. Example:
                // Location 0x80000100 gives archive 2, offset 0x100. The size includes the 30-byte
                // header that Add wrote before the blob.
                p_Archive = (int)(entry.Location >> _headerSize);
                p_Offset = (long)(entry.Location & ((1 << _headerSize) - 1));
                p_Size = (int)entry.Size;
                return true;
            }
            p_Archive = 0;
            p_Offset = 0;
            p_Size = 0;
            return false;
        }

        // bytes of one stored blob, without its header
        public byte[]? Read(int p_Archive, long p_Offset, int p_Size)
        {
            // The stream is kept for later reads of the same archive; FileShare.ReadWrite lets it
            // open a file the writer still holds.
            if (!_readers.TryGetValue(p_Archive, out FileStream? stream))
            {
                string path = DataPath(p_Archive);
                // A missing data file yields null, as does a range past the file's end or a read
                // that stops early.
                if (!File.Exists(path)) return null;
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
                _readers[p_Archive] = stream;
            }
            if (p_Offset + p_Size > stream.Length) return null;
            byte[] data = new byte[p_Size];
            stream.Position = p_Offset;
            int total = 0;
            // Stream.Read may return fewer bytes than asked for, so this loops until the whole
            // range is filled.
            while (total < p_Size)
            {
                int read = stream.Read(data, total, p_Size - total);
                if (read <= 0) return null;
                total += read;
            }
            return data;
        }

        public void Add(Key16 p_EKey, byte[] p_Blob, int p_Offset, int p_Length)
        {
            // Space taken in the data file: the 30-byte header plus the blob.
            long needed = _headerSize + p_Length;
            // A blob never straddles two data files; the first Add always lands here because
            // _dataOffset starts at the maximum.
            if (_dataOffset + needed > _maxDataSize) OpenNextDataFile();

            byte[] header = new byte[_headerSize];
            byte[] ekey = p_EKey.ToArray();
            // Header bytes 0 to 15 hold the e-key in reversed byte order, bytes 16 to 19 the
            // little-endian total size including the header, and bytes 20 and 21 stay zero.
            for (int i = 0; i < 16; i++) header[i] = ekey[15 - i];
            BitConverter.GetBytes((uint)needed).CopyTo(header, 16);
            // Bytes 22 to 25 take the first hash result over bytes 0 to 21, using the fixed seed
            // shown and a zero second seed.
            uint pc = 0x3D6BE971, pb = 0;
            Tact.HashLittle2(header, 0, 22, ref pc, ref pb);
            BitConverter.GetBytes(pc).CopyTo(header, 22);
            // Must come after the hash is written, because this checksum folds in bytes 0 to 25,
            // that hash included.
            WriteChecksumB(header, _dataNumber, (uint)_dataOffset);

            _writer!.Write(header, 0, _headerSize);
            _writer.Write(p_Blob, p_Offset, p_Length);

            // The index keeps only the 9-byte prefix, matching Contains and TryGetLocation.
            Key16 key = p_EKey.Prefix9;
            int bucket = BucketOf(key);
            // Packs archive number and offset the way TryGetLocation unpacks them; an existing
            // entry with the same prefix is replaced, so the newest copy wins.
            _buckets[bucket][key] = new IdxEntry { Location = ((ulong)_dataNumber << _headerSize) | (ulong)_dataOffset, Size = (uint)needed };
            _dirty[bucket] = true;
            _dataOffset += needed;
            // Counts header and blob bytes until Flush resets the total.
            UnflushedBytes += needed;
        }

        // writes every dirty bucket; after the first flush that wrote an index, the shmem file is removed once
        public void Flush()
        {
            // Syncs the blobs to disk before any idx file that points at them is written.
            _writer?.Flush(true);
            bool wroteIndex = false;
            for (int bucket = 0; bucket < 16; bucket++)
            {
                if (!_dirty[bucket]) continue;
                // the first write into a bucket goes to a new version, so the index it was loaded
                // from stays untouched; later writes replace that new version.
                if (!_ownsVersion[bucket]) { _versions[bucket]++; _ownsVersion[bucket] = true; }
                WriteIdx(bucket);
                _dirty[bucket] = false;
                wroteIndex = true;
            }
            if (wroteIndex) DropShmem();
            UnflushedBytes = 0;
        }

        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
            foreach (FileStream stream in _readers.Values) stream.Dispose();
            _readers.Clear();
        }

        private string DataPath(int p_Number) => Path.Combine(_dataDir, $"data.{p_Number:D3}");

        private void OpenNextDataFile()
        {
            _writer?.Flush(true);
            _writer?.Dispose();
            _dataNumber++;
            // FileMode.Create would truncate an existing file of that number; because of the
            // constructor's scan, the new number is above every data file that existed at load.
            if (_dataNumber > _maxDataNumber) throw new IOException("Local storage has no free data file numbers left.");
            _writer = new FileStream(DataPath(_dataNumber), FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
            _dataOffset = 0;
        }

        // the last 4 header bytes: a fold of the first 26 bytes, keyed by archive and offset
        private static void WriteChecksumB(byte[] p_Header, int p_Archive, uint p_Offset)
        {
            // Low 30 bits of the offset with the archive's low 2 bits above them. Example: archive
            // 0, offset 0 gives archOffset 0 and lookup 30, so the table entry at 30 & 0xF = 14 is
            // XORed with 30 to form the key bytes.
            uint archOffset = (p_Offset & 0x3FFFFFFF) | ((uint)(p_Archive & 3) << _headerSize);
            uint lookup = archOffset + _headerSize;
            byte[] key = BitConverter.GetBytes(_checksumTable[lookup & 0xF] ^ lookup);
            byte[] fold = new byte[4];
            // Each of the first 26 header bytes is XORed into one of four fold bytes, with the
            // position rotating by archOffset; with archOffset 0, bytes 0, 4, 8 and so on land in
            // fold[0].
            for (int i = 0; i < _headerSize - 4; i++) fold[(i + archOffset) & 3] ^= p_Header[i];
            for (int i = 0; i < 4; i++)
            {
                uint j = (uint)(i + _headerSize - 4) + archOffset;
                // Output byte i uses position (26 + i + archOffset) & 3 in both fold and key; with
                // archOffset 0, header byte 26 takes fold[2] ^ key[2].
                p_Header[_headerSize - 4 + i] = (byte)(fold[j & 3] ^ key[j & 3]);
            }
        }

        private void DropShmem()
        {
            if (_shmemDropped) return;
            string shmem = Path.Combine(_dataDir, "shmem");
            // A missing shmem file is not an error; the flag is set either way.
            if (File.Exists(shmem)) File.Delete(shmem);
            _shmemDropped = true;
        }

        private static int BucketOf(Key16 p_Key)
        {
            // XORs key byte 8 (the low byte of Lo) with bytes 0 to 7 of Hi, then XORs the two
            // nibbles of the result. Example: if the nine bytes XOR to 0xA3, the bucket is 0x3 ^
            // 0xA = 9, so it always lies between 0 and 15.
            ulong swapped = p_Key.Hi;
            int result = (int)(p_Key.Lo & 0xFF);
            for (int i = 0; i < 8; i++)
            {
                result ^= (int)(swapped & 0xFF);
                swapped >>= 8;
            }
            return (result & 0xF) ^ (result >> 4);
        }

        // -------- idx files

        private string IdxPath(int p_Bucket, long p_Version) => Path.Combine(_dataDir, $"{p_Bucket:x2}{p_Version:x8}.idx");

        private void LoadBucket(int p_Bucket)
        {
            List<long> versions = new List<long>();
            foreach (string file in Directory.GetFiles(_dataDir, $"{p_Bucket:x2}*.idx"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // Only names of two hex digits for the bucket plus eight hex digits for the
                // version are accepted; the file pattern alone would also match longer names.
                if (name.Length == 10 && long.TryParse(name.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long v))
                    versions.Add(v);
            }
            versions.Sort();
            // The version is the newest name found even if that file is damaged, so the first
            // Flush writes one above it and never overwrites an existing idx file; with no files
            // it starts at 0 and the first flush writes version 1.
            _versions[p_Bucket] = versions.Count > 0 ? versions[versions.Count - 1] : 0;
            for (int i = versions.Count - 1; i >= 0; i--)
            {   // newest first; a damaged file falls back to the one before it
                if (TryReadIdx(IdxPath(p_Bucket, versions[i]), _buckets[p_Bucket])) return;
            }
        }

        private static bool TryReadIdx(string p_Path, Dictionary<Key16, IdxEntry> p_Target)
        {
            byte[] data;
            // An IOException while reading counts as a damaged file, so the caller tries an older
            // version.
            try { data = File.ReadAllBytes(p_Path); }
            catch (IOException) { return false; }
            if (data.Length < 8 + 32 || BitConverter.ToInt32(data, 0) != 8 + 8) return false;  // the header block is 16 bytes
            // only version 7 with 4/5/9-byte size/offset/key fields and a 30-bit offset is accepted
            if (BitConverter.ToUInt16(data, 8) != 7 || data[12] != 4 || data[13] != 5 || data[14] != 9 || data[15] != _headerSize) return false;
            // The header block at bytes 8 to 23 must hash, with zero seeds, to the value stored at
            // bytes 4 to 7, as WriteIdx stores it.
            uint pc = 0, pb = 0;
            Tact.HashLittle2(data, 8, 16, ref pc, ref pb);
            if (pc != BitConverter.ToUInt32(data, 4)) return false;
            // Bytes 32 to 39 give the entry block's length and hash; the 18-byte entries start at
            // byte 40.
            int size = BitConverter.ToInt32(data, 32);
            uint sum = BitConverter.ToUInt32(data, 36);
            if (size < 0 || size % 18 != 0 || 40 + size > data.Length) return false;
            pc = 0; pb = 0;
            // The entry hash is chained: each 18-byte entry is hashed with the previous entry's
            // results as its seeds, as WriteIdx does.
            for (int at = 40; at < 40 + size; at += 18) Tact.HashLittle2(data, at, 18, ref pc, ref pb);
            if (pc != sum) return false;
            // The target is cleared only after every check has passed, so a rejected file leaves
            // the map empty for the next older version.
            p_Target.Clear();
            for (int at = 40; at < 40 + size; at += 18)
            {
                // Bytes 0 to 8 rebuild a Prefix9 key, bytes 9 to 13 hold Location as five
                // big-endian bytes, and bytes 14 to 17 hold the little-endian size.
                Key16 key = new Key16(BitConverter.ToUInt64(data, at), data[at + 8]);
                p_Target[key] = new IdxEntry
                {
                    Location = ((ulong)data[at + 9] << 32) | Tact.ReadUInt32BE(data, at + 10),
                    Size = BitConverter.ToUInt32(data, at + 14),
                };
            }
            return true;
        }

        private void WriteIdx(int p_Bucket)
        {
            List<KeyValuePair<Key16, IdxEntry>> entries = new List<KeyValuePair<Key16, IdxEntry>>(_buckets[p_Bucket]);
            // Entries are written in key byte order, because CompareKeys compares bytes 0 to 8 as
            // stored.
            entries.Sort((p_A, p_B) => CompareKeys(p_A.Key, p_B.Key));
            // Header block: version 7 as a little-endian 16-bit value, the bucket number, then the
            // 4, 5 and 9 byte field widths and the 30 offset bits that TryReadIdx checks.
            byte[] header = { 7, 0, (byte)p_Bucket, 0, 4, 5, 9, (byte)_headerSize, 0, 0, 0, 0, 0x40, 0, 0, 0 };
            int size = entries.Count * 18;
            int end = 40 + size;
            // Rounds the used length up to a multiple of 64 KiB and adds one more 64 KiB of zeros.
            // Example: 100 entries end at 1840, giving 65536 + 65536 = 131072 bytes.
            byte[] file = new byte[((end + 0xFFFF) & ~0xFFFF) + 0x10000];
            uint pc = 0, pb = 0;
            Tact.HashLittle2(header, 0, header.Length, ref pc, ref pb);
            BitConverter.GetBytes(header.Length).CopyTo(file, 0);
            BitConverter.GetBytes(pc).CopyTo(file, 4);
            header.CopyTo(file, 8);
            int at = 40;
            foreach (KeyValuePair<Key16, IdxEntry> entry in entries)
            {
                BitConverter.GetBytes(entry.Key.Hi).CopyTo(file, at);
                file[at + 8] = (byte)entry.Key.Lo;
                file[at + 9] = (byte)(entry.Value.Location >> 32);
                file[at + 10] = (byte)(entry.Value.Location >> 24);
                file[at + 11] = (byte)(entry.Value.Location >> 16);
                file[at + 12] = (byte)(entry.Value.Location >> 8);
                file[at + 13] = (byte)entry.Value.Location;
                BitConverter.GetBytes(entry.Value.Size).CopyTo(file, at + 14);
                at += 18;
            }
            pc = 0; pb = 0;
            // The hash covers only the entries, not the zero padding after them.
            for (int i = 40; i < end; i += 18) Tact.HashLittle2(file, i, 18, ref pc, ref pb);
            BitConverter.GetBytes(size).CopyTo(file, 32);
            BitConverter.GetBytes(pc).CopyTo(file, 36);

            string path = IdxPath(p_Bucket, _versions[p_Bucket]);
            // The data goes to a temporary file first and is synced there, so the final name only
            // appears, or is only replaced, once the whole file is written.
            string temp = path + ".tmp";
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(file, 0, file.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        private static int CompareKeys(Key16 p_A, Key16 p_B)
        {
            // Byte-reversing Hi puts key bytes 0 to 7 back in order, so numeric comparison matches
            // byte order; byte 8 breaks ties.
            int result = ReverseBytes(p_A.Hi).CompareTo(ReverseBytes(p_B.Hi));
            return result != 0 ? result : ((byte)p_A.Lo).CompareTo((byte)p_B.Lo);
        }

        private static ulong ReverseBytes(ulong p_Value)
        {
            ulong result = 0;
            for (int i = 0; i < 8; i++)
            {
                // Example: 0x0102030405060708 becomes 0x0807060504030201.
                result = (result << 8) | (p_Value & 0xFF);
                p_Value >>= 8;
            }
            return result;
        }

        /// <summary>
        /// Sixteen words picked by lookup &amp; 0xF in WriteChecksumB.
        /// </summary>
        private static readonly uint[] _checksumTable =
        {
            76781240u, 1923623579u, 3999427786u, 2568451407u,
            366887089u, 4121471414u, 1109306494u, 2849332378u,
            830460940u, 83556365u, 1030482289u, 1385381117u,
            670452605u, 3337994523u, 3581247034u, 1815643973u,
        };

        private struct IdxEntry
        {
            /// <summary>
            /// Archive number above bit 30 and offset below it; Size includes the 30-byte blob
            /// header.
            /// </summary>
            public ulong Location;
            public uint Size;
        }
    }
}
