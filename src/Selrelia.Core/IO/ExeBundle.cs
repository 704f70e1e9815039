using System.Text;

namespace Selrelia.Core.IO;

/// <summary>
/// Пакет, в котором программа сдачи поставляется для участников (tmexe): копия самой программы с конвертом,
/// в который упакован материал работы. Конверт дописывается в конец копии вместе со служебным хвостом
/// (длина и метка); уже существующий конверт при переупаковке заменяется.
/// </summary>
public static class ExeBundle
{
    /// <summary>
    /// Tail layout is an 8-byte package length followed by these 16 bytes, so the tail is always 24
    /// bytes and the payload ends right before it.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TESTOGRAF-PAYLD1");

    /// <summary>Собирает копию программы: основная часть (<c>stub</c>) + конверт + служебный хвост (длина, метка).</summary>
    public static void Build(string stubPath, string outPath, byte[] package)
        => Build(File.ReadAllBytes(stubPath), outPath, package);

    /// <summary>
    /// Упаковывает основную часть программы и конверт. Если у основной части уже есть конверт, он заменяется.
    /// </summary>
    public static void Build(byte[] stub, string outPath, byte[] package)
    {
        // An existing payload is stripped, so rebuilding from a packed copy leaves exactly one.
        if (HasPayload(stub)) stub = Strip(stub);
        // outPath is replaced only after the whole file has been written and closed.
        var tmp = outPath + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        {
            fs.Write(stub);
            fs.Write(package);
            fs.Write(BitConverter.GetBytes((long)package.Length));
            fs.Write(Magic);
        }
        File.Move(tmp, outPath, overwrite: true);
    }

    private static bool HasPayload(byte[] all)
        => all.Length > 24 && all.AsSpan(all.Length - Magic.Length).SequenceEqual(Magic);

    private static byte[] Strip(byte[] all)
    {
        var len = BitConverter.ToInt64(all, all.Length - 24);
        // Stub length = total length − 24 − payload length.
        return all.AsSpan(0, (int)(all.Length - 24 - len)).ToArray();
    }

    /// <summary>Читает конверт из копии программы; null, если конверта нет.</summary>
    public static byte[]? ReadPayload(string exePath)
    {
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        if (fs.Length < 46) return null;
        fs.Seek(-24, SeekOrigin.End);
        var tail = new byte[24];
        fs.ReadExactly(tail);
        if (!tail.AsSpan(8).SequenceEqual(Magic)) return null;
        var len = BitConverter.ToInt64(tail, 0);
        // An impossible or oversized length gives null rather than an exception or a huge
        // allocation.
        if (len <= 0 || len > fs.Length - 24 || len > Limits.MaxPackageBytes) return null;
        fs.Seek(-24 - len, SeekOrigin.End);
        var data = new byte[len];
        fs.ReadExactly(data);
        return data;
    }
}
