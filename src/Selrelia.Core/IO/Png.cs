/*
 * Builds an 8-bit RGB PNG in memory. Encode writes the signature, then IHDR, one IDAT holding
 * every row zlib-compressed, and an empty IEND, and Chunk frames each of them with a CRC taken
 * from the precomputed Table. Solid and Pattern only supply pixel callbacks. Pattern masks each
 * channel after the addition, so x = 1 with seed = 2 gives red (3 + 74) & 255 = 77.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Selrelia.Core.IO;

/// <summary>
/// Минимальный PNG-кодер на чистом C# (без System.Drawing и GDI+).
/// </summary>
public static class Png
{
    private static readonly uint[] Table = MakeTable();

    private static uint[] MakeTable()
    {
        var t = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            var c = n;
            for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }

    private static uint Crc(byte[] type, byte[] data)
    {
        var c = 0xFFFFFFFFu;
        foreach (var b in type) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        foreach (var b in data) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// Frame order is length, type, data, CRC; the CRC covers the type and the data but not the
    /// length field.
    /// </summary>
    private static void Chunk(Stream s, string type, byte[] data)
    {
        var t = Encoding.ASCII.GetBytes(type);
        s.Write(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness((uint)data.Length)));
        s.Write(t);
        s.Write(data);
        s.Write(BitConverter.GetBytes(BinaryPrimitives.ReverseEndianness(Crc(t, data))));
    }

    /// <summary>Кодирует RGB-картинку w×h (8 бит/канал) в PNG. pixel(x, y) → (r, g, b).</summary>
    public static byte[] Encode(int w, int h, Func<int, int, (byte r, byte g, byte b)> pixel)
    {
        using var ms = new MemoryStream();
        ms.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var ihdr = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(0), (uint)w);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)h);
        ihdr[8] = 8; ihdr[9] = 2; // глубина 8, тип RGB
        Chunk(ms, "IHDR", ihdr);

        using var raw = new MemoryStream();
        // The zlib stream is closed at the end of this block, which flushes its remaining output
        // into raw before raw.ToArray builds the IDAT chunk.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + w * 3];
            for (var y = 0; y < h; y++)
            {
                // The row buffer is reused for every line; the leading zero byte selects no
                // filtering, so each row is 1 + 3·w bytes, e.g. 13 for w = 4.
                row[0] = 0; // фильтр None
                for (var x = 0; x < w; x++)
                {
                    var (r, g, b) = pixel(x, y);
                    row[1 + x * 3] = r; row[2 + x * 3] = g; row[3 + x * 3] = b;
                }
                z.Write(row);
            }
        }
        Chunk(ms, "IDAT", raw.ToArray());
        Chunk(ms, "IEND", []);
        return ms.ToArray();
    }

    public static byte[] Solid(int w, int h, byte r, byte g, byte b) => Encode(w, h, (_, _) => (r, g, b));

    /// <summary>Картинка-«иллюстрация»: цветные полосы, зависящие от seed.</summary>
    public static byte[] Pattern(int w, int h, int seed)
        => Encode(w, h, (x, y) => ((byte)(x * 3 + seed * 37 & 255), (byte)(y * 5 + seed * 11 & 255), (byte)((x ^ y) + seed & 255)));
}
