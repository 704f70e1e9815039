/*
 * Deterministic random source: the SHA-256 of the seed gives the starting splitmix64 state, and
 * Int and Shuffle draw only through Next, so equal seeds with equal call sequences repeat their
 * results.
 */
using System.Security.Cryptography;
using System.Text;

namespace Selrelia.Core.Engine;

/// <summary>Детерминированный ГПСЧ (splitmix64): одни и те же входы → одинаковая выборка.</summary>
public sealed class Rng
{
    private ulong _s;

    public Rng(string seed)
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        _s = BitConverter.ToUInt64(h, 0);
    }

    public ulong Next()
    {
        ulong z = _s = _s + 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    public int Int(int n)
    {
        // n ≤ 1 returns 0 without advancing the state, so such calls don't shift later draws.
        if (n <= 1) return 0;
        var limit = ulong.MaxValue - ulong.MaxValue % (ulong)n;
        ulong v;
        do { v = Next(); } while (v >= limit);
        return (int)(v % (ulong)n);
    }

    public void Shuffle<T>(IList<T> list)
    {
        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = Int(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
