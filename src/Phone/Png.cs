/*
 * Turns RGBA pixel bytes into a PNG and reads such a PNG back into RGBA bytes. Encode picks a row
 * filter for each scanline, zlib-compresses all the filtered rows as one IDAT chunk, and wraps it
 * between IHDR and IEND chunks, each with its own CRC. Decode walks the chunks, joins the IDAT
 * data, inflates it and undoes each row's filter. The Paeth predictor, the big-endian integer
 * helpers and the CRC table are shared by both directions.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Yesla.Phone
{
    /// <summary>
    /// Encodes RGBA pixels as a zlib-compressed PNG, and reads such a PNG back.
    /// </summary>
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>
        /// Built once, when the class is first used: the 256-entry CRC-32 lookup table that every
        /// Chunk call reads.
        /// </summary>
        private static readonly uint[] Crc = MakeCrc();

        /// <summary>
        /// <paramref name="quick"/> uses the Paeth filter for every row instead of trying all five.
        /// </summary>
        internal static byte[] Encode(byte[] rgba, int width, int height, bool bottomUp, CompressionLevel level, bool quick = false)
        {
            int stride = width * 4;
            // Each output row is one filter-type byte followed by the row's filtered bytes.
            var filtered = new byte[height * (stride + 1)];
            var prior = new byte[stride];
            var row = new byte[stride];
            for (int y = 0; y < height; y++)
            {
                int src = (bottomUp ? height - 1 - y : y) * stride;
                // The row drawn just before this one in output order: for a bottom-up source that
                // is source row height - y, so row 0's neighbour is never read.
                int up = y == 0 ? -1 : (bottomUp ? height - y : y - 1) * stride;

                // Every filter, keeping the one with the smallest estimated size.
                long best = long.MaxValue;
                byte bestFilter = 0;
                // With quick, only filter 4 (Paeth) is tried; otherwise filters 0 to 4 are tried
                // in order.
                for (byte filter = quick ? (byte)4 : (byte)0; filter < 5; filter++)
                {
                    long sum = 0;
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i >= 4 ? rgba[src + i - 4] : 0;
                        int above = up >= 0 ? rgba[up + i] : 0;
                        int upLeft = i >= 4 && up >= 0 ? rgba[up + i - 4] : 0;
                        int value = rgba[src + i];
                        byte f = filter switch
                        {
                            0 => (byte)value,
                            1 => (byte)(value - left),
                            2 => (byte)(value - above),
                            3 => (byte)(value - ((left + above) >> 1)),
                            _ => (byte)(value - Paeth(left, above, upLeft))
                        };
                        row[i] = f;
                        // A byte is scored by its distance from zero as a signed value: 3 scores
                        // 3, 200 scores 56. For example, value 10 with left 250 under filter 1
                        // gives (10 - 250) wrapped to 16, so it scores 16.
                        sum += f < 128 ? f : 256 - f;   // the classic size estimate: small filtered bytes compress
                        if (sum >= best) break;         // this filter already lost
                    }
                    // The comparison is strict, so on a tie the lower-numbered filter keeps the
                    // row. Only a winning filter gets its bytes copied into prior, and row is
                    // reused as scratch by the next candidate.
                    if (sum < best)
                    {
                        best = sum;
                        bestFilter = filter;
                        Buffer.BlockCopy(row, 0, prior, 0, stride);
                    }
                }
                int o = y * (stride + 1);
                filtered[o] = bestFilter;
                Buffer.BlockCopy(prior, 0, filtered, o + 1, stride);
            }

            byte[] idat;
            using (var packed = new MemoryStream())
            {
                // z is disposed before ToArray so the last compressed block is flushed; leaveOpen
                // keeps packed usable afterwards.
                using (var z = new ZLibStream(packed, level, leaveOpen: true)) z.Write(filtered, 0, filtered.Length);
                idat = packed.ToArray();
            }

            using var s = new MemoryStream(idat.Length + 64);
            s.Write(Signature, 0, Signature.Length);
            var ihdr = new byte[13];
            Put(ihdr, 0, (uint)width);
            Put(ihdr, 4, (uint)height);
            // Bytes 10 to 12 stay zero, so compression, filter method and interlacing are all
            // method 0.
            ihdr[8] = 8; ihdr[9] = 6;           // 8-bit RGBA
            Chunk(s, "IHDR", ihdr);
            Chunk(s, "IDAT", idat);
            Chunk(s, "IEND", Array.Empty<byte>());
            return s.ToArray();
        }

        /// <summary>
        /// Reads a non-interlaced eight-bit RGBA PNG back into RGBA bytes, top row first.
        /// </summary>
        internal static byte[] Decode(byte[] png, out int width, out int height)
        {
            for (int i = 0; i < Signature.Length; i++)
                if (png.Length < 8 || png[i] != Signature[i]) throw new InvalidDataException("not a PNG");

            height = width = 0;
            using var compressed = new MemoryStream();
            int pos = 8;
            // Chunks are read in file order until IEND or until no full length-and-type header is
            // left.
            while (pos + 8 <= png.Length)
            {
                int length = (int)Get(png, pos);
                string type = Encoding.ASCII.GetString(png, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = (int)Get(png, data);
                    height = (int)Get(png, data + 4);
                    // Byte 8 is the bit depth, byte 9 the colour type and byte 12 the interlace
                    // method.
                    if (png[data + 8] != 8 || png[data + 9] != 6 || png[data + 12] != 0)
                        throw new InvalidDataException($"only non-interlaced 8-bit RGBA is read (depth {png[data + 8]}, colour type {png[data + 9]})");
                }
                else if (type == "IDAT") compressed.Write(png, data, length);
                else if (type == "IEND") break;
                pos = data + length + 4;    // the data, then its CRC
            }
            // A missing IHDR leaves both sizes at zero and is caught here.
            if (width <= 0 || height <= 0) throw new InvalidDataException("no IHDR");

            int stride = width * 4;
            var filtered = new byte[height * (stride + 1)];
            compressed.Position = 0;
            using (var z = new ZLibStream(compressed, CompressionMode.Decompress))
            {
                // Read may return fewer bytes than asked, so it is called again until every row is
                // filled. Data past the expected size is never read.
                for (int at = 0; at < filtered.Length;)
                {
                    int read = z.Read(filtered, at, filtered.Length - at);
                    if (read <= 0) throw new InvalidDataException($"image data ends after {at} of {filtered.Length} bytes");
                    at += read;
                }
            }

            var rgba = new byte[height * stride];
            for (int y = 0; y < height; y++)
            {
                // f points just past the row's filter byte. On row 0 upAt is negative, but every
                // read from it is guarded by y > 0.
                int f = y * (stride + 1) + 1, rowAt = y * stride, upAt = rowAt - stride;
                byte filter = filtered[f - 1];
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= 4 ? rgba[rowAt + i - 4] : 0;
                    int above = y > 0 ? rgba[upAt + i] : 0;
                    int upLeft = i >= 4 && y > 0 ? rgba[upAt + i - 4] : 0;
                    // Filters are undone against bytes already rebuilt in rgba, and the byte cast
                    // wraps the sum the same way Encode wrapped the difference.
                    rgba[rowAt + i] = (byte)(filtered[f + i] + filter switch
                    {
                        0 => 0,
                        1 => left,
                        2 => above,
                        3 => (left + above) >> 1,
                        4 => Paeth(left, above, upLeft),
                        _ => throw new InvalidDataException($"row filter {filter}")
                    });
                }
            }
            return rgba;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            // Ties prefer a (left), then b (above), then c (upper left), so Encode and Decode
            // always predict the same byte.
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Put(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);

            // The CRC covers the type's four bytes and the data, but not the length.
            uint crc = 0xFFFFFFFF;  // crc over type and data
            for (int i = 4; i < 8; i++) crc = Crc[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (byte b in data) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var c = new byte[4];
            Put(c, 0, crc ^ 0xFFFFFFFF);
            s.Write(c, 0, 4);
        }

        private static void Put(byte[] b, int at, uint v)
        {
            // Most significant byte first, which is the order PNG uses for every integer it
            // stores.
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static uint Get(byte[] b, int at) =>
            ((uint)b[at] << 24) | ((uint)b[at + 1] << 16) | ((uint)b[at + 2] << 8) | b[at + 3];

        private static uint[] MakeCrc()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Reflected CRC-32, the checksum that PNG chunks carry.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
