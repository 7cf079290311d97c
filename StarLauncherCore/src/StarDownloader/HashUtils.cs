/*
 * Hashing helpers that return upper-case hex MD5 of a file, a stream or a UTF-8 string. A CRC-32
 * is also computed over a byte range of a seekable stream, using a lookup table built once when
 * the class is first used.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Star.StarDownloader
{
    public static class HashUtils
    {
        static readonly uint[] s_crcTable = CreateCRCTable();

        static uint[] CreateCRCTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    // Eight shift steps per byte with the reflected polynomial 0xEDB88320 build
                    // the table of the common CRC-32 that zip also uses.
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        static string ToHex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                // Two digits per byte keep leading zeros, so byte 0x0A gives "0A".
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 大写的十六进制MD5
        /// </summary>
        public static string ComputeMD5(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return ComputeMD5(stream);
            }
        }

        public static string ComputeMD5(Stream stream)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(stream));
            }
        }

        public static string ComputeStrMD5(string str)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(str)));
            }
        }

        /// <summary>
        /// 流中从start开始length个字节的CRC32
        /// </summary>
        public static uint ComputeCRC32(Stream stream, long start, long length)
        {
            // The absolute seek moves the caller's stream position. If the stream ends early, the
            // loop stops and the result covers only the bytes actually read.
            stream.Seek(start, SeekOrigin.Begin);
            var buffer = new byte[64 * 1024];
            uint crc = 0xFFFFFFFF;
            while (length > 0)
            {
                int read = stream.Read(buffer, 0, (int)System.Math.Min(buffer.Length, length));
                if (read <= 0)
                {
                    break;
                }
                for (int i = 0; i < read; i++)
                {
                    crc = s_crcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
                length -= read;
            }
            return crc ^ 0xFFFFFFFF;
        }
    }
}
