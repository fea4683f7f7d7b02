/*
 * Converts between a flat RGBA buffer with 8 bits per channel and a PNG file with no interlacing.
 * Encode filters each row into a buffer where every row is prefixed by its filter byte, compresses
 * that buffer as one zlib stream, and writes it between the signature, IHDR and IEND chunks, each
 * chunk ending in a checksum from the shared Crc table. Decode walks the chunks, reads the size
 * from IHDR, joins the IDAT data, inflates exactly one filter byte plus one row of bytes per row,
 * and reverses the filters. Decode always returns rows top-down, so a buffer encoded with bottomUp
 * comes back flipped.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Yesla.Phone
{
    /// <summary>
    /// A plain PNG codec for flat canvases. RGBA, 8 bits, no interlace; every scanline
    /// takes the filter that squares up best.
    /// </summary>
    internal static class Png
    {
        /// <summary>
        /// RGBA rows: a PNG scanline starts at the top, a Texture2D row at the bottom - bottom-up flips.
        /// quick cuts the per-row filter trial down to Paeth alone.
        /// </summary>
        internal static byte[] Encode(byte[] rgba, int width, int height, bool bottomUp, CompressionLevel level, bool quick = false)
        {
            // Four bytes per pixel, and each raw row carries one extra byte for its filter type:
            // width 3, height 2 gives a stride of 12 and a raw buffer of 26 bytes.
            int stride = width * 4;
            byte[] raw = new byte[height * (stride + 1)];
            byte[] cur = new byte[stride];
            byte[] best = new byte[stride];

            for (int y = 0; y < height; y++)
            {
                // up is the row above in the written image; in a bottom-up buffer that is the next
                // higher row: with height 4 and y = 1, src is row 2 and up is row 3. The value -1
                // makes b and c read as zero on the first row.
                int src = (bottomUp ? height - 1 - y : y) * stride;
                int up = y == 0 ? -1 : (bottomUp ? height - y : y - 1) * stride;
                // The first candidate always wins, because no sum can reach long.MaxValue, so best
                // is filled before any comparison matters.
                long bestSum = long.MaxValue;
                byte bestType = 0;

                // Types run from 0 to 4 (none, left, up, average, Paeth); quick starts at 4.
                for (byte t = quick ? (byte)4 : (byte)0; t < 5; t++)
                {
                    long sum = 0;
                    for (int i = 0; i < stride; i++)
                    {
                        // a, b and c are the same channel in the left, upper and upper-left
                        // pixels, four bytes back; neighbours outside the image count as 0.
                        int a = i < 4 ? 0 : rgba[src + i - 4];
                        int b = up < 0 ? 0 : rgba[up + i];
                        int c = up < 0 || i < 4 ? 0 : rgba[up + i - 4];
                        int x = rgba[src + i];

                        int f = t switch { 0 => x, 1 => x - a, 2 => x - b, 3 => x - ((a + b) >> 1), _ => x - Paeth(a, b, c) };
                        // The cast wraps modulo 256: x = 3 with a = 10 gives -7, stored as 249,
                        // which scores 7.
                        byte v = (byte)f;
                        cur[i] = v;
                        // The signed distance from zero: the filter nobody pays for in bits is the winner.
                        sum += v < 128 ? v : 256 - v;
                        // A candidate that has already reached the best sum cannot win; its partly
                        // filled cur is never copied.
                        if (sum >= bestSum) break;
                    }
                    // Strict comparison, so on a tie the lower filter type is kept.
                    if (sum < bestSum)
                    {
                        bestSum = sum;
                        bestType = t;
                        // cur is overwritten by the next trial, so the winner is copied out.
                        Buffer.BlockCopy(cur, 0, best, 0, stride);
                    }
                }

                int at = y * (stride + 1);
                raw[at] = bestType;
                Buffer.BlockCopy(best, 0, raw, at + 1, stride);
            }

            // leaveOpen keeps zmem usable after disposing zs, and the dispose flushes the final
            // block, so ToArray has to come after the inner using.
            byte[] z;
            using (MemoryStream zmem = new MemoryStream())
            {
                using (ZLibStream zs = new ZLibStream(zmem, level, leaveOpen: true))
                {
                    zs.Write(raw, 0, raw.Length);
                }
                z = zmem.ToArray();
            }

            // 64 covers the fixed overhead: an 8-byte signature, 25 bytes for IHDR, and 12 bytes
            // each for the IDAT and IEND chunks, 57 in all.
            using (MemoryStream png = new MemoryStream(z.Length + 64))
            {
                png.Write(Signature, 0, Signature.Length);

                // Bytes 10 to 12 stay zero: compression method, filter method and no interlace.
                byte[] ihdr = new byte[13];
                Put(ihdr, 0, (uint)width);
                Put(ihdr, 4, (uint)height);
                ihdr[8] = 8;  // bitdepth
                ihdr[9] = 6;  // colour type 6, RGBA

                Chunk(png, "IHDR", ihdr);
                Chunk(png, "IDAT", z);
                Chunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }
        }

        /// <summary>RGBA rows back out of a file Png wrote - or any other 8-bit RGBA, non-interlaced.</summary>
        internal static byte[] Decode(byte[] png, out int width, out int height)
        {
            // The length test inside the loop makes input shorter than 8 bytes fail with the
            // format error instead of an index error.
            for (int i = 0; i < Signature.Length; i++)
                if (png.Length < 8 || png[i] != Signature[i]) throw new InvalidDataException("not a PNG");

            width = height = 0;
            using (MemoryStream zmem = new MemoryStream())
            {
                // Each chunk is a 4-byte big-endian length, a 4-byte type, the data, then a 4-byte
                // CRC that is stepped over without being read.
                for (int at = 8; at + 8 <= png.Length;)
                {
                    uint len = Get(png, at);
                    string type = Encoding.ASCII.GetString(png, at + 4, 4);
                    int data = at + 8;

                    if (type == "IHDR")
                    {
                        width = (int)Get(png, data);
                        height = (int)Get(png, data + 4);
                        // Offsets 8, 9 and 12 in the IHDR data are bit depth, colour type and
                        // interlace method.
                        if (png[data + 8] != 8 || png[data + 9] != 6 || png[data + 12] != 0)
                            throw new InvalidDataException("only non-interlaced 8-bit RGBA is read (depth "
                                + png[data + 8] + ", colour type " + png[data + 9] + ")");
                    }
                    else if (type == "IDAT") zmem.Write(png, data, (int)len);
                    else if (type == "IEND") break;

                    at = data + (int)len + 4;
                }
                // Without an IHDR chunk, width and height stay 0 and the file is rejected.
                if (width <= 0 || height <= 0) throw new InvalidDataException("no IHDR");

                int stride = width * 4;
                byte[] raw = new byte[height * (stride + 1)];
                zmem.Position = 0;
                using (ZLibStream z = new ZLibStream(zmem, CompressionMode.Decompress))
                {
                    // Read can return fewer bytes than asked, so the loop keeps reading until raw
                    // is full; anything after that is ignored.
                    for (int got = 0; got < raw.Length;)
                    {
                        int n = z.Read(raw, got, raw.Length - got);
                        if (n <= 0) throw new InvalidDataException("image data ends after " + got + " of " + raw.Length + " bytes");
                        got += n;
                    }
                }

                byte[] rgba = new byte[height * stride];
                for (int y = 0; y < height; y++)
                {
                    // src skips the filter byte, and prev points into the output, so each filter
                    // is undone against bytes already rebuilt; on row 0 prev is negative but never
                    // read.
                    int src = y * (stride + 1) + 1;
                    int dst = y * stride;
                    int prev = dst - stride;
                    byte type = raw[src - 1];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i < 4 ? 0 : rgba[dst + i - 4];
                        int b = y <= 0 ? 0 : rgba[prev + i];
                        int c = y <= 0 || i < 4 ? 0 : rgba[prev + i - 4];
                        int x = raw[src + i];

                        // The byte cast undoes the encoder's wrap: 249 plus a = 10 is 259, stored
                        // as 3.
                        rgba[dst + i] = (byte)(type switch
                        {
                            0 => x,
                            1 => x + a,
                            2 => x + b,
                            3 => x + ((a + b) >> 1),
                            4 => x + Paeth(a, b, c),
                            _ => throw new InvalidDataException("row filter " + type)
                        });
                    }
                }
                return rgba;
            }
        }

        /// <summary>
        /// p is a + b - c, and the neighbour nearest to p wins, with ties going to a, then b, then
        /// c: a = 10, b = 20, c = 15 gives p = 15 and distances 5, 5, 0, so c is returned.
        /// </summary>
        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = p > a ? p - a : a - p, pb = p > b ? p - b : b - p, pc = p > c ? p - c : c - p;
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        /// <summary>
        /// The length field is written first but left out of the CRC, which covers only the type
        /// and the data.
        /// </summary>
        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            Put(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);

            // Starting from all ones and inverting at the end is the standard CRC-32 form that PNG
            // uses.
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) crc = Crc[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            byte[] c = new byte[4];
            Put(c, 0, crc ^ 0xFFFFFFFFu);
            s.Write(c, 0, 4);
        }

        /// <summary>
        /// Big-endian, as PNG stores every integer; Get reads the same layout back.
        /// </summary>
        private static void Put(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static uint Get(byte[] b, int at) =>
            ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

        /// <summary>
        /// The fixed header every PNG starts with; Encode writes it and Decode compares against it.
        /// </summary>
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        private static readonly uint[] Crc = MakeCrc();
        /// <summary>
        /// Builds one table entry for each byte value by running eight shift-and-xor steps, so
        /// Chunk can update the checksum one byte at a time.
        /// </summary>
        private static uint[] MakeCrc()
        {
            uint[] c = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint v = n;
                for (int k = 0; k < 8; k++) v = (v & 1) != 0 ? 0xEDB88320u ^ (v >> 1) : v >> 1;
                c[n] = v;
            }
            return c;
        }
    }
}
