/*
 * Tests CascStorage against a temporary data folder. Each test writes blobs through one storage
 * instance, then opens new instances over the same folder to check what was persisted. ReadChecked
 * stands in for the client check: it finds a key, reads it back and verifies the blob against the
 * key. A second test damages the newest index and checks that lookups fall back to the older copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using FenroTor.Data.Casc;
using Xunit;

namespace FenroTor.Tests
{
    // The local storage as a CDN install writes it and "Check client" reads it back.
    public class CascStorageTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, under a GUID-named parent, keeps the tests apart.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "FenroTorTests_" + Guid.NewGuid().ToString("N"), "data");

        public void Dispose()
        {
            // This removes the GUID parent and everything in it, not only the data folder.
            Directory.Delete(Path.GetDirectoryName(_dataDir), true);
        }

        // What CheckStored does with one key: find it, read it, and check the blob behind the header.
        private static byte[] ReadChecked(CascStorage p_Storage, Key16 p_EKey, out int p_Archive)
        {
            Assert.True(p_Storage.TryGetLocation(p_EKey, out p_Archive, out long l_Offset, out int l_Size));
            byte[] l_Data = p_Storage.Read(p_Archive, l_Offset, l_Size);
            // The stored bytes begin with a 30-byte header. Only the part after it is verified
            // against the key with MD5.
            Assert.True(Tact.VerifyBlob(p_EKey, l_Data, 30, l_Data.Length - 30, MD5.Create()));
            return l_Data;
        }

        [Fact]
        public void AddedBlobsAreFoundAndReadBackByANewStorageOverTheSameFolder()
        {
            byte[] l_First = Blte.Plain("first file", out Key16 l_FirstKey);
            byte[] l_Second = Blte.Chunked(out Key16 l_SecondKey, Blte.N("second "), Blte.Z("file"));
            Directory.CreateDirectory(_dataDir);
            // A leftover "shmem" file is planted here; the assert after the first storage closes
            // expects it to be gone.
            File.WriteAllText(Path.Combine(_dataDir, "shmem"), "stale");

            using (CascStorage l_Storage = new CascStorage(_dataDir))
            {
                l_Storage.Add(l_FirstKey, l_First, 0, l_First.Length);
                l_Storage.Flush();
                // The second blob arrives inside a larger range, as the CDN download hands it on.
                byte[] l_Range = Blte.Concat(new byte[5], l_Second, new byte[3]);
                // Only the 5…5+length slice of the padded range is meant to be stored, and the
                // read-back below checks that no padding byte was kept.
                l_Storage.Add(l_SecondKey, l_Range, 5, l_Second.Length);
                // The first blob was already flushed, so only the second counts, header included.
                // A 40-byte blob would give 70.
                Assert.Equal(30 + l_Second.Length, l_Storage.UnflushedBytes);
                l_Storage.Flush();
            }

            Assert.False(File.Exists(Path.Combine(_dataDir, "shmem")));

            // A new instance proves the keys come back from disk and not from the memory of the
            // first one.
            using (CascStorage l_Storage = new CascStorage(_dataDir))
            {
                Assert.True(l_Storage.Contains(l_FirstKey));
                Assert.True(l_Storage.Contains(l_SecondKey));
                // A key that was never added must not be found.
                Assert.False(l_Storage.Contains(Blte.Md5(new byte[] { 1 })));

                byte[] l_Data = ReadChecked(l_Storage, l_SecondKey, out _);
                // The 30-byte header: the key reversed, then the stored size.
                Assert.Equal(l_SecondKey.ToArray().Reverse(), l_Data.Take(16));
                // The size field counts the header too, matching the 30 + length checked above.
                Assert.Equal((uint)(30 + l_Second.Length), BitConverter.ToUInt32(l_Data, 16));
                Assert.Equal(l_Second, l_Data.Skip(30));
                Assert.Equal(l_First, ReadChecked(l_Storage, l_FirstKey, out _).Skip(30));
            }
        }

        [Fact]
        public void ADamagedNewestIndexFallsBackToTheVersionBeforeIt()
        {
            byte[] l_Blob = Blte.Plain("stored twice", out Key16 l_Key);
            using (CascStorage l_Storage = new CascStorage(_dataDir))
            {
                l_Storage.Add(l_Key, l_Blob, 0, l_Blob.Length);
                l_Storage.Flush();
            }

            // A later run stores the key again, in a data file of its own and a newer index.
            string l_Newest;
            using (CascStorage l_Storage = new CascStorage(_dataDir))
            {
                string[] l_Before = Directory.GetFiles(_dataDir, "*.idx");
                l_Storage.Add(l_Key, l_Blob, 0, l_Blob.Length);
                l_Storage.Flush();
                // Single also asserts that the second run created exactly one new index file.
                l_Newest = Directory.GetFiles(_dataDir, "*.idx").Except(l_Before).Single();
            }

            using (CascStorage l_Storage = new CascStorage(_dataDir))
            {
                ReadChecked(l_Storage, l_Key, out int l_Archive);
                // With both indexes intact, the copy in the newer data file, archive 1, is the one
                // served.
                Assert.Equal(1, l_Archive);
            }

            byte[] l_Index = File.ReadAllBytes(l_Newest);
            // Flipping one bit damages the newest index file.
            l_Index[40] ^= 1;
            File.WriteAllBytes(l_Newest, l_Index);

            using (CascStorage l_Storage = new CascStorage(_dataDir))
            {
                ReadChecked(l_Storage, l_Key, out int l_Archive);
                // The key is now served from archive 0, the copy written by the first run.
                Assert.Equal(0, l_Archive);
            }
        }
    }
}
