// Stand-in for MonoTorrent, which the package registry does not serve. It holds only what the
// launcher calls. It reads the torrent's metainfo and checks the files on disk against its piece
// hashes; it speaks no peer or tracker protocol, so it never downloads a missing piece.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MonoTorrent
{
    public class Torrent
    {
        private Torrent(string p_Name, List<TorrentFile> p_Files, int p_PieceLength, byte[] p_PieceHashes)
        {
            Name = p_Name;
            Files = p_Files;
            PieceLength = p_PieceLength;
            PieceHashes = p_PieceHashes;
            foreach (TorrentFile l_File in p_Files)
                Size += l_File.Length;
        }

        public string Name { get; }

        public IList<TorrentFile> Files { get; }

        public long Size { get; }

        internal int PieceLength { get; }

        // 20-byte SHA-1 hashes, one a piece, back to back.
        internal byte[] PieceHashes { get; }

        /// <summary>
        /// Reads a bencoded torrent file. Anything that is not one, an error page say, throws.
        /// </summary>
        public static Task<Torrent> LoadAsync(string p_Path)
        {
            // Bad data throws InvalidDataException in this stub, where MonoTorrent reports an
            // invalid torrent file as a TorrentException.
            return Task.Run(() => Parse(File.ReadAllBytes(p_Path)));
        }

        private static Torrent Parse(byte[] p_Data)
        {
            int l_At = 0;
            Dictionary<string, object> l_Root = Read(p_Data, ref l_At) as Dictionary<string, object>;
            if (l_Root == null || l_At != p_Data.Length)
                throw Bad("the file is not one bencoded dictionary");

            Dictionary<string, object> l_Info = Get<Dictionary<string, object>>(l_Root, "info");
            string l_Name = Encoding.UTF8.GetString(Get<byte[]>(l_Info, "name"));
            long l_PieceLength = Get<long>(l_Info, "piece length");
            byte[] l_Pieces = Get<byte[]>(l_Info, "pieces");
            if (l_PieceLength <= 0 || l_PieceLength > int.MaxValue || l_Pieces.Length % 20 != 0)
                throw Bad("bad piece length or piece hashes");

            List<TorrentFile> l_Files = new List<TorrentFile>();
            if (l_Info.ContainsKey("files"))
            {
                // Several files lie under a folder named after the torrent.
                foreach (object l_Entry in Get<List<object>>(l_Info, "files"))
                {
                    Dictionary<string, object> l_File = l_Entry as Dictionary<string, object> ?? throw Bad("a file entry is not a dictionary");
                    List<string> l_Parts = new List<string> { l_Name };
                    foreach (object l_Part in Get<List<object>>(l_File, "path"))
                        l_Parts.Add(Encoding.UTF8.GetString(l_Part as byte[] ?? throw Bad("a path part is not a string")));

                    l_Files.Add(new TorrentFile(Path.Combine(l_Parts.ToArray()), Get<long>(l_File, "length")));
                }
            }
            else
            {
                l_Files.Add(new TorrentFile(l_Name, Get<long>(l_Info, "length")));
            }

            Torrent l_Torrent = new Torrent(l_Name, l_Files, (int)l_PieceLength, l_Pieces);
            if ((l_Torrent.Size + l_PieceLength - 1) / l_PieceLength != l_Pieces.Length / 20)
                throw Bad("the piece hashes do not cover the files");

            return l_Torrent;
        }

        private static T Get<T>(Dictionary<string, object> p_Dictionary, string p_Key)
        {
            if (p_Dictionary.TryGetValue(p_Key, out object l_Value) && l_Value is T l_Typed)
                return l_Typed;

            throw Bad($"'{p_Key}' is missing or of the wrong kind");
        }

        // A bencoded value: i<number>e, <length>:<bytes>, l<values>e or d<key value pairs>e.
        private static object Read(byte[] p_Data, ref int p_At)
        {
            byte l_Kind = Peek(p_Data, p_At);
            if (l_Kind == 'i')
            {
                int l_End = Find(p_Data, (byte)'e', p_At + 1);
                long l_Number = ParseNumber(p_Data, p_At + 1, l_End, NumberStyles.AllowLeadingSign);
                p_At = l_End + 1;
                return l_Number;
            }

            if (l_Kind == 'l' || l_Kind == 'd')
            {
                List<object> l_List = new List<object>();
                Dictionary<string, object> l_Dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                p_At++;
                while (Peek(p_Data, p_At) != 'e')
                {
                    object l_Value = Read(p_Data, ref p_At);
                    if (l_Kind == 'l')
                        l_List.Add(l_Value);
                    else if (l_Value is byte[] l_Key)
                        l_Dictionary[Encoding.UTF8.GetString(l_Key)] = Read(p_Data, ref p_At);
                    else
                        throw Bad("a dictionary key is not a string");
                }

                p_At++;
                return l_Kind == 'l' ? (object)l_List : l_Dictionary;
            }

            if (l_Kind >= '0' && l_Kind <= '9')
            {
                int l_Colon = Find(p_Data, (byte)':', p_At);
                long l_Length = ParseNumber(p_Data, p_At, l_Colon, NumberStyles.None);
                if (l_Length > p_Data.Length - l_Colon - 1)
                    throw Bad("a string runs past the end");

                byte[] l_Bytes = new byte[l_Length];
                Array.Copy(p_Data, l_Colon + 1, l_Bytes, 0, l_Length);
                p_At = l_Colon + 1 + (int)l_Length;
                return l_Bytes;
            }

            throw Bad($"unexpected byte 0x{l_Kind:x2} at {p_At}");
        }

        private static byte Peek(byte[] p_Data, int p_At)
        {
            if (p_At >= p_Data.Length)
                throw Bad("the data ends early");

            return p_Data[p_At];
        }

        private static int Find(byte[] p_Data, byte p_Value, int p_From)
        {
            int l_At = Array.IndexOf(p_Data, p_Value, p_From);
            if (l_At < 0)
                throw Bad("the data ends early");

            return l_At;
        }

        private static long ParseNumber(byte[] p_Data, int p_From, int p_To, NumberStyles p_Styles)
        {
            if (!long.TryParse(Encoding.ASCII.GetString(p_Data, p_From, p_To - p_From), p_Styles, CultureInfo.InvariantCulture, out long l_Number))
                throw Bad($"bad number at {p_From}");

            return l_Number;
        }

        private static InvalidDataException Bad(string p_Why) => new InvalidDataException("Not a torrent file: " + p_Why + ".");
    }

    public class TorrentFile
    {
        internal TorrentFile(string p_Path, long p_Length)
        {
            Path = p_Path;
            Length = p_Length;
        }

        // Relative to the save directory.
        internal string Path { get; }

        internal long Length { get; }
    }

    public class PeerInfo
    {
        public PeerInfo(Uri p_ConnectionUri)
        {
            ConnectionUri = p_ConnectionUri;
        }

        internal Uri ConnectionUri { get; }
    }
}
