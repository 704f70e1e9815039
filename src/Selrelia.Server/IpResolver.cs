/*
 * Finds the client address behind reverse proxies and reduces addresses to groups. The constructor
 * parses trusted CIDR entries. Resolve checks the direct peer with IsTrusted and reads
 * X-Forwarded-For only when that peer is trusted. Norm turns IPv4-mapped IPv6 addresses back into
 * IPv4 throughout, so both forms compare equal.
 */
namespace Selrelia.Server;

using System.Net;
using System.Net.Sockets;

/// <summary>The real client address: take the rightmost IP of X-Forwarded-For coming from trusted proxies.</summary>
public class IpResolver
{
    private readonly List<(IPAddress net, int bits)> _trusted = [];

    public IpResolver(IEnumerable<string> trusted)
    {
        foreach (var cidr in trusted)
        {
            var parts = cidr.Split('/');
            // An entry whose address part does not parse is skipped silently.
            if (!IPAddress.TryParse(parts[0], out var ip)) continue;
            ip = Norm(ip);
            // A missing or non-numeric prefix turns the entry into a single host: /32 for IPv4,
            // /128 for IPv6.
            var bits = parts.Length > 1 && int.TryParse(parts[1], out var b)
                ? b : ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
            _trusted.Add((ip, bits));
        }
    }

    public static IPAddress Norm(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

    private bool IsTrusted(IPAddress ip)
    {
        ip = Norm(ip);
        foreach (var (net, bits) in _trusted)
        {
            if (net.AddressFamily != ip.AddressFamily) continue;
            var a = net.GetAddressBytes(); var b = ip.GetAddressBytes();
            // Whole bytes are compared first, then the leading rem bits of the next byte: for /20,
            // full=2, rem=4 and mask=0xF0.
            int full = bits / 8, rem = bits % 8;
            bool ok = true;
            for (int i = 0; i < full && ok; i++) ok = a[i] == b[i];
            if (ok && rem > 0)
            {
                int mask = (0xFF << (8 - rem)) & 0xFF;
                ok = (a[full] & mask) == (b[full] & mask);
            }
            if (ok) return true;
        }
        return false;
    }

    /// <summary>With no trusted proxies XFF is ignored (direct access).</summary>
    public IPAddress Resolve(IPAddress remote, string? xff)
    {
        remote = Norm(remote ?? IPAddress.Loopback);
        if (!IsTrusted(remote) || string.IsNullOrWhiteSpace(xff)) return remote;
        // XFF = client, proxy1, proxy2 …: going from the right, skip our proxies
        var parts = xff.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (int i = parts.Length - 1; i >= 0; i--)
        {
            // One unparseable entry makes the whole header unusable, and the direct peer is
            // returned.
            if (!IPAddress.TryParse(parts[i].Trim('[', ']'), out var ip)) return remote;
            ip = Norm(ip);
            // The first untrusted address, counting from the right, is taken as the client. If
            // every entry is trusted, the loop ends and the peer is returned.
            if (!IsTrusted(ip)) return ip;
        }
        return remote;
    }

    /// <summary>The IP group: IPv4 as-is, IPv6 — the /64 prefix.</summary>
    public static string Canonical(IPAddress ip)
    {
        ip = Norm(ip);
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            // Zeroing bytes 8–15 keeps only the /64 prefix, so every address inside one /64 gets
            // the same group string.
            for (int i = 8; i < 16; i++) b[i] = 0;
            return new IPAddress(b).ToString() + "/64";
        }
        return ip.ToString();
    }

    public static bool IsPrivateOrLoopback(IPAddress ip)
    {
        ip = Norm(ip);
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
        }
        // Masking the first byte with 0xFE and comparing it to 0xFC matches the fc00::/7
        // unique-local range.
        return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }
}
