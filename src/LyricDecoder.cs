/*
 * Converts lyric files between raw bytes and usable content: KRC data is a four-byte header
 * followed by a zlib stream XORed with a repeating 16-byte key, and LRC data is plain text in one
 * of several encodings. DecodeKRC strips the header, undoes the XOR and inflates through
 * Decompress, while EncodeKRC runs the same steps in reverse through Compress and Encode. The
 * FileStream overloads read the whole file into memory and pass the buffer to the byte-array
 * versions. Errors in the zlib steps are logged and turned into null.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace dalroren
{
    /// <summary>
    /// 歌词解码
    /// </summary>
    public class LyricDecoder
    {
        // placeholder key
        private static byte[] MAGIC = new byte[]
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 解压数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] Decompress(byte[] data)
        {
            // Any zlib error, such as input that is not a valid zlib stream, is logged and
            // returned as null instead of an exception.
            try
            {
                MemoryStream iStream = new MemoryStream(data);
                MemoryStream oStream = new MemoryStream();

                var decompressStream = new Ionic.Zlib.ZlibStream(iStream, Ionic.Zlib.CompressionMode.Decompress);
                decompressStream.CopyTo(oStream);
                return oStream.ToArray();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// 压缩数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] Compress(byte[] data)
        {
            try
            {
                // Here oStream is the source and iStream the destination; closing the zlib stream
                // must happen before ToArray so the final compressed block and checksum are
                // flushed into iStream.
                MemoryStream oStream = new MemoryStream(data);
                MemoryStream iStream = new MemoryStream();

                var decompressStream = new Ionic.Zlib.ZlibStream(iStream, Ionic.Zlib.CompressionMode.Compress);
                oStream.CopyTo(decompressStream);
                decompressStream.Close();
                return iStream.ToArray();
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// 解码KRC文件
        /// </summary>
        /// <param name="file"></param>
        /// <returns>返回解码后的内容</returns>
        public static async Task<byte[]> DecodeKRC(FileStream file)
        {
            // Rejects unreadable or too-short files before allocating a buffer of the file's full
            // length.
            if (file == null || file.CanRead == false || file.Length < 4)
            {
                return null;
            }

            byte[] buffer = new byte[file.Length];
            // A single read must return the whole file; a short read is treated as failure rather
            // than retried.
            if (await file.ReadAsync(buffer, 0, (int)file.Length) != file.Length)
            {
                return null;
            }

            // Checks the same three signature bytes as the byte-array overload before delegating
            // to it.
            if (buffer[0] != 'k' || buffer[1] != 'r' || buffer[2] != 'c')
            {
                return null;
            }

            return DecodeKRC(buffer);
        }

        /// <summary>
        /// 解码LRC文件
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static async Task<string> DecodeLRC(FileStream file)
        {
            if (file == null || file.CanRead == false)
            {
                // Failure yields an empty string, the same result the byte-array overload gives
                // for too-short input.
                return string.Empty;
            }

            byte[] buffer = new byte[file.Length];
            if (await file.ReadAsync(buffer, 0, (int)file.Length) != file.Length)
            {
                return string.Empty;
            }

            return DecodeLRC(buffer);
        }

        /// <summary>
        /// 解码KRC文件
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns>返回解码后的内容</returns>
        public static byte[] DecodeKRC(byte[] buffer)
        {
            // Needs more than four bytes, since the first four are the header and the payload
            // starts at offset 4.
            if (buffer.Length <= 4 || buffer[0] != 'k' || buffer[1] != 'r' || buffer[2] != 'c')
            {
                return null;
            }

            int j = 0;
            int len = buffer.Length - 4;
            byte[] temp = new byte[len];
            // The key index restarts every MAGIC.Length bytes, counted from the first byte after
            // the header: with a 16-byte key, payload index 16 uses key index 0 again.
            for (int i = 0; i < len; i++)
            {
                j = i % MAGIC.Length;
                byte b1 = buffer[i + 4];
                temp[i] = (byte)(b1 ^ MAGIC[j]);
            }

            var res = Decompress(temp);
            // An empty inflate result is treated the same as a failure.
            if (res == null || res.Length == 0)
            {
                return null;
            }

            return res;
        }

        /// <summary>
        /// 解码LRC文件
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns>返回解码后的内容</returns>
        public static string DecodeLRC(byte[] buffer)
        {
            // Buffers of three bytes or fewer decode to an empty string, even when they hold text.
            if (buffer.Length <= 3)
            {
                return "";
            }

            // utf-8 with bom
            if (buffer[0] == 0xef && buffer[1] == 0xbb && buffer[2] == 0xbf)
            {
                byte[] buffer1 = new byte[buffer.Length - 3];
                Array.Copy(buffer, 3, buffer1, 0, buffer.Length - 3);
                return Encoding.UTF8.GetString(buffer1); ;
            }
            // utf-16 le with bom
            if (buffer[0] == 0xff && buffer[1] == 0xfe)
            {
                // Only UTF-16 little-endian is recognised; the two BOM bytes are dropped before
                // decoding.
                byte[] buffer1 = new byte[buffer.Length - 2];
                Array.Copy(buffer, 2, buffer1, 0, buffer.Length - 2);
                return Encoding.Unicode.GetString(buffer1);
            }

            // system default code page
            return Encoding.GetEncoding(0).GetString(buffer);
        }

        public static byte[] EncodeKRC(byte[] KRC)
        {
            // These four bytes are written ahead of the encoded payload, and DecodeKRC skips
            // exactly four bytes when reading it back.
            byte[] headers = new byte[4] { 0x6b, 0x72, 0x63, 0x31 };
            byte[] temp = Compress(KRC);
            // Encode XORs the compressed array in place and returns that same array.
            temp = Encode(temp);

            byte[] res = new byte[temp.Length + headers.Length];
            Array.Copy(headers, 0, res, 0, headers.Length);
            Array.Copy(temp, 0, res, headers.Length, temp.Length);

            return res;
        }

        /// <summary>
        /// Uses the same key offsets as DecodeKRC, starting at payload index 0, so running it on a
        /// decoded payload reproduces the encoded bytes.
        /// </summary>
        private static byte[] Encode(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; ++i)
            {
                byte x = buffer[i];
                x ^= MAGIC[i % MAGIC.Length];
                buffer[i] = x;
            }

            return buffer;
        }

    }
}
